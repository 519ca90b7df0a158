// A client app's part, in short: register the storages, hand in a secure storage, open a published site or run a local site's behaviours.
// Usage: ClientApp <Site>.v<version>.valsadex-site.bin   (written by `valsadex publish <Site> *`)
//        ClientApp heartbeat <site>                       (a local test site written by `valsadex deploy <site> ...`)
using Valsadex;

LocalFolder.Register();
ReadonlyStreamStorage.Register();
Storage.SecureStorage = new MemorySecureStorage();
Connection.DeviceId = Environment.MachineName;

switch (args[0])
{
    case "heartbeat": await RunBehavioursAsync(args[1]); break;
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

/// <summary>The app's secure storage: here, in memory.</summary>
class MemorySecureStorage : ISecureStorage
{
    private readonly Dictionary<string, string> entries = new();
    public Task SetAsync(string key, string value) { entries[key] = value; return Task.CompletedTask; }
    public Task<string> GetAsync(string key) => Task.FromResult(entries.GetValueOrDefault(key));
    public void Remove(string key) => entries.Remove(key);
    public void RemoveAll() => entries.Clear();
}
