/*
 * A Guid field whose default initialization is the newguid() expression. ValidateElement accepts
 * Guids, and null when a default exists, and turns string or Str input into a Guid; Guid.Parse
 * throws FormatException on malformed text.
 */
using System.Text.Json;

namespace Valsadex;

public sealed class GuidField : ValueField<Guid>
{
    public override Expr? DefaultInitialization => DefaultInitializationExpression;

    public static readonly Expr DefaultInitializationExpression = new Str("newguid()");

    public override bool ValidateElement(ref object? value)
    {
        if ((value == null && DefinesDefaultValue) || value is Guid) return false;
        else if (value == null) return true;
        else if (value is string s) { value = Guid.Parse(s); return true; }
        else if (value is Str str) { value = Guid.Parse(str); return true; }
        else return base.ValidateElement(ref value);
    }
}
