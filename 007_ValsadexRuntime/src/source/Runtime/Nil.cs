namespace Valsadex;

using static ApplicationModel;
using static Lexemes;

internal struct Nil
{
    public static Nil Instance;
}
