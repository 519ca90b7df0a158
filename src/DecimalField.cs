/*
 * Holds decimal numbers, converts int and double inputs to decimal and returns true when it
 * replaced the value.
 */
using System;

namespace Valsadex {
  public sealed class DecimalField:NumberField<decimal> {

    public sealed override bool ValidateElement(ref object value) {
      switch (value) {
      case decimal _:
        return false;
      case int i:
        value = Convert.ToDecimal(i);
        break;
      case double d:
        // Convert.ToDecimal throws OverflowException for doubles beyond the decimal range, such as
        // 1e30.
        value = Convert.ToDecimal(d);
        break;
      default:
        return base.ValidateElement(ref value);
      }
      return true;
    }
  }
}
