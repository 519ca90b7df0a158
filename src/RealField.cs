/*
 * Holds double values; int and decimal inputs are converted to double on validation and doubles
 * pass through unchanged.
 */
using System;

namespace Valsadex {
  public sealed class RealField:NumberField<double> {

    public sealed override bool ValidateElement(ref object value) {
      switch (value) {
      case double _:
        return false;
      case int i:
        value = Convert.ToDouble(i);
        break;
      case decimal d:
        // Converting a decimal to a double can lose digits beyond about fifteen significant
        // figures.
        value = Convert.ToDouble(d);
        break;
      default:
        return base.ValidateElement(ref value);
      }
      return true;
    }
  }
}
