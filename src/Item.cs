/*
 * Item support types. Extensions rebuild an item from its stored values, clone it, and check
 * whether one item is an ancestor of another, both in memory and through stored parent handles.
 * The base classes differ only in how they turn an identity into a string and back: by name,
 * number, handle, increment id, effective date or type name. ItemProxy stands in for an item known
 * only by parent and identity until Resolve looks it up. FallbackItem keeps unknown content as raw
 * text and refuses changes.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace Valsadex
{
	/// <summary>
	/// Inherited = true lets subclasses of an attributed class pick up the interactivity settings.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Interface, Inherited = true)]
	public class InheritedInteractivityAttribute : InteractivityAttribute
	{
		public InheritedInteractivityAttribute() : base() { }
		public InheritedInteractivityAttribute(Importance importance) : base(importance) { }
		public InheritedInteractivityAttribute(string caption) : base(caption) { }
		public InheritedInteractivityAttribute(string caption, Importance importance) : base(caption, importance) { }
	}

	public static class ItemExtensions
	{
		/// <summary>
		/// Returns this item's version as it was just after the most recent store.
		/// </summary>
		public static I RedeserializeFromStoredValues<I>(this I item) where I : Item
		{
			if (!item.IsSaved)
				throw new InvalidOperationException($"{item} has not been stored before.");

			// Reuses the current ItemType only when it is the stored type and was itself read from
			// storage. Otherwise the type is looked up again from the stored record.
			var type = (item.ItemType.Handle == item.ReadItem.Type && item.ItemType.IsAsRead) ? item.ItemType : item.Transaction.LookupType(item.ReadItem);
			return (I)Item.DeserializeItem(item.ReadItem, type, default);
		}

		/// <summary>
		/// Returns a copy of this item which is not linked to the underlying database.
		/// </summary>
		public static I Clone<I>(this I item) where I : Item => (I)item.CloneItem();

		/// <summary>
		/// depth caps how many levels are climbed. Example: D with parent P and grandparent G.
		/// IsAnscestor(G, 2, D) climbs past P and returns true, while depth 1 returns false at P. A
		/// null ancestor asks whether the root is reached within depth.
		/// </summary>
		public static bool IsAnscestor(this Item ancestor, uint depth, Item descendant)
		{
			if (ancestor != null && !ancestor.IsSaved && !ReferenceEquals(ancestor.Transaction, descendant.Transaction))
				throw new BugException("Cannot determine anscestorship for uncommitted items across transactions.");

			// A saved ancestor is matched by handle, so another instance with the same handle
			// counts. An unsaved one is matched by reference only.
			var condition = ancestor == null ? new Func<Item, bool>(i => i != null) : ancestor.IsSaved ? i => ancestor.Handle.Value != (i?.Handle.Value ?? 0) : (Func<Item, bool>)(i => !ReferenceEquals(i, ancestor));
			var parent = descendant.Parent;
			for (; condition(parent); parent = parent.Parent)
			{
				if (depth-- < 2)
					return false;
				// Reached only when the top of the tree was passed without finding a non-null
				// ancestor.
				if (parent == null)
					return ancestor == null;
			}
			return true;
		}

		/// <summary>
		/// Same walk as IsAnscestor, but over stored parent handles taken from the transaction
		/// index, without loading items.
		/// </summary>
		internal static async Task<bool> IsAnscestorAsync(this Item ancestor, uint depth, Transaction tx, StoredItem storedDescendant)
		{
			var index = await tx.GetIndexAsync().NoSync(); 
			var parent = storedDescendant.Parent;
			for (; ancestor == null ? !parent.IsNull : parent.IsNull || parent.Value != ancestor.Handle.Value; parent = index.GetParentHandle(parent.Value))
			{
				if (depth-- < 2)
					return false;
				if (parent.IsNull)
					return ancestor == null;
			}
			return true;
		}
	}

	internal class ItemProxy : Item
	{
		private readonly string identity;

		public ItemProxy(Transaction tx, Item parent, string identity)
		{
			this.Parent = parent;
			this.Transaction = tx;
			// Registering with the transaction's proxies list happens at construction, so every
			// proxy created is tracked by its transaction.
			tx.proxies.Add(this);
			this.ItemType = tx.ProxyTypeItem;
			this.identity = identity;
		}

		public override string Identity => this.identity;

		/// <summary>
		/// A proxy never comes from serialized identity; it is only built in code.
		/// </summary>
		protected internal override void IdentityDeserialize(string identity) => throw new NotSupportedException();

		/// <summary>
		/// Looks up the real item by parent and identity each time. It returns null when the proxy
		/// has no transaction.
		/// </summary>
		public async Task<Item> Resolve()
		{
			if (this.Transaction == null)
				return null;
			return await this.Transaction.FindAsync<Item>(this.Parent, this.identity).NoSync();
		}
	}

	/// <summary>
	/// An item that must have a unique name within its parent.
	/// Ensure subclasses have a default constructor.
	/// </summary>
	public abstract class NamedItem : Item
	{
		[Serializer.Exclude, Interactivity(Importance.promoted, CopyFormat = "copy of {0}")]
		public string Name;

		public override string Identity => this.Name;

		protected internal override void IdentityDeserialize(string identity)
		{
			this.Name = identity;
		}
	}

	/// <summary>
	/// An item whose identity is a zero-padded number.
	/// Ensure subclasses have a default constructor.
	/// </summary>
	public abstract class NumberedItem : Item
	{
		[Serializer.Exclude, Interactivity(Importance.promoted, CopyFormat = "+100000")]
		public int Number;

		/// <summary>
		/// Formatted and parsed with the invariant culture, so the identity is the same on any
		/// machine locale.
		/// </summary>
		public override string Identity => this.Number.ToString(CultureInfo.InvariantCulture);

		protected internal override void IdentityDeserialize(string identity)
		{
			this.Number = int.Parse(identity, CultureInfo.InvariantCulture);
		}
	}

	public abstract class AutoIdentifiedItem : Item { }

	public abstract class AutoSortedItem : AutoIdentifiedItem
	{
		/// <summary>
		/// Identity is the storage handle. Deserializing only checks that the identity matches the
		/// handle already set.
		/// </summary>
		public override string Identity => this.Handle.Value.ToString();

		protected internal override void IdentityDeserialize(string identity)
		{
			if (this.Handle.Value != uint.Parse(identity))
				throw new BugException("Identity mismatch");
		}
	}

	public abstract class AutoIncrementedItem : AutoIdentifiedItem
	{
		public int Id { get; internal set; }

		public override string Identity => this.Id.ToString();

		protected internal override void IdentityDeserialize(string identity)
		{
			this.Id = int.Parse(identity);
		}
	}

	public abstract class DateEffectiveItem<D> : Item, IDateEffectiveItem where D : DateEffectiveItem<D>, new()
	{
		[Interactivity(Importance.excluded)]
		public bool IsDateEffective => true;

		[Serializer.Exclude]
		public DateTimeOffset EffectiveFrom { get; set; }

		/// <summary>
		/// Only whole seconds are kept, so two values in the same second share one identity. The
		/// offset is not part of the text.
		/// </summary>
		public override string Identity => this.EffectiveFrom.ToString("yyyyMMdd:HHmmss", CultureInfo.InvariantCulture);

		protected internal override void IdentityDeserialize(string identity)
		{
			this.EffectiveFrom = DateTimeOffset.ParseExact(identity, "yyyyMMdd:HHmmss", CultureInfo.InvariantCulture);
		}
	}

	/// <summary>
	/// Items that have no IdentityDeserialize issue (only useful on single-child contexts).
	/// Ensure subclasses have a default constructor.
	/// </summary>
	public class SingleChild : Item
	{
		public override string ToString() => this.Identity;

		/// <summary>
		/// Identity is the class name, so each parent can hold at most one child of a given class.
		/// </summary>
		public override string Identity => this.GetType().Name;

		protected internal override void IdentityDeserialize(string identity)
		{
			// Rejects any stored identity other than the class name.
			if (identity != this.Identity)
				throw new BugException($"A {this.Identity} cannot be named {identity}.");
		}
	}

	public class FallbackItem : Item
	{
		[Serializer.Exclude]
		public string ID { get; private set; }

		public override string Identity => this.ID;

		protected internal override void IdentityDeserialize(string identity)
		{
			this.ID = identity;
		}

		[Serializer.Exclude]
		public string Content { get; private set; }

		/// <summary>
		/// Keeps the raw text and also fills in whatever fields it can, capturing invalid values
		/// rather than failing on them.
		/// </summary>
		protected internal override void ContentDeserialize(string content)
		{
			this.Content = content;
			if (content != null)
				using (new Serializer.InvalidValueCapturer())
					Serializer.Deserialize(this, content);
		}

		/// <summary>
		/// Writes back the exact text that was read, so content this class doesn't understand
		/// survives a save.
		/// </summary>
		protected internal override string ContentSerialize() => this.Content;

		/// <summary>
		/// Adding, updating and deleting all throw, so fallback items can only be read.
		/// </summary>
		protected internal override Task OnAddAsync(Item clonedFrom) => throw new NotSupportedException();

		protected internal override Task OnUpdateAsync() => throw new NotSupportedException();

		protected internal override Task OnDeleteAsync() => throw new NotSupportedException();
	}
}
