/*
 * Holds integers and rounds decimal and double inputs to the nearest int on validation.
 */
using System;

namespace Valsadex {
  public sealed class IntegerField:NumberField<int> {

    public sealed override bool ValidateElement(ref object value) {
      switch (value) {
      case int _:
        return false;
      case decimal d:
        // Adding one half and then flooring rounds halves upward: 2.5 gives 3 and -2.5 gives -2.
        value = (int) Math.Floor(d + .5m);
        break;
      case double d:
        value = (int) Math.Floor(d + .5);
        break;
      default:
        return base.ValidateElement(ref value);
      }
      return true;
    }
  }
}
