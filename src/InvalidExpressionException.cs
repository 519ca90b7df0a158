namespace Valsadex
{
    /// <summary>
    /// Thrown when the text of an expression or of a declaration cannot be understood.
    /// </summary>
    public class InvalidExpressionException : Exception
    {
        public InvalidExpressionException(string expression) : base($"Invalid expression: '{expression}'") { }

        /// <summary>
        /// Thrown when a line declares its value with an unknown token (neither ':' nor '->').
        /// </summary>
        public class InvalidDeclarationException : Exception
        {
            public InvalidDeclarationException(string declaration) : base($"Invalid declaration: '{declaration}'") { }
        }
    }
}
