using System.Text;

namespace Valsadex;

public static partial class StringBuilderExtensions
{
    /// <summary>Appends a property whose value consists of lines: <c>property: line</c> for a single line, else <c>property:</c>
    /// followed by the lines, one indentation deeper (or, unless <see cref="ExpandMultilineProperties"/>, one clipped line).</summary>
    public static StringBuilder AppendMultilineProperty(this StringBuilder sb, string indentation, Keywords.properties property, IEnumerable<Str>? lines)
        => sb.AppendMultilineProperty(indentation, property, lines?.Select(l => (string)l));

    /// <inheritdoc cref="AppendMultilineProperty(StringBuilder, string, Keywords.properties, IEnumerable{Str}?)"/>
    public static StringBuilder AppendMultilineProperty(this StringBuilder sb, string indentation, Keywords.properties property, IEnumerable<string>? lines)
    {
        var list = lines?.Where(l => l is not null).ToList();
        if (list is null || list.Count == 0 || !Include(property))
            return sb;
        if (!ExpandMultilineProperties)
            return sb.Append(indentation).AppendLine($"{property}: {((Str)string.Join(' ', list)).ClipTo(ClipMultilinePropertiesTo)}");
        if (list.Count == 1)
            return sb.Append(indentation).AppendLine($"{property}: {list[0]}");
        sb.Append(indentation).AppendLine($"{property}:");
        var deeper = indentation.Indent();
        foreach (var line in list)
            sb.Append(deeper).AppendLine(line);
        return sb;
    }

    /// <inheritdoc cref="AppendMultilineProperty(StringBuilder, string, Keywords.properties, IEnumerable{Str}?)"/>
    public static StringBuilder AppendMultilineProperty(this StringBuilder sb, string indentation, Keywords.properties property, string? text)
        => sb.AppendMultilineProperty(indentation, property, text?.Split('\n'));

    /// <summary>Returns the text on one line (line breaks become spaces), clipped to <paramref name="length"/> characters with an
    /// ellipsis when it is longer.</summary>
    public static string ClipTo(this Str str, int length)
    {
        var text = ((string)str)?.Replace('\n', ' ') ?? string.Empty;
        return text.Length <= length ? text : text[..Math.Max(0, length - 1)] + "…";
    }
}
