/*
 * Renders drill-down columns as text lines for test comparisons.
 */
using Valsadex.UI;

namespace Valsadex.TestExtensions;

public static class UiTestExtensions
{
    public static string TestDumpColumn(
        this IColumn c)
        => $"{c.GetType().Name}:{c.Caption}[{(c as Column)?.Anchor?.Depth}]={c.LookupExpression}";

    public static string TestDumpColumns(
        this DrillDown drill,
        Func<IColumn, string>? render = null)
        => string.Join(Environment.NewLine, drill.Columns.Select(c => (render ?? TestDumpColumn)(c)));
}
