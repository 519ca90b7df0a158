/*
 * Expands an indexed execution node into an operation. The operator text picks MultiTasking,
 * Sequencing or Choosing, and the index sequence is evaluated. Each resulting value instantiates
 * the indexed operand under the new operation. The spanning node then deletes itself and hands
 * control to the operation by advancing it.
 */
namespace Valsadex;

public sealed class Spanning : Orchestrating<BehaviourModel.IndexedExecution>
{
    public override States State => States.Active;

    internal protected override async Task<bool> OnAdvanceAsync(Scope scope)
    {
        Orchestrating<BehaviourModel.Operation> operation =
            Node.Operator.ToString() switch
            {
                "||" => new MultiTasking { Node = Node, Index = Index },
                ";" => new Sequencing { Node = Node, Index = Index },
                "|" => new Choosing { Node = Node, Index = Index },
                _ => throw null!
            };
        // The operation is attached to the parent before operands are instantiated into it.
        await Parent!.AddAsync(operation, false).NoSync();

        var operandExpansions = (System.Collections.IEnumerable?)
            await ExpressionEngine.EvaluateAsync(
                this, Node.IndexSequence, this, scope, null, Entity.ComplexModel).NoSync();
        if (operandExpansions is not null)
            foreach (var e in operandExpansions)
                if (e is not Item item || !item.IsSynthesized)
                    await Valsadex.Behaviour.InstantiateAsync(operation, Node.IndexedOperand, scope, e).NoSync();

        await DeleteAsync().NoSync();
        return await operation.AdvanceAsync(scope).NoSync();
    }
}
