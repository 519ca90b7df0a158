/*
 * Lists the model elements of type M that were read in the session's transaction and have
 * IsCaching set.
 */
namespace Valsadex;

public static class SessionExtensions
{
    public static IEnumerable<M> GetModelElements<M>(this Session session) where M : IModelElement =>
        session.Transaction.Reads.Values.OfType<M>()
               .Where(m => m.IsCaching);
}
