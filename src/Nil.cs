/*
 * A field-less marker value type whose shared Instance is simply its default value.
 */
namespace Valsadex;


internal struct Nil
{
    public static Nil Instance;
}
