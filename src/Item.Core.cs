using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Threading.Tasks;

namespace Valsadex
{
	/// <summary>
	/// The base of every stored object: an item has an identity unique among its siblings, a parent, a type (<see cref="ItemType"/>)
	/// and a content (its fields, as serialized by <see cref="Serializer"/>).
	/// It is read, added, updated and deleted through a <see cref="Transaction"/>.
	/// </summary>
	public abstract partial class Item : IItem
	{
		/// <summary>The kinds of change an item undergoes in a transaction.</summary>
		public enum Operations { Add, Update, Delete }

		protected Item() { }

		/// <summary>Creates an item that is not yet part of a transaction.</summary>
		protected Item(Item parent, StorableType itemType)
		{
			Parent = parent;
			this.itemType = itemType;
		}

		#region state
		[Serializer.Exclude] private Item parent;
		[Serializer.Exclude] private Transaction transaction;
		[Serializer.Exclude] private Handle handle;
		[Serializer.Exclude] internal StorableType itemType;
		[Serializer.Exclude] private StoredItem readItem;
		[Serializer.Exclude] private bool isAsRead;
		[Serializer.Exclude] private bool isSynthesized;
		[Serializer.Exclude] private bool childSynthesisNeeded;
		[Serializer.Exclude] private bool synthesizingChildren;
		[Serializer.Exclude] internal bool beingAdded;

		/// <summary>A shared id that ties this item to its aliases (e.g. an <see cref="Invitee"/> and the <see cref="StorageUser"/> it became).</summary>
		private string alias;

		/// <summary>The identity of the item, unique among its siblings. It is not part of the content.</summary>
		public abstract string Identity { get; }

		/// <summary>The inverse of <see cref="Identity"/>: sets the identity-bearing members from a stored identity.</summary>
		protected internal abstract void IdentityDeserialize(string identity);

		public Transaction Transaction { get => transaction; internal set => transaction = value; }

		public bool IsAsRead { get => isAsRead; internal set => isAsRead = value; }

		public Handle Handle { get => handle; internal set => handle = value; }

		public Item Parent { get => parent; internal set => parent = value; }

		public StorableType ItemType { get => itemType; set => itemType = value; }

		/// <summary>The version of this item as last read or saved.</summary>
		internal StoredItem ReadItem { get => readItem; set => readItem = value; }

		/// <summary>Whether this item only exists in memory: it is never committed, indexed or counted as a change.</summary>
		public bool IsSynthesized { get => isSynthesized; set => isSynthesized = value; }

		/// <summary>Whether <see cref="OnSynthesizeChildrenAsync"/> is still to run.</summary>
		public bool IsChildSynthesisNeeded => childSynthesisNeeded;

		/// <summary>Whether this item has been committed, so that its <see cref="Handle"/> is final.</summary>
		public bool IsSaved => ReadItem != null && !Handle.IsTemp;

		/// <summary>Whether this item is deleted in its transaction, or was deleted by a commit.</summary>
		public bool IsDeleted => (Transaction?.Deletes?.Contains(this) ?? false) || (ReadItem != null && Handle.IsTemp);

		/// <summary>Whether this item lies below the top-level <see cref="Transaction.Types"/> container.</summary>
		public bool IsUnderTypes
		{
			get
			{
				var root = this;
				while (root.Parent != null)
					root = root.Parent;
				return root != this && root is Container && root.Identity == nameof(Transaction.Types);
			}
		}

		/// <summary>A short mark of the state of this item in its transaction: added (+), changed (*), deleted (-), synthesized (~) or none.</summary>
		public string TxStatus => IsDeleted ? "-" : IsSynthesized ? "~" : Transaction == null || IsAsRead ? string.Empty : IsSaved ? "*" : "+";

		internal void SetTempHandle(uint handle) => Handle = new Handle(handle, 0);

		internal void OverrideTransaction(Transaction transaction) => Transaction = transaction;

		internal string IdentitySerialize() => Identity;

		public override string ToString() => Identity ?? $"<{GetType().Name}>";
		#endregion

		#region identity
		/// <summary>The identities of the ancestors and of this item, separated by '\'.</summary>
		public string GetExtendedIdentity() => Parent == null ? Identity : Parent.GetExtendedIdentity() + "\\" + Identity;

		/// <summary>The extended identity of the parent, or an empty string for a top-level item.</summary>
		public string GetExtent() => Parent?.GetExtendedIdentity() ?? string.Empty;

		/// <summary>The identities from below <paramref name="ancestor"/> down to this item, separated by '\'.</summary>
		public string GetRelativeIdentity(Item ancestor)
		{
			var segments = new Stack<string>();
			for (var i = this; i != null; i = i.Parent)
			{
				if (i == ancestor || (ancestor != null && i.IsSaved && ancestor.IsSaved && i.Handle.Value == ancestor.Handle.Value))
					return string.Join("\\", segments);
				segments.Push(i.Identity);
			}
			return GetExtendedIdentity();
		}

		public virtual string FullName => GetExtendedIdentity();

		public virtual string IdentityCaption => Identity;

		public T FindAncestor<T>(Predicate<T> predicate = null) where T : class, IItem
		{
			for (var p = Parent; p != null; p = p.Parent)
				if (p is T t && (predicate == null || predicate(t)))
					return t;
			return null;
		}

		public T GetAncestor<T>(Predicate<T> predicate = null) where T : class, IItem
			=> FindAncestor(predicate) ?? throw new InvalidOperationException($"{this} has no ancestor of type {typeof(T).Name}{(predicate == null ? null : " that matches")}.");
		#endregion

		#region content
		/// <summary>The serialized content of this item (all fields not marked <see cref="Serializer.ExcludeAttribute"/>).</summary>
		protected internal virtual string ContentSerialize() => Serializer.Serialize(this);

		protected internal virtual void ContentDeserialize(string content)
		{
			if (content != null)
				Serializer.Deserialize(this, content);
		}

		internal void Deserialize(StoredItem storedItem, Transaction transaction)
		{
			Handle = storedItem.Handle;
			ReadItem = storedItem;
			Transaction = transaction;
			IdentityDeserialize(storedItem.Identity);
			ContentDeserialize(storedItem.Content);
		}

		/// <summary>Creates the item stored as <paramref name="storedItem"/>; <paramref name="transaction"/> may be null for a detached item.</summary>
		internal static Item DeserializeItem(StoredItem storedItem, StorableType type, Transaction transaction)
		{
			var runtimeType = type?.RuntimeType ?? throw new ArgumentNullException(nameof(type), $"The type of {storedItem} is unknown.");
			var item = (Item)Activator.CreateInstance(runtimeType, nonPublic: true);
			item.itemType = type;
			item.Deserialize(storedItem, transaction);
			return item;
		}

		/// <summary>A copy with the same identity and content, but no handle, parent or transaction.</summary>
		internal Item CloneItem()
		{
			var clone = (Item)Activator.CreateInstance(GetType(), nonPublic: true);
			clone.itemType = ItemType;
			if (!(ItemType?.IsAutoIdentified ?? this is AutoIdentifiedItem))
				clone.IdentityDeserialize(Identity);
			clone.ContentDeserialize(ContentSerialize());
			return clone;
		}
		#endregion

		#region links
		private static readonly ConcurrentDictionary<Type, FieldInfo[]> linkFields = new();

		/// <summary>The fields of the runtime type declared as a <see cref="LinkBase"/> or as a collection of them.</summary>
		private static FieldInfo[] GetLinkFields(Type type) => linkFields.GetOrAdd(type, t =>
		{
			var fields = new List<FieldInfo>();
			for (var c = t; c != null && c != typeof(object); c = c.BaseType)
				foreach (var f in c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (IsLinkType(f.FieldType))
						fields.Add(f);
			return fields.ToArray();
		});

		private static bool IsLinkType(Type type) => typeof(LinkBase).IsAssignableFrom(type)
			|| (type != typeof(string) && type.GetInterfaces().Append(type).Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)
				&& typeof(LinkBase).IsAssignableFrom(i.GetGenericArguments()[0])));

		private static IEnumerable<LinkBase> LinksOf(object value)
		{
			if (value is LinkBase link)
				yield return link;
			else if (value is IEnumerable links)
				foreach (var l in links)
					if (l is LinkBase lb)
						yield return lb;
		}

		/// <summary>The links held by this item's fields.</summary>
		public virtual IEnumerable<LinkBase> Links
			=> GetLinkFields(GetType()).SelectMany(f => LinksOf(f.GetValue(this)));

		/// <summary>The links held by the fields carrying a <see cref="LinkAttribute"/>, each with its field and that attribute.</summary>
		private IEnumerable<(FieldInfo Field, LinkAttribute Attribute, LinkBase Link)> AttributedLinks()
			=> from field in GetLinkFields(GetType())
			   let attribute = field.GetCustomAttribute<LinkAttribute>(true)
			   where attribute != null
			   from link in LinksOf(field.GetValue(this))
			   select (field, attribute, link);

		/// <summary>Checks <paramref name="link"/> against <paramref name="attribute"/>, looking its target up in the transaction when it is not loaded.</summary>
		private void AssertLinkIsValid(FieldInfo field, LinkAttribute attribute, LinkBase link)
			=> attribute.AssertLinkIsValid(link.Target ?? (Transaction != null && !link.IsNull ? link.LookupItemAsync(Transaction).Await() : null), this, field);

		/// <summary>Checks each link of a field carrying a <see cref="LinkAttribute"/> against that attribute.</summary>
		internal void ValidateLinks()
		{
			foreach (var (field, attribute, link) in AttributedLinks())
				AssertLinkIsValid(field, attribute, link);
		}
		#endregion

		#region hierarchy constraint
		/// <summary>
		/// Checks this item against the constraint that its nearest constraining container puts on it,
		/// and returns the constraint for the children of this item (null when unconstrained).
		/// </summary>
		public HierarchyConstraint HierarchyConstraint
		{
			get
			{
				var parentConstraint = Parent?.HierarchyConstraint;
				HierarchyConstraint.ChildConstraint? allowed = null;
				if (parentConstraint?.Children != null)
				{
					var type = GetType();
					foreach (var c in parentConstraint.Children)
						if (c.Typename == type.Name || c.Typename == type.FullName || c.Typename == ItemType?.Identity)
						{
							allowed = c;
							break;
						}
					if (allowed == null)
						throw new InvalidOperationException($"A {type.Name} is not allowed in '{Parent.GetExtendedIdentity()}'.");
				}
				return (this as Container)?.Hierarchy ?? allowed?.Hierarchy;
			}
		}
		#endregion

		#region tree operations
		private Transaction AssertTransaction()
			=> Transaction ?? throw new InvalidOperationException($"{this} is not part of a transaction.");

		public async Task<I> AddAsync<I>(I child, bool noEarlyIdUniquenessCheck = false) where I : Item
		{
			var tx = AssertTransaction();
			child.Parent = this;
			if (synthesizingChildren)
				child.IsSynthesized = true;
			return await tx.AddAsync(child, null, noEarlyIdUniquenessCheck).NoSync();
		}

		public async Task AddAsync(params Item[] children)
		{
			foreach (var child in children)
				await AddAsync(child).NoSync();
		}

		/// <summary>Registers this item as changed. An item added in the same transaction is saved with its changes anyway.</summary>
		public async Task UpdateAsync()
		{
			var tx = AssertTransaction();
			if (ReadItem == null && tx.AddsContain(this))
				return;
			await tx.UpdateAsync(this).NoSync();
		}

		public Task DeleteAsync() => AssertTransaction().DeleteAsync(this);

		public Task MoveToAsync(Item newParent) => AssertTransaction().MoveToAsync(this, newParent);

		/// <summary>Finds the child identified as <paramref name="identity"/> (a <see cref="SingleChild"/>'s type name by default), or null.</summary>
		public Task<I> FindAsync<I>(string identity = null) where I : Item
			=> Transaction == null ? Task.FromResult<I>(null) : Transaction.FindAsync<I>(this, identity ?? typeof(I).Name);

		public Task<Item> FindAsync(string identity) => FindAsync<Item>(identity);

		/// <summary>Gets the child identified as <paramref name="identity"/> (a <see cref="SingleChild"/>'s type name by default), or throws.</summary>
		public Task<I> GetAsync<I>(string identity = null) where I : Item
			=> AssertTransaction().GetAsync<I>(this, identity ?? typeof(I).Name);

		public Task<Item> GetAsync(string identity) => GetAsync<Item>(identity);

		/// <summary>Finds the descendants down to <paramref name="depth"/> levels (0: all) whose identity matches <paramref name="identityPattern"/>.</summary>
		public async Task<IEnumerable<Item>> FindItemsAsync(string identityPattern = ".*", uint depth = 1, params StorableType[] itemTypes)
		{
			if (Transaction == null)
				return Array.Empty<Item>();
			var inSyncWithTx = await Transaction.GetInSyncWithTxAsync().NoSync();
			return await Transaction.QueryAsync(new QueryIdentity(inSyncWithTx, this, identityPattern ?? ".*", depth,
				itemTypes?.Length > 0 ? itemTypes : null)).NoSync();
		}

		public async Task<IEnumerable<T>> FindItemsAsync<T>(string identityPattern = ".*", uint depth = 1, StorableType[] itemTypes = null) where T : Item
			=> (await FindItemsAsync(identityPattern, depth, itemTypes).NoSync()).OfType<T>();

		/// <summary>
		/// Copies this item and its (non-synthesized) descendants below <paramref name="destinationParent"/>, possibly in another transaction or site.
		/// Links between copied items are redirected to the copies; other links are kept, or, across transactions, turned into paths.
		/// </summary>
		/// <param name="destinationParent">The parent of the copy.</param>
		/// <param name="rename">Whether paths of links leaving the copied tree are moved from the source's top-level container to the destination's.</param>
		/// <returns>The copy of this item.</returns>
		protected internal async Task<Item> CloneTreeAsync(Item destinationParent, bool rename = false)
		{
			var destination = destinationParent.AssertTransaction();
			var source = AssertTransaction();
			var clones = new Dictionary<Item, Item>(ReferenceEqualityComparer.Instance);
			var sourceTop = GetExtendedIdentity().Split('\\')[0];
			var destinationTop = destinationParent.GetExtendedIdentity().Split('\\')[0];

			async Task<StorableType> mapTypeAsync(StorableType type)
			{
				if (type == null || type.Transaction == destination)
					return type;
				if (clones.TryGetValue(type, out var cloned))
					return (StorableType)cloned;
				var path = type.GetExtendedIdentity().Split('\\');
				if (path[0] != nameof(Transaction.Types))
					return null;
				Item found = destination.Types;
				foreach (var segment in path.Skip(1))
					if ((found = await found.FindAsync<Item>(segment).NoSync()) == null)
						return null; // Transaction.AddAsync finds or adds the type of the runtime type.
				return found as StorableType;
			}

			async Task relinkAsync(Item original, Item clone, bool final)
			{
				using var cloneLinks = clone.Links.GetEnumerator();
				foreach (var originalLink in original.Links)
				{
					if (!cloneLinks.MoveNext())
						break;
					var link = cloneLinks.Current;
					var target = originalLink.IsNull ? null : await originalLink.LazyTargetAsync(source).NoSync();
					if (target == null)
						continue;
					if (clones.TryGetValue(target, out var clonedTarget))
						link.Target = clonedTarget;
					else if (source == destination)
						link.Target = target;
					else if (!final)
					{
						link.Target = target;
						await link.ExternalizeAsync(source).NoSync();
						if (rename && sourceTop != destinationTop && target.GetExtendedIdentity().Split('\\')[0] == sourceTop)
							link.ReplaceTopExtentOnExternalizedLink(sourceTop, destinationTop);
						await link.LookupItemAsync(destination).NoSync();
					}
				}
			}

			var copied = new List<(Item Original, Item Clone)>();
			async Task<Item> cloneAsync(Item original, Item parent)
			{
				var clone = original.CloneItem();
				clones.Add(original, clone);
				copied.Add((original, clone));
				clone.itemType = await mapTypeAsync(original.ItemType).NoSync();
				await relinkAsync(original, clone, false).NoSync();
				clone.Parent = parent;
				await destination.AddAsync(clone, original).NoSync();
				foreach (var child in await original.FindItemsAsync().NoSync())
					if (!child.IsSynthesized)
						await cloneAsync(child, clone).NoSync();
				return clone;
			}

			var root = await cloneAsync(this, destinationParent).NoSync();
			foreach (var (original, clone) in copied)
				await relinkAsync(original, clone, true).NoSync();
			return root;
		}
		#endregion

		#region synthesized children
		/// <summary>Requests <see cref="OnSynthesizeChildrenAsync"/> to run on the first <see cref="SynthesizeChildrenLazilyAsync"/>.</summary>
		protected void ChildSynthesisNeeded() => childSynthesisNeeded = true;

		/// <summary>Runs <see cref="OnSynthesizeChildrenAsync"/> once; the children it adds are synthesized.</summary>
		public async Task SynthesizeChildrenLazilyAsync()
		{
			if (!childSynthesisNeeded)
				return;
			childSynthesisNeeded = false;
			synthesizingChildren = true;
			try
			{
				await OnSynthesizeChildrenAsync().NoSync();
			}
			catch
			{
				childSynthesisNeeded = true;
				throw;
			}
			finally
			{
				synthesizingChildren = false;
			}
		}

		protected virtual Task OnSynthesizeChildrenAsync() => Task.CompletedTask;

		/// <summary>Turns this synthesized item (and its synthesized ancestors) into a real one, to be saved on commit.</summary>
		public virtual void Realize()
		{
			if (!IsSynthesized)
				return;
			IsSynthesized = false;
			Parent?.Realize();
		}
		#endregion

		#region hooks
		protected internal virtual Task OnAddAsync(Item clonedFrom) => Task.CompletedTask;
		protected internal virtual Task OnAddedAsync(Item clonedFrom) => Task.CompletedTask;
		protected internal virtual Task OnUpdateAsync() => Task.CompletedTask;
		protected internal virtual Task OnDeleteAsync() => Task.CompletedTask;
		protected internal virtual Task OnReadAsync() => Task.CompletedTask;
		protected internal virtual Task OnPrepareCommitAsync(Operations operation) => Task.CompletedTask;
		protected internal virtual Task OnCommitAddAsync() => Task.CompletedTask;
		protected internal virtual void OnCommitUpdate() { }
		protected internal virtual void OnChildAdded(Item child, Item clonedFrom) { }
		protected internal virtual void OnChildRead(Item child) { }
		protected internal virtual void OnChildUpdated(Item child) { }
		protected internal virtual void OnChildDeleted(Item child) { }

		/// <summary>Called after each commit attempt: forgets the permissions granted by this item, which may have changed.</summary>
		internal void AfterCommit()
		{
			beingAdded = false;
			if (this is IContainer && Transaction?.Connection is { } connection)
				lock (connection.grants)
					foreach (var key in connection.grants.Keys.Where(k => k.handle.Value == Handle.Value).ToArray())
						connection.grants.Remove(key);
		}

		/// <summary>Adds the issues of this item: a missing identity and links that break their <see cref="LinkAttribute"/>.</summary>
		protected internal virtual Task OnCollectIssuesAsync(ICollection<Issue> issues)
		{
			if (!(ItemType?.IsAutoIdentified ?? this is AutoIdentifiedItem) && string.IsNullOrWhiteSpace(Identity))
				issues.Err($"{GetType().Name} has no identity.", this, nameof(Identity));
			foreach (var (field, attribute, link) in AttributedLinks())
			{
				try
				{
					AssertLinkIsValid(field, attribute, link);
				}
				catch (Exception e) when (e is ArgumentException or NotSupportedException)
				{
					issues.Err(e.Message, this, field.Name);
				}
			}
			return Task.CompletedTask;
		}
		#endregion

		#region permissions
		/// <summary>Whether this item is exempt from permission checks.</summary>
		public virtual bool IsPermissionAgnostic => false;

		/// <summary>Whether the permission expressions of the nearest container allow viewing this item.</summary>
		public virtual bool CanBeViewed => DoesParentAllow(Permissions.View);

		private async Task<bool> IsGrantedAsync(IContainer container, Permissions permissions, Item self)
		{
			var connection = container.Transaction?.Connection;
			if (connection == null || IsPermissionAgnostic)
				return true;
			var key = (container.Handle, permissions);
			lock (connection.grants)
				if (self == null && connection.grants.TryGetValue(key, out var granted))
					return granted;
			var (allowed, mayCache) = await container.EvaluatePermissionExpressionsAsync(permissions, self).NoSync();
			if (mayCache && self == null && !container.Handle.IsTemp)
				lock (connection.grants)
					connection.grants[key] = allowed;
			return allowed;
		}

		/// <summary>Whether the permission expressions of the nearest container above this item grant <paramref name="permissions"/>.</summary>
		protected bool DoesParentAllow(Permissions permissions)
			=> FindAncestor<IContainer>() is not { } container || IsGrantedAsync(container, permissions, null).Await();

		/// <summary>
		/// Returns a <see cref="SecurityException"/> if the container governing the children of this item does not grant <paramref name="permissions"/>
		/// on <paramref name="child"/> (or on children in general), otherwise null.
		/// </summary>
		public virtual async Task<Exception> GetChildPermissionsExceptionAsync(Permissions permissions, Item child)
		{
			if ((this as IContainer ?? FindAncestor<IContainer>()) is not { } container || await IsGrantedAsync(container, permissions, child).NoSync())
				return null;
			return new SecurityException($"{Transaction?.Connection?.Usertext ?? "The user"} is not granted {permissions} on {(object)child ?? "the children"} of '{GetExtendedIdentity()}'.");
		}

		public Task<Exception> GetChildPermissionsExceptionAsync(Permissions permissions) => GetChildPermissionsExceptionAsync(permissions, null);
		#endregion

		#region aliases
		public string Alias => alias;

		public bool HasAlias => alias != null;

		/// <summary>Gives this item the alias of <paramref name="item"/>, giving <paramref name="item"/> a new alias if it has none.</summary>
		public async Task AliasWithAsync(Item item)
		{
			if (item.alias == null)
			{
				item.alias = Guid.NewGuid().ToString("N");
				if (item.IsAsRead)
					await item.UpdateAsync().NoSync();
			}
			alias = item.alias;
			if (IsAsRead)
				await UpdateAsync().NoSync();
		}

		/// <summary>Finds the other items below the same parent that share this item's alias.</summary>
		public async Task<IEnumerable<Item>> FindAliasesAsync()
		{
			if (alias == null || Parent == null)
				return Array.Empty<Item>();
			return (await Parent.FindItemsAsync().NoSync()).Where(i => i != this && i.alias == alias).ToArray();
		}
		#endregion

		#region history
		private async Task<TxCache> GetSavingTxAsync()
			=> IsSaved && Transaction?.Connection != null ? await Transaction.GetTxAsync(Handle.TxId).NoSync() : null;

		/// <summary>When the version of this item was committed (default if it is not saved).</summary>
		public DateTimeOffset LastSaved => GetSavingTxAsync().Await()?.Written ?? default;

		/// <summary>The user who committed the version of this item (null if it is not saved or the user is unknown).</summary>
		public User LastSavedBy
			=> GetSavingTxAsync().Await() is { UserIdentity: { } identity } ? Transaction.Security.FindAsync<User>(identity).Await() : null;
		#endregion

		#region evaluation
		/// <summary>
		/// Evaluates a member path such as <c>Owner.Name</c> on this item: fields and properties, following links within the transaction.
		/// Subclasses may evaluate richer expressions.
		/// </summary>
		public virtual async Task<object> EvaluateAsync(string expression)
		{
			object value = this;
			foreach (var segment in expression.Trim().Split('.', StringSplitOptions.TrimEntries))
			{
				if (value is LinkBase link)
					value = await link.LazyTargetAsync(Transaction).NoSync();
				if (value == null)
					return null;
				if (segment is "self" or "this" && ReferenceEquals(value, this))
					continue;
				var type = value.GetType();
				const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;
				if (type.GetProperty(segment, flags) is { } property && property.GetIndexParameters().Length == 0)
					value = property.GetValue(value);
				else if (type.GetField(segment, flags) is { } field)
					value = field.GetValue(value);
				else if (value is Item item && await item.FindAsync(segment).NoSync() is { } child)
					value = child;
				else
					throw new ArgumentException($"'{segment}' is not a member of {value} in '{expression}'.", nameof(expression));
			}
			return value is LinkBase l ? await l.LazyTargetAsync(Transaction).NoSync() : value;
		}
		#endregion
	}
}
