/*
 * Renders rows as presentation tables, either as a Markdown table or as tab-separated text. Output
 * is appended to a caller-supplied or new StringBuilder, which is returned for chaining. Both
 * renderers filter columns through IncludeInPresentation on every pass and read each cell through
 * TryGetColumnValue. Instance values become their awaited summary, while other values go through
 * the column's own Format. Header text comes from captions or lookup expressions, depending on the
 * shared SpitExpressionCaptions switch.
 */
using System.Text;
using Valsadex.UI;

namespace Valsadex;
public static class ColumnExtensions
{
    /// <summary>
    /// When true, both renderers label columns with their lookup expression instead of their
    /// caption; this is process-wide static state.
    /// </summary>
    public static bool SpitExpressionCaptions { get; set; } = false;

    /// <summary>
    /// Columns implementing IColumnWhereValueIsRow take the row itself as their value unless the
    /// row is a plain Row; a temporary entity yields false, so its cell stays empty.
    /// </summary>
    static bool TryGetColumnValue(this IRow row, IColumn column, out object? value)
    {
        if (column is IColumnWhereValueIsRow && row is not Row)
        {
            value = row;
            return row is not Entity { IsTemporary: true };
        }
        return row.TryGetValue(column, out value);
    }
    
    public static StringBuilder SpitMarkDownTable(this IEnumerable<IColumn> columns, Session session, IReadOnlyList<IRow> rows, string caption, StringBuilder? sb = null)
    {
        IEnumerable<IColumn>? ColumnsToSpit() => columns?.Where(t => t.IncludeInPresentation);
        sb ??= new StringBuilder();
        sb.Append('#').Append('#').Append(' ').AppendLine(caption);

        sb.Append('|');
        foreach (var c in ColumnsToSpit()) 
        {
            // Dimension, anchor and identity headers and cells are wrapped in asterisks, which
            // renders them italic.
            if (c is IDimension or Anchor or Identity) sb.Append('*');
            sb.Append((SpitExpressionCaptions ? c.LookupExpression: c.Caption)?.Replace("|", "\\|")??string.Empty);
            if (c is IDimension or Anchor or Identity) sb.Append('*');
            sb.Append('|');
        }
        sb.AppendLine();

        sb.Append('|');
        foreach (var c in ColumnsToSpit())
        {
            // A trailing colon on the delimiter right-aligns numeric columns in Markdown.
            sb.Append("---");
            if (c.HasNumericData) sb.Append(':');
            sb.Append('|');
        }
        sb.AppendLine();
       
        foreach (var row in rows)
        {
            sb.Append('|');
            foreach (var c in ColumnsToSpit())
            {
                // When no value is found, the cell is left empty but the closing pipe is still
                // written, which keeps the columns aligned.
                if (row.TryGetColumnValue(c, out var value))
                {
                    if (c is IDimension or Anchor or Identity) sb.Append('*');
                    // Pipes inside values are escaped so that they do not split the cell.
                    sb.Append((value is Instance instance
                        ? instance.GetSummaryAsync().Await()
                        : c.Format(value))?
                        .Replace("|", "\\|"));
                    
                    if (c is IDimension or Anchor or Identity) sb.Append('*');
                }
                sb.Append('|');
            }
            sb.AppendLine();
        }
        return sb;
    }

    public static StringBuilder SpitTabbedText(this IEnumerable<IColumn> columns, Session session, IReadOnlyList<IRow> rows, string caption, StringBuilder? sb = null)
    {
        IEnumerable<IColumn>? ColumnsToSpit() => columns?.Where(t => t.IncludeInPresentation);
        // Wraps a field in double quotes when it holds a tab, newline, carriage return or quote,
        // and doubles inner quotes, so a"b becomes "a""b"; null appends nothing.
        void AppendQuotedIfNeeded(string? source)
        {
            if (source == null) return;
            if (source.IndexOfAny(['\t', '\n', '\r', '"']) >= 0) sb!.Append('"').Append(source.Replace("\"", "\"\"")).Append('"');
            else sb!.Append(source);
        }
        sb ??= new StringBuilder();
        sb.AppendLine(caption);

        var first = true;
        foreach (var column in ColumnsToSpit())
        {
            // The tab goes before every field but the first, so a missing value still leaves its
            // separator and later columns stay in place.
            if (first) first = false; else sb.Append('\t');
            AppendQuotedIfNeeded(SpitExpressionCaptions ? column.LookupExpression : column.Caption);
        }
        sb.AppendLine();
        
        foreach (var row in rows)
        {
            first = true;
            foreach (var column in ColumnsToSpit())
            {
                if (first) first = false; else sb.Append('\t');
                if (row.TryGetColumnValue(column, out var value))
                   AppendQuotedIfNeeded(value is Instance instance
                        ? instance.GetSummaryAsync().Await()
                        : column.Format(value));
            }
            sb.AppendLine();
        }
        return sb;
    }
}
