using System.Globalization;
using System.Text;

namespace Valsadex;

/// <summary>
/// Represents a numeric model element.
/// </summary>
public abstract class NumberField<V> : ValueField<V>, INumberField where V : struct
{
    protected internal override async Task OnCollectIssuesAsync(ICollection<Issue> issues)
    {
        await base.OnCollectIssuesAsync (issues).NoSync ();

        if (!Expression && (nax == true))
            issues.Inform ($"{Keywords.modifiers.noanalysis} is ignored when {Keywords.properties.expression} is not declared.");
    }

    /// <inheritdoc/>
    public override IEnumerable<Modification.Change> ComputeChanges(IModelElement newMel)
    {
        foreach (Modification.Change c in base.ComputeChanges (newMel))
            yield return c;

        NumberField<V> newNumber = (NumberField<V>) newMel;

        if (pct != newNumber.pct)
            yield return Modification.CreateModifierChange (Keywords.modifiers.percent, pct, newNumber.pct);

        if (nax != newNumber.nax)
            yield return Modification.CreateModifierChange (Keywords.modifiers.noanalysis, nax, newNumber.nax);
    }

    /// <inheritdoc/>
    public override bool ApplyChanges(Modification modification)
    {
        return
            base.ApplyChanges (modification) |
            modification.Apply (Keywords.modifiers.percent, ref pct) |
            modification.Apply (Keywords.modifiers.noanalysis, ref nax);
    }

    /// <inheritdoc/>
    public override StringBuilder AppendProperties(StringBuilder sb, string indentation)
    {
        return base.AppendProperties (sb, indentation).AppendModifier (indentation, Keywords.modifiers.percent, pct).AppendModifier (indentation, Keywords.modifiers.noanalysis, nax);
    }

    /// <summary>
    /// Gets or sets the modifier that marks the enclosed number as being a percent.
    /// </summary>
    /// <value><c>true</c> if the enclosed number is a percent; <c>false</c> otherwise.</value>
    /// <remarks>Returns the value on the fallback model element if the modifier is not explicitly set.</remarks>
    public bool IsPercent
    {
        get => pct ?? ((INumberField?) Fallback)?.IsPercent ?? false;
        set => pct = value;
    }
    private bool? pct;

    /// <summary>
    /// Gets or sets the URL{toc noanalysis.html}{NO ANALYSIS} modifier.
    /// </summary>
    /// <value><c>true</c> to turn off number analysis and aggregation for the enclosed number; <c>false</c> otherwise.</value>
    /// <remarks>Returns the value on the fallback model element if the modifier is not explicitly set.</remarks>
    public bool NoAnalysis
    {
        get => nax ?? ((INumberField?) Fallback)?.NoAnalysis ?? false;
        set => nax = value;
    }
    private bool? nax;

    /// <summary>
    /// Gets a value indicating whether this instance supports analysis.
    /// </summary>
    public bool SupportsAnalysis
    {
        get => Expression && !NoAnalysis;
    }

    /// <inheritdoc/>
    public override Str TrimInput(Str input)
    {
        if (IsPercent)
        {
            int end;

            for (end = input.Length; end > 0 && Char.IsWhiteSpace (input[end - 1]); --end) ;

            if (end > 0 && input[end - 1] == '%')
                --end;

            for ( ; end > 0 && Char.IsWhiteSpace (input[end - 1]); --end) ;

            int begin;

            for (begin = 0; begin < input.Length && Char.IsWhiteSpace (input[begin]); ++begin) ;

            return
                begin > 0 || end < input.Length ?
                    new Str (input, begin, end) :
                    input;
        }
        else
            return base.TrimInput (input);
    }

    /// <inheritdoc/>
    public override string? DefaultFormat => typeof (V) != typeof (decimal) ? null : IsPercent ? "G" : "N2";

    /// <inheritdoc/>
    public override string FormatElement(Object? value, bool inFocus = false)
    {
        return
            value == null ?
                null :
                inFocus || Format == null ?
                    string.Format (CultureInfo.CurrentCulture, "{0}", value) :
                    IsPercent ?
                        string.Format (CultureInfo.CurrentCulture, "{0:" + Format + "} %", value) :
                        string.Format (CultureInfo.CurrentCulture, "{0:" + Format + "}", value);
    }
}
