/*
 * Renders a model tree as indented text. AppendModel writes each item's line, then its properties,
 * then its non-synthesized model-element children, four spaces deeper per level. AppendModifier
 * and AppendProperty are the per-line writers. They are filtered by the IncludedModifiers and
 * IncludedProperties lists and shaped by ExpandMultilineProperties, which are mutable statics
 * shared by all callers.
 */
using System.Text;
using System.Text.Json.Serialization;
using Valsadex.NonAsyncApi;

namespace Valsadex;

public static partial class StringBuilderExtensions
{
    /// <summary>
    /// Character limit for an expression body when multiline properties are not expanded.
    /// </summary>
    public const int ClipMultilinePropertiesTo = 48;

    /// <summary>
    /// Null includes every modifier; otherwise only the listed ones are written.
    /// </summary>
    public static Keywords.modifiers[]? IncludedModifiers = null;

    public static Keywords.properties[]? IncludedProperties = null;

    public static bool ExpandMultilineProperties = true;

    public static StringBuilder AppendModel(this StringBuilder sb, string indentation, Model model, bool withProperties = true)
        => sb.AppendItem(indentation, model, withProperties);

    static StringBuilder AppendItem(this StringBuilder sb, string indentation, Item item, bool withProperties = true)
    {
        sb.Append(indentation).AppendLine(item.ToString());
        var properIndentation = indentation.Indent();
        if (withProperties)
        {
            ((IModelElement)item).AppendProperties(sb, properIndentation);
        }
        // The root item is cast to IModelElement unchecked, while children are filtered to
        // non-synthesized model elements and rendered recursively with the deeper indentation.
        foreach (var i in item.FindItems().Where(i => !i.IsSynthesized && i is IModelElement)) sb.AppendItem(properIndentation, i, withProperties);
        return sb;
    }

    static bool Include(Keywords.modifiers modifier) => (IncludedModifiers is null || IncludedModifiers.Contains(modifier));

    static bool Include(Keywords.properties property) => IncludedProperties is null || IncludedProperties.Contains(property);

    public static StringBuilder AppendModifier(this StringBuilder sb, string indentation, Keywords.modifiers modifier, bool? set)
    {
        // A null or false flag writes nothing, as does an excluded modifier.
        if (!(set ?? false) || !Include(modifier)) return sb;
        return sb.Append(indentation).AppendLine(modifier.ToString());
    }

    public static StringBuilder AppendProperty(this StringBuilder sb, string indentation, Keywords.properties property, object? value)
    {
        // ExprI is tested before Expr. An expression is either clipped to one line of at most
        // ClipMultilinePropertiesTo characters or expanded over its lines.
        if (value is ExprI exprI && Include(property))
        {
            if (!ExpandMultilineProperties) return sb.AppendLine($"{property}: {exprI.Body.ClipTo(ClipMultilinePropertiesTo)}");
            else return sb.AppendMultilineProperty(indentation, property, exprI.Lines);
        }
        if (value is Expr expr && Include(property))
        {
            if (!ExpandMultilineProperties) return sb.AppendLine($"{property}: {expr.Body.ClipTo(ClipMultilinePropertiesTo)}");
            else return sb.AppendMultilineProperty(indentation, property, expr.Lines);
        }
        // Other values print as property: value, so name with Shop gives name: Shop. Null, empty
        // and whitespace-only strings are skipped.
        if (value != null && Include(property) && (!(value is string s) || !string.IsNullOrWhiteSpace(s)))
            return sb.Append(indentation).AppendLine($"{property}: {value}");
        return sb;
    }
}
