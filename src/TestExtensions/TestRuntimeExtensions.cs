/*
 * Test helpers that create or look up associations between entities, blocking on the async calls.
 */
using Valsadex.NonAsyncApi;

namespace Valsadex.TestExtensions;

public static class TestRuntimeExtensions
{
    public static Association Associate(this Area area, string association, params Entity[] ends)
    {
        var model = area.AreaModel.Get<AssociationModel>(association);
        var associations = area.Get<Collection>(model.CollectionName);
        // An association that already links the same ends in the same order is returned as is, so
        // repeated calls do not add a duplicate.
        if (associations.Find(ends) is Association existing) return existing;
        var result = (Association)Entity.CreateAsync(model, associations).Await();

        var iEnd = 0;
        foreach (var end in model.AllEnds)
            result.InitializeValue(end, Link.To(ends[iEnd++]));

        result.InitializeAsync().Await();

        return result;
    }

    /// <summary>
    /// The lookup key joins the ends' handle values with ×, so handles 3 and 7 give "3×7".
    /// </summary>
    public static Association Find(this Collection associations, params Entity[] ends)
        => (Association)associations.Find((Str)string.Join("×", ends.Select(e => e.Handle.Value.ToString())));
}
