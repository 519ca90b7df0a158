using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Valsadex
{
	/*!
		Classes derived from Aggregate act like counters/calculations. They recalculate themselves
		automatically when a Transaction is committed.
	 */
	public abstract class Aggregate: NamedItem
	{
		private uint depth;
		private uint count;

		/*!
			Aggregates are only visible when combined result covers at least as many items.
			For example, having avg IQ would be ok with 1 000, but in a company of 50,000 this could be really cumbersome.
		 */
		uint visibilityLevel;

		/*!
			Aggregation only counts those items that are in its scope.
		 */
		Link scope;

		protected abstract Task<bool>
		AggregateItemAsync(Item.Operations operation, Item item, Item oldItem);

		internal abstract void
		SetStoredValue();

		/*!
			Depth of the tree traverse in aggregation of item scope.
		 */
		public uint Depth
		{
			get => depth;
			set => depth = value == 0
				? throw new ArgumentNullException(nameof(Depth))
				: depth == 0
				? value
				: throw new InvalidOperationException($"{this}.{nameof(Depth)} is already set.");
		}
		/*!
			Number of items aggregated.
		 */
		public uint Count
		{
			get => count;
			protected set => count = value;
		}

		/*!
			Minimum number of aggregated items at which the aggregate becomes visible.
		 */
		public uint AggregationVisibilityLevel
		{
			get => visibilityLevel;
			set => visibilityLevel = visibilityLevel != 0 && value != visibilityLevel
				? throw new InvalidOperationException($"{this}.{nameof(AggregationVisibilityLevel)} is already set.")
				: value;
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override bool CanBeViewed =>
			Count >= AggregationVisibilityLevel && DoesParentAllow(Permissions.Aggregate)
			|| base.CanBeViewed;

		/*!
			This is just a network transparency helper. Don't use it on local Valsadex.
			Call CalculateAsync() if you have access to Full or Read-Only Transaction.
		 */
		public void
		Calculate() =>
			CalculateAsync().Await();

		/*!
			Calculates the Value from items directly below it in the tree (in its scope).
			Stores a new instance of this class with the same handle if any changes occured.
		 */
		public async Task
		CalculateAsync()
		{
			uint changes = 0;
			uint TxId = await Transaction.GetInSyncWithTxAsync().NoSync();
			SetStoredValue();

			if (Depth < 1)
				throw new ArgumentNullException(nameof(Depth));

			// transactions committed since this aggregate was stored
			if (Scope?.IsSaved != false)
				for (uint TxPrev = Handle.TxId + 1; TxPrev <= TxId; TxPrev++)
				{
					TxCache Current = await Transaction.GetTxAsync(TxPrev).NoSync();

					if (Current.MaxHandle < (Scope?.Handle.Value ?? 1))
						continue;

					if (Current.Adds is not null)
						foreach (StoredItem storedItem in Current.Adds.Values)
							if (await IncludeAsync(storedItem).NoSync() is Item item && await AggregateItemAsync(Item.Operations.Add, item, null).NoSync())
							{
								count++;
								changes++;
							}

					if (Current.Updates is not null)
						foreach (StoredItem storedItem in Current.Updates.Values)
							if (await IncludeAsync(storedItem).NoSync() is Item item)
							{
								Item old = await GetPreviousAsync(storedItem.Handle.Value, TxPrev - 1).NoSync();
								// an item that moved into the scope is added to it
								if (await AggregateItemAsync(old is null ? Item.Operations.Add : Item.Operations.Update, item, old).NoSync())
								{
									count += old is null ? 1u : 0;
									changes++;
								}
							}

					if (Current.Deletes is not null)
						foreach (uint handle in Current.Deletes)
						{
							Item old = await GetPreviousAsync(handle, TxPrev - 1).NoSync();
							if (await AggregateItemAsync(Item.Operations.Delete, null, old).NoSync())
							{
								count--;
								changes++;
							}
						}
				}

			// newly saved Items
			foreach (Item Add in Transaction.GetAdds(a => a != this && ItemExtensions.IsAnscestor(Scope, Depth, a)))
				if (await AggregateItemAsync(Item.Operations.Add, Add, null).NoSync())
				{
					count++;
					changes++;
				}

			// newly saved Items that were already in the database
			if (Transaction.Updates is not null)
				foreach (Item Update in Transaction.Updates.Values.Where(u => u != this && ItemExtensions.IsAnscestor(Scope, Depth, u)))
				{
					Item old = await GetPreviousAsync(Update.Handle.Value, TxId).NoSync();
					if (await AggregateItemAsync(old is null ? Item.Operations.Add : Item.Operations.Update, Update, old).NoSync())
					{
						count += old is null ? 1u : 0;
						changes++;
					}
				}

			// newly deleted Items that were already saved
			if (Transaction.Deletes is not null)
				foreach (Item Delete in Transaction.Deletes.Where(d => d != this && ItemExtensions.IsAnscestor(Scope, Depth, d)))
					if (await AggregateItemAsync(Item.Operations.Delete, Delete, await GetPreviousAsync(Delete.Handle.Value, TxId).NoSync()).NoSync())
					{
						count--;
						changes++;
					}

			if (IsAsRead && changes > 0)
				await UpdateAsync().NoSync();
		}

		/*!
			Gets the previous version of item, taking possible deletion in account.
		*/
		private async Task<Item>
		GetPreviousAsync(uint h, uint txId)
		{
			for (uint TxPrev = txId; TxPrev > 0; TxPrev--)
			{
				TxCache Current = await Transaction.GetTxAsync(TxPrev).NoSync();

				if (Current.Adds is not null && Current.Adds.TryGetValue(h, out StoredItem Previous))
					return await IncludeAsync(Previous).NoSync();

				if (Current.Updates is not null && Current.Updates.TryGetValue(h, out StoredItem Update))
					return await IncludeAsync(Update).NoSync();
			}

			throw new BugException($"No item #{h} in tx #{txId} or earlier found.");
		}

		/*!
			@param	storedItem
					Item previously stored to database.
		*/
		private async Task<Item>
		IncludeAsync(StoredItem storedItem)
		{
			if (storedItem.Handle.Value == Handle.Value	// An Aggregate cannot include itself.
				|| !await ItemExtensions.IsAnscestorAsync(Scope, Depth, Transaction, storedItem).NoSync())
				return null;

			Item item = Item.DeserializeItem(storedItem, await Transaction.LookupTypeAsync(storedItem).NoSync(), null);
			if (!storedItem.Parent.IsTemp && await GetPreviousAsync(storedItem.Parent.Value, storedItem.Parent.TxId).NoSync() is Item p)
				item.Parent = p;
			return item;
		}

		/*!
			Scope of aggregation.
		*/
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		[InteractivityAttribute(Importance.additional)]
		public Item
		Scope
		{
			get	=> scope is not null
					? scope.IsNull
						? null
						: scope.LazyTargetAsync(Transaction).Await()
					: Parent;
			set => scope = value == null ? Link.Null : Link.To(value);
		}

		public I
		FollowLink<I>(Item owner, Link link) where I: Item =>
			owner.Handle.TxId < link.Handle.TxId
			? throw new BugException($"{owner} cannot be the owner of {link}.")
			: owner.Transaction is null
				? link.Handle.IsTemp
					? (I)link.LazyTargetAsync(Transaction).Await() is Item item && item.IsSynthesized
						? (I)item
						: throw new BugException($"Could not follow {link} from {owner}.")
					: Transaction.GetTxAsync(link.Handle.TxId).Await().TryLookup(link.Handle.Value, out StoredItem s) && s is not null
						? (I)IncludeAsync(s).Await()
						: throw new BugException($"Could not follow {link} from {owner}.")
				: (I)link.LazyTargetAsync(owner.Transaction).Await();
	}

	/*!
		Classes derived from Aggregate&lt;V&gt; act like counters/calculations. They recalculate themselves
		automatically when a Transaction is committed.
	 */
	public abstract class Aggregate<V>: Aggregate
	{
		V value;

		/*!
			Aggregated value. Calculated from the items in its scope.
		 */
		[InheritedInteractivityAttribute(Importance.promoted)]
		public V
		Value
		{
			get => value;
			protected set => this.value = value;
		}

		internal override void
		SetStoredValue()
		{
			if (IsSaved)
            {
				Aggregate<V> storedAggregate = this.RedeserializeFromStoredValues<Aggregate<V>>();
				Value = storedAggregate.Value;
				Count = storedAggregate.Count;
			}
			else
            {
				Value = default;
				Count = 0;
			}
		}

		public override string
		ToString() => $"{base.ToString()}: {Value}; N={Count}";

		/*!
			This is just a network transparency helper. Don't use it on local Valsadex.
			Call CalculateAsync() if you have access to Full or Read-Only Transaction.
		 */
		public V
		Calculate()
		{
			base.Calculate();
			return Value;
		}

		/*!
			Calculates the Value from items directly below it in the tree (in its scope).
			Stores a new instance of this class with the same handle if any changes occured.
		 */
		public new async Task<V>
		CalculateAsync()
		{
			await base.CalculateAsync().NoSync();
			return Value;
		}

		protected internal override Task
		OnPrepareCommitAsync(Operations operation) =>
			operation == Operations.Update || operation == Operations.Add
			? CalculateAsync()
			: Task.CompletedTask;
	}

	/*!
		This is a simple Aggregate that actually calculates something.
	 */
	public abstract class Aggregate<I, G, V, A>: Aggregate<A> where I: Item where G: IGetValue<I, V>, new()
	{
		static readonly G getter = new();

		/*!
			This is the only meaningful method in aggregation calculations.
		*/
		protected abstract void
		AggregateValue(Item.Operations operation, V value, V oldValue);

		public static bool
		GetValue(I i, out V value)
		{
			bool found;
			(found, value) = getter.GetValue(i);
			return found;
		}

		protected override Task<bool>
		AggregateItemAsync(Item.Operations operation, Item item, Item oldItem)
		{
			switch (operation)
			{
				default:
					throw new BugException($"Unknown item operation: {operation}.");

				case Item.Operations.Add:
					if (item is I added && GetValue(added, out V addedValue))
					{
						AggregateValue(Item.Operations.Add, addedValue, default);
						return true.AsCompletedTask();
					}
					else
						return false.AsCompletedTask();
				case Item.Operations.Update:
					if (item is I updated && GetValue(updated, out V newValue))
						if (GetValue((I)oldItem, out V oldValue))
						{
							AggregateValue(Item.Operations.Update, newValue, oldValue);
							return true.AsCompletedTask();
						}
						else
							throw new BugException($"Inconsistent GetValue implementation. " +
								$"Got a value from {updated}#{updated.Handle}, but not from {oldItem}#{oldItem.Handle}.");
					else
						return false.AsCompletedTask();
				case Item.Operations.Delete:
					if (oldItem is I deleted && GetValue(deleted, out V deletedValue))
					{
						// Real calculation in this case should not rely on new item.
						if (item is not I delete || GetValue(delete, out V updateValue))
							updateValue = default;

						AggregateValue(Item.Operations.Delete, updateValue, deletedValue);
						return true.AsCompletedTask();
					}
					else
						return false.AsCompletedTask();
			}
		}

		protected
		Aggregate()
		{ }
	}
}
