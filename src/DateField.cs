/*
 * Holds date values, parses strings on validation and by default initializes to a today()
 * expression.
 */
using System;

namespace Valsadex {
  public sealed class DateField:ValueField<DateOnly> {
    public static readonly Expr DefaultInitializationExpression = new Str("today()");

    public sealed override string DefaultFormat => "yyyy-MM-dd";

    public sealed override bool ValidateElement(ref object value) {
      switch (value) {
      case DateOnly _:
        return false;
      case string s:
        // DateOnly.Parse uses the current culture and throws on text it cannot parse.
        value = DateOnly.Parse(s);
        break;
      default:
        return base.ValidateElement(ref value);
      }
      return true;
    }

    public sealed override Expr? DefaultInitialization => DefaultInitializationExpression;
  }
}
