/*
 * Runs a query model against an owner item: the model's entity expression is resolved to entity
 * models, descendant items of a matching type are gathered up to the model's depth, filtered,
 * ordered and then shaped. Each public method calls ExecuteAsync with a direction and count and
 * casts the returned object to the shape that count produces.
 */
namespace Valsadex;

public readonly struct Query
{
    readonly Item owner;
    readonly QueryModel model;

    public Query(Item owner, QueryModel model)
    {
        this.owner = owner;
        this.model = model;
    }

    public async Task<IEnumerable<Item>> GetAsync() =>
        (IEnumerable<Item>)await ExecuteAsync(owner).NoSync();

    public async Task<bool> GetAnyAsync() =>
        (bool)await ExecuteAsync(owner, false, 0).NoSync();

    public async Task<Item?> GetFirstAsync() =>
        (Item?)await ExecuteAsync(owner, false, 1).NoSync();

    public async Task<Item?> GetLastAsync() =>
        (Item?)await ExecuteAsync(owner, true, 1).NoSync();

    /// <summary>
    /// These pass no count, so the whole sorted sequence comes back and Take is applied here.
    /// </summary>
    public async Task<IEnumerable<Item>> GetTopAsync(uint count) =>
        ((IEnumerable<Item>)await ExecuteAsync(owner).NoSync()).Take((int)count);

    public async Task<IEnumerable<Item>> GetBottomAsync(uint count) =>
        ((IEnumerable<Item>)await ExecuteAsync(owner, true).NoSync()).Take((int)count);

    /// <summary>
    /// A null count returns the ordered sequence, 0 a bool, 1 the first item or null, and any
    /// larger count that many items. For example, GetLastAsync on a query whose model has
    /// Descending set reads in ascending order, because the two flags are XORed.
    /// </summary>
    async Task<object> ExecuteAsync(Item owner, bool reverse = false, uint? count = null)
    {
        var resolution = await ExpressionEngine.EvaluateAsync(owner, model.Entities, null, new()).NoSync();
        // The expression may yield several entity models, one, or neither; in the last case the
        // list is empty and no item matches.
        var models = resolution is IEnumerable<EntityModel> e ? e :
                  resolution is EntityModel em ? new[] { em } : Array.Empty<EntityModel>();
        var items = new List<Item>();
        foreach (Item item in await owner.FindItemsAsync(depth: model.Depth).NoSync())
            if (models.Any(p => p is AnyModel || item.ItemType == p))
            {
                if (model.Filter)
                {
                    var fResult = await item.EvaluateAsync(model.Filter.Body).NoSync();
                    // Any filter result other than boolean true, including null, excludes the
                    // item.
                    if (fResult is not bool b || !b) continue;
                }

                // With count 0, the first item that passes the checks ends the scan with true; if
                // none passes, the switch below returns false.
                if (count == 0) return true;
                items.Add(item);
            }
        var orderBy = model.OrderBy;
        IEnumerable<Entity> result =
            (orderBy
                ? (from i in items orderby i.EvaluateAsync(orderBy.Body).Await() select i).OfType<Item>()
                : items
            ).OfType<Entity>();

        if (model.Descending ^ reverse) result = result.Reverse();

        return count switch
        {
            null => result,
            0 => false,
            1 => result.FirstOrDefault(),
            _ => result.Take((int)count.Value)
        };
    }
}
