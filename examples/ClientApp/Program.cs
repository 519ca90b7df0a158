// A client app's part, in short: register the storages, hand in a secure storage, open a published site, run a local site's behaviours, analyse a value, share a site.
// Usage: ClientApp <Site>.v<version>.valsadex-site.bin           (written by `valsadex publish <Site> *`)
//        ClientApp share                                         (alice shares a site with bob on the stand-in cloud storage of stubs/)
//        ClientApp heartbeat <site>                              (a local test site written by `valsadex deploy <site> ...`)
//        ClientApp analyse <site> <area> <aggregate field> <columnizer> <rowizer>   (on a local test site; the pivot's dimensions by caption)
using Valsadex;
using Valsadex.UI;

LocalFolder.Register();
CloudFolder.Register();
ReadonlyStreamStorage.Register();
Storage.SecureStorage = new MemorySecureStorage();
Connection.DeviceId = Environment.MachineName;

switch (args[0])
{
    case "share": await ShareSiteAsync(); break;
    case "heartbeat": await RunBehavioursAsync(args[1]); break;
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

// Alice invites bob to her site as editor; bob accepts from his own site and adds to hers; alice reads her users and items.
async Task ShareSiteAsync()
{
    var plans = new Moniker(typeof(CloudFolder), "alice", "Plans", Moniker.Reaches.Shared);
    await plans.CreateAsync("Alice's plans");
    string token = null;
    using (var connection = await plans.ConnectAsync())
    using (var tx = await connection.CreateTransactionAsync())
    {
        var editor = await tx.Security.AddAsync(new Profile { Name = "editor" });
        await tx.Security.AddAsync(new Invitee { Profiles = [Link.To(editor)], RetrieveToken = t => token = t });
        await tx.CommitAsync();
    }
    Console.WriteLine("alice invites bob: " + token);

    var notes = new Moniker(typeof(CloudFolder), "bob", "Notes", Moniker.Reaches.Private);
    await notes.CreateAsync("Bob's notes");
    using (var connection = await notes.ConnectAsync())
    using (var tx = await connection.CreateTransactionAsync())
    {
        var invitation = await Invitation.OpenAsync(tx, token);
        await invitation.BeginAcceptAsync();
        await invitation.AcceptAsync();
        using var shared = await invitation.ConnectAsync();
        Console.WriteLine($"bob: invitation from {invitation.Inviter} to {invitation.Caption}: {invitation.State} {invitation.Failure}");
        using var sharedTx = await shared.CreateTransactionAsync();
        await sharedTx.Items.AddAsync(new Container { Name = "Bob's ideas" });
        await sharedTx.CommitAsync();
        await tx.CommitAsync();
    }

    using (var connection = await plans.ConnectAsync())
    using (var tx = await connection.CreateTransactionAsync())
    {
        foreach (var user in await tx.Security.FindItemsAsync<User>(".*", 1))
            Console.WriteLine($"alice's user {user.GetType().Name} {user.Identity} [{string.Join("|", user.Profiles.Select(p => p.LazyTargetAsync(tx).Result.Name))}]{(user.IsDisabled ? " disabled" : "")}");
        foreach (var item in await tx.Items.FindItemsAsync<Item>(".*", 1))
            Console.WriteLine("alice's item " + item.Identity);
    }
}

// Opens a session on a local test site, beats its heartbeat until nothing more is beaten, commits and prints each entity's fields.
async Task RunBehavioursAsync(string site)
{
    using var connection = await LocalFolder.GetTestMoniker(site).ConnectAsync(default, default);
    using var session = await Session.CreateAsync(connection);
    var beaten = new List<Item>();
    do beaten.Clear();
    while (await session.TriggerHeartbeatAsync(beaten) | beaten.Count > 0);
    if (session.IsDirty)
        await session.CommitAsync();
    foreach (var entity in await session.Transaction.Items.FindItemsAsync<Entity>(".*", Strategy.Deep))
        Console.WriteLine(entity.Name + ": " + string.Join(", ", entity.Values.Select(v => $"{v.Key} {v.Value}")));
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
