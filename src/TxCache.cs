/*
 * Caches one transaction's added, updated and deleted stored items, keyed by handle value. It also
 * keeps the transaction's user, write time and highest handle. A cache is built either directly
 * from in-memory sets or by LoadAsync, which reads, decrypts, decompresses and deserializes the
 * stored transaction record. Building is timed on Mru, and each lookup touches it, so the record
 * reflects both production cost and recency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Valsadex
{
    class TxCache
    {
        public TimedMruItem Mru;
        public string UserIdentity;
        public DateTimeOffset Written;
        public readonly uint TxId;
        public string NewAdminProfile { get; private set; }
        public uint MaxHandle { get; private set; }
        /// <summary>
        /// Derived from the add count. For example, MaxHandle 110 with 10 adds gives 100, and with
        /// no adds it equals MaxHandle.
        /// </summary>
        public uint MinHandle => MaxHandle - (uint)(Adds?.Count ?? 0);
        public SortedDictionary<uint, StoredItem> Adds { get; private set; }
        public SortedDictionary<uint, StoredItem> Updates { get; private set; }
        public SortedSet<uint> Deletes { get; private set; }

        /// <summary>
        /// This constructor only sets the id and Mru. The remaining state is filled by the private
        /// LoadAsync.
        /// </summary>
        private TxCache(uint tx) {
            TxId = tx;
            Mru = new TimedMruItem();
        }

        public TxCache(string userIdentity, DateTimeOffset written, Handle newRecent,
            SortedDictionary<uint, StoredItem> additions, SortedDictionary<uint, StoredItem> updates, IEnumerable<uint> deletedHandles) 
        {
            Mru = new TimedMruItem();
            UserIdentity = userIdentity;
            Written = written;
            TxId = newRecent.TxId;
            // The assignments are run inside TimeProduction so their cost is recorded on Mru.
            Mru.TimeProduction(() => {
                MaxHandle = newRecent.Value;
                Adds = additions;
                Updates = updates;
                // Deletes stays null when no handles are given; TryLookup treats that as "not
                // deleted".
                if (deletedHandles != null) Deletes = new SortedSet<uint>(deletedHandles);
            });
        }
        public override string ToString()
            => Serializer.Serialize(new { UserIdentity, Written, TxId, MaxHandle, Mru,
                Adds = Adds?.Select(a => a.Value.Handle.Value), 
                Updates = Updates?.Select(u => u.Value.Handle.Value), 
                Deletes });
        /// <summary>
        /// Loading must finish before the cache is returned, because the private constructor leaves
        /// the sets and properties unset.
        /// </summary>
        public static async Task<TxCache> LoadAsync(uint tx, Connection connection) {
            TxCache cache = new TxCache(tx);
            await cache.LoadAsync(connection).NoSync();
            return cache;
        }
        private async Task LoadAsync(Connection connection) {
            await Mru.TimeProductionAsync(async () => {

                // read and deserialize transaction record
                var txRecord = Serializer.Deserialize<Transaction.Record>(connection.DecryptAndDecompress(await connection.storage.ReadTxAsync(TxId).NoSync(), TxId));

                // restore core properties
                UserIdentity = txRecord.UserIdentity;
                Written = txRecord.Written;
                MaxHandle = txRecord.MaxHandle;
                NewAdminProfile = txRecord.NewAdminProfile;

                // restore additions
                if (txRecord.Adds != null) {
                    Adds = new SortedDictionary<uint, StoredItem>();
                    // SortedDictionary.Add throws if the record holds two entries with the same
                    // handle value.
                    foreach (var storedItem in txRecord.Adds) Adds.Add(storedItem.Handle.Value, storedItem);
                }

                // restore updates
                if (txRecord.Updates != null) {
                    Updates = new SortedDictionary<uint, StoredItem>();
                    foreach (var storedItem in txRecord.Updates) Updates.Add(storedItem.Handle.Value, storedItem);
                }

                // restore deletes
                if (txRecord.Deletes != null) {
                    Deletes = new SortedSet<uint>();
                    foreach (var deletedHandle in txRecord.Deletes) Deletes.Add(deletedHandle);
                }
            }).NoSync();
        }
        /// <summary>
        /// Returns true with the stored item if the handle is in Adds, then Updates. Returns true
        /// with a null item if the handle is deleted. Otherwise it returns false.
        /// </summary>
        public bool TryLookup(uint handle, out StoredItem item) {
            Mru.Touch();
            // check further additions and later updates first
            if (Adds != null && Adds.TryGetValue(handle, out item)) return true;
            if (Updates != null && Updates.TryGetValue(handle, out item)) return true;
            item = null;
            // second priority is deletes which may return null item
            return Deletes?.Contains(handle) ?? false;
        }
    }
}
