/*
 * Synchronous wrappers over the asynchronous Connection, Item and Transaction operations. Each
 * wrapper passes its arguments unchanged to the matching async method and returns that task's
 * result through Await, so defaults and constraints mirror the async API.
 */
using System.Collections.Generic;

namespace Valsadex.NonAsyncApi;

public static class ConnectionExtensions
{
    /// <summary>
    /// A typical synchronous flow is CreateTx, then Item changes, then Commit on the returned
    /// Transaction.
    /// </summary>
    public static Transaction CreateTx(this Connection connection) => connection.CreateTransactionAsync().Await();
}

public static class ItemExtensions
{
    /// <summary>
    /// The flag is forwarded as given and returns the added child typed as I.
    /// </summary>
    public static I Add<I>(this Item item, I child, bool noEarlyIdUniquenessCheck = false) where I : Item
        => item.AddAsync(child, noEarlyIdUniquenessCheck).Await();

    public static void Add(this Item item, params Item[] children) => item.AddAsync(children).Await();

    public static void Update(this Item item) => item.UpdateAsync().Await();

    public static void Delete(this Item item) => item.DeleteAsync().Await();

    /// <summary>
    /// Without an identity, the SingleChild constraint selects the overload that looks up the child
    /// by its type alone.
    /// </summary>
    public static I Find<I>(this Item item) where I : SingleChild => item.FindAsync<I>().Await();

    public static I Find<I>(this Item item, string identity) where I : Item => item.FindAsync<I>(identity).Await();

    public static IEnumerable<Item> FindItems(this Item item, string idPattern = ".*", uint depth = 1, StorableType[] itemTypes = null)
        => item.FindItemsAsync(idPattern, depth, itemTypes).Await();

    public static IEnumerable<I> FindItems<I>(this Item item, string idPattern = ".*", uint depth = 1, StorableType[] itemTypes = null) where I : Item
        => item.FindItemsAsync<I>(idPattern, depth, itemTypes).Await();

    public static I Get<I>(this Item item) where I : SingleChild => item.GetAsync<I>().Await();

    public static I Get<I>(this Item item, string identity) where I : Item => item.GetAsync<I>(identity).Await();

    public static object Evaluate(this Item item, string expression) => item.EvaluateAsync(expression).Await();
}

public static class TransactionExtensions
{
    public static void Commit(this Transaction tx) => tx.CommitAsync().Await();
}
