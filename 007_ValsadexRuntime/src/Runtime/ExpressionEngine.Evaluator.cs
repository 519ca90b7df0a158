namespace Valsadex;

public static partial class ExpressionEngine
{
    /// <summary>
    /// Evaluates <paramref name="expression"/> on <paramref name="target"/>: every other overload forwards here.
    /// </summary>
    /// <param name="target">The receiver of the names in the expression: an <see cref="IComplex"/>, an <see cref="Item"/>,
    /// an <see cref="IComplexModel"/> (static functions), or null (constants).</param>
    /// <param name="expression">The source text.</param>
    /// <param name="context">Supplies named values (call parameters, step arguments, index variables) and the owner.</param>
    /// <param name="scope">Named values and keyword values.</param>
    /// <param name="request">Records what the evaluation reads, and solves for a result.</param>
    /// <param name="caller">The model whose members are visible to the expression.</param>
    public static Task<object?> EvaluateAsync(this object? target, Str expression, IComplexFront? context, Scope? scope,
        Observation.Request? request = null, IComplexModel? caller = null) =>
        throw new NotImplementedException("expression evaluation");

    /// <summary>
    /// The frame of one evaluation: the expression and its components, the receiver, the context, scope, request and caller,
    /// and the value computed so far.
    /// </summary>
    partial class Context
    {
        internal Str expression;
        internal Str[] components = [];
        internal object? original;
        internal IComplex? complex;
        internal IComplexFront? context;
        internal Scope scope = null!;
        internal Observation.Request? request;
        internal IComplexModel? caller;
        internal object? value;

        /// <summary>
        /// The transaction in which links are resolved: that of the entity owning the receiver or the context, else the current one.
        /// </summary>
        internal Transaction AsEnteredTransaction() =>
            (complex ?? original as IComplex ?? context?.Owner)?.FindOwningEntity()?.Transaction
            ?? (original as Item)?.Transaction
            ?? Transaction.Current;
    }

    /// <summary>
    /// An invocation in an expression: the function name and its raw argument text.
    /// </summary>
    internal struct Inv(Str function, Str argument)
    {
        public Str function = function;
        public Str argument = argument;

        public override readonly string ToString() => argument.IsNull ? function.ToString() : $"{function}({argument})";
    }

    /// <summary>
    /// A token of the source text, named in messages.
    /// </summary>
    internal readonly struct Ident(Str text)
    {
        public override string ToString() => text.ToString();
    }

    /// <summary>
    /// The arguments and parameter names of <see cref="EvaluateArgumentsAsync"/>, named in its errors.
    /// </summary>
    internal struct ED
    {
        public Str arguments;
        public string[] parameterNames;
    }

    partial class FieldNameFilter
    {
        internal string fieldName = null!;
    }

    partial class FunctionCall
    {
        /// <summary>The invocation: its argument text and function name.</summary>
        ArgumentFunction token => resolution.argumentFunction;

        /// <summary>The position, error reporter and frame of the evaluation.</summary>
        Cursor cursor => token.resolution.evaluation;
    }
}
