/*
 * Wraps a Connection and the Transaction open on it, replacing that transaction after each commit,
 * discard or reestablish, and keeps a dictionary of settings called zup, stored under a blob name
 * built from the user and DeviceIdiom. Pending changes in zup are layered over savedZup, the
 * serialized strings read from a local cache file and from a storage blob. CreateAsync opens the
 * first transaction and then loads zup. CommitAsync commits, uploads the merged zup stamped with
 * the committed transaction id, opens a new transaction and reloads. A downloaded blob replaces
 * the in-memory state only when its site hash matches and its transaction id is newer.
 */
namespace Valsadex;

public class Session: IDisposable
{
    public readonly Connection Connection;
    public static ILocalFileCache? LocalFileCache { get; set; }
    public static string DeviceIdiom { get; set; }

    private Dictionary<string, string>? savedZup;
    /// <summary>
    /// Pending values not yet written, layered over savedZup; a null value marks the saved entry
    /// for removal.
    /// </summary>
    private IDictionary<string, object?> zup = new Dictionary<string, object?>();
    /// <summary>
    /// A pending entry, even a cleared one, hides the saved string; otherwise the saved string is
    /// deserialized, or fallback is returned when nothing is saved under id.
    /// </summary>
    public Z? GetZup<Z>(string id, Z fallback = default!)
        where Z: notnull, new()
    {
        if (zup.TryGetValue(id, out object? obj))
        {
            return (Z?) obj;
        }

        return savedZup?.TryGetValue(id, out string? zs) ?? false? zs.Deserialize<Z>(): fallback;
    }
    /// <summary>
    /// Setting a value whose serialization equals the saved string drops the pending entry, so
    /// reverting a value leaves nothing pending for that id.
    /// </summary>
    public void SetZup<Z>(string id, Z? value)
        where Z: notnull, new()
    {
        if ((savedZup?.TryGetValue(id, out string? zs) ?? false) && zs == value.Serialize())
        {
            zup.Remove(id);
        }
        else
        {
            zup[id] = value;
        }
    }
    public void ClearZup(string id) => SetZup<object>(id, null);

    private const uint ZupIv = 89;
    /// <summary>
    /// Reserved keys stored alongside the entries: the transaction id the data belongs to, and the
    /// site hash that detects a changed owner.
    /// </summary>
    private const string ZupTxId = "$ZupTx", SiteIdHashId = "$SiteIdHash";
    private string siteIdHash;
    private string ZupFilename => Storage.ZupFilename(Connection.User, DeviceIdiom);
    /// <summary>
    /// The local cache is read only while nothing is saved in memory, and it is ignored when
    /// unreadable or written for another site hash. The blob comparison uses ZupTx as currently
    /// seen, a pending value included, and adopting the blob also throws away pending values. Any
    /// failure reading the blob keeps the current state.
    /// </summary>
    private async Task LoadZupAsync()
    {
        if (LocalFileCache is not null && savedZup is null)
        {
            var cacheStream = LocalFileCache.OpenForReading(ZupCacheName);
            if (cacheStream is not null)
            {
                try
                {
                    using var packedStream = cacheStream;
                    string zupJson = Connection.DecryptAndDecompress(cacheStream, ZupIv);
                    savedZup = zupJson.Deserialize<Dictionary<string, string>>();
                    if (savedZup[SiteIdHashId] != siteIdHash) // owner must have changed
                    {
                        savedZup = null; // ignore cached ZUP
                    }
                }
                catch
                {
                    savedZup = null; // invalid cache
                }
            }
        }
        
        Stream? zupStream = await Connection.storage.TryOpenBlobForDownloadAsync(ZupFilename).NoSync();
        if (zupStream is not null)
        {
            try
            {
                using var packedStream = zupStream;
                var downloadedZup =
                    Connection.DecryptAndDecompress(zupStream, ZupIv).Deserialize<Dictionary<string, string>>();
                if (downloadedZup[SiteIdHashId] == siteIdHash &&
                    downloadedZup.TryGetValue(ZupTxId, out string? zupTx) &&
                    zupTx.Deserialize<uint>() > ZupTx)
                {
                    savedZup = downloadedZup;
                    //Wind back any uncommitted zup... as that is what we are loading in.
                    zup.Clear();
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Kept as an ordinary zup entry so it is saved and loaded with the rest; 0 when absent.
    /// </summary>
    private uint ZupTx
    {
        get => GetZup(ZupTxId, 0u);
        set => SetZup(ZupTxId, value);
    }
    /// <summary>
    /// The id is set before writing so that writeZupAsync merges it into the upload.
    /// </summary>
    private async Task SaveZupAsync(uint newTxId)
    {
        ZupTx = newTxId;
        var blobStream = await Connection.storage.OpenBlobForUploadAsync(ZupFilename).NoSync();
        try
        {
            await writeZupAsync(blobStream).NoSync();
        }
        finally
        {
            if (blobStream is not null) await blobStream.DisposeAsync();
        }
    }
    /// <summary>
    /// Merges pending values into savedZup, dropping null ones, then clears them. The writer is
    /// disposed, and so flushed, before the packed stream it wraps.
    /// </summary>
    private async Task writeZupAsync(Stream target)
    {
        savedZup ??= [];
        foreach(var kv in zup)
        {
            if (kv.Value is null)
            {
                savedZup.Remove(kv.Key);
            }
            else
            {
                savedZup[kv.Key] = kv.Value.Serialize();
            }
        }
        zup.Clear();

        savedZup[SiteIdHashId] = siteIdHash;
        string json = savedZup.Serialize();
        
        using var packedStream = Connection.Pack(ZupIv, target);
        using var writer = new StreamWriter(packedStream);
        await writer.WriteAsync(json).NoSync();
    }

    private string ZupCacheName => Connection.Moniker.LocationAsFilename + ".valsadex-zup";
    /// <summary>
    /// Because writeZupAsync merges pending values into savedZup, they stay visible in memory, and
    /// the next LoadZupAsync skips the cache since savedZup is set.
    /// </summary>
    public async Task CacheUncommittedZupAsync()
    {
        if (LocalFileCache is not null && zup.Any())
        {
            if (Transaction is not null)
            {
                zup[ZupTxId] = await Transaction.GetInSyncWithTxAsync().NoSync();
            }

            using var cacheStream = LocalFileCache.OpenForWriting(ZupCacheName);
            await writeZupAsync(cacheStream);
        }
    }

    private Session(Connection connection)
    {
        Connection = connection;
        siteIdHash = connection.SiteIdHash.Serialize();
    }
    /// <summary>
    /// Setting the transaction resets the handle map, so CommitAsync fills it only after assigning
    /// the new transaction.
    /// </summary>
    public Transaction? Transaction
    {
        get => tx;
        private set
        {
            tx = value;
            oldAddMap = null;
        }
    }
    public (Transaction?, int, int, int) TxState =>
        Transaction is null? default: (Transaction, Transaction.AddsCount, Transaction.Updates?.Count ?? 0, Transaction.Deletes?.Count ?? 0);

    public static async Task<Session> CreateAsync(Connection connection)
    {
        Session session = new(connection) { Transaction = await connection.CreateTransactionAsync().NoSync() };
        await session.LoadZupAsync().NoSync();
        return session;
    }
    public static Session Wrap(Transaction tx) => new(tx.Connection) { Transaction = tx };

    /// <summary>
    /// Unsaved StorableType items directly under Types do not count as changes.
    /// </summary>
    public bool IsDirty => Transaction is {IsCommitted: false} &&
                           Transaction.DirtyItems.Any(i => !(i.Parent == Transaction.Types && !i.IsSaved && i.GetType() == typeof(StorableType)));
    public bool IsCommitted => Transaction?.IsCommitted ?? false;
    /// <summary>
    /// True while no transaction is set, as during each swap below.
    /// </summary>
    public bool IsRefreshing => Transaction?.IsCommitting ?? true;

    private Transaction? tx;
	private Dictionary<uint, uint>? oldAddMap;
    public IDictionary<uint, uint>? OldAddsHandleMap => oldAddMap;
    /// <summary>
    /// Records the handle of each non-synthesized added item before the commit, then maps it to the
    /// handle the same item holds afterwards. For example, an item with handle 7 before and 42
    /// after gives 7 mapped to 42. The map is null when nothing was added.
    /// </summary>
    public async Task CommitAsync()
    {
        if (!IsDirty)
        {
	        throw new InvalidOperationException($"Cannot commit the non-dirty session to {Connection}.");
        }

		var oldAdds = Transaction.AddsCount < 1? null:
			new Dictionary<uint, Item>(from a in Transaction.GetAdds().Where(a => !a.IsSynthesized)
				select new KeyValuePair<uint, Item>(a.Handle.Value, a));

		await Transaction.LoadTypesAsync().NoSync();
        await Transaction.CommitAsync().NoSync();
		await SaveZupAsync(Transaction.CommittedTxId);
        var previous = Transaction;
        Transaction = null;
        previous.Dispose();

        Transaction = await Connection.CreateTransactionAsync().NoSync();
        await LoadZupAsync().NoSync();
		oldAddMap = oldAdds == null? null: new(from kv in oldAdds select new KeyValuePair<uint, uint>(kv.Key, kv.Value.Handle.Value));
    }
    /// <summary>
    /// Pending zup values go to the local cache first, so dropping the transaction does not lose
    /// them.
    /// </summary>
    public async Task DiscardAsync()
    {
        if (!IsDirty)
        {
	        throw new InvalidOperationException($"Cannot discard the non-dirty session to {Connection}.");
        }

		await Transaction.LoadTypesAsync().NoSync();
        await CacheUncommittedZupAsync().NoSync();
        
        Transaction? previous = Transaction;
        Transaction = null;
        previous.Dispose();

        Transaction = await Connection.CreateTransactionAsync().NoSync();
        await LoadZupAsync().NoSync();
    }
    public async Task ReestablishAsync()
    {
        if (IsDirty)
        {
	        throw new InvalidOperationException($"Cannot reestablish the dirty session to {Connection}.");
        }

		await Transaction.LoadTypesAsync().NoSync();
        await CacheUncommittedZupAsync().NoSync();

        Transaction? previous = Transaction;
        Transaction = null;
        previous?.Dispose();

        Transaction = await Connection.CreateTransactionAsync().NoSync();
        await LoadZupAsync().NoSync();
    }

    public void Dispose()
    {
        Transaction.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Items of another transaction are resolved again through a link within the current one.
    /// </summary>
    public Task<T> RefreshAsync<T>(T item)
        where T: Item => item.Transaction == Transaction? Task.FromResult(item): Link.To(item).LazyTargetAsync(Transaction);
	
    
    /// <summary>
    /// Every IHeartbeat item found is triggered, even after one returns true; the result is true
    /// when any of them asked for a commit.
    /// </summary>
    public async Task<bool> TriggerHeartbeatAsync(ICollection<Item> beatenItems)
    {
        if (IsCommitted)
        {
            await ReestablishAsync().NoSync();
        }

        bool autoCommit = false;
        var items = await Transaction.Items.FindItemsAsync(".*", 1u).NoSync();
        foreach(var heartbeater in items.OfType<IHeartbeat>())
        {
            if (await heartbeater.TriggerHeartbeatAsync(beatenItems).NoSync())
            {
                autoCommit = true;
            }
        }

        return autoCommit;
    }
}
