namespace Valsadex.UI;

/// <summary>
/// A column whose value in a row is the row itself (an entity column).
/// </summary>
public interface IColumnWhereValueIsRow : IColumn
{
}
