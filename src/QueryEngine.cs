/*
 * Keeps one shared cache of per-transaction TxCache objects for each pair of moniker identity and
 * site id, held in a static dictionary, so engines for the same site reuse loaded transactions.
 * GetEngine registers the first engine and afterwards returns new engines on the caller's
 * connection that share the registered cache. KillEngine removes the registration. Lookups load a
 * transaction's cache on demand, and CacheTx stores a newly written transaction. ProcessAsync
 * walks the index below a parent and keeps the handles that pass the query parameters.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Valsadex;

/// <summary>
/// The idea is to cache StoredItems and avoid having to rebuild them over and over again.  Meant to
/// work with TxCache.
/// </summary>
internal class QueryEngine
{
	private static readonly ConcurrentDictionary<string, QueryEngine> engines = new();

	private ConcurrentDictionary<uint, TxCache> sharedTxCache;
	private readonly Connection connection;

	public static void KillEngine(string monikerIdentity, Guid siteId)
	{
		// The key is the identity followed by the Guid's text form.
		var key = monikerIdentity + siteId;
		if (engines.ContainsKey(key))
			lock (engines)
				engines.TryRemove(key, out _);
	}

	public static QueryEngine GetEngine(Connection connection, string monikerIdentity)
	{
		var key = monikerIdentity + connection.SiteId;
		// The lock is taken only on a miss, and the second check inside it ensures that concurrent
		// first callers register a single engine.
		if (!engines.TryGetValue(key, out var qe))
			lock (engines)
				if (!engines.TryGetValue(key, out qe))
				{
					qe = new(connection)
						 {
							 sharedTxCache = new ConcurrentDictionary<uint, TxCache>()
						 };
					engines.TryAdd(key, qe);
					return qe;
				}
		// Returned when an engine is already registered: bound to this caller's connection but
		// sharing the registered cache dictionary.
		return new(connection) {sharedTxCache = qe.sharedTxCache};
	}

	private QueryEngine(Connection connection) => this.connection = connection;

	public async Task<(bool, StoredItem)> TryLookupAsync(uint handle, uint txId)
	{
		// A zero handle or transaction id returns (false, null) without loading anything.
		if (handle < 1 || txId < 1)
			return default;
		if (!sharedTxCache.TryGetValue(txId, out var txCache))
		{
			// Loading runs outside the lock, so two callers may both load the same transaction;
			// only the first is stored, but each uses its own copy.
			txCache = await TxCache.LoadAsync(txId, connection).NoSync();
			lock (sharedTxCache)
				if (!sharedTxCache.TryGetValue(txId, out _))
					sharedTxCache.TryAdd(txId, txCache);
		}
		return (txCache.TryLookup(handle, out var item), item);
	}

	public bool TryLookup(uint handle, uint txId, out StoredItem storedItem)
	{
		// Consults only transactions already cached and never loads.
		if (sharedTxCache.TryGetValue(txId, out var txCache))
			return txCache.TryLookup(handle, out storedItem);

		storedItem = null;
		return false;
	}

	internal async Task<TxCache> GetTxAsync(uint txId)
	{
		if (!sharedTxCache.TryGetValue(txId, out var txCache))
		{
			txCache = await TxCache.LoadAsync(txId, connection).NoSync();
			lock (sharedTxCache)
				if (!sharedTxCache.TryGetValue(txId, out _))
					sharedTxCache.TryAdd(txId, txCache);
		}
		return txCache;
	}

	public void CacheTx(string userIdentity, DateTimeOffset written, Handle newRecent,
						SortedDictionary<uint, StoredItem> additions,
						SortedDictionary<uint, StoredItem> updates, IEnumerable<uint> deletedHandles)
	{
		// in most cases if anything is cached it is just the last tx
		if (sharedTxCache.Keys.Any(id => id >= newRecent.TxId))
			sharedTxCache.Clear();

		var txCache = new TxCache(userIdentity, written, newRecent, additions, updates, deletedHandles);
		lock (sharedTxCache)
			if (!sharedTxCache.ContainsKey(newRecent.TxId))
				sharedTxCache.TryAdd(newRecent.TxId, txCache);
	}

	public async Task<Handle[]> ProcessAsync(Transaction transaction, QueryParameters parameters, CancellationToken cancellation)
	{
		// An unsaved parent has no handle in the index, so the query is empty.
		if (parameters.Parent is { IsSaved: false })
			return Array.Empty<Handle>();

		var index = await transaction.GetIndexAsync().NoSync();
		var handles = new List<Handle>();
		// A null parent starts the walk from handle 0.
		foreach (var h in index.GetDescendantHandles(parameters.Parent?.Handle.Value ?? 0, parameters.Depth))
		{
			// Cancellation ends the walk and returns the handles gathered so far instead of
			// throwing.
			if (cancellation.IsCancellationRequested)
				break;
			var (found, si) = await TryLookupAsync(h.Value, h.TxId).NoSync();
			// Every handle in the index is expected to be present in its transaction's cache.
			if (!found || si is null)
				throw new BugException($"Did not find item {h}.");
			// The cheaper check on the stored form runs first, and only items that pass are
			// materialized for the second check.
			if (await parameters.IncludeStoredItemAsync(transaction, si).NoSync())
			{
				var i = await transaction.LookupStoredAsync(si).NoSync();
				if (parameters.IncludeItem(transaction, i))
					handles.Add(h);
			}
		}
		return handles.ToArray();
	}
}
