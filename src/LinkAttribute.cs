/*
 * Declares and enforces where a link member may point. A scope is computed as an extent string,
 * either from the item's own, parent's, grandparent's or great-grandparent's extent or from a
 * fixed absolute path. AssertLinkIsValid checks a target against that scope, the allowed CLR
 * types, the allowed stored item types and the self-link rule. GetTargetsQueryAsync turns the same
 * settings into a container, a depth, a filter predicate and a list of types for finding candidate
 * targets.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Valsadex
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public class LinkAttribute : Attribute
    {
        public LinkAttribute() { }

        public LinkAttribute(LinkScopes scope, params Type[] allowedTypes)
        {
            Scope = scope;
            AllowedTypes = allowedTypes;
        }

        /// <summary>
        /// Read only when Scope is Absolute.
        /// </summary>
        public string AbsoluteScope;
        /// <summary>
        /// When false the target's extent must equal the scope; when true it may also lie below it.
        /// </summary>
        public bool AllowDescendants;
        public bool AllowSelf;
        public LinkScopes Scope { get; }
        public Type[] AllowedTypes { get; }
        public Handle[] AllowedItemTypes { get; private set; }

        /// <summary>
        /// Only persisted types are accepted, since their handles are what later checks compare;
        /// one temporary handle rejects the whole call.
        /// </summary>
        public void AllowItemTypes(params StorableType[] allowedItemTypes)
        {
            if (allowedItemTypes.Any(ait => ait.Handle.IsTemp))
                throw new ArgumentNullException($"Cannot constrain a link with non-persisted itemtypes. {Serializer.Serialize(allowedItemTypes.Where(ait => ait.Handle.IsTemp).Select(ait => ait.ToString()))} are/is not persisted.");
            AllowedItemTypes = allowedItemTypes.Select(ait => ait.Handle).ToArray();
        }

        internal void AssertLinkIsValid(Item target, Item item, MemberInfo member)
        {
            if (target == null)
                return;

            var scope = GetAllowedScope(item, member);
            var extent = target.GetExtent();
            if (AllowDescendants)
            {
                // Example: scope "A\B" accepts "A\B" and "A\B\C" but rejects "A\BC", because the
                // character after the prefix must be a backslash.
                if (!extent.StartsWith(scope) || scope.Length > 0 && extent.Length > scope.Length && extent[scope.Length] != '\\')
                    throw new ArgumentException($"The extent, '{extent}', of the linked {target}, " +
                      $"is not within the specified scope: '{scope}'");
            }
            else
            {
                if (extent != scope)
                    throw new ArgumentException($"The extent, '{extent}', of the linked {target}, " +
                      $"is different from the specified scope: '{scope}'");
            }

            // A null or empty AllowedTypes imposes no CLR type constraint; a target passes if any
            // listed type is assignable from it.
            if (AllowedTypes?.Any() ?? false)
            {
                var targetInfo = target.GetType().GetTypeInfo();
                if (!AllowedTypes.Any(t => t.GetTypeInfo().IsAssignableFrom(targetInfo)))
                    throw new ArgumentException($"{target} is not allowed as a(n) '{member.Name}' on {item}.");
            }

            // Stored item types are compared by handle against the target's ItemType.
            if ((AllowedItemTypes?.Any() ?? false) && !AllowedItemTypes.Any(ait => ait == target.ItemType.Handle))
                throw new ArgumentException($"{target} is not allowed as a(n) '{member.Name}' on {item}.");

            if (!AllowSelf && (target == item))
                throw new ArgumentException($"{item}, may not self-link via {member.Name}");
        }

        /// <summary>
        /// Sibling anchors on the item itself, so the target must share the item's extent; Parent
        /// and higher anchor further up the chain.
        /// </summary>
        private string GetAllowedScope(Item item, MemberInfo member = null)
        {
            Item scopeAnchor = null;
            string absoluteScope = null;
            try
            {
                switch (Scope)
                {
                case LinkScopes.Sibling:
                    scopeAnchor = item;
                    break;
                case LinkScopes.Parent:
                    scopeAnchor = item.Parent;
                    break;
                case LinkScopes.GrandParent:
                    scopeAnchor = item.Parent.Parent;
                    break;
                case LinkScopes.GreatGrandParent:
                    scopeAnchor = item.Parent.Parent.Parent;
                    break;
                case LinkScopes.Absolute:
                    absoluteScope = AbsoluteScope;
                    break;
                default:
                    throw new ArgumentOutOfRangeException($"{nameof(LinkAttribute)}.{nameof(Scope)}={Scope}");
                }

            }
            catch (NullReferenceException e)
            {
                // A missing ancestor surfaces as a null dereference in the switch and is rethrown
                // with the scope and member named.
                throw new NotSupportedException($"The {item} does not have a {Scope.ToString().ToLowerInvariant()}, hence" +
                  $" the scope declared by {item.ItemType.TypeName}.{member?.Name ?? "<unknown member>"} is not supported.", e);
            }

            if (scopeAnchor != null)
                absoluteScope = scopeAnchor.GetExtent();
            return absoluteScope;
        }

        /// <summary>
        /// Walks the scope path from a top-level container down one segment at a time to get the
        /// container to search.
        /// </summary>
        public async Task<(Item, uint depth, Predicate<Item> predicate, StorableType[] allowedItemTypes)> GetTargetsQueryAsync(Item item)
        {
            var scopeSegments = GetAllowedScope(item).Split('\\');
            Item scope = await item.Transaction.GetTopLevelContainerAsync(scopeSegments[0]).NoSync();
            for (int i = 1; i < scopeSegments.Length; i++)
            {
                scope = await scope.GetAsync<Item>(scopeSegments[i]).NoSync();
            }
            var allowedTypes = new HashSet<StorableType>();
            if (AllowedTypes != null)
            {
                // Every stored type at depth 1 is fetched once per allowed CLR type, and all types
                // whose runtime type is or inherits from it are collected; the set removes
                // duplicates.
                foreach (var t in AllowedTypes)
                    foreach (var m in (await item.Transaction.Types.FindItemsAsync<StorableType>(".*", depth: 1).NoSync()))
                        if (m.RuntimeType.IsOrInheritsFrom(t))
                            allowedTypes.Add(m);
            }
            if (AllowedItemTypes != null)
            {
                foreach (var ait in AllowedItemTypes)
                    allowedTypes.Add(await item.Transaction.LookupStoredAsync<StorableType>(ait).NoSync());
            }
            // Depth is 0 when descendants are allowed and 1 otherwise; the predicate excludes the
            // item itself unless AllowSelf and, when any types were collected, requires the
            // candidate's ItemType to be among them.
            return (scope,
              AllowDescendants ? 0u : 1u,
              f => (AllowSelf || (f != item)) && (!allowedTypes.Any() || allowedTypes.Contains(f.ItemType)),
              allowedTypes.ToArray()
            );
        }
    }
}
