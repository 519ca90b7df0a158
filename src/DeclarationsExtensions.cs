/*
 * Maps the declaration token of a parsed line, along with its right-hand side, to a Declarations
 * value.
 */
using static Valsadex.InvalidExpressionException;

namespace Valsadex
{
    internal static class DeclarationsExtensions
    {
        /// <summary>
        /// Both parts blank yields default. A blank token with text after it is an element. Any
        /// token other than ':' or '-&gt;' throws.
        /// </summary>
        public static Declarations ParseDeclaration(this string decl, string rhs) => decl switch
        {
            _ when string.IsNullOrWhiteSpace(decl) && string.IsNullOrWhiteSpace(rhs) => default,
            _ when string.IsNullOrWhiteSpace(decl) => Declarations.Element,
            ":" => Declarations.PropertyValue,
            "->" => Declarations.FieldOverride,
            _ => throw new InvalidDeclarationException(decl),

        };
    }
}
