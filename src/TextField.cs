using System.Collections;
using System.Text;

namespace Valsadex;

/// <summary>
/// Represents a text field model element.
/// </summary>
public sealed class TextField : ReferenceTypeField<string>
{
    protected internal override Task OnCollectIssuesAsync(ICollection<Issue> issues)
    {
        int i = (IsPassword ? 1 : 0) + (IsMultiline ? 1 : 0) + (IsEmail ? 1 : 0) + (IsPhone ? 1 : 0) + (IsUrl ? 1 : 0);
        if (i > 1)
            issues.Err ($"Cannot set more than one of the modifiers {Keywords.modifiers.password}, {Keywords.modifiers.multiline}, {Keywords.modifiers.email}, {Keywords.modifiers.phone}, and {Keywords.properties.url}.", this);

        if (IsPassword && IsList)
            issues.Err ("Passwords cannot be declared list.", this);

        if (IsPassword && IsMap)
            issues.Err ("Passwords cannot use a mapkey.", this);

        return base.OnCollectIssuesAsync (issues);
    }

    /// <inheritdoc/>
    public override IEnumerable<Modification.Change> ComputeChanges(IModelElement newMel)
    {
        foreach (Modification.Change c in base.ComputeChanges (newMel))
            yield return c;

        TextField newText = (TextField)newMel;

        if (pwd != newText.pwd)
            yield return Modification.CreateModifierChange (Keywords.modifiers.password, pwd, newText.pwd);

        if (st != newText.st)
            yield return Modification.CreateModifierChange (Keywords.modifiers.@short, st, newText.st);

        if (ml != newText.ml)
            yield return Modification.CreateModifierChange (Keywords.modifiers.multiline, ml, newText.ml);

        if (eml != newText.eml)
            yield return Modification.CreateModifierChange (Keywords.modifiers.email, eml, newText.eml);

        if (phn != newText.phn)
            yield return Modification.CreateModifierChange (Keywords.modifiers.phone, phn, newText.phn);

        if (url != newText.url)
            yield return Modification.CreateModifierChange (Keywords.modifiers.url, url, newText.url);
    }

    /// <inheritdoc/>
    public override bool ApplyChanges(Modification modification)
    {
        return
            base.ApplyChanges (modification) |
            modification.Apply (Keywords.modifiers.password, ref pwd) |
            modification.Apply (Keywords.modifiers.@short, ref st) |
            modification.Apply (Keywords.modifiers.multiline, ref ml) |
            modification.Apply (Keywords.modifiers.email, ref eml) |
            modification.Apply (Keywords.modifiers.phone, ref phn) |
            modification.Apply (Keywords.modifiers.url, ref url);
    }

    /// <inheritdoc/>
    public override StringBuilder AppendProperties(StringBuilder sb, string indentation)
    {
        return base.AppendProperties (sb, indentation).AppendModifier (indentation, Keywords.modifiers.password, pwd).AppendModifier (indentation, Keywords.modifiers.@short, st).AppendModifier (indentation, Keywords.modifiers.multiline, ml).AppendModifier (indentation, Keywords.modifiers.email, eml).AppendModifier (indentation, Keywords.modifiers.phone, phn).AppendModifier (indentation, Keywords.modifiers.url, url);
    }

    /// <summary>
    /// Gets or sets the modifier that denotes that the enclosed string is short. In contrast to a long text.
    /// </summary>
    /// <value><c>true</c> if the size of the underlying expression is array size limited; <c>false</c>if it is limited by page size.</value>
    /// <remarks>Returns the value on the fallback model element if the modifier is not explicitly set.</remarks>
    public bool IsShort
    {
        get => st ?? (Fallback is TextField f && f.IsShort);
        set => st = value ? true : null;
    }
    private bool? st;

    /// <summary>
    /// Gets or sets the modifier that indicates that text fields may contain line breaks.
    /// </summary>
    /// <value><c>true</c> to allow multi-line text; <c>false</c> otherwise.</value>
    /// <remarks>Returns the value on the fallback model element if the modifier is not explicitly set.</remarks>
    public bool IsMultiline
    {
        get => ml ?? (Fallback is TextField f && f.IsMultiline);
        set => ml = value ? true : null;
    }
    private bool? ml;

    /// <summary>
    /// Gets or sets the modifier that indicates whether the text is a password.
    /// </summary>
    /// <value><c>true</c> if the wrapped text field is a password; <c>false</c> otherwise.</value>
    public bool IsPassword
    {
        get => pwd ?? (Fallback is TextField f && f.IsPassword);
        set => pwd = value ? true : null;
    }
    private bool? pwd;

    /// <summary>
    /// Gets or sets the modifier that indicates whether the text is an email address.
    /// </summary>
    /// <value><c>true</c> if the wrapped text field is an email address; <c>false</c> otherwise.</value>
    public bool IsEmail
    {
        get => eml ?? (Fallback is TextField f && f.IsEmail);
        set => eml = value ? true : null;
    }
    private bool? eml;

    /// <summary>
    /// Gets or sets the modifier that indicates whether the text is a phone number.
    /// </summary>
    /// <value><c>true</c> if the wrapped text field is a phone number; <c>false</c> otherwise.</value>
    public bool IsPhone
    {
        get => phn ?? (Fallback is TextField f && f.IsPhone);
        set => phn = value ? true : null;
    }
    private bool? phn;

    /// <summary>
    /// Gets or sets the modifier that indicates whether the text is a url.
    /// </summary>
    /// <value><c>true</c> if the wrapped text field is a url; <c>false</c> otherwise.</value>
    public bool IsUrl
    {
        get => url ?? (Fallback is TextField f && f.IsUrl);
        set => url = value ? true : null;
    }
    private bool? url;


    /// <inheritdoc/>
    public override bool FitsList
    {
        get => base.FitsList && !IsPassword && !IsMultiline;
    }

    public override bool ValidateElement(ref object? value)
    {
        bool success = true;

        value =
            value switch
            {
                Str s => s,
                Memory<char> m => m.ToString (),
                string s => s,
                IEnumerable elements => JoinElements (elements, ref success),
                _ => value?.ToString ()
            };

        return success;
    }

    private string? JoinElements(IEnumerable values, ref bool success)
    {
        StringBuilder sb = new ();
        bool first = true;

        foreach (Object o in values)
        {
            object? v = o;

            if (ValidateElement (ref v) == false)
            {
                success = false;
                continue;
            }

            if (first)
                first = false;
            else
                if (IsMultiline)
                sb.Append (Environment.NewLine);
            else
                sb.Append ('|');

            sb.Append (v);
        }

        return sb.ToString ();
    }
}
