/*
 * Holds the state shared by every link kind, namely a handle, a loaded target and an extended
 * identity, and resolves them to an item within a transaction. LookupItemAsync tries the
 * transaction's additions, deletions and updates, then the store, then the path, and drops a
 * result from another transaction. The Handle and Target setters keep the three fields consistent.
 * ExternalizeAsync rewrites a link into '@'-prefixed path form, which
 * ReplaceTopExtentOnExternalizedLink can then re-root.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Valsadex
{
    public abstract class LinkBase : ICloneable
    {
        /// <summary>
        /// Any one of these can identify the target; IsNull holds only when none does.
        /// </summary>
        protected Handle? handle;
        protected Item target;
        protected string targetExtendedIdentity;

        public abstract override bool Equals(object obj);

        public abstract override int GetHashCode();
        public override string ToString()
        {
            return targetExtendedIdentity ?? handle?.ToString();
        }
        /// <summary>
        /// Resolution order: pending additions for temporary handles, then deletions, updates and
        /// the store for persisted handles, then the extended identity path.
        /// </summary>
        public async Task<Item> LookupItemAsync(Transaction transaction)
        {
            if (!handle.HasValue && (target != null) && !target.Handle.IsTemp) handle = target.Handle;
            if (handle?.IsTemp == true)
            {
                var addee = transaction.FindFirstAddee(a => (a.Handle.Value == handle.Value.Value));
                if (addee != null) target = addee;
            }
            // A deleted target returns null at once without trying the path. If Updates lacks the
            // handle, TryGetValue sets target to null and the store is consulted.
            if (handle?.IsTemp ?? true) { }
            else if (transaction.Deletes?.GetSingleOrDefault(i => i.Handle.Value == handle.Value.Value) != null)
                return target = null;
            else if (transaction.Updates?.TryGetValue(handle.Value.Value, out target) == true) { }
            else target = await transaction.LookupStoredAsync(handle.Value).NoSync();
            if ((target == null) && (targetExtendedIdentity != null))
            {
                var segments = targetExtendedIdentity.Split('\\');
                // Both "@Root\A\B" and "Root\A\B" split to Root, A, B.
                if (targetExtendedIdentity[0] == '@')
                {
                    segments = targetExtendedIdentity.Substring(1, targetExtendedIdentity.Length - 1).Split('\\');
                }
                if (segments.Length > 0)
                {
                    // A first segment containing '@' is treated as a handle and resolved through a
                    // temporary link; otherwise it names a top-level container. Example
                    // "Root\A\B": Root, then A inside it, then B inside A.
                    if (segments[0].Contains('@'))
                        target = await new Link { Handle = Handle.Parse(segments[0]) }.LookupItemAsync(transaction).NoSync();
                    else target = await transaction.FindTopLevelContainerAsync(segments[0]).NoSync();
                    if (segments.Length > 1)
                    {
                        for (int i = 1; (i < (segments.Length - 1)) && (target != null); i++)
                            target = await target.FindAsync<Item>(segments[i]).NoSync();
                        target = target != null ? await target.FindAsync<Item>(segments[segments.Length - 1]).NoSync() : null;
                    }
                }
            }
            // A target bound to a different transaction is never returned.
            if ((target != null) && (target.Transaction != transaction))
                target = null;
            return target;
        }

        public Handle Handle
        {
            // A loaded target's handle takes precedence over the stored one; Handle.Null is the
            // fallback.
            get => target?.Handle ?? (handle ?? Valsadex.Handle.Null);
            set
            {
                handle = value;
                if ((target != null) && (target.Handle != value))
                    target = null;
            }
        }

        /// <summary>
        /// Setting a target discards any path and adopts its handle unless that handle is null.
        /// </summary>
        public Item Target
        {
            get => target;
            set
            {
                target = value;
                handle = (target?.Handle.IsNull == false) ? target.Handle : null;
                targetExtendedIdentity = null;
            }
        }

        /// <summary>
        /// A loaded target is returned without lookup when no transaction is given or it already
        /// belongs to the given one.
        /// </summary>
        public Task<Item> LazyTargetAsync(Transaction transaction)
        {
            return (Target != null) && ((transaction == null) || (Target.Transaction == transaction)) ? Task.FromResult(Target) : LookupItemAsync(transaction);
        }

        /// <summary>
        /// For null, only the extended identity may be set. Otherwise an unloaded link matches by
        /// non-zero handle value, a loaded one only by reference.
        /// </summary>
        public bool LinksTo(Item potentialTarget)
        {
            if (potentialTarget == null)
            {
                return (target == null) && (handle == null);
            }
            return (target == potentialTarget) ||
              ((((target == null) && (handle != null)) && (handle?.Value != 0)) && (handle?.Value == potentialTarget.Handle.Value));
        }

        public bool IsNull => (target == null) && (targetExtendedIdentity == null) && (handle?.IsNull ?? true);

        public static bool operator ==(LinkBase a, LinkBase b)
        {
            return a?.Equals(b) ?? b is null;
        }

        public static bool operator !=(LinkBase a, LinkBase b)
        {
            return !(a == b);
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        /// <summary>
        /// The runtime type needs a public parameterless constructor; the copy shares the same
        /// target reference.
        /// </summary>
        public LinkBase Clone()
        {
            var clone = (LinkBase)Activator.CreateInstance(GetType());
            clone.OnClone(this);
            return clone;
        }

        public virtual void OnClone(LinkBase clonedFrom)
        {
            targetExtendedIdentity = clonedFrom.targetExtendedIdentity;
            handle = clonedFrom.handle;
            target = clonedFrom.target;
        }

        /// <summary>
        /// Replaces handle and target with "@" plus the top-level identity or the full extended
        /// identity, so the link is kept by path alone.
        /// </summary>
        public async Task ExternalizeAsync(Transaction transaction)
        {
            if (await LazyTargetAsync(transaction).NoSync() == null)
                return; // a deleted or missing target has no path: the link stays as it is
            targetExtendedIdentity = "@" + ((target.Parent == null) ? target.Identity : target.GetExtendedIdentity());
            handle = null;
            target = null;
        }

        public void ReplaceTopExtentOnExternalizedLink(string currentTopExtent, string newTopExtent)
        {
            if (handle.HasValue || (target != null) || (targetExtendedIdentity == null) || (targetExtendedIdentity[0] != '@'))
                throw new InvalidOperationException($"{this} is not an externalized link");
            var extendedIdentity = targetExtendedIdentity;
            if (!extendedIdentity.Substring(1, extendedIdentity.Length - 1).StartsWith(currentTopExtent))
                throw new ArgumentException($"{currentTopExtent} is not an ancestor of {this}.");
            targetExtendedIdentity = "@" + newTopExtent + extendedIdentity.Substring(currentTopExtent.Length + 1, extendedIdentity.Length - (currentTopExtent.Length + 1));
        }
    }

    public static class LinkBaseExtensions
    {
        public static async Task<List<Item>> ToLazyTargetListAsync(this IEnumerable<LinkBase> links, Transaction transaction)
        {
            var list = new List<Item>();
            foreach (var link in links)
                list.Add(await link.LazyTargetAsync(transaction).NoSync());
            return list;
        }
    }
}
