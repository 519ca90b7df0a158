/*
 * Holds boolean values and turns any other element value into a boolean by truthiness during
 * validation.
 */
using System.Collections;

namespace Valsadex {
  public sealed class BooleanField:ValueField<bool> {
    public static readonly Str True = (Str) "true";     
    public static readonly Str False = (Str) "false";

    public sealed override bool IsDetail(EntityModel owner) => false;

    static bool AsBoolean(object value)
    =>    value switch {
            bool b => b,
            string s => !string.IsNullOrWhiteSpace(s) && (!bool.TryParse(s, out bool r) || r),
            decimal m => m != decimal.Zero,
            double f => f != 0,
            int i => i != 0,
            IEnumerable c => c.GetEnumerator().MoveNext(),
            null => false,
            _ => true
          };

    public sealed override bool ValidateElement(ref object value) {
      // Returns false, leaving the value as it is, for a bool, or for null when a default is
      // defined; otherwise the value is replaced and true is returned.
      if (value == null && DefinesDefaultValue || value is bool)
        return false;
      value = AsBoolean(value);
      return true;
    }
  }
}
