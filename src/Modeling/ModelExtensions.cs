/*
 * Navigates references between models that share a container and collects areas across them.
 * Referring models are found by scanning each sibling's Reference items. Referenced models are
 * found by first resolving this model's references against its siblings and then reading their
 * resolved targets. Area collection recurses through referenced models and rejects distinct areas
 * that share a full name.
 */
namespace Valsadex.Modeling;

public static class ModelExtensions
{
    ///<summary>Finds all referring models.</summary>
    public static async Task<IEnumerable<Model>> FindReferringModelsAsync(this Model model)
    {
        List<Model> models = [];
        // A sibling is kept when any of its references points to this model.
        IEnumerable<Model> siblingModels = await ((Item)model.Container).FindItemsAsync<Model>().NoSync();
        foreach (Model m in siblingModels)
        {
            if ((await m.FindItemsAsync<Reference>().NoSync()).Any(r => r.ReferencesModel(model)))
                models.Add(m);
        }
        return models;
    }
    public static async Task<IEnumerable<Model>> FindSelfAndReferringModelsAsync(this Model model)
    {
        // The model itself comes first, followed by the models that refer to it.
        return model.Chain(await model.FindReferringModelsAsync().NoSync());
    }
    public static async Task<IEnumerable<Model>> FindReferencedModelsAsync(this Model model)
    {
        IEnumerable<Model> siblingModels = await ((Item)model.Container).FindItemsAsync<Model>().NoSync();
        // Resolve has to run on each reference before ResolvedTarget is read below.
        await model.ResolveReferencesAsync(siblingModels).NoSync();
        return from r in await model.FindItemsAsync<Reference>().NoSync() select r.ResolvedTarget;
    }
    private static async Task ResolveReferencesAsync(this Model model, IEnumerable<Model> siblingModels)
    {
        foreach (Reference r in await model.FindItemsAsync<Reference>().NoSync())
        {
            r.Resolve(siblingModels);
        }
    }
    public static async Task<IEnumerable<Model>> FindSelfAndReferencedModelsAsync(this Model model)
    {
        return model.Chain(await model.FindReferencedModelsAsync().NoSync());
    }
    ///<summary>Find all the areas that in the specified <paramref name="model"/>, and all its referenced models (recursively).</summary>
    public async static Task<IEnumerable<AreaModel>> FindAllAreasAsync(this Model model)
    {
        // The set collapses an area reached through several reference paths into one entry, so
        // only distinct areas reach the name check.
        HashSet<AreaModel> areaModels = [];

        foreach (AreaModel area in await model.FindItemsAsync<AreaModel>().NoSync())
        {
            areaModels.Add(area);
        }

        IEnumerable<Model> refModels = await model.FindReferencedModelsAsync().NoSync();
        foreach(Model refModel in refModels)
        {
            // Each referenced model contributes its own areas and those of the models it
            // references in turn.
            foreach (AreaModel area in await refModel.FindAllAreasAsync().NoSync())
            {
                areaModels.Add(area);
            }
        }
        IEnumerable<IGrouping<string, AreaModel>> grouped = areaModels.GroupBy(a => a.FullName);
        // For example, two distinct areas that both have the FullName Sales form one group for two
        // set entries, so 1 < 2 and the exception lists both areas.
        if (grouped.Count() < areaModels.Count) // names are not unique
            throw new ArgumentException($"""
                    These areas are not uniquely named: {string.Join(',', from g in grouped where g.Count() > 1 from a in g select a)}
                    """);
        return areaModels;
    }
}
