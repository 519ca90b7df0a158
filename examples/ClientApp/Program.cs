// A client app's part, in short: register the storages, hand in a secure storage, open a published site.
// Usage: ClientApp <Site>.v<version>.valsadex-site.bin   (written by `valsadex publish <Site> *`)
//        ClientApp analyse <local test site> <area> <aggregate field> <columnizer> <rowizer>   (the pivot's dimensions, by caption)
using Valsadex;
using Valsadex.UI;

LocalFolder.Register();
ReadonlyStreamStorage.Register();
Storage.SecureStorage = new MemorySecureStorage();
Connection.DeviceId = Environment.MachineName;

switch (args[0])
{
    case "analyse": await AnalyseAsync(args[1], args[2], args[3], args[4], args[5]); break;
    default: await PrintPublishedSiteAsync(args[0]); break;
}

// Opens a site that `valsadex publish` wrote, read-only, and prints its models and their entities.
async Task PrintPublishedSiteAsync(string file)
{
    var published = new UriMoniker(new Uri(Path.GetFullPath(file)).AbsoluteUri);
    using var connection = await published.ConnectAsync(default, (BasicUser.Credentials)"Valsadex");
    using var tx = await connection.CreateTransactionAsync();
    foreach (var model in await tx.Items.FindItemsAsync<Model>(".*", 1))
    {
        Console.WriteLine(model.Name);
        foreach (var entity in await model.FindItemsAsync<EntityModel>(".*", Strategy.Deep))
            Console.WriteLine("    " + entity.Name);
    }
}

// Evaluates an aggregate field of an area on a local test site, drills down into it, pivots it and prints both as markdown tables.
async Task AnalyseAsync(string site, string area, string field, string columnizer, string rowizer)
{
    using var connection = await LocalFolder.GetTestMoniker(site).ConnectAsync();
    using var session = Session.Wrap(await connection.CreateTransactionAsync());
    var entity = (await session.Transaction.Items.FindItemsAsync<Area>(area, 2)).First();
    await entity.FindItemsAsync<Entity>(".*", Strategy.Deep); // as an app that lists them: the drill-down finds associations among loaded entities
    var aggregate = entity.EntityModel.GetField(field);
    var request = new Observation.CollectRequest(entity);
    Console.WriteLine($"{area}.{field} = {await entity.EvaluateAsync(aggregate.Expression, new(), request)}");
    var drill = new DrillDown();
    await drill.AddSingleAggregationsAsync(request, aggregate);
    Console.WriteLine(drill.Columns.SpitMarkDownTable(session, drill.Rows, $"{area}.{field}"));
    var pivot = new Pivot(entity, aggregate, drill, new Pivot.Zup { Columnizer = columnizer, Rowizer = rowizer });
    await foreach (var _ in pivot.FillInAsync(session)) { }
    Console.WriteLine(pivot.Columns.SpitMarkDownTable(session, pivot.Rows, $"{area}.{field} by {rowizer} and {columnizer}"));
}

/// <summary>The app's secure storage: here, in memory.</summary>
class MemorySecureStorage : ISecureStorage
{
    private readonly Dictionary<string, string> entries = new();
    public Task SetAsync(string key, string value) { entries[key] = value; return Task.CompletedTask; }
    public Task<string> GetAsync(string key) => Task.FromResult(entries.GetValueOrDefault(key));
    public void Remove(string key) => entries.Remove(key);
    public void RemoveAll() => entries.Clear();
}
