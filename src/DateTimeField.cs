using System.Text;

namespace Valsadex;

/// <summary>
/// Represents a <see cref="DateTimeOffset">timestamp</see> model element.
/// </summary>
public sealed class DateTimeField : ValueField<DateTimeOffset>
{
    public static readonly Expr DefaultInitializationExpression = new Str ("now()");

    /// <inheritdoc/>
    public override IEnumerable<Modification.Change> ComputeChanges(IModelElement newMel)
    {
        foreach (Modification.Change c in base.ComputeChanges (newMel))
            yield return c;

        DateTimeField newDateTime = (DateTimeField) newMel;

        if (pre != newDateTime.pre)
            yield return Modification.CreatePropertyChange (Keywords.properties.precision, pre, newDateTime.pre);
    }

    /// <inheritdoc/>
    public override bool ApplyChanges(Modification modification)
    {
        return base.ApplyChanges (modification) | modification.Apply (Keywords.properties.precision, ref pre);
    }

    /// <inheritdoc/>
    public override StringBuilder AppendProperties(StringBuilder sb, string indentation)
    {
        return base.AppendProperties (sb, indentation).AppendProperty (indentation, Keywords.properties.precision, pre);
    }

    /// <inheritdoc/>
    public override string? DefaultFormat => "yyyy-MM-dd|HH:mm:ss";

    /// <inheritdoc/>
    public override Expr? DefaultInitialization => DefaultInitializationExpression;

    /// <summary>The expression that stamps the field with the current time when it is initialized (<c>now()</c>), or <c>null</c>.</summary>
    public object AutoTimestamp => ((bool)Initialization ? Initialization : DefaultInitialization) is Expr x && x == DefaultInitializationExpression ? x : null;

    /// <summary>
    /// Gets or sets the modifier that specifies the <see cref="TimePrecision">timestamp precision</see>.
    /// </summary>
    /// <value><see cref="TimePrecision">Precision</see> used by this instance.</value>
    /// <remarks>Returns the value on the fallback model element if the modifier is not explicitly set.</remarks>
    public TimePrecision Precision
    {
        get => pre ?? ((DateTimeField?) Fallback)?.Precision ?? TimePrecision.Seconds;
        set => pre = value;
    }
    private TimePrecision? pre;

    /// <inheritdoc/>
    public override string FormatElement(Object? value, bool inFocus = false)
    {
        /* Format DateTimeOffset using LocalDateTime.
        */
        return base.FormatElement (value is DateTimeOffset dateTimeOffset ? dateTimeOffset.LocalDateTime : value, inFocus);
    }
}
