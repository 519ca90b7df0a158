namespace Valsadex.Modeling;

public static class ContainerExtensions
{
    ///<summary>Retrieves a collection of model items directly owned by the specified <paramref name="container"/> (does not recurse down the container).</summary>
    public static async Task<IEnumerable<C>> GetChildrenAsync<C>(this Container container) where C : class, IModelElement
    {
        return from c in await ((Item)container).FindItemsAsync<Item>().NoSync()
               where c is C
               select (C)(object)c;
    }
    ///<summary>Retrieves the model element by its name directly owned by the specified <paramref name="container"/> (does not recurse down the container).</summary>
    public static async Task<C?> GetChildAsync<C>(this Container container, string name) where C : class, IModelElement
    {
        return LinqExtensions.GetSingleOrDefault(await GetChildrenAsync<C>(container).NoSync(), c => c.Name == name);
    }
    ///<summary>Recursively searches the <paramref name="container"/> for all model items.</summary>
    public static async Task<IEnumerable<C>> GetDescendantsAsync<C>(this Container container) where C : class, IModelElement
    {
        return from c in await ((Item)container).FindItemsAsync<Item>(".*", 0).NoSync()
               where c is C
               select (C)(object)c;
    }
    ///<summary>Recursively searches the <paramref name="container"/> for all model items with a specific name.</summary>
    public static async Task<IEnumerable<C>> GetDescendantsAsync<C>(this Container container, string name) where C : class, IModelElement
    {
        return from c in await GetDescendantsAsync<C>(container).NoSync()
               where c.Name == name
               select c;
    }
}
