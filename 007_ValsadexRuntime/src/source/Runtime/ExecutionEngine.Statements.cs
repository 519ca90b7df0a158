namespace Valsadex;

public static partial class ExecutionEngine
{
    /// <summary>
    /// Executes the statements of <paramref name="statements"/>, separated by ';', on <paramref name="target"/>.
    /// </summary>
    /// <param name="target">The receiver of the names in the statements.</param>
    /// <param name="statements">The source text.</param>
    /// <param name="context">Supplies named values and the owner.</param>
    /// <param name="scope">Named values and keyword values.</param>
    /// <param name="dumpValueLevel">How deep observed values are shown in error messages.</param>
    /// <param name="entity">The entity the statements act on, if any.</param>
    /// <param name="call">The call of an action, if any.</param>
    /// <param name="caller">The model whose members are visible to the statements.</param>
    /// <returns>Whether an autocommit is required.</returns>
    public static Task<bool> ActAsync(this object target, Str statements, IComplexFront? context, Scope scope, uint dumpValueLevel = 0,
        Entity? entity = null, ExpressionEngine.Call? call = null, IComplexModel? caller = null) =>
        throw new NotImplementedException("statement execution");
}
