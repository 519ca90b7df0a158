/*
 * Entity collections that sit under a container entity, plus the extension methods used to search
 * them. Before any lookup or enumeration, SynthesizeEntitiesAsync derives the children of every
 * defaulted child entity model whose CollectionName matches this collection's name, so derived
 * entities can be found. Permissions are read from the enclosing ContainerEntity. The synchronous
 * members block on the async ones.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using static Valsadex.Observation;

namespace Valsadex
{
    public static class EntityCollectionExtensions
    {
        public static async Task<Entity?> FindAsync(this IEntityCollection collection, Str identity)
        {
            await collection.SynthesizeEntitiesAsync().NoSync();
            return await ((Item)collection).FindAsync<Entity>(identity).NoSync();
        }

        public static async Task SynthesizeEntitiesAsync(this IEntityCollection collection)
        {
            // The collection must be a NamedItem, and lookups cast it to Item; any other
            // implementation fails at the cast.
            var item = (NamedItem)collection;
            var parent = item.GetAncestor<Entity>();

            foreach (var entityModel in parent.EntityModel.Children.OfType<EntityModel>())
            {
                // Only direct child models that are defaulted and assigned to this collection's
                // name are derived.
                if (entityModel.IsDefaulted && entityModel.CollectionName == item.Name)
                {
                    await parent.DeriveChildrenAsync(entityModel).NoSync();
                }
            }
        }

        public static async Task<IEnumerable<Entity>> FindEntitiesAsync(this IEntityCollection collection)
        {
            await collection.SynthesizeEntitiesAsync().NoSync();
            return await ((Item)collection).FindItemsAsync<Entity>(".*").NoSync();
        }

        public static Entity? Find(this IEntityCollection collection, Str identity) => collection.FindAsync(identity).Await();

        /// <summary>
        /// Unlike Find, which returns null, Get throws KeyNotFoundException for a missing identity.
        /// </summary>
        public static Entity Get(this IEntityCollection collection, Str identity) =>
            collection.Find(identity) ?? throw new KeyNotFoundException($"{collection} does not contain '{identity}'.");
    }

    [Serializer.SerializeAsObject]
    public sealed class Collection: NamedItem, IEntityCollection
    {
        public override String ToString() => Parent + "|" + Name;

        public ContainerEntity Container => GetAncestor<ContainerEntity>();

        public List<PermissionExpression> PermissionExpressions
        {
            get => Container.PermissionExpressions;
            // Permissions belong to the container, so assigning them through a collection always
            // throws.
            set => throw new NotSupportedException();
        }

        public String? FormattedPermissions => Container.FormattedPermissions;

        public Task<(Boolean, Boolean)> EvaluatePermissionExpressionsAsync(Permissions permissions, Item self) => Container.EvaluatePermissionExpressionsAsync(permissions, self);

        #region IEnumerable<Entity>

        /// <summary>
        /// Enumeration blocks while entities are synthesized and then found.
        /// </summary>
        public IEnumerator<Entity> GetEnumerator() => this.FindEntitiesAsync().Await().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        public Entity this[Str identity] => ((IEntityCollection)this).Get(identity);

        /// <summary>
        /// Joins the CollectionCaption of every nested entity model of the parent that uses this
        /// collection name, giving for example "Pumps,Valves". It searches GetAllNested, while
        /// SynthesizeEntitiesAsync looks only at direct Children.
        /// </summary>
        public override String IdentityCaption => ((Entity)Parent!).EntityModel
            .GetAllNested()
                .OfType<EntityModel>()
                    .Where(em => em.CollectionName == Name)
                        .Select(em => em.CollectionCaption)
                            .Join(",");

        #endregion
    }
}
