/*
 * Finds the places in a set of models that point at a given entity model. Each method first picks
 * the models to search, then walks their entity or association descendants and collects each
 * matching link member path or association end into a list that it returns. Incoming links and
 * ends match when the given entity IsA the target entity, so a link aimed at a base entity also
 * counts. The last method instead collects links whose target is an AnyModel.
 */
namespace Valsadex.Modeling;

public static class EntityModelExtensions
{
    ///<summary>Determines all the links incoming into this <paramref name="self"/> entity model.</summary>
    public static async Task<IEnumerable<(EntityModel, IMemberModel[])>> FindAllIncomingLinksAsync(this EntityModel self)
    {
        List<(EntityModel, IMemberModel[])> links = [];
        // Only the entity's own model and the models that reference it are scanned for links.
        IEnumerable<Model> models = await self.Model.FindSelfAndReferringModelsAsync().NoSync();
        foreach (Model model in models)
        {
            IEnumerable<EntityModel> entities = await model.GetDescendantsAsync<EntityModel>().NoSync();
            foreach (EntityModel entity in entities)
            {
                // Each callback receives a member array p; its last element is tested, and the
                // whole array is stored next to the owning entity.
                await entity.RecurseMembersAsync(
                    async p =>
                    {
                        // EndField also matches LinkField, so association ends are filtered out
                        // here and are gathered by FindAllIncomingAssociationsAsync instead.
                        if (p[^1] is LinkField link and not EndField && !link.Excludes(self) && await link.GetEntityAsync().NoSync() is EntityModel referable && ((IComplexModel)self).IsA(referable))
                            links.Add((entity, p));
                    }).NoSync();
            }
        }
        return links;
    }
    ///<summary>Determines all the associations incoming into this <paramref name="self"/> entity model.</summary>
    public static async Task<IEnumerable<(AssociationModel, EndField)>> FindAllIncomingAssociationsAsync(this EntityModel self)
    {
        List<(AssociationModel, EndField)> ends = [];
        IEnumerable<Model> models = await self.Model.FindSelfAndReferringModelsAsync().NoSync();
        foreach (Model model in models)
        {
            IEnumerable<AssociationModel> assocs = await model.GetDescendantsAsync<AssociationModel>().NoSync();
            foreach (AssociationModel assoc in assocs)
            {
                IEnumerable<IMemberModel> members = await assoc.GetAllMembersAsync().NoSync();
                foreach (EndField end in from IMemberModel end in members.OfType<EndField>() select end)
                {
                    // The IsA test runs from self toward the end's entity, so an end typed to a
                    // base of self is included unless it excludes self.
                    if (await end.GetEntityAsync().NoSync() is EntityModel ended && ((IComplexModel)self).IsA(ended) && !end.Excludes(self))
                        ends.Add((assoc, end));
                }
            }
        }
        return ends;
    }
    ///<summary>Determines all incoming links to any model within this container.</summary>
    public static async Task<IEnumerable<(EntityModel, IMemberModel[])>> FindAnyLinksAsync(this EntityModel self)
    {
        List<(EntityModel, IMemberModel[])> links = [];
        // Unlike the two methods above, this scans every Model child of the container, not only
        // models that refer to this one.
        IEnumerable<Model> models = await self.Model.Container.GetChildrenAsync<Model>().NoSync();
        foreach (Model model in from m in models select m)
        {
            IEnumerable<EntityModel> entities = await model.GetDescendantsAsync<EntityModel>().NoSync();
            // AnyModel entities are skipped as sources of links.
            foreach (EntityModel entity in entities
                .Where(em => em is not AnyModel))
            {
                await entity.RecurseMembersAsync(
                    async p =>
                    {
                        // The target must be an AnyModel; self is used only for the Excludes
                        // check.
                        if (p[^1] is LinkField link and not EndField && await link.GetEntityAsync().NoSync() is EntityModel linked && linked is AnyModel && !link.Excludes(self))
                            links.Add((entity, p));
                    }).NoSync();
            }
        }
        return links;
    }
}
