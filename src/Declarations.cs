/*
 * Defines four internal declaration kinds, with None as the zero default.
 */
namespace Valsadex;

internal enum Declarations
{
    None, 
    PropertyValue,
    FieldOverride,
    Element
}
