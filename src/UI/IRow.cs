/*
 * A keyed row whose values are read per column.
 */
namespace Valsadex.UI;

public interface IRow
{
    object? Key
    {
        get;
    }
    object? GetValue(IColumn column);
    bool TryGetValue(IColumn column, out object? value);
}
