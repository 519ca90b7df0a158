namespace Valsadex.Modeling;

public static class ModelElementExtensions
{
    ///<summary>Retrieves a collection of model items directly owned by the specified <paramref name="mel"/> (does not recurse down the container).</summary>
    public static async Task<IEnumerable<IModelElement>> GetChildrenAsync(this IModelElement mel)
    {
        // Only owned items that implement IModelElement are kept. Any other owned items are
        // dropped without error.
        return from c in await mel.FindItemsAsync<Item>().NoSync()
               where c is IModelElement
               select (IModelElement)c;
    }
    ///<summary>Retrieves a collection of model items directly owned by the specified <paramref name="mel"/> (does not recurse down the container).</summary>
    public static async Task<IEnumerable<C>> GetChildrenAsync<C>(this IModelElement mel) where C : class, IModelElement
    {
        return from c in await mel.GetChildrenAsync().NoSync()
               where c is C
               select (C)c;
    }
    ///<summary>Retrieves the model element by its name directly owned by the specified <paramref name="mel"/> (does not recurse down the container).</summary>
    public static async Task<C?> GetChildAsync<C>(this IModelElement mel, string name) where C : class, IModelElement
    {
        // The name match uses string ==, so it is ordinal and case-sensitive.
        return LinqExtensions.GetSingleOrDefault(await GetChildrenAsync<C>(mel).NoSync(), c => c.Name == name);
    }
    ///<summary>Recursively searches the <paramref name="mel"/> for all model items.</summary>
    public static async Task<IEnumerable<IModelElement>> GetDescendantsAsync(this IModelElement mel)
    {
        // The ".*" and 0 arguments are all that separate this search from the direct-children call
        // in GetChildrenAsync.
        return from c in await mel.FindItemsAsync<Item>(".*", 0).NoSync()
               where c is IModelElement
               select (IModelElement)c;
    }
    ///<summary>Recursively searches the <paramref name="mel"/> for all model items.</summary>
    public static async Task<IEnumerable<C>> GetDescendantsAsync<C>(this IModelElement mel) where C : class, IModelElement
    {
        return from e in await GetDescendantsAsync(mel).NoSync()
               where e is C
               select (C)e;
    }
    ///<summary>Recursively searches the <paramref name="mel"/> for all model items.</summary>
    public static async Task<IEnumerable<C>> GetDescendantsAsync<C>(this IModelElement mel, string name) where C : class, IModelElement
    {
        // Unlike GetChildAsync, this returns every descendant with the name, and an empty sequence
        // when none match.
        return from c in await GetDescendantsAsync<C>(mel).NoSync()
               where c.Name == name
               select c;
    }
}
