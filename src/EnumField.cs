/*
 * A string field restricted to the options of a linked enumeration model, resolved lazily with the
 * Fallback field's enumeration as backup. It is never a detail, and its read-only and hidden
 * expressions fall back from its own value to the fallback field and then to the enumeration.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Valsadex;

public sealed class EnumField : ReferenceTypeField<string>
{
    ShallowLink<EnumerationModel>? link;

    public override string Typename => link?.Identity?.Split('\\')[^1] ?? Keywords.classifiers.enumeration.ToString();

    public override ModelLink? SubType => link;

    public EnumerationModel? Enum
    {
        get => link?.LazyTarget(this) ?? ((EnumField?)Fallback)?.Enum;
        set => link = value;
    }

    public string? EnumIdentity
    {
        get => Enum?.Identity;
        set => link = value;
    }

    public override bool IsDetail(EntityModel? complex) => false;

    public override bool IsReadOnly => Enum?.ReadOnly == BooleanField.True || base.IsReadOnly;

    public override Expr ReadOnly 
    { 
        get => rox ?? ((Field?)Fallback)?.ReadOnly ?? Enum?.ReadOnly ?? Str.Null; 
        set => base.ReadOnly = value; 
    }

    public override Expr Hidden
    {
        get => hx ?? ((Field?)Fallback)?.Hidden ?? Enum?.Hidden ?? Str.Null;
        set => hx = value;
    }


    /// <summary>
    /// An exact option match is accepted unchanged and returns false. Any other string is replaced
    /// by the first option it prefixes, or by null if none, and true is returned: with options red
    /// and green, gr becomes green. Non-strings go to the base check.
    /// </summary>
    public override bool ValidateElement(ref object? value)
    {
        if (value is string option)
        {
            var options = Enum!.Options!;
            if (options.Any(o => o == option)) return false;
            value = options.FirstOrDefault(o => o.StartsWith(option));
            return true;
        }
        return base.ValidateElement(ref value);
    }
}
