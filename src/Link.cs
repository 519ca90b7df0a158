/*
 * Models a reference from one stored item to another, stored as a handle, a loaded target or a
 * path-style extended identity. Link adds equality, hashing and '#'-wrapped text serialization;
 * the path form encodes a chain of synthesized items under the nearest non-synthesized ancestor's
 * handle. Link<T> adds a type check and typed casts over the same state. Resolution to an item is
 * done by LinkBase.LookupItemAsync and LazyTargetAsync within a transaction.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Valsadex
{
    [Interactivity(Importance.excluded)]
    public partial class Link : LinkBase, ICustomSerializable
    {
        public Link() { }

        public Link(Item target) => Target = target;

        public Link(string extendedIdentity) => targetExtendedIdentity = extendedIdentity;

        /// <summary>
        /// Has no handle, target or extended identity, so IsNull is true for it.
        /// </summary>
        public static readonly Link Null = new Link();

        /// <summary>The filter a link map applies to the candidates of this link (null: none). It is not persisted.</summary>
        public FilterMember[] Filter { get; set; }

        /// <summary>Whether this link is a link to <paramref name="item"/>; comparing with null compares the reference.</summary>
        public static bool operator ==(Link link, Item item) => item is null ? link is null : link is not null && link.LinksTo(item);

        public static bool operator !=(Link link, Item item) => !(link == item);

        /// <summary>This link as a link to an <see cref="Entity"/>, its target looked up in the current transaction when it is not loaded.</summary>
        public async Task<Link<Entity>> GetAsync()
        {
            // OnClone copies the handle, target and extended identity; Filter is assigned
            // separately because LinkBase.OnClone does not copy it.
            var link = new Link<Entity>();
            link.OnClone(this);
            link.Filter = Filter;
            // The lookup runs only when nothing is loaded, the link is not null and an ambient
            // transaction exists; otherwise the copy keeps whatever the original held.
            if (target == null && !IsNull && Transaction.Current is { } transaction)
                await link.LookupItemAsync(transaction).NoSync();
            return link;
        }

        public static Link To(Item item)
        {
            // A null item yields a null reference, not Link.Null, so List keeps null entries in
            // place.
            return item == null ? null : new Link(item);
        }

        public static Link<I> To<I>(I item) where I : Item
        {
            return item == null ? null : new Link<I>(item);
        }

        public static List<Link> List(IEnumerable<Item> items)
        {
            return items.Select(i => To(i)).ToList();
        }

        public static List<Link> List(params Item[] items)
        {
            return items.Select(i => To(i)).ToList();
        }

        public override string ToString()
        {
            return Target?.ToString() ?? DoSerialize();
        }

        /// <summary>
        /// Synthesized targets are encoded as a path, because the result is an extended identity
        /// rather than a handle; other targets use the stored extended identity or the handle.
        /// </summary>
        private string DoSerialize()
        {
            if (Target == null || !Target.IsSynthesized)
            {
                return targetExtendedIdentity ?? Handle.ToString();
            }
            else
            {
                // Example: synthesized C under synthesized B under stored A with handle H pushes C
                // then B; the stack enumerates B, C, giving "@H\B\C". With no stored ancestor the
                // result is "@B\C".
                var segments = new Stack<string>();
                var sourceContainer = Target;
                while ((sourceContainer != null) && sourceContainer.IsSynthesized)
                {
                    segments.Push(sourceContainer.Identity);
                    sourceContainer = sourceContainer.Parent;
                }
                var extentDeclaration = string.Join(@"\", segments);
                return sourceContainer != null ? $"@{sourceContainer.Handle}\\{extentDeclaration}" : "@" + extentDeclaration;
            }
        }

        
        public string OnSerialize()
        {
            return "#" + DoSerialize() + "#";
        }

        /// <summary>
        /// A leading '@' marks a path, which is kept without that '@' as the extended identity;
        /// anything else is parsed as a Handle, whose setter drops a target with a different
        /// handle.
        /// </summary>
        public void OnDeserialize(string serialization)
        {
            var ser = serialization.Trim('#');
            if ((ser.Length > 0) && (ser[0] == '@'))
            {
                targetExtendedIdentity = ser.Substring(1, ser.Length - 1);
                return;
            }
            Handle = Serializer.Deserialize<Handle>(ser);
        }

        public new Link Clone()
        {
            return (Link)base.Clone();
        }

        /// <summary>
        /// Handles win over loaded targets, which are compared by parent handle and identity;
        /// otherwise extended identities are compared, computed from the target when none is
        /// stored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is Link r)) return false;
            if (IsNull || r.IsNull) return IsNull && r.IsNull;
            if (handle.HasValue && r.handle.HasValue) return (handle.Value.Value == r.handle.Value.Value);
            else if ((Target != null) && (r.Target != null)) return ((Target.Parent.Handle.Value == r.Target.Parent.Handle.Value) && (Target.Identity == r.Target.Identity));
            else return (targetExtendedIdentity ?? Target?.GetExtendedIdentity()) == (r.targetExtendedIdentity ?? r.Target?.GetExtendedIdentity());
        }

        /// <summary>
        /// Mirrors the preference order of Equals: handle value, then stored extended identity,
        /// then the target, then 0.
        /// </summary>
        public override int GetHashCode()
        {
            if (handle.HasValue) return handle.Value.Value.GetHashCode();
            else return targetExtendedIdentity != null ? targetExtendedIdentity.GetHashCode() : target?.GetHashCode() ?? 0;
        }
    }

    public partial class Link<T> : Link where T : Item
    {
        public Link() { }

        public Link(T target) => Target = target;

        /// <summary>
        /// Null or a T passes through; any other item is rejected before the base constructor
        /// stores it.
        /// </summary>
        public Link(Item target) : base(target is null or T ? target : throw new ArgumentException($"{target} is not a {typeof(T).Name}.", nameof(target))) { }

        public new T Target
        {
            get => (T)base.Target;
            set => base.Target = value;
        }

        public new async Task<T> LookupItemAsync(Transaction transaction)
        {
            return (T)await base.LookupItemAsync(transaction).NoSync();
        }

        public new async Task<T> LazyTargetAsync(Transaction transaction)
        {
            return (T)await(base.LazyTargetAsync(transaction)).NoSync();
        }

        public static new List<Link<T>> List(params T[] items)
        {
            return items.Select(i => To(i)).ToList();
        }

        public new Link<T> Clone()
        {
            return (Link<T>)base.Clone();
        }
    }

    public static class LinkExtensions
    {
        /// <summary>
        /// Targets are resolved one after another in the links' order; a link that cannot be
        /// resolved contributes null.
        /// </summary>
        public static async Task<List<T>> ToLazyTargetListAsync<T>(this IEnumerable<Link<T>> links, Transaction transaction) where T : Item
        {
            var list = new List<T>();
            foreach (var link in links)
                list.Add(await link.LazyTargetAsync(transaction).NoSync());
            return list;
        }
    }
}
