using System.Text;

namespace Valsadex;

/// <summary>
/// Represents a <see cref="TimeSpan">duration</see> model element.
/// </summary>
public sealed class TimeField : ValueField<TimeSpan>
{
    public const string DefaultFormatConst = "c";

    /// <inheritdoc/>
    public override IEnumerable<Modification.Change> ComputeChanges(IModelElement newMel)
    {
        foreach (Modification.Change c in base.ComputeChanges (newMel))
            yield return c;

        TimeField newTime = (TimeField) newMel;

        if (pre != newTime.pre)
            yield return Modification.CreatePropertyChange (Keywords.properties.precision, pre, newTime.pre);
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
    public override string? DefaultFormat => DefaultFormatConst;

    /// <summary>
    /// Gets or sets the modifier that specifies the <see cref="TimePrecision">timestamp precision</see>.
    /// </summary>
    /// <value><see cref="TimePrecision">Precision</see> used by this instance.</value>
    /// <remarks>Returns the value on the fallback model element if the modifier is not explicitly set.</remarks>
    public TimePrecision Precision
    {
        get => pre ?? ((TimeField?) Fallback)?.Precision ?? TimePrecision.Seconds;
        set => pre = value;
    }
    private TimePrecision? pre;
}
