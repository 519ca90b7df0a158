/*
 * Runs an action on every item of each non-null sequence, in argument order.
 */
namespace Valsadex;

public static class Do
{
    public static void ForAll<T>(Action<T> action, params IEnumerable<T>[] sets)
    {
        foreach (IEnumerable<T>? set in sets)
            if (set != null)
                foreach (T? item in set)
                    action(item);
    }
}
