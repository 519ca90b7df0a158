/*
 * Runs a unit of work against a connection's storage. Items read are cached by handle in reads,
 * and pending changes collect in adds, updates, deletes and the two blob lists until CommitAsync
 * turns them into one new storage transaction. Commit first synchronizes with transactions
 * committed since this one's view and lets items prepare. It then begins the storage transaction
 * with retries, swaps temporary handles for real ones, serializes a Record, and validates while
 * writing it beside the new head; on failure it restores handles and rolls back the connection.
 * Lookups deserialize each stored handle once per transaction, and queries merge committed handles
 * with pending changes through CurrentQuery.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Valsadex
{
	public sealed partial class Transaction: IDisposable
	{
		/// <summary>
		/// Open transactions, newest first, guarded by lock(list): the constructor inserts at the
		/// front, Current returns the first entry, UseTx moves an entry to the front, and Dispose
		/// removes it.
		/// </summary>
		static readonly List<Transaction> list = new List<Transaction>();

		private Storage storage;
		private QueryEngine queryEngine;
		/// <summary>
		/// The committed transaction id this transaction's view reflects; null until
		/// GetInSyncWithTxAsync first needs it, and advanced by SynchronizeAsync.
		/// </summary>
		internal uint? inSyncWith;
		/// <summary>
		/// Null while open, 0 while CommitAsync is running, and the committed transaction id once
		/// done; IsCommitted and IsCommitting read these three states.
		/// </summary>
		private uint? committed;
		/// <summary>
		/// Next temporary handle value for an add, seeded by EnsureAddingInitializedAsync to the
		/// most recent stored handle value plus one.
		/// </summary>
		private uint nextAddHandle;
        private const string Invitations = nameof(Invitations);

		/// <summary>
		/// Names of invitation files uploaded by InviteAsync before commit; a failed commit deletes
		/// each one from storage and clears the list.
		/// </summary>
		[Serializer.Exclude]
        private List<string> uploadedInvitations;

		/// <summary>
		/// Pairs registered through RegisterAction, written into the Record as Act entries when the
		/// commit is serialized.
		/// </summary>
		private List<(Item Action, Item Item)> actions;
		/// <summary>
		/// Pending adds in the order they receive real handles at commit; EnsureAddedBefore moves a
		/// parent ahead of its child, and most accesses take lock(this).
		/// </summary>
		private List<Item> adds;
		private List<Item> deletes;
		/// <summary>
		/// Pending updates keyed by handle value, so updating the same item again replaces the
		/// entry rather than adding a second one.
		/// </summary>
		private Dictionary<uint, Item> updates;
        /// <summary>
        /// UpdateBlob and DeleteBlob each remove the blob from the other list, so a blob ends in
        /// whichever list was touched last.
        /// </summary>
        private List<IBlob> blobUpdates;
        private List<IBlob> blobDeletes;

		internal readonly List<ItemProxy> proxies = new List<ItemProxy>();

		public Connection Connection { get; private set; }
		/// <summary>
		/// Reads the most recent transaction id from the connection only the first time; later
		/// calls return the cached value until SynchronizeAsync moves it. After Dispose, storage
		/// and inSyncWith are both null, so the call throws InvalidOperationException.
		/// </summary>
		public async Task<uint> GetInSyncWithTxAsync()
		{
			if(!inSyncWith.HasValue)
			{
                if (storage == null)
                    throw new InvalidOperationException($"{this}.storage not initialized.");
                var mostRecent = await Connection.GetMostRecentAsync();
                inSyncWith = mostRecent.TxId;
            }

			return inSyncWith.Value;
		}
		static readonly Random random = new Random();
		/// <summary>
		/// Each use moves this transaction to the front of the list until the returned object is
		/// disposed, which moves the previous front entry back.
		/// </summary>
		public IDisposable AsCurrent => new UseTx(this);

		public static Transaction Current { get { lock(list) return list.FirstOrDefault(); } }

		/// <summary>
		/// Cache of items deserialized in this transaction, so every lookup of a stored handle
		/// returns the same Item instance.
		/// </summary>
		internal readonly SortedDictionary<Handle, Item> reads = new SortedDictionary<Handle, Item>();

		/// <summary>
		/// A new transaction becomes Current immediately by being inserted at the front of the
		/// shared list.
		/// </summary>
		internal Transaction(Connection connection)
		{
			Connection = connection;
			storage = connection.storage;
			queryEngine = connection.queryEngine;
			lock(list)
				list.Insert(0, this);
		}

		/// <summary>
		/// Opens a view of an already committed transaction: committed is set, so IsCommitted is
		/// true and each mutator fails its AssertNotCommitted check.
		/// </summary>
		internal Transaction(Connection connection, uint txId) : this(connection)
		{
			committed = inSyncWith = txId;
		}

		internal Task<TxCache> GetTxAsync(uint txId) => queryEngine.GetTxAsync(txId);

		internal async Task<TxCache> GetCreationTxAsync(Handle handle)
		{
			var txId = handle.TxId;
			uint low = 1, high = txId;	// the creation tx lies in low..high
			// Binary search for the transaction that created the handle, starting at handle.TxId
			// as the upper bound. Example: handle value 50 in tx 10; if tx 10's MinHandle is 50 or
			// more, high becomes 9 and tx 5 is tried; if tx 5's MaxHandle is below 50, low becomes
			// 6 and tx (6+9+1)/2 = 8 is tried.
			for(;;)
			{
				var tx = await GetTxAsync(txId);
				if(handle.Value <= tx.MinHandle)	// a tx adds the handles above its MinHandle up to its MaxHandle
				{
					high = txId - 1;
					txId = (low + high) / 2;
					continue;
				}
				if(tx.MaxHandle < handle.Value)
				{
					low = txId + 1;
					txId = (low + high + 1) / 2;
					continue;
				}
				return tx;
			}
		}

		/// <summary>
		/// Counts come out as 0 when the cached transaction has no adds, updates or deletes
		/// collection.
		/// </summary>
		public async Task<(DateTimeOffset Written, string UserIdentity, int Adds, int Updates, int Deletes)> GetTxHeaderAsync(uint txId)
		{
			var tx = await GetTxAsync(txId);
			return (tx.Written, tx.UserIdentity, tx.Adds?.Count ?? 0, tx.Updates?.Count ?? 0, tx.Deletes?.Count ?? 0);
		}

		/// <summary>
		/// Makes an older transaction the head again by committing a new head whose Recent is that
		/// transaction's max handle. It needs at least two transactions and a clean transaction;
		/// the valid target range is 1 to recent-1, so with recent tx 7, txId may be 1 through 6.
		/// </summary>
		public async Task RollbackToTxAsync(uint txId)
		{
			AssertNotCommitted();
			AssertAdminProfile();

			var recent = await SynchronizeAsync();
			if(recent.TxId < 2)
				throw new InvalidOperationException($"Cannot roll back {this.Connection}.");
			if(txId < 1 || recent.TxId <= txId)
				throw new ArgumentOutOfRangeException(nameof(txId), $"Cannot roll back {this.Connection} to {txId}. 1..{recent.TxId - 1} is the valid range.");
			if(IsDirty)
				throw new InvalidOperationException($"Cannot roll back {this}, which already contains changes.");

			var targetTx = await GetTxAsync(txId);
			var head = new Connection.Head
			{
				Recent = new Handle(targetTx.MaxHandle, txId),
				Written = targetTx.Written,
				Creation = this.Connection.Creation,
				IsPinned = this.Connection.IsPinned,
				SiteIdHash = this.Connection.SiteIdHash,
			};

			// Walks back from the target until some transaction recorded a non-null admin profile,
			// stopping once i reaches 0.
			var i = txId;
			while(head.AdminProfile == null && i > 0) //Latest profile may be empty string for anonymous. Null means the client-side cache is out of date.
			{
				head.AdminProfile = (await GetTxAsync(i)).NewAdminProfile;
				i--;
			}

			var headBytes = StringExtensions.CompressToByteArray(Serializer.Serialize(head), CompressionLevel.Fastest);
			if(!await storage.TxBeginAsync(txId))
				throw new InvalidOperationException($"Failed to begin a transaction on {this.Connection}.");

            // Synchronizes again after the storage transaction has begun; any commit that slipped
            // in between changes the recent handle, and the begun transaction is aborted.
            var checker = recent;
            recent = await SynchronizeAsync();
			if(checker != recent)
			{
				await storage.TxAbortAsync(txId);
                throw new InvalidOperationException($"Failed to roll back {this.Connection} because of concurrent changes.");
            }

			await storage.TxCommitAsync(txId, headBytes);
            // Marks this transaction as committed with the target id, so no further changes can be
            // made through it.
            committed = txId;
            await Connection.GetMostRecentAsync();
        }

		/// <summary>
		/// Queues an item for insertion: resolves its type, runs OnAddAsync, checks identity
		/// uniqueness, gives it a temporary handle and appends it to adds, then notifies the parent
		/// and touches Types. Synthesized items skip the committed check, so they can be added to a
		/// committed transaction.
		/// </summary>
		internal async Task<I> AddAsync<I>(I item, Item clonedFrom = null, bool noEarlyIdUniquenessCheck = false) where I: Item
		{
			if(!item.IsSynthesized)
				AssertNotCommitted();
			if(item == null)
				throw new ArgumentNullException(nameof(item));
			if(item.beingAdded)
				throw new BugException($"Cannot add {item} because it is already being added.");
			item.beingAdded = true;

            // Fixes the transaction view before the uniqueness check, which queries siblings as of
            // that transaction.
            var inSyncWithTx = await GetInSyncWithTxAsync();
			// Once the connection is initialized, an item without a type gets one found or added
			// in Types by its CLR type's full name.
			if(Connection.IsInitalized && item.ItemType == null)
				item.ItemType = await FindOrAddItemTypeAsync(item.GetType());

#pragma warning disable IDE0059
			var deferred = item.HierarchyConstraint; //This narrows the generic type constraint, `I`, to the hierarchy constraint.
#pragma warning restore IDE0059
			await item.OnAddAsync(clonedFrom);

			// Early identity checks apply only to types that are not auto-identified and only when
			// the caller allows them; CommitAsync repeats the uniqueness check during validation.
			if(!noEarlyIdUniquenessCheck && !item.ItemType.IsAutoIdentified)
			{
				if(string.IsNullOrWhiteSpace(item.Identity))
					throw new ArgumentNullException($"{item.ItemType}.{nameof(Item.Identity)}");
				else if(item.IsSaved)
					throw new ArgumentException($"Cannot add an already stored item, '{item.Identity}' in '{item.GetExtent()}'");

				await AssertIdentityUniquenessAsync(inSyncWithTx, item);
			}

			// Temporary handles continue from the most recent stored handle; with recent handle
			// 120 the first add gets temporary 121, the next 122, and CommitAsync later replaces
			// them with real handles.
			await EnsureAddingInitializedAsync();
            lock(this)
            {
                if(item.Handle.IsNull)
					item.SetTempHandle(nextAddHandle++);
				adds.Add(item);
			}
			// Clearing IsAsRead marks the item as changed; TouchTypesAsync and MoveToAsync test
			// this flag.
			item.IsAsRead = false;
			item.Transaction = this;

			var parent = item.Parent;
			if(parent != null)
			{
				// A child of a synthesized parent becomes synthesized too, which keeps it out of
				// IsDirty, DirtyItems and the serialized commit.
				if(parent.IsSynthesized)
					item.IsSynthesized = true;
				parent.OnChildAdded(item, clonedFrom);
			}

			await item.OnAddedAsync(clonedFrom);

			await TouchTypesAsync(item);

			item.beingAdded = false;
			return item;
		}

		/// <summary>
		/// When a non-synthesized item under Types changes and Types itself is still unchanged,
		/// Types is queued as an update so the commit records it. Once Types has been updated its
		/// IsAsRead is false, so later changes return a completed task.
		/// </summary>
		private Task TouchTypesAsync(Item changee)
		{
			if(!Types.IsAsRead || changee.IsSynthesized || !changee.IsUnderTypes)
				return Task.CompletedTask;

			return UpdateAsync(Types);
		}

		/// <summary>
		/// Double-checked initialization of adds: the lock makes only one caller create the list
		/// and seed nextAddHandle.
		/// </summary>
		private async Task EnsureAddingInitializedAsync()
		{
			if(adds == null)
			{
				var recent = (await Connection.GetMostRecentAsync()).Value;
				lock(this)
				{
					if(adds == null)
					{
						adds = new List<Item>();
						nextAddHandle = recent + 1;
                        // Zeroing recent flags that this call did the initialization, so only that
                        // caller re-reads the most recent handle and throws BugException if it
                        // moved in between.
                        recent = 0;
					}
				}
				if(recent == 0)
				{
					var actual = (await Connection.GetMostRecentAsync()).Value;
					if(actual + 1 != nextAddHandle)
						throw new BugException($"The {this} was not initialized correctly. The Handle of the most recent item saved is #{actual}, why was it not picked up during the call to `db.Transact()`?");
				}
			}
		}

		/// <summary>
		/// A committed transaction answers from its own transaction's index; an open one uses the
		/// connection's head index.
		/// </summary>
		internal Task<Index> GetIndexAsync()
		{
			if(IsCommitted)
				return Connection.GetCommittedTxIndexAsync(committed.Value);
			return Connection.GetHeadIndexAsync();
		}

		/// <summary>
		/// True when any non-synthesized sibling other than the item shares its identity, counting
		/// both pending and stored siblings.
		/// </summary>
		internal async Task<bool> ViolatesIdentityUniquenessAsync(Item item)
		{
            var inSyncWithTx = await GetInSyncWithTxAsync();
            return (await GetIdenticalNonSynthesizedSiblings(inSyncWithTx, item)).Any(i => i != item);
        }

        /// <summary>
        /// Turns FindsSingleItem off so CurrentQuery does not stop after the first pending match
        /// and collects every pending sibling with the identity.
        /// </summary>
        class ForIdentityUniqueness : EqualIdentity
        {
            public ForIdentityUniqueness(uint maxTx, Item parent, string identity) : base(maxTx, parent, identity) { }
            public override bool FindsSingleItem => false;
		}

        /// <summary>
        /// Merges pending siblings with the same identity from CurrentQuery with at most one stored
        /// sibling read from the index. Top-level items use parent handle value 0. Synthesized
        /// results are filtered out at the end.
        /// </summary>
        private async Task<IEnumerable<Item>> GetIdenticalNonSynthesizedSiblings(uint inSyncWithTx, Item item)
        {
			var parentHandleValue = item.Parent?.Handle.Value ?? 0;
			var identity = item.Identity;
			var query = new ForIdentityUniqueness(inSyncWithTx, item.Parent, identity);
			// toRemove holds the handles of stored items that are pending in this transaction, so
			// their stored versions are skipped in the index scan below.
			var (toInclude, toRemove) = CurrentQuery(query);
			// The index is consulted only for a view of a real transaction and when the parent is
			// the root or already saved; an unsaved parent has no stored children.
			if(inSyncWithTx > 0 && (item.Parent == null || item.Parent.IsSaved))
			{
				var index = await GetIndexAsync();
				var childHandles = index.GetChildren(parentHandleValue).Except(toRemove);
				foreach(var h in childHandles)
				{
					var s = await LookupStoredItemAsync(index.GetHandle(h));
					if(s.Identity != identity)
						continue;
					toInclude.Add(await LookupStoredAsync(s));
					// Stops after the first stored match, because one duplicate is enough to fail
					// the check.
					break;
				}
            }
            return toInclude.Where(i => !i.IsSynthesized);
        }

        private async Task AssertIdentityUniquenessAsync(uint inSyncWithTx, Item item)
        {
			var duplicates = await GetIdenticalNonSynthesizedSiblings(inSyncWithTx, item);
			if(duplicates.Any(i => i != item))
                throw new IdentityNotUniqueException(item, duplicates.Where(i => i != item));
        }

		/// <summary>
		/// Touches Types both before and after the parent changes, so moving an item into or out of
		/// Types marks Types as changed. A saved item not yet changed is then queued as an update;
		/// CommitAsync rejects an update whose parent differs from the one it was read with.
		/// </summary>
		internal async Task MoveToAsync(Item item, Item newParent)
		{
			await TouchTypesAsync(item);
			EnsureAddedBefore(item, newParent);
			item.Parent = newParent;
			await TouchTypesAsync(item);
			if(item.IsAsRead)
				await item.UpdateAsync();
		}

		/// <summary>
		/// Keeps a temporary parent ahead of its temporary child in adds, so the parent receives
		/// the lower real handle at commit. Example: adds [A, B, P] and B moves under P, giving
		/// item index 1 and parent index 2; P is removed and inserted at 1, leaving [A, P, B]. The
		/// check then repeats for P's own parent.
		/// </summary>
		private void EnsureAddedBefore(Item item, Item newParent)
		{
			if(newParent.Handle.IsTemp && item.Handle.IsTemp)
			{
				lock(this)
				{
					var itemIndex = adds.IndexOf(item);
					var parentIndex = adds.IndexOf(newParent);
					if(parentIndex > itemIndex)
					{
						adds.RemoveAt(parentIndex);
						adds.Insert(itemIndex, newParent);
						var grandParent = newParent.Parent;
						if(grandParent != null)
							EnsureAddedBefore(newParent, grandParent);
					}
				}
			}
		}

        public sealed class IdentityNotUniqueException : ValsadexException
        {
            internal IdentityNotUniqueException(Item item, IEnumerable<Item> duplicates) : base($"Only a single {duplicates.First()} can be saved in {item.Parent}.") { }
        }

        /// <summary>
        /// Base64 output can contain '/', which is replaced by '_' so the name does not read as a
        /// path separator.
        /// </summary>
        private static string InvitationFileName(string userIdentity) => userIdentity.CompressToBase64String(CompressionLevel.Optimal).Replace('/', '_');

		/// <summary>
		/// Uploads an invitation package at once, before this transaction commits, and shares it
		/// publicly; the returned package carries the share id.
		/// </summary>
		internal async Task<Invitee.Package> InviteAsync(Invitee.Information information, string firstLoginUserName)
		{
			AssertNotCommitted();
			var package = new Invitee.Package { FirstLoginUsername = firstLoginUserName, Storage = storage.GetType().Name };
            // The storage's authorized ticket is placed in the information before Encode, so the
            // encoded package contains it.
            information.TicketToWrite = storage.AuthorizedTicket;
            // The file name is recorded before the upload so that a failed commit can delete it.
            var invitationFilename = InvitationFileName(firstLoginUserName);
            (uploadedInvitations ??= new List<string>()).Add(invitationFilename);
            await storage.UploadAsync(invitationFilename, package.Encode(information, Connection), Invitations);
			var shareId = await storage.CreatePublicShareAsync(invitationFilename, Invitations);
			package.ShareId = shareId;
			return package;
		}

		/// <summary>
		/// Only a positive committed id counts as committed; 0, which means a commit is running,
		/// does not.
		/// </summary>
		public bool IsCommitted => committed.GetValueOrDefault() != 0;

		public uint CommittedTxId => committed.GetValueOrDefault();

		/// <summary>
		/// GetValueOrDefault(1) maps null to 1, so only the value 0 set by CommitAsync yields true.
		/// </summary>
		public bool IsCommitting => committed.GetValueOrDefault(1) == 0;

		private void AssertNotCommitted() { if(IsCommitted) throw new InvalidOperationException($"{this} is already committed."); }

		public void RegisterAction(Item action, Item item)
		{
			AssertNotCommitted();
			(actions ??= new List<(Item, Item)>()).Add((action, item));
		}

		internal async Task DeleteAsync(params Item[] items)
		{
			foreach(var i in items)
				await DeleteAsync(i);
		}

		/// <summary>
		/// Queues a saved item for deletion, or simply drops a temporary one from adds. Its
		/// children are deleted first, recursively, so each child lands in deletes ahead of its
		/// parent. The item must not have changed after this transaction's view.
		/// </summary>
		internal async Task DeleteAsync(Item item)
		{
			AssertNotCommitted();
			// Deleting needs inSyncWith to be set already, because items created after it must be
			// rejected.
			if(!inSyncWith.HasValue)
				throw new InvalidOperationException("Cannot delete an item as the first operation on a transaction.");
			if(item.Handle.TxId > inSyncWith.Value)
				throw new NotImplementedException("Deletion of objects updated since the transaction was created is not implemented");
			if(item.IsSynthesized && item.ReadItem != null)
				throw new InvalidOperationException($"Cannot change {item} to be synthesized.");

			await item.OnDeleteAsync();

			// A temporary item was never stored, so removing it from adds is enough and it is not
			// recorded in deletes.
			if(item.Handle.IsTemp)
			{
				lock(this)
					adds.Remove(item);
			}
			else
			{
				// Deleting the same parent and identity twice throws; a pending update of the item
				// is dropped because the delete supersedes it.
				if(deletes == null)
					deletes = new List<Item>();
				else if(deletes.Any(i => i.Parent.Handle.Value == item.Parent.Handle.Value && i.Identity == item.Identity))
					throw new ArgumentException($"'{item}' is already deleted from {item.GetExtent()}");
				updates?.Remove(item.Handle.Value);
			}

			var children = await item.FindItemsAsync();
			foreach(var i in children)
				await DeleteAsync(i);

			// Added after the recursive child deletes, so in deletes the children precede their
			// parent.
			if(!item.Handle.IsTemp)
				deletes.Add(item);
			item.IsAsRead = false;
			item.Transaction = this;
			item.Parent?.OnChildDeleted(item);

			await TouchTypesAsync(item);
		}

		/// <summary>
		/// Queues an item that was read in this transaction as an update. Its ReadItem is later
		/// compared with the new state, and it replaces both any pending delete and any earlier
		/// update entry.
		/// </summary>
		internal async Task<Item> UpdateAsync(Item item)
		{
			AssertNotCommitted();
			if(item.ReadItem == null)
				throw new ArgumentException($"Cannot update {item}, which has not been read in this transaction.");
			if(item.IsSynthesized)
				throw new InvalidOperationException($"Cannot change {item} to be synthesized.");

			await item.OnUpdateAsync();

			// Updating an item that was queued for deletion cancels the deletion.
			deletes?.Remove(item);
			updates ??= new Dictionary<uint, Item>();
			if(updates.ContainsKey(item.Handle.Value))
				updates[item.Handle.Value] = item;
			else
				updates.Add(item.Handle.Value, item);
			item.IsAsRead = false;
			item.Transaction = this;
			item.Parent?.OnChildUpdated(item);

			await TouchTypesAsync(item);

			return item;
		}
        /// <summary>
        /// The blob must already belong to a transaction and have a handle; queuing it for update
        /// withdraws a pending blob delete.
        /// </summary>
        internal void UpdateBlob(IBlob blob)
        {
			AssertNotCommitted();
			if(blob.Handle.IsNull || blob.Transaction == null)
				throw new ArgumentNullException($"Cannot update the BLOB of {blob}, which is not part of a transaction");
			(blobUpdates ??= new List<IBlob>()).Add(blob);
            blobDeletes?.Remove(blob);
        }
        /// <summary>
        /// The mirror of UpdateBlob: queuing a delete withdraws a pending update.
        /// </summary>
        internal void DeleteBlob(IBlob blob)
        {
			AssertNotCommitted();
			if(blob.Handle.IsNull || blob.Transaction == null)
				throw new ArgumentNullException($"Cannot delete the BLOB of {blob}, which is not part of a transaction");
            (blobDeletes ??= new List<IBlob>()).Add(blob);
            blobUpdates?.Remove(blob);
        }

        /// <summary>
        /// Returns an empty array when nothing was added; otherwise a snapshot taken under
        /// lock(this).
        /// </summary>
        public IReadOnlyList<Item> GetAdds(Func<Item,bool> predicate = null)
		{
			if(adds == null)
				return Array.Empty<Item>();
			Item[] array = null;
			// The copy lets the predicate run without holding the lock, and later changes to adds
			// do not affect the caller's result.
			lock(this)
				array = adds.ToArray();
			if(predicate == null)
				return array;
			var filtered = new List<Item>(array.Length);
			foreach(var i in array)
				if(predicate(i))
					filtered.Add(i);
			return filtered;
		}

		internal bool AddsContain(Item item)
		{
			if(adds == null)
				return false;
			lock(this)
				return adds.Contains(item);
		}

		/// <summary>
		/// Returns the first add the predicate accepts, or the first add when no predicate is
		/// given; null when there are none.
		/// </summary>
		internal Item FindFirstAddee(Func<Item,bool> predicate = null)
		{
			if(adds == null)
				return null;
			if(predicate == null)
				return adds.FirstOrDefault();
			lock(this)
			{
				foreach(var a in adds)
					if(predicate(a))
						return a;
			}
			return null;
		}

		internal int AddsCount => adds?.Count ?? 0;

		public IReadOnlyDictionary<uint, Item> Updates => updates;

		public IReadOnlyList<Item> Deletes => deletes;

		public IEnumerable<(Item Action, Item Item)> Actions => actions;

		/// <summary>
		/// Yields non-synthesized adds, then updates, then deletes; pending blob changes are not
		/// included.
		/// </summary>
		public IEnumerable<Item> DirtyItems
		{
			get
			{
				foreach(var i in GetAdds(i => !i.IsSynthesized))
					yield return i;
				if(updates != null)
					foreach(var i in updates.Values)
						yield return i;
				if(deletes != null)
					foreach(var i in deletes)
						yield return i;
			}
		}

		/// <summary>
		/// Synthesized adds do not count, but blob changes do; a transaction holding only
		/// synthesized adds is clean, and CommitAsync then throws because there is nothing to
		/// commit.
		/// </summary>
		public bool IsDirty
		{
			get
			{
				if(adds != null)
				{
					lock(this)
						if(adds.Any(a => !a.IsSynthesized))
							return true;
				}
				return updates?.Any() == true
					|| deletes?.Any() == true
					|| blobUpdates?.Any() == true
					|| blobDeletes?.Any() == true;
			}
		}

		/// <summary>
		/// Yields matching read items not queued for deletion, then matching updates, then matching
		/// adds.
		/// </summary>
		public IEnumerable<T> GetLoadedItems<T>(Func<T,bool> predicate) where T: Item
		{
			if(Reads != null)
			{
				foreach(var i in Reads.Values.OfType<T>().Where(predicate).Except(Deletes?.OfType<T>() ?? Array.Empty<T>()))
					yield return i;
			}
			if(Updates != null)
			{
				foreach(var i in Updates.Values.OfType<T>().Where(predicate))
					yield return i;
			}
			if(adds != null)
			{
				foreach(var i in GetAdds(a => a is T t && predicate(t)))
					yield return (T)i;
			}
		}

		/// <summary>
		/// Passes 0 so that no read item is exempt from the update conflict check.
		/// </summary>
		public Task<Handle> SynchronizeAsync() => SynchronizeAsync(0);

		/// <summary>
		/// Moves the view to the most recent transaction, checking every transaction committed in
		/// between for deletes or updates of items read here. Types marked NoReadIsolation are not
		/// checked. Example: in sync with 5 and recent 8, transactions 6, 7 and 8 are examined, and
		/// any conflict throws NotSupportedException.
		/// </summary>
		private async Task<Handle> SynchronizeAsync(uint handleValueOfItemThatIsOkToUpdate)
		{
			AssertNotCommitted();
			// A view that was never set counts as 0, so every committed transaction is newer.
			var inSyncTx = inSyncWith.GetValueOrDefault();
			var recent = await Connection.GetMostRecentAsync();
			if(recent.TxId < inSyncTx)
				throw new InvalidOperationException($"Cannot synchronize '{this}' to an earlier transaction, '{recent.TxId}'");

			if(recent.TxId == inSyncTx)
				return recent;

			// Captured before inSyncWith changes, so conflict messages name the transaction as it
			// was before synchronizing.
			var goingInAs = ToString();

			// inSyncWith moves before the conflict checks run, so it stays moved even when a check
			// throws.
			inSyncWith = recent.TxId;

			// Only reads of isolated types can conflict. When no such read exists but updates or
			// deletes are pending, BugException is thrown, because an update needs a prior read.
			var potentialReadConflicts = reads.Where(r => !r.Value.ItemType.NoReadIsolation);
			if(potentialReadConflicts.Any())
			{
				await Connection.GetHeadIndexAsync();
				for(var newerTx = inSyncTx + 1; newerTx <= recent.TxId; newerTx++)
				{
					var cache = await GetTxAsync(newerTx);
					if(cache.Deletes != null)
					{
						var invalidRead = potentialReadConflicts.Where(r => cache.Deletes.Contains(r.Key.Value));
						if(invalidRead.Any())
						{
							throw new NotSupportedException($"Cannot synchronize '{goingInAs}' to '{recent.TxId}', " +
								$"because these read items have been deleted in '{newerTx}': {Serializer.Serialize(invalidRead.Select(r => r.Value.GetExtendedIdentity()))}");
						}
					}
					if(cache.Updates != null)
					{
						var updatedAggregates = new HashSet<Aggregate>();
						// An Aggregate updated in a newer transaction is tolerated the first time
						// it is seen in that transaction and collected, as is the one handle the
						// caller allows; any other updated read is a conflict.
						var invalidRead = potentialReadConflicts.Where(r =>
						{
							if(cache.Updates.ContainsKey(r.Key.Value))
							{
								if(r.Value is Aggregate a && updatedAggregates.Add(a))
									return false;
								return r.Key.Value != handleValueOfItemThatIsOkToUpdate;
							}
							return false;
						});
						if(invalidRead.Any())
						{
							throw new NotSupportedException($"Cannot synchronize '{goingInAs}' to '{recent.TxId}', " +
								$"because these read items have been updated in '{newerTx}': {Serializer.Serialize(invalidRead.Select(r => r.Value.GetExtendedIdentity()))}");
						}

						// Each tolerated aggregate is prepared again for update, since its stored
						// state has moved on.
						if(updatedAggregates.Any())
							foreach(var a in updatedAggregates)
								await a.OnPrepareCommitAsync(Item.Operations.Update);
                    }
				}
			}
			else if(updates != null || deletes != null)
				throw new BugException($"{this}: Updates and deletes should not exist without reads.");

			return recent;
		}

		internal Task LoadTypesAsync() => Connection.LoadTypesAsync(Types);

		/// <summary>
		/// Commits all pending changes as one new storage transaction and returns how many begin
		/// attempts it took. Order matters: prepare items, begin, assign handles, serialize, then
		/// validate, write and commit the head. A failure before the head commit rolls back and
		/// restores handles; a failure after the storage commit disposes the transaction.
		/// </summary>
		public async Task<int> CommitAsync()
		{
			AssertNotCommitted();
			NotificationHub.Debug(StringExtensions.With("committing {0}", this));

			if(!IsDirty)
				throw new InvalidOperationException($"Nothing to commit for {this}.");

			// Marks the commit as running; IsCommitted stays false, so UpdateAsync still works
			// when validation converts an add into an update.
			committed = 0;

			// The first guess at the new transaction id; it is recomputed after the storage
			// transaction begins.
			var recent = await SynchronizeAsync();
			var newTx = recent.TxId + 1;
			byte[] headBytes = null;
			byte[] txBytes = null;
			List<StoredItem> newUpdates = null;
			List<StoredItem> newAdds = null;
			List<uint> deletedHandles = null;
			DateTimeOffset written = default;
			Handle newRecent = default;
			var attempts = 0;

			// Builds the Record for newTx from the pending changes. It must run after real handles
			// are assigned, because it reads item handles and newRecent.
			async Task<byte[]> SerializeRecordAsync()
			{
				if(updates != null)
				{
					newUpdates = new List<StoredItem>();
					foreach(var u in updates.Values)
					{
						var su = Serialize(newTx, u);
						// An update whose parent differs from the one it was read with is rejected
						// here.
						if(su.Parent.Value != u.ReadItem.Parent.Value)
							throw new ArgumentException($"Changing the parent of an item is not supported. Attempted to move '{u.ReadItem.Identity}' " +
								$"from {u.ReadItem.Parent} to {su.Parent}");
						newUpdates.Add(su);
					}
				}
				if(deletes != null)
				{
					// Deletes are recorded by handle value only; each deleted item's handle keeps
					// its value but gets transaction 0.
					deletedHandles = deletes.Select(d => d.Handle.Value).ToList();
					foreach(var r in deletes)
						r.Handle = new Handle(r.Handle.Value, 0);
				}
				if(adds != null)
				{
					newAdds = new List<StoredItem>();
					foreach(var a in adds.Where(a => !a.IsSynthesized))
					{
						// Auto-incremented types receive their identity only now, once the target
						// transaction id is known.
						if(a.ItemType?.IsAutoIncremented == true)
							await AutoIncrementedItemIdAsync(a, newTx);
						var sa = Serialize(newTx, a);
						newAdds.Add(sa);
					}
				}

				var writer = Connection.User.Identity;
				// The record's max handle is newRecent's value, the highest handle the commit
				// assigns.
				var record = new Record(writer, newRecent.Value, newAdds, newUpdates, deletedHandles, actions?.Select(a => new Record.Act(a.Action, a.Item)).ToList(), newAdminProfile);
				written = record.Written;
				return Connection.CompressAndEncrypt(Serializer.Serialize(record), newTx);
			}

			// Checks the commit against the synchronized state and runs commit hooks. It runs
			// alongside the record write after the record bytes were produced, and any exception
			// fails the WhenAll and leads to rollback.
			async Task ValidateAsync()
			{
				var index = await GetIndexAsync();
				if(deletes != null)
				{
					foreach(var deletee in deletes)
					{
						// An item cannot be deleted while anything links to it: stored linkers
						// come from the index minus items changed here, and pending linkers come
						// from CurrentQuery.
						var (linkers, toRemove) = CurrentQuery(new QueryLinks(recent.TxId, null, deletee, uint.MaxValue, null));
						var storedLinkers = index.GetIncomingLinks(deletee.Handle.Value).Except(toRemove);
						linkers = linkers.Where(i => !i.IsSynthesized).ToList();
						if(!storedLinkers.Any() && !linkers.Any())
							continue;
						var stored = new List<Item>();
						foreach(var h in storedLinkers.Select(l => index.GetHandle(l)))
							stored.Add(await LookupStoredAsync(h));
						var all = stored.Concat(linkers);
						throw new InvalidOperationException(all.Count() != 1
							? $"Cannot delete {deletee} under {deletee.GetExtent()} because these {all.Count()} items link to it: " + $"[ {string.Join(", ", all.Select(i => i.ToString()))} ]."
							: $"Cannot delete {deletee} under {deletee.GetExtent()} because {all.First()} links to it.");
					}
				}

				if(adds != null)
				{
					// An add of a NoConcurrencyCheck type that meets an identical stored sibling
					// is removed from adds and turned into an update of that sibling by borrowing
					// its ReadItem.
					var noConcurrencyCheckAdds = adds.Where(a => a.ItemType.NoConcurrencyCheck).ToArray();
					for(int i = 0; i < noConcurrencyCheckAdds.Length; i++)
					{
						var a = noConcurrencyCheckAdds[i];
						var identical = (await GetIdenticalNonSynthesizedSiblings(recent.TxId, a) as IList<Item>)?.FirstOrDefault(i => i != a);
						if(identical != null)
						{
							lock(this)
								adds.Remove(a);
							a.ReadItem = identical.ReadItem;
							await UpdateAsync(a);
						}
					}
				}

				if(adds != null || updates != null)
				{
					// Every non-synthesized add and every update gets an identity check where its
					// type needs one, and may not link to a deleted item.
					var checkIdenticalAdds = (adds?.Where(a => !a.IsSynthesized)).Chain(updates?.Select(u => u.Value));
					foreach(var a in checkIdenticalAdds)
					{
						if(!a.ItemType.IsAutoIdentified)
							await AssertIdentityUniquenessAsync(recent.TxId, a);
						foreach(var link in a.Links)
						{
							if(link.Target?.IsDeleted == true)
								throw new InvalidOperationException($"Cannot save {a} with a link to deleted {link.Target}");
						}
					}
				}

				if(adds != null)
					foreach(var a in adds)
						await a.OnCommitAddAsync();
				if(updates != null)
					foreach(var u in updates)
						u.Value.OnCommitUpdate();
			}

			try
			{
				// Preparation can queue further adds, updates or deletes, so it loops until a pass
				// finds nothing new; the prepared set ensures each item is prepared once.
				var prepared = new HashSet<Item>();
				var toAdd = adds?.ToArray() ?? Array.Empty<Item>();
				var toUpdate = updates?.Values.ToArray() ?? Array.Empty<Item>();
				var toDelete = deletes?.ToArray() ?? Array.Empty<Item>();
				do
				{
					foreach(var x in toAdd)
					{
						x.ValidateLinks();
						await x.OnPrepareCommitAsync(Item.Operations.Add);
						prepared.Add(x);
					}
					foreach(var x in toUpdate)
					{
						x.ValidateLinks();
						await x.OnPrepareCommitAsync(Item.Operations.Update);
						prepared.Add(x);
					}
					foreach(var x in toDelete)
					{
						await x.OnPrepareCommitAsync(Item.Operations.Delete);
						prepared.Add(x);
					}
					toAdd = adds?.Except(prepared).ToArray() ?? Array.Empty<Item>();
					toUpdate = updates?.Values.Except(prepared).ToArray() ?? Array.Empty<Item>();
					toDelete = deletes?.Except(prepared).ToArray() ?? Array.Empty<Item>();
				}
				while(toAdd.Any() || toUpdate.Any() || toDelete.Any());

				// Retries beginning the storage transaction while it reports failure,
				// re-synchronizing each time so newTx follows the latest commit. It throws after
				// 41 failed attempts. The delay is 800 ms plus a random share of 800 × ((attempts
				// + 8) / 10) in integer math: 800 to 1599 ms for attempts 2 to 11, then 800 to
				// 2399 ms from attempt 12.
				attempts = 1;
				while(!await storage.TxBeginAsync(newTx))
				{
					if(attempts++ > 40)
						throw new InvalidOperationException($"Failed to begin tx on {this} after {attempts} attempts.");
					await Task.Delay(800 + random.Next((attempts + 8) / 10 * 800));
					recent = await SynchronizeAsync();
					newTx = recent.TxId + 1;
				}

				// Re-synchronizes once the storage transaction is held, so the handles assigned
				// below continue from the true most recent handle.
				recent = await SynchronizeAsync();
				var maxHandle = recent.Value;
				newTx = recent.TxId + 1;
				if(adds != null)
				{
					lock(this)
					{
						// Real handles are consecutive from the most recent value in adds order.
						// Example: recent handle 120 in tx 9 gives newTx 10, two adds become 121
						// and 122, and newRecent is 122 in tx 10.
						foreach(var a in adds.Where(a => !a.IsSynthesized))
							a.Handle = new Handle(++maxHandle, newTx);
					}
				}
				newRecent = new Handle(maxHandle, newTx);
				// Updates keep their handle value but move to the new transaction id.
				if(updates != null)
					foreach(var u in updates.Values)
						u.Handle = new Handle(u.Handle.Value, newTx);

				var recordBytes = await SerializeRecordAsync();

				byte[] serializedHead = null;
				var head = new Connection.Head
				{
					Recent = newRecent,
					Written = DateTimeOffset.UtcNow,
					Creation = Connection.Creation,
					IsPinned = Connection.IsPinned,
					SiteIdHash = Connection.SiteIdHash,
					AdminProfile = AdminProfile,
				};
				// Validation, the record write and head serialization run concurrently;
				// serializedHead is assigned inside the background task.
				await Task.WhenAll(
					ValidateAsync(),
					storage.TxWriteAsync(newTx, recordBytes),
					Task.Run(() => serializedHead = StringExtensions.CompressToByteArray(Serializer.Serialize(head), CompressionLevel.Fastest))
				);
				(await GetIndexAsync()).Increment(this);
				// headBytes and txBytes are assigned only after the connection commit returns, and
				// their presence tells RollbackAsync how far the commit got.
				txBytes = await Connection.CommitAsync(head, serializedHead);
				headBytes = serializedHead;
				Connection.ConfirmCommit(headBytes, txBytes);
			}
			catch(Exception ex)
			{
				// Rolls back the connection, then undoes the handle changes: adds keep their
				// assigned value but get transaction 0, and updates return to the handles they
				// were read with.
				await Connection.RollbackAsync(newTx, headBytes != null, txBytes != null);
				if(adds != null)
					foreach(var a in adds.Where(a => !a.IsSynthesized))
						a.Handle = new Handle(a.Handle.Value, 0);
				if(updates != null)
					foreach(var u in updates.Values)
						u.Handle = u.ReadItem.Handle;
				// Clearing committed reopens the transaction, so the caller can change it and
				// commit again.
				committed = null;
				if(blobUpdates != null)
					foreach(var b in blobUpdates)
						BlobExtensions.DisposeBlobContent(b);
				// Invitations uploaded for this transaction are deleted, and the list is cleared.
				if(uploadedInvitations != null)
				{
					foreach(var invitation in uploadedInvitations)
						await storage.TryDeleteBlobAsync(invitation, Invitations);
					uploadedInvitations = null;
				}
				// An AggregateException from the concurrent tasks is unwrapped to its first inner
				// exception.
				if(ex is AggregateException aggregate)
					throw TaskExtensions.GetFirstInner(aggregate);
				throw;
			}
			finally
			{
				// Runs on success and on failure, for every non-synthesized add, update and
				// delete.
				foreach(var x in (adds?.Where(a => !a.IsSynthesized)).Chain(updates?.Values).Chain(deletes))
					x.AfterCommit();
			}

			// Runs after the storage commit has succeeded; a failure here disposes the transaction
			// instead of rolling back.
			try
			{
				if(blobUpdates != null)
				{
					foreach(var blob in blobUpdates)
					{
						// A blob whose own item is being deleted has its content disposed rather
						// than saved.
						if(deletes != null && deletes.Any(i => (object)i == blob))
							BlobExtensions.DisposeBlobContent(blob);
						else
							await BlobExtensions.SaveBlobAsync(this, blob);
					}
				}
				// Blob deletes include deleted items that are themselves blobs, with duplicates
				// removed.
				foreach(var blob in blobDeletes.Chain(deletes?.OfType<IBlob>()).Distinct())
					await BlobExtensions.DeleteBlobAsync(this, blob);

				var newAddsMap = new SortedDictionary<uint,StoredItem>();
				if(newAdds != null)
					foreach(var a in newAdds)
						newAddsMap.Add(a.Handle.Value, a);

				var newUpdatesMap = new SortedDictionary<uint,StoredItem>();
				if(newUpdates != null)
					foreach(var u in newUpdates)
						newUpdatesMap.Add(u.Handle.Value, u);

				// Caches the new transaction in the query engine so later lookups find its stored
				// items without reading storage.
				queryEngine.CacheTx(Connection.UserIdentity, written, newRecent, newAddsMap, newUpdatesMap, deletedHandles);

				// Each update and add gets the freshly stored item as its ReadItem, so a later
				// update in another commit compares against the committed state.
				if(updates != null)
					foreach(var up in updates.Values)
						up.ReadItem = newUpdatesMap[up.Handle.Value];
				if(adds != null)
					foreach(var a in adds.Where(a => !a.IsSynthesized))
						a.ReadItem = newAddsMap[a.Handle.Value];
			}
			catch(Exception)
			{
				Dispose();
				throw;
			}
			// Set last, so IsCommitted becomes true only after caching and ReadItem refresh have
			// succeeded.
			committed = newRecent.TxId;

			return attempts;
		}

		/// <summary>
		/// Kept on the Connection, so the cache of last identities per parent handle value is
		/// shared by its transactions.
		/// </summary>
		private Dictionary<uint, (uint inTx, string identity)> AutoIncrementedLastIds
            { get => Connection.AutoIncrementedLastIds; set => Connection.AutoIncrementedLastIds = value; }

		/// <summary>
		/// Gives an auto-incremented item the identity after the last one used under its parent. A
		/// cache entry from the same newTx lets several adds in one commit increment without
		/// scanning. Otherwise it scans back from newTx-1 to the cached transaction or the parent's
		/// creation transaction, taking the highest-handle auto-incremented sibling added in the
		/// first transaction that has one.
		/// </summary>
		private async Task AutoIncrementedItemIdAsync(Item item, uint newTx)
		{
			AutoIncrementedLastIds ??= new Dictionary<uint, (uint inTx, string identity)>();
			var parentKey = item.Parent.Handle.Value;
			var minTx = item.Parent.Handle.TxId;
			if(AutoIncrementedLastIds.TryGetValue(parentKey, out var lastInTx))
			{
				if(lastInTx.inTx == newTx)
				{
					item.ItemType.AutoIncrementIdentity(item, lastInTx.identity);
					AutoIncrementedLastIds[parentKey] = (newTx, item.Identity);
					return;
				}
				// A cache entry from an earlier transaction narrows the backward scan to start no
				// further back than that transaction.
				minTx = lastInTx.inTx;
				AutoIncrementedLastIds.Remove(parentKey); //As we go back in the transaction timeline, the cache entry for this parent must not be updated again.
			}
			for(var txId = newTx - 1; txId >= minTx; txId--)
			{
				var txCache = await GetTxAsync(txId);
				if(txCache.Adds != null)
				{
					// Siblings are ordered by handle, so the last auto-incremented one in the loop
					// is the most recent in that transaction.
					var toBeAdded = txCache.Adds.Where(i => i.Value.Parent.Value == parentKey).OrderBy(i => i.Key).Select(i => i.Value).ToList();
					StoredItem lastAutoIncrementedStoredSibling = null;
					foreach(var s in toBeAdded)
					{
						var storedItemType = await LookupStoredAsync<StorableType>(s.Type);
						if(!storedItemType.IsAutoIncremented)
							continue;
						lastAutoIncrementedStoredSibling = s;
					}
					if(lastAutoIncrementedStoredSibling != null)
					{
						item.ItemType.AutoIncrementIdentity(item, lastAutoIncrementedStoredSibling.Identity);
						AutoIncrementedLastIds.Add(parentKey, (newTx, item.Identity));
						return;
					}
				}
			}
			//Not found:
			item.ItemType.AutoIncrementIdentity(item, null);
			// With no earlier sibling found, the type is given null as the previous identity, and
			// the result is cached for newTx.
			AutoIncrementedLastIds.Add(parentKey, (newTx, item.Identity));
		}

		/// <summary>
		/// Builds the stored form of an item for newTx: same handle value, the parent's handle or
		/// Handle.Null for top-level, serialized identity and content, type handle, and no
		/// transaction history.
		/// </summary>
		static StoredItem Serialize(uint newTx, Item update) => new StoredItem(new Handle(update.Handle.Value, newTx), update.Parent?.Handle ?? Handle.Null,
			update.IdentitySerialize(), update.ItemType.Handle, update.ContentSerialize(), StoredItem.TxHistory.Null);

		/// <summary>
		/// Only the first call does the work, because list.Remove fails on later calls. Items in
		/// adds, reads, updates and deletes are detached, and the connection, storage and engine
		/// references are cleared, so later operations fail.
		/// </summary>
		public void Dispose()
		{
			lock(list)
				if(!list.Remove(this))
					return;
			lock(this)
				Do.ForAll((Item i) => i.Transaction = null, adds);
			Action<Item> detachItem = i => i.Transaction = null;
			Do.ForAll(detachItem, reads.Values, updates?.Values, deletes);
			Connection = null;
			storage = null;
			queryEngine = null;
			inSyncWith = null;
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// A dirty transaction in sync with 12 prints '*', the connection, then ' #12', with '
		/// committed N' appended once committed.
		/// </summary>
		public override string ToString() =>
			$"{(IsDirty ? '*'.ToString() : string.Empty)}{Connection} #{inSyncWith}{(committed.HasValue && committed.Value > 0 ? $" committed {committed.Value}" : string.Empty)}";

		public IReadOnlyDictionary<Handle,Item> Reads => reads;
		/// <summary>
		/// These are populated by PrefetchItemsAsync; their properties throw BugException when read
		/// before that.
		/// </summary>
		Container types;
		Container security;
		StorableType typeTypeItem;
		StorableType proxyTypeItem;
		Container items;
		Container links;
		Metadata metadata;
		/// <summary>
		/// Set by SetAdminProfileAsync and written both into the Record and, through AdminProfile,
		/// into the new head.
		/// </summary>
		string newAdminProfile;

		/// <summary>
		/// CallerMemberName supplies the property name, so the message tells which pre-fetched item
		/// is missing.
		/// </summary>
		T AssertNotNull<T>(T item, [CallerMemberName] string name = null) where T: Item
		{
			if(item == null)
				throw new BugException($"Failed to pre-fetch '{this}'.{name}.");
			return item;
		}

		public Container Types { get => AssertNotNull(types); internal set => types = value; }
		public Container Security { get => AssertNotNull(security); private set => security = value; }
		internal StorableType TypeTypeItem { get => AssertNotNull(typeTypeItem); set => typeTypeItem = value; }
		internal StorableType ProxyTypeItem { get => AssertNotNull(proxyTypeItem); private set => proxyTypeItem = value; }
		public Container Items { get => AssertNotNull(items); private set => items = value; }
		public Container Links { get => AssertNotNull(links); private set => links = value; }
		public Metadata Metadata { get => AssertNotNull(metadata); private set => metadata = value; }

		/// <summary>
		/// Loads the built-in containers and types this transaction relies on, and must run before
		/// Types, Security, Items, Links or Metadata are used.
		/// </summary>
		internal async Task PrefetchItemsAsync()
		{
			Types = await GetAsync<Container>(null, nameof(Types));
			if(Connection.IsInitalized && Connection.TypesCache != null)
			{
				// Reusing the connection's cached types requires its first entry to be the Types
				// container with the same handle as the stored one; otherwise it throws.
				if(Connection.TypesCache[0].Handle != Types.Handle)
					throw new Exception("Types were updated - need to reconnect");
				Types = (Container)Connection.TypesCache[0];
				foreach(var t in Connection.TypesCache)
				{
					// Saved cached types are seeded into reads, and synthesized ones are re-added
					// here with fresh temporary handles.
					if(t.IsSaved)
						reads[t.Handle] = t;
					else if(t.IsSynthesized)
					{
						await EnsureAddingInitializedAsync();
						t.SetTempHandle(nextAddHandle++);
						adds.Add(t);
					}
					t.OverrideTransaction(this);
				}
			}
			TypeTypeItem = await Types.GetAsync<StorableType>(typeof(StorableType).FullName);
			// The result is discarded; GetAsync throws KeyNotFoundException if the Container type
			// is missing.
			await Types.GetAsync<StorableType>(typeof(Container).FullName);
			ProxyTypeItem = await Types.GetAsync<StorableType>(typeof(ItemProxy).FullName);
			// Top-level containers are assigned by identity; any other identity is ignored.
			foreach(var t in await GetTopLevelContainersAsync())
			{
				switch(t.Identity)
				{
				case nameof(Security): Security = t; break;
				case nameof(Items): Items = t; break;
				case nameof(Links): Links = t; break;
				case nameof(Metadata): Metadata = (Metadata)t; break;
				}
			}
		}

		public async Task<IEnumerable<Container>> GetTopLevelContainersAsync()
		{
            var inSyncWithTx = await GetInSyncWithTxAsync();

            // Queries under the root as of this transaction's view and keeps only Container
            // instances.
            return (await QueryAsync(new QueryIdentity(inSyncWithTx, null, ".*")))
				.Where(i => i is Container).Cast<Container>();
		}

		public void AssertAdminProfile() => Connection.AssertAdminProfile();

		/// <summary>
		/// Admin-only; Await blocks until the Types update has been queued.
		/// </summary>
		public void UpdateTypesPermissions(List<PermissionExpression> permissionExpressions)
		{
			Connection.AssertAdminProfile();
			Types.PermissionExpressions = permissionExpressions;
			UpdateAsync(Types).Await();
		}

		public void UpdateSecurityPermissions(List<PermissionExpression> permissionExpressions)
		{
			Connection.AssertAdminProfile();
			Security.PermissionExpressions = permissionExpressions;
			UpdateAsync(Security).Await();
		}

		public void UpdateItemsPermissions(List<PermissionExpression> permissionExpressions)
		{
			Connection.AssertAdminProfile();
			Items.PermissionExpressions = permissionExpressions;
			UpdateAsync(Items).Await();
		}

		/// <summary>
		/// The profile is only recorded here and takes effect when the transaction commits.
		/// </summary>
		public async Task SetAdminProfileAsync(string profile)
		{
			await Security.GetAsync<Profile>(profile); //Ensures that the new profile exists. Throws an exception if it doesn't.
			AssertNotCommitted();
			Connection.AssertAdminProfile();
			newAdminProfile = profile;
		}
		/// <summary>
		/// A pending profile set in this transaction wins over the connection's current one.
		/// </summary>
		public string AdminProfile => newAdminProfile ?? Connection.AdminProfile;

		/// <summary>
		/// A new item type lives under Types and has TypeTypeItem as its own type.
		/// </summary>
		Task<StorableType> AddItemTypeAsync(Type type) => AddAsync(new StorableType(type, Types, TypeTypeItem), null);
		public Task<StorableType> AddItemTypeAsync<T>() where T: Item, new() => AddItemTypeAsync(typeof(T));
		public Task<StorableType> FindOrAddItemTypeAsync<T>() where T: Item, new() => FindOrAddItemTypeAsync(typeof(T));
		/// <summary>
		/// Looks the type up by its CLR full name under Types and adds it only when missing.
		/// </summary>
		public async Task<StorableType> FindOrAddItemTypeAsync(Type itemType) => await Types.FindAsync<StorableType>(itemType.FullName) ?? await AddItemTypeAsync(itemType);
		public Task<StorableType> GetItemTypeAsync<T>() where T: Item, new() => Types.GetAsync<StorableType>(typeof(T).FullName);
		public Task<EnumType<E>> AddEnumTypeAsync<E>() where E: Enum, new() => Types.AddAsync(new EnumType<E>());

		/// <summary>
		/// Only non-Item types are accepted; they are stored as the Storable&lt;T&gt; wrapper type.
		/// </summary>
		public Task<StorableType> AddStorableTypeAsync<T>()
		{
			if(typeof(Item).GetTypeInfo().IsAssignableFrom(typeof(T).GetTypeInfo()))
				throw new ArgumentException("Cannot create a storable from '" + typeof(T).Name + "', because it is an Item");
			return AddItemTypeAsync(typeof(Storable<T>));
		}

		public Task<C> AddTopLevelContainerAsync<C>(string name, List<PermissionExpression> permissionExpressions = null) where C: Container, new()
		{
			Connection.AssertAdminProfile();
			// When no permissions are given, the container takes the permission expressions of
			// Types.
			var c = new C { Name = name, PermissionExpressions = permissionExpressions ?? Types.PermissionExpressions };
			return AddAsync(c, null);
		}

		public Task<Container> FindTopLevelContainerAsync(string name) => FindAsync<Container>(null, name);
		public Task<C> FindTopLevelContainerAsync<C>(string name) where C: Container, new() => FindAsync<C>(null, name);
		public Task<Container> GetTopLevelContainerAsync(string name) => GetAsync<Container>(null, name);
		public Task<C> GetTopLevelContainerAsync<C>(string name) where C: Container, new() => GetAsync<C>(null, name);

		/// <summary>
		/// Admin-only, and only for containers without a parent.
		/// </summary>
		public void UpdateTopLevelContainer(Container container)
		{
			if(container.Parent != null)
				throw new ArgumentException($"The {container} is not top-level.");
			Connection.AssertAdminProfile();
			UpdateAsync(container).Await();
		}

		/// <summary>
		/// Returns null for a temporary handle and for a handle the query engine cannot find;
		/// otherwise the instance from reads or a newly deserialized T. A cached item of another
		/// type throws InvalidCastException.
		/// </summary>
		internal async Task<T> LookupStoredAsync<T>(Handle handle) where T: Item, new()
		{
			if(handle.IsTemp)
				return null;
			if(reads.TryGetValue(handle, out Item item))
				return (T)item;
			var readItem = await LookupStoredItemAsync(handle);
			if(readItem == null) return null;
			return await LookupStoredAsync<T>(readItem);
		}

		private async Task<T> LookupStoredAsync<T>(StoredItem storedItem) where T: Item, new()
		{
			if(reads.TryGetValue(storedItem.Handle, out Item item))
				return (T)item;

			var fetched = new T();
			fetched.Deserialize(storedItem, this);
			// Registered in reads before its type and parent are looked up, so a nested lookup of
			// the same handle returns this instance instead of deserializing it again.
			reads.Add(fetched.Handle, fetched);

			fetched.ItemType = await LookupTypeAsync(storedItem);
			var parent = await LookupStoredAsync(storedItem.Parent); //Is not cached as it is likely small and used later regardless
			if(parent != null)
				fetched.Parent = parent;

			await fetched.OnReadAsync();
			fetched.Parent?.OnChildRead(fetched);
			fetched.IsAsRead = true;
			return fetched;
		}

		/// <summary>
		/// Types stored under handles below the connection's InitialCountOfItems are deserialized
		/// directly as StorableType; others go through the general lookup, which builds the class
		/// from the stored type.
		/// </summary>
		internal async Task<StorableType> LookupTypeAsync(StoredItem storedItem)
		{
			var t = await LookupStoredItemAsync(storedItem.Type);
			if(t.Parent.Value < Connection.InitialCountOfItems)
				return await LookupStoredAsync<StorableType>(t);
			return (StorableType)await LookupStoredAsync(t);
		}

		/// <summary>
		/// Synchronous counterpart that works only when the type is already in reads, and throws
		/// otherwise.
		/// </summary>
		internal StorableType LookupType(StoredItem storedItem)
		{
			var t = LookupStoredItem(storedItem.Type);
			if(reads.TryGetValue(t.Handle, out Item item))
				return (StorableType)item;
			throw new ArgumentException($"The type of {storedItem}, {t} is not cached.");
		}

		internal async Task<Item> LookupStoredAsync(Handle handle)
		{
			if(handle.IsTemp)
				return null;
			if(reads.TryGetValue(handle, out Item item))
				return item;
			var readItem = await LookupStoredItemAsync(handle);
			if(readItem == null) return null;
			return await LookupStoredAsync(readItem);
		}

		/// <summary>
		/// Deserializes a stored item once per transaction, resolving its type and parent first.
		/// </summary>
		internal async Task<Item> LookupStoredAsync(StoredItem readItem)
		{
			if(reads.TryGetValue(readItem.Handle, out Item item))
				return item;

			var st = await LookupTypeAsync(readItem);
			// reads is re-checked after each await because resolving the type or the parent can
			// itself read this handle; adding it twice to the dictionary would throw.
			if(reads.TryGetValue(readItem.Handle, out item))
				return item;

			var parent = await LookupStoredAsync(readItem.Parent); //Is not cached as it is likely small and used later regardless
			if(reads.TryGetValue(readItem.Handle, out item))
				return item;

			var i = Item.DeserializeItem(readItem, st, this);
			if(parent != null)
				i.Parent = parent;
			reads.Add(i.Handle, i);

			await i.OnReadAsync();
			i.Parent?.OnChildRead(i);
			i.IsAsRead = true;
			return i;
		}

		public Task<StorableType> TypeOfAsync<I>() where I: Item => TypeOfAsync(typeof(I));
		public Task<StorableType> TypeOfAsync(Type itemType) => Types.FindAsync<StorableType>(itemType.FullName);
		public Task<StorableType> TypeOfEnumAsync(Type enumType) => Types.FindAsync<StorableType>(enumType.FullName);
		public Task<EnumType<E>> TypeOfEnumAsync<E>() where E: Enum, new() => Types.FindAsync<EnumType<E>>(typeof(E).FullName);

		/// <summary>
		/// Returns committed matches and pending matches ordered by handle value, followed by
		/// unsaved adds in their add order.
		/// </summary>
		internal async Task<IEnumerable<Item>> QueryAsync(QueryParameters parameters)
		{
			var sorted = new SortedDictionary<uint, Item>();
			var defers = new List<Item>();

			// Committed handles exclude every handle CurrentQuery saw pending, so a pending item
			// placed at its ReadItem handle value never collides with a committed key.
			var (handles, adds) = await QueryCommittedAndCurrentAsync(parameters);
			foreach(var h in handles)
			{
				var item = await LookupStoredAsync(h);
				sorted.Add(h.Value, item);
			}
			foreach(var a in adds)
			{
				if(a.ReadItem?.Handle.Value > 0)
					sorted.Add(a.ReadItem.Handle.Value, a);
				else
					defers.Add(a);
			}
			return sorted.Values.Concat(defers);
		}
		/// <summary>
		/// Runs the committed query and then the pending scan under one cancellation source linked
		/// to the caller's token; an already cancelled token yields two empty results.
		/// </summary>
		private async Task<(IEnumerable<Handle> Committed, IEnumerable<Item> CurrentTx)> QueryCommittedAndCurrentAsync(QueryParameters parameters, CancellationToken cancellationToken = default)
		{
			if(cancellationToken.IsCancellationRequested)
				return (Array.Empty<Handle>(), Array.Empty<Item>());
			var cts = new CancellationTokenSource();
			cancellationToken.Register(cts.Cancel);

			var findsSingle = parameters.FindsSingleItem;
			// The committed query runs for the root or a saved parent; an unsaved parent has
			// nothing stored.
			var committed = parameters.Parent?.IsSaved != false ? await queryEngine.ProcessAsync(this, parameters, cts.Token) : null;
			// A single-item query that already found a committed match cancels the pending scan.
			if(findsSingle && committed?.Length > 0) { cts.Cancel(); }

			var (inCurrentTx, toRemove) = CurrentQuery(parameters, cts);
			return (committed?.Where(h => !toRemove.Contains(h.Value)) ?? Array.Empty<Handle>(), inCurrentTx);
		}

		/// <summary>
		/// Applies the query's IncludeItem to pending updates and then adds, and removes deleted
		/// items from the result. toRemove collects the ReadItem handle values of every pending
		/// item considered, so their stored versions are dropped from committed results.
		/// </summary>
		private (List<Item> ToInclude, SortedSet<uint> ToRemove) CurrentQuery(QueryParameters parameters, CancellationTokenSource cts = null)
		{
			var findsSingle = parameters.FindsSingleItem;
			var toInclude = new List<Item>();
			var toExclude = new List<Item>();
			void include(Item item)
			{
				if(parameters.IncludeItem(this, item))
				{
					toInclude.Add(item);
					// A single-item query stops at the first inclusion, unless that item is a
					// saved item queued for deletion, since it will be removed below.
					if(findsSingle && !(item.IsSaved && deletes?.Contains(item) == true))
					{
						cts?.Cancel();
						return;
					}
				}
				else
					toExclude.Add(item);
			}
			if(updates != null)
			{
				foreach(var item in updates.Values)
				{
					if(cts?.IsCancellationRequested == true) break;
					include(item);
				}
			}
			foreach(var item in GetAdds())
			{
				if(cts?.IsCancellationRequested == true) break;
				include(item);
			}
			// Deletes are applied only when the scan was not cancelled, so a single-item hit
			// returns without this filtering.
			if(deletes != null && cts?.IsCancellationRequested != true)
			{
				toExclude.AddRange(deletes);
				toInclude.RemoveAll(i => deletes.Contains(i));
			}
			// Items without a ReadItem contribute 0. Example: a matching update of stored item 42
			// is included, and 42 drops out of the committed handles.
			var toRemove = new SortedSet<uint>(toExclude.Concat(toInclude).Select(x => x.ReadItem?.Handle.Value ?? 0));
			return (toInclude, toRemove);
		}

		/// <summary>
		/// Finds items that link to the target: stored linkers from the index minus deleted ones,
		/// adjusted by pending updates, then pending adds that link to it.
		/// </summary>
		internal async Task<IEnumerable<Item>> FindIncomingLinksAsync(Item target)
		{
			var linkHandles = target.IsSaved ? (await GetIndexAsync()).GetIncomingLinkHandles(target.Handle.Value) : Array.Empty<Handle>();
			var stored = new SortedList<uint, Item>();
			foreach(var h in linkHandles.Except(deletes?.Select(d => d.Handle) ?? Array.Empty<Handle>()))
				stored.Add(h.Value, await LookupStoredAsync(h));

			if(updates != null)
				foreach(var u in updates)
				{
					// An updated item that now links to the target is added, and one that no
					// longer links to it is removed, keyed by handle value.
					if(!stored.ContainsKey(u.Key))
					{
						if(u.Value.Links.Any(l => l.LinksTo(target)))
						{
							stored.Add(u.Key, u.Value);
							continue;
						}
					}
					if(stored.ContainsKey(u.Key))
					{
						if(!u.Value.Links.Any(l => l.LinksTo(target)))
							stored.Remove(u.Key);
					}
				}

			var result = new List<Item>(stored.Values);

			await target.Links.ToLazyTargetListAsync(this).AutoSync();
			foreach(var a in GetAdds())
				if(a.Links.Any(l => l.LinksTo(target)))
					result.Add(a);

			return result;
		}
		/// <summary>
		/// Streams a query's differences against a previous set of links into queryUpdates.
		/// Example: previous links 5 and 7 and results 5 and 9 produce Insert 9 and then Remove 7.
		/// Items the caller cannot read are skipped.
		/// </summary>
		internal async Task QueryAsync(IEnumerable<QueryLink> links, BlockingCollection<QueryUpdate> queryUpdates, QueryParameters parameters, Func<Item, Task<bool>> canReadAsync, CancellationToken cancellationToken)
		{
			IEnumerable<Handle> committed = null;
			IEnumerable<Item> inCurrentTx = null;
			ConcurrentDictionary<QueryLink, int> originalLinks = null;
			await Task.WhenAll(
				Task.Run(async () => (committed, inCurrentTx) = await QueryCommittedAndCurrentAsync(parameters, cancellationToken)).AutoSync(),
				Task.Run(() =>
				{
					if(links != null)
						originalLinks = new ConcurrentDictionary<QueryLink, int>(links.Select(l => new KeyValuePair<QueryLink,int>(l, 0)));
				}, cancellationToken)
			).AutoSync();

			// Returns false when the blocking add is cancelled, after marking the collection
			// complete, which ends the enumeration loops.
			bool add(QueryUpdate.Operations operation, QueryLink queryLink)
			{
				try
				{
					queryUpdates.Add(new QueryUpdate(operation, queryLink), cancellationToken);
				}
				catch(OperationCanceledException)
				{
					queryUpdates.CompleteAdding();
					return false;
				}
				return true;
			}

			foreach(var handle in committed)
			{
				if(cancellationToken.IsCancellationRequested) break;
				var item = await LookupStoredAsync(handle);
				if(await canReadAsync(item))
				{
					var queryLink = new QueryLink(handle);
					// A result already among the previous links is only removed from
					// originalLinks, so no Insert is sent for it.
					if((links == null || !originalLinks.TryRemove(queryLink, out _)) && !add(QueryUpdate.Operations.Insert, queryLink))
						break;
				}
			}
			foreach(var item in inCurrentTx)
			{
				if(cancellationToken.IsCancellationRequested) break;
				if(await canReadAsync(item))
				{
					// Saved pending items are linked by handle and unsaved adds by the item
					// itself.
					var queryLink = item.IsSaved ? new QueryLink(item.Handle) : new QueryLink(item);
					if((links == null || !originalLinks.TryRemove(queryLink, out _)) && !add(QueryUpdate.Operations.Insert, queryLink))
						break;
				}
			}
			// Whatever is left in originalLinks was not in the new results and is reported as
			// removed, before the collection is completed.
			if(!queryUpdates.IsAddingCompleted)
			{
				if(links != null)
					foreach(var originalLink in originalLinks.Keys)
					{
						if(cancellationToken.IsCancellationRequested || !add(QueryUpdate.Operations.Remove, originalLink))
							break;
					}
				queryUpdates.CompleteAdding();
			}
		}

		/// <summary>
		/// Rejects handles from transaction 0 or from after this view, then asks the query engine
		/// for the version the index currently holds. That version's tx id can differ from
		/// handle.TxId. Returns null when the engine cannot find it.
		/// </summary>
		internal async Task<StoredItem> LookupStoredItemAsync(Handle handle)
		{
			if(handle.TxId == 0) throw new ArgumentException($"Cannot look up {handle}, because it does not refer to a valid transaction");

			var itemTxId = handle.TxId;
			var currentTxId = await GetInSyncWithTxAsync();
			if(itemTxId > currentTxId) throw new ArgumentException($"Cannot look up {handle}, because it refers to a transaction that occurred later than {this}");

			var index = await GetIndexAsync();
			var actualTxId = index.GetHandle(handle.Value).TxId;
			var (found, value) = await queryEngine.TryLookupAsync(handle.Value, actualTxId);
			if(found)
				return value;
			return null;
		}

		/// <summary>
		/// Synchronous counterpart that reads the connection's current index and throws when the
		/// item is not already cached.
		/// </summary>
		internal StoredItem LookupStoredItem(Handle handle)
		{
			var actualTxId = Connection.Index.GetHandle(handle.Value).TxId;
			if(queryEngine.TryLookup(handle.Value, actualTxId, out var value))
				return value;
			throw new ArgumentException($"The stored item #{handle} is not cached.", nameof(handle));
		}

		internal int CountChildren(Item p, params StorableType[] ts)
		{
			// Count = stored children + pending non-synthesized adds under p + updates moved into
			// p − updates moved out − deletes under p. Example: 5 stored, 1 add, 1 moved in, 0
			// moved out and 2 deleted gives 5.
			if(!ts.Any())
				return (p.IsSaved ? Connection.Index.GetChildHandles(p.Handle.Value).Count() : 0) +
						GetAdds(a => !a.IsSynthesized && a.Parent == p).Count +
						(updates?.Count(u => u.Value.Parent == p && u.Value.ReadItem.Parent != p.Handle) ?? 0) -
						(updates?.Count(u => u.Value.Parent != p && u.Value.ReadItem.Parent == p.Handle) ?? 0) -
						(deletes?.Count(d => d.Parent == p) ?? 0);
			// Same arithmetic restricted to the given item types.
			return (p.IsSaved ? Connection.Index.GetChildHandles(p.Handle.Value, ts.Select(t => t.Handle.Value).ToArray()).Count() : 0) +
					GetAdds(a => !a.IsSynthesized && a.Parent == p && ts.Contains(a.ItemType)).Count +
					(updates?.Count(u => u.Value.Parent == p && ts.Contains(u.Value.ItemType) && u.Value.ReadItem.Parent != p.Handle) ?? 0) -
					(updates?.Count(u => u.Value.Parent != p && ts.Contains(u.Value.ItemType) && u.Value.ReadItem.Parent == p.Handle) ?? 0) -
					(deletes?.Count(d => d.Parent == p && ts.Contains(d.ItemType)) ?? 0);
		}

		/// <summary>
		/// Builds the same set as CountChildren as handles: stored and added children, plus items
		/// moved in, minus items moved out and deleted.
		/// </summary>
		internal IEnumerable<Handle> GetChildHandles(Item p, params StorableType[] ts)
		{
			if(!ts.Any())
				return (p.IsSaved ? Connection.Index.GetChildHandles(p.Handle.Value) : Array.Empty<Handle>())
					.Chain(GetAdds(a => !a.IsSynthesized && a.Parent == p).Select(a => a.Handle))
					.Chain(updates?.Where(u => u.Value.Parent == p && u.Value.ReadItem.Parent != p.Handle).Select(u => u.Value.Handle) ?? Array.Empty<Handle>())
					.Except(updates?.Where(u => u.Value.Parent != p && u.Value.ReadItem.Parent == p.Handle).Select(u => u.Value.Handle) ?? Array.Empty<Handle>())
					.Except(deletes?.Where(d => d.Parent == p).Select(d => d.Handle) ?? Array.Empty<Handle>());
			return (p.IsSaved ? Connection.Index.GetChildHandles(p.Handle.Value, ts.Select(t => t.Handle.Value).ToArray()) : Array.Empty<Handle>())
				.Chain(GetAdds(a => !a.IsSynthesized && a.Parent == p && ts.Contains(a.ItemType)).Select(a => a.Handle))
				.Chain(updates?.Where(u => u.Value.Parent == p && ts.Contains(u.Value.ItemType) && u.Value.ReadItem.Parent != p.Handle).Select(u => u.Value.Handle) ?? Array.Empty<Handle>())
				.Except(updates?.Where(u => u.Value.Parent != p && ts.Contains(u.Value.ItemType) && u.Value.ReadItem.Parent == p.Handle).Select(u => u.Value.Handle) ?? Array.Empty<Handle>())
				.Except(deletes?.Where(d => d.Parent == p && ts.Contains(d.ItemType)).Select(d => d.Handle) ?? Array.Empty<Handle>());
		}

		/// <summary>
		/// Returns the first result of type T and throws BugException if any result of any type
		/// follows it. Example: results [Container X, StorableType X] with T as StorableType return
		/// the second; with T as Container the trailing result throws.
		/// </summary>
		internal async Task<T> FindAsync<T>(Item parent, string identity) where T: Item
		{
            var inSyncWithTx = await GetInSyncWithTxAsync();
            var items = await QueryAsync(new EqualIdentity(inSyncWithTx, parent, identity));
			var iter = items.GetEnumerator();
			if(!iter.MoveNext()) return null;
			T item = null;
			while(item == null)
			{
				if(iter.Current is T t)
					item = t;
				else if(!iter.MoveNext())
					return null;
			}
			if(iter.MoveNext())
				throw new BugException($"'{parent?.GetExtendedIdentity()??"<root>"}' contains more than one item identified as '{identity}'");
			return item;
		}

		/// <summary>
		/// Like FindAsync but throws KeyNotFoundException instead of returning null.
		/// </summary>
		internal async Task<T> GetAsync<T>(Item parent, string identity) where T: Item
		{
			var item = await FindAsync<T>(parent, identity);
			if(item != null)
				return item;
			throw new KeyNotFoundException($"{typeof(T).Name} '{identity}' was not found in '{parent?.GetExtendedIdentity()??"<root>"}'.");
		}

		/// <summary>
		/// Detach an item graph from the transaction. An item is considered a graph if its children point back to the item through a container, and '.Links' is considered a container for this purpose.
		/// The detach is only valid for '/Items/*` items from an ephemeral transaction, in which no saved items have been loaded or changed.
		/// 
		/// A detached item must be attached to another transaction before it can be saved.
		/// 
		/// All attribute values in the graph are preserved, but Parent items are set to default and so is Transaction. `Item.GetExtent()` will remain unchanged, and not relevant for detached items.
		/// Item.FindItems() and Link.LazyTarget may be used to reestablish inter-item relationships.
		/// If a child is not found by FindItems() but only reachable through a Link.LazyTarget, it will not have a parent.
		/// </summary>
		/// <param name="root">The root of the item graph. Typically a summary item.</param>
		public async Task<IEnumerable<Item>> DetachGraphAsync(Item root)
		{
			// Detaches depth-first, listing each item before its children, so the result starts
			// with the root and parents come before their children.
			if(!root.IsSynthesized) throw new NotSupportedException($"Cannot detach real item '{root}'.");
			var result = new List<Item>();

			async Task detach(Item item)
			{
				result.Add(item);
				var children = await item.FindItemsAsync();
				foreach(var i in children)
					await detach(i);
				// Each item leaves adds only after all its children have been detached.
				lock(this)
					adds.Remove(item);
				item.Transaction = null;
			}

			await detach(root);
			return result;
		}

		/// <summary>
		/// Attach the graph of items detached with DetachGraphAsync into this transaction for save.
		/// </summary>
		/// <param name="graph">The items returned by DetachGraphAsync</param>
		/// <returns>The root of the item graph.</returns>
		public async Task<I> AttachGraphAsync<I>(IEnumerable<Item> graph) where I: Item
		{
			// The first item is taken as the root, and items are re-added in the given order, so
			// parents must precede children as DetachGraphAsync lists them.
			I root = null;
			foreach(var item in graph)
			{
				if(root == null)
					root = (I) item;
				// The item's type is looked up again in this transaction by linking to the old
				// type.
				item.itemType = await Link.To<StorableType>(item.ItemType).LookupItemAsync(this);
				// A parent inside the graph is kept; a parent with handle value 1 is replaced by
				// this transaction's Types; any other parent is looked up here.
				var parent = graph.Contains(item.Parent)
					? item.Parent
					: item.Parent.Handle.Value == 1 ? (item.Parent = Types)
					: await Link.To(item.Parent).LookupItemAsync(this);
				await parent.AddAsync(item, false);
			}
			return root;
		}

		private sealed class UseTx: IDisposable
		{
			private readonly Transaction previousCurrent;

			/// <summary>
			/// Callers hold lock(list); moving an entry to the front makes it Current.
			/// </summary>
			private static void MoveAsCurrent(Transaction tx)
			{
				list.Remove(tx);
				list.Insert(0, tx);
			}

			/// <summary>
			/// Remembers the front entry before moving tx there, so disposal can restore it.
			/// </summary>
			public UseTx(Transaction tx)
			{
				lock(list)
				{
					previousCurrent = list.FirstOrDefault();
					MoveAsCurrent(tx);
				}
			}

			/// <summary>
			/// Moves the previous front entry back; the scoped transaction stays in the list behind
			/// it.
			/// </summary>
			void IDisposable.Dispose()
			{
				if(previousCurrent != null)
					lock(list)
						MoveAsCurrent(previousCurrent);
			}
		}

		/// <summary>
		/// Serialized contents of one committed transaction; the properties expose the fields set
		/// in the constructor.
		/// </summary>
		internal readonly struct Record
		{
			private readonly SemanticVersion v;
			public SemanticVersion Version => v;

			private readonly string u;
			public string UserIdentity => u;

			private readonly DateTimeOffset w;
			public DateTimeOffset Written => w;

			private readonly uint h;
			public uint MaxHandle => h;

			private readonly uint c;
			public uint UsageCount => c;

			private readonly List<StoredItem> a;
			public List<StoredItem> Adds => a;

			private readonly List<StoredItem> p;
			public List<StoredItem> Updates => p;

			private readonly List<uint> d;
			public List<uint> Deletes => d;

			/// <summary>
			/// Stored as the two links' serializations joined by '!'; parsing requires exactly two
			/// parts after splitting on '!'.
			/// </summary>
			public struct Act: ICustomSerializable
			{
				public Link Action { get; private set; }
				public Link Item { get; private set; }
				public Act(Item action, Item item)
				{
					Action = Link.To(action);
					Item = Link.To(item);
				}
				void ICustomSerializable.OnDeserialize(string serialization)
				{
					var sp = serialization.Split('!');
					if(sp.Length != 2)
						throw new FormatException($"'{serialization}' cannot be parsed as a record of an action.");
					Action = Serializer.Deserialize<Link>(sp[0]);
					Item = Serializer.Deserialize<Link>(sp[1]);
				}
				readonly string ICustomSerializable.OnSerialize() => $"{Action}!{Item}";
			}
			private readonly List<Act> t;
			public List<Act> Actions => t;

			private readonly string n;
			public string NewAdminProfile => n;

			public Record(string userIdentity, uint maxHandle, List<StoredItem> adds, List<StoredItem> updates, List<uint> deletes, List<Act> actions, string newAdminProfile)
			{
				v = assemblyVersion;
				u = userIdentity;
				w = DateTimeOffset.UtcNow;
				h = maxHandle;
				a = adds;
				p = updates;
				d = deletes;
				t = actions;
				n = newAdminProfile;
				// UsageCount sums the four collections, counting null as 0; for example 2 adds, 1
				// update, null deletes and 1 action give 4.
				c = (uint)((adds?.Count ?? 0) + (updates?.Count ?? 0) + (deletes?.Count ?? 0) + (actions?.Count ?? 0));
			}
			/// <summary>
			/// Read once from the assembly and stamped into every Record as its Version.
			/// </summary>
			private static readonly SemanticVersion assemblyVersion = typeof(Record).Assembly.GetSemanticVersion();
		}
	}
}
