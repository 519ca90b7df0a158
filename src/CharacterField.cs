/*
 * Declares a character-valued field that adds nothing to its value-field base.
 */
namespace Valsadex {
  public sealed class CharacterField:ValueField<char> {
  }
}
