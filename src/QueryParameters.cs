/*
 * Describes stored-item searches as comparable value objects that build their own match
 * predicates. The base constructor combines an optional type filter, an ancestry check under
 * Parent within Depth, and the subclass's DoIncludeItem or DoIncludeStoredItem test into
 * IncludeItem for loaded items and IncludeStoredItemAsync for stored ones. Subclasses match by
 * link target, by regex over identity or content, or by exact identity. GetMinTx and IncludeTx
 * narrow which transaction caches a search visits.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.RegularExpressions;
using static Valsadex.Serializer;

namespace Valsadex
{
    /// <summary>
    /// Base class for query search parameters. Specialized classes define the
    /// match where `Parent` defines what is being searched under.
    /// </summary>
    internal abstract class QueryParameters
    {
        /// <summary>
        /// Maximum transaction id to search within.
        /// </summary>
        internal readonly uint MaxTx;

        /// <summary>
        /// Parent item to search in, null for root.
        /// </summary>
        public readonly Item Parent;

        /// <summary>
        /// Maximum depth under parent to search for item.
        /// </summary>
        public readonly uint Depth;

        /// <summary>
        /// Only filter for specific item type(s), null for any.
        /// </summary>
        public readonly StorableType[] ItemTypes;

        /// <summary>
        /// For the loaded in-memory item.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public readonly Func<Transaction, Item, bool> IncludeItem;

        /// <summary>
        /// For the stored item.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public readonly Func<Transaction, StoredItem, Task<bool>> IncludeStoredItemAsync;

        /// <summary>
        /// The implementation type of this parameters class, used for comparison.
        /// </summary>
        private readonly Type type;

        protected QueryParameters(uint maxTx, Item parent, uint depth, StorableType[] itemTypes)
        {
            // A null array means any type, but a null element inside a given array is refused
            // before any field is set.
            if (itemTypes != null && itemTypes.Any(it => it == null))
            {
                throw new ArgumentNullException(nameof(itemTypes));
            }

            MaxTx = maxTx;
            Parent = parent;
            type = GetType();
            // Depth 0 is stored as uint.MaxValue, which the first branch below treats as
            // unlimited.
            Depth = depth == 0 ? uint.MaxValue : depth;
            ItemTypes = itemTypes;

            // The predicate shape is chosen once here. With no type filter, no parent and
            // unlimited depth, only the subclass test runs. Otherwise the ancestry check runs
            // before the subclass test, and a given type list is checked ahead of both.
            if (itemTypes == null && Parent == null && Depth == uint.MaxValue)
            {
                IncludeItem = DoIncludeItem;
                IncludeStoredItemAsync = (tx, si) => Task.FromResult(DoIncludeStoredItem(tx, si));
            }
            else if (itemTypes == null)
            {
                IncludeItem = (tx, i) => Parent.IsAnscestor(Depth, i) && DoIncludeItem(tx, i);
                IncludeStoredItemAsync = async (tx, si) => await Parent.IsAnscestorAsync(Depth, tx, si).NoSync() && DoIncludeStoredItem(tx, si);
            }
            else
            {
                IncludeItem = (tx, i) => ItemTypes.Contains(i.ItemType) && Parent.IsAnscestor(Depth, i) && DoIncludeItem(tx, i);
                // Stored items carry only a type handle, so types are matched by handle value
                // rather than by StorableType instance.
                IncludeStoredItemAsync = async (tx, si) => ItemTypes.Any(it => si.Type.Value == it.Handle.Value)
                        && await Parent.IsAnscestorAsync(Depth, tx, si).NoSync()
                        && DoIncludeStoredItem(tx, si);
            }
        }

        public override string ToString() => $" in {MaxTx} @{Parent?.GetExtendedIdentity() ?? "<root>"}"
                    + $">>{Depth}({ItemTypes?.Select(it => it.Identity).Join('|') ?? "<any>"})";

        /// <summary>
        /// Specialization should implement to return true if matching in-memory items.
        /// </summary>
        protected abstract bool DoIncludeItem(Transaction tx, Item item);

        /// <summary>
        /// Specialization should implement to return true if matching storage items.
        /// </summary>
        protected abstract bool DoIncludeStoredItem(Transaction tx, StoredItem storedItem);

        public override int GetHashCode() => (Parent?.GetHashCode() ?? 0) ^ MaxTx.GetHashCode() ^ type.GetHashCode()
            ^ Depth.GetHashCode() ^ (ItemTypes?.GetHashCode() ?? 0);

        /// <summary>
        /// SameSearchAs leaves MaxTx out, so one search at two transactions is the same search but
        /// not equal.
        /// </summary>
        public override bool Equals(object obj) => obj is QueryParameters parameters && parameters.MaxTx == MaxTx && SameSearchAs(parameters);
        /// <summary>
        /// The concrete type is compared first, which lets overrides cast the argument to their own
        /// type once this returns true. Parent is compared by handle value, with two roots (both
        /// null) counting as equal. ItemTypes is compared only by reference, as it also is in
        /// GetHashCode.
        /// </summary>
        public virtual bool SameSearchAs(QueryParameters parameters) => type == parameters.type
            && Parent?.Handle.Value == parameters.Parent?.Handle.Value && Depth == parameters.Depth && ItemTypes == parameters.ItemTypes;

        public virtual uint GetMinTx(Dictionary<uint, TxCache> txCaches) => 0;
        /// <summary>
        /// Keeps every cache whose MaxHandle reaches the parent's handle. A root search compares
        /// against 0 and so keeps all caches.
        /// </summary>
        public virtual Predicate<TxCache> IncludeTx => c => c.MaxHandle >= (Parent?.Handle.Value ?? 0);
        public virtual bool FindsSingleItem => false;
    }

    /// <summary>
    /// Used internally by storage implementations.
    /// </summary>
    internal class QueryLinks : QueryParameters
    {
        /// <summary>
        /// Target item of the link.
        /// </summary>
        public readonly Item LinkTarget;
        
        /// <summary>
        /// Serialized target's handle/@ prefix to search for in stored items.
        /// </summary>
        private readonly Regex linkMatcher;

        public QueryLinks(uint maxTx, Item parent, Item linkTarget, uint depth = 1, StorableType[] itemTypes = null)
            : base(maxTx, parent, depth, itemTypes)
        {
            LinkTarget = linkTarget ?? throw new ArgumentNullException(nameof(linkTarget));
            // Matches a serialized reference such as '#42@7#' for handle 42. The '#' before the
            // number and the '@' after it keep '#142@7#' and '#420@7#' from matching. A target
            // whose handle is 0 gets no matcher.
            linkMatcher = linkTarget.Handle.Value == 0 ? null : new Regex($"#{linkTarget.Handle.Value}@\\d+#");
        }

        public override int GetHashCode() => base.GetHashCode() ^ (LinkTarget?.GetHashCode() ?? 0);
        /// <summary>
        /// A target with handle 0 never compares equal, even to the same parameters. The cast is
        /// reached only after base.SameSearchAs has confirmed the same concrete type.
        /// </summary>
        public override bool SameSearchAs(QueryParameters parameters)
            => LinkTarget.Handle.Value != 0 && base.SameSearchAs(parameters) && ((QueryLinks)parameters).LinkTarget.Handle.Value == LinkTarget.Handle.Value;
        public override string ToString() => $"#{LinkTarget}#{base.ToString()}";
        /// <summary>
        /// A loaded item counts when the target is its parent, its type, or the destination of any
        /// of its links.
        /// </summary>
        protected override bool DoIncludeItem(Transaction tx, Item i)
            => i.Parent == LinkTarget || i.ItemType == LinkTarget || i.Links.Any(l => l.LinksTo(LinkTarget));
        /// <summary>
        /// Parent and type are checked by handle, then identity and content are searched for a
        /// serialized reference. With no matcher (handle 0), nothing matches.
        /// </summary>
        protected override bool DoIncludeStoredItem(Transaction tx, StoredItem si)
        {
            return linkMatcher != null && (si.Parent.Value == LinkTarget.Handle.Value || si.Type.Value == LinkTarget.Handle.Value
                || (si.Identity != null && linkMatcher.IsMatch(si.Identity))
                || (si.Content != null && linkMatcher.IsMatch(si.Content)));
        }

        /// <summary>
        /// Walks caches from the highest key down and returns the TxId of the first whose MaxHandle
        /// is below the target's handle. For example, keys 3, 2, 1 with MaxHandle 50, 30, 10 and
        /// target 40 give cache 2's TxId. An empty dictionary gives 0.
        /// </summary>
        public override uint GetMinTx(Dictionary<uint, TxCache> txCaches)
        {
            foreach (var cache in txCaches.OrderByDescending(kv => kv.Key).Select(kv => kv.Value))
            {
                if (LinkTarget.Handle.Value == 0 || cache.MaxHandle < LinkTarget.Handle.Value)
                {
                    return cache.TxId;
                }
            }
            return 0;
        }
        
        public override Predicate<TxCache> IncludeTx => c => LinkTarget.Handle.Value != 0 && c.MaxHandle >= LinkTarget.Handle.Value;
    }

    /// <summary>
    /// Used internally by storage implementations.
    /// </summary>
    internal abstract class QueryField : QueryParameters
    {
        /// <summary>
        /// This cache is static, so every QueryField built from an equal pattern string holds the
        /// same Regex instance. SameSearchAs depends on that, since it compares Matcher by
        /// reference.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Regex> matchers = new ConcurrentDictionary<string, Regex>();
        protected readonly Regex Matcher;

        public QueryField(uint maxTx, Item parent, string pattern, uint depth, StorableType[] itemTypes) : base(maxTx, parent, depth, itemTypes)
        {
            // Double-checked under a lock so each pattern is compiled only once even when
            // constructors race. The first lookup avoids the lock.
            if (!matchers.TryGetValue(pattern, out Matcher))
            {
                lock (matchers)
                {
                    if (!matchers.TryGetValue(pattern, out Matcher))
                    {
                        matchers.TryAdd(pattern, Matcher = new Regex(pattern, RegexOptions.Compiled));
                    }
                }
            }
        }

        public override int GetHashCode() => base.GetHashCode() ^ Matcher.GetHashCode();
        public override bool SameSearchAs(QueryParameters parameters) => base.SameSearchAs(parameters) && Matcher == ((QueryField)parameters).Matcher;
        /// <summary>
        /// Drops the first five characters of the type name, so QueryIdentity prints as 'Identity'
        /// and QueryContent as 'Content'.
        /// </summary>
        public override string ToString() => $"{GetType().Name[5..]} matches '{Matcher}'{base.ToString()}";
    }

    /// <summary>
    /// Used internally by storage implementations.
    /// </summary>
    internal class QueryIdentity : QueryField
    {
        public QueryIdentity(uint maxTx, Item parent, string pattern, uint depth = 1, StorableType[] itemTypes = null)
            : base(maxTx, parent, pattern, depth, itemTypes) { }
        /// <summary>
        /// A null identity is matched as the empty string, so a pattern like '^$' selects items
        /// without an identity.
        /// </summary>
        protected override bool DoIncludeItem(Transaction _, Item i) => Matcher.IsMatch(i.Identity ?? string.Empty);
        protected override bool DoIncludeStoredItem(Transaction _, StoredItem si) 
            => Matcher.IsMatch(si.Identity ?? string.Empty);
    }

    /// <summary>
    /// Used internally by storage implementations.
    /// </summary>
    internal class QueryContent : QueryField
    {
        public QueryContent(uint maxTx, Item parent, string pattern, uint depth = 1, StorableType[] itemTypes = null)
            : base(maxTx, parent, pattern, depth, itemTypes) { }
        protected override bool DoIncludeItem(Transaction _, Item i) => i.ContentSerialize() is string s && Matcher.IsMatch(s);
        protected override bool DoIncludeStoredItem(Transaction _, StoredItem si) 
            => si.Content != null && Matcher.IsMatch(si.Content);
    }

    /// <summary>
    /// Used internally by storage implementations.
    /// </summary>
    internal class EqualIdentity : QueryParameters
    {
        public readonly string Identity;
        public readonly StringComparison ComparisonType;
        public EqualIdentity(uint maxTx, Item parent, string identity, StringComparison comparisonType = StringComparison.Ordinal, uint depth = 1, StorableType[] itemTypes = null)
            : base(maxTx, parent, depth, itemTypes)
        {
            Identity = identity;
            ComparisonType = comparisonType;
        }

        public override int GetHashCode() => base.GetHashCode() ^ (Identity?.GetHashCode() ?? 0) ^ ComparisonType.GetHashCode();
        public override bool SameSearchAs(QueryParameters parameters) => base.SameSearchAs(parameters) 
                && ((EqualIdentity)parameters).Identity == Identity && ((EqualIdentity)parameters).ComparisonType == ComparisonType;
        public override string ToString() => $"='{Identity}'{base.ToString()}";
        /// <summary>
        /// An item with a null identity matches only when the searched Identity is also null.
        /// Otherwise the configured StringComparison decides.
        /// </summary>
        protected override bool DoIncludeItem(Transaction _, Item i) => i.Identity?.Equals(Identity, ComparisonType) ?? Identity == null;
        protected override bool DoIncludeStoredItem(Transaction _, StoredItem si) 
            => si.Identity?.Equals(Identity, ComparisonType) ?? Identity == null;
        public override bool FindsSingleItem => Depth == 1;
    }
}
