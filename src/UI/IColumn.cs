namespace Valsadex.UI;

public interface IColumn
{
    string Caption { get; }
    Field Field { get; }
    bool IncludeInPresentation { get; }
    string LookupExpression { get; }
    /// <summary>
    /// Turns a raw value in this column into its display string.
    /// </summary>
    string Format(object value);
    bool HasNumericData { get; }
}
