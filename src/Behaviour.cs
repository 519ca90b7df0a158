/*
 * Abstract root of a behaviour tree under an item. On the first advance it turns its model's root
 * node into a tree of Orchestrating children and advances it; after that it advances its single
 * direct child. State follows that child, is Active before instantiation, and is Completed once no
 * child remains.
 */
using System.Diagnostics;

namespace Valsadex
{
    public abstract class Behaviour: Orchestrating
    {
        /// <summary>
        /// Becomes true as soon as OnAdvanceAsync begins instantiating the tree; no code here ever
        /// resets it.
        /// </summary>
        private Boolean i;

        internal abstract BehaviourModel GetModel();

        public override String ToString() => $"{Parent}.behaviour{Appendix}";

        public Boolean IsInstantiated => i;

        /// <summary>
        /// Blocks on GetStateAsync, with Waiting as the fallback value passed to Await.
        /// </summary>
        public override States State => GetStateAsync().Await(States.Waiting);

        public async Task<States> GetStateAsync()
        {
            if (!i)
            {
                return States.Active/*work to do*/;
            }

            // At most one direct Orchestrating child is expected, the root of the instantiated
            // tree.
            var child = (await FindItemsAsync<Orchestrating>(".*").NoSync()).GetSingleOrDefault();

            return child is not null
                ? child.State
                : States.Completed/*no work to do*/;
        }

        protected internal override async Task<Boolean> OnAdvanceAsync(Scope scope)
        {
            var instantiationNeedsCommit = false;

            if (!IsInstantiated)
            {
                i = true;
                var root = await GetModel().GetRootAsync().NoSync();

                instantiationNeedsCommit = await (await InstantiateAsync(this, root, scope).NoSync())
                    .AdvanceAsync(scope)
                        .NoSync();

                // The change to the instantiation flag is written back with UpdateAsync only when
                // IsAsRead is set.
                if (IsAsRead)
                {
                    await UpdateAsync().NoSync();
                }
            }

            // The child is looked up again after instantiation. If the first advance removed it,
            // as Acting does when it finishes, the instantiation's commit flag is returned;
            // otherwise the child is advanced a second time.
            var child = (await FindItemsAsync<Orchestrating>(".*").NoSync()).GetSingleOrDefault();

            return child is not null
                ? await child.AdvanceAsync(scope).NoSync()
                : instantiationNeedsCommit;
        }

        /// <summary>
        /// Maps each node type to a new Orchestrating added under parent. For combined nodes the
        /// operator chooses the type: "||" MultiTasking, ";" Sequencing, "|" Choosing. Its operands
        /// are then instantiated recursively beneath it in list order, and only the top node
        /// receives index.
        /// </summary>
        internal static async Task<Orchestrating> InstantiateAsync(Item parent, BehaviourModel.Node node, Scope scope, Object? index = null)
        {
            switch (node)
            {
                case BehaviourModel.IterativeExecution iter:

                    return await parent.AddAsync(new Looping { Node = iter, Index = index }, false).NoSync();

                case BehaviourModel.IndexedExecution indexed:

                    return await parent.AddAsync(new Spanning { Node = indexed, Index = index }, false).NoSync();

                case BehaviourModel.CombinedExecution comb:

                    Orchestrating operation = comb.Operator.ToString() switch
                    {
                        "||" => new MultiTasking { Node = comb, Index = index },
                        ";" => new Sequencing { Node = comb, Index = index },
                        "|" => new Choosing { Node = comb, Index = index },

                        _ => throw new UnreachableException()
                    };

                    await parent.AddAsync(operation, false).NoSync();

                    var operands = await comb.Operands.ToLazyTargetListAsync(parent.Transaction).NoSync();

                    foreach (var operand in operands)
                    {
                        await InstantiateAsync(operation, operand, scope).NoSync();
                    }

                    return operation;

                case BehaviourModel.StepExecution step:

                    return await parent.AddAsync(new Stepping { Node = step, Index = index }, false).NoSync();

                case BehaviourModel.ImperativeExecution imp:

                    return await parent.AddAsync(new Acting { Node = imp, Index = index }, false).NoSync();

                default: throw new UnreachableException();
            }
        }

        /// <summary>
        /// Expressions are evaluated with this behaviour as the context and the owning entity's
        /// model.
        /// </summary>
        public override Task<Object?> EvaluateAsync(String expression) => ExpressionEngine.EvaluateAsync(this, expression, this, new(), null, Entity.EntityModel);

        /// <summary>
        /// Cloning is not supported and always throws.
        /// </summary>
        public Task<IComplex> CloneAsync() => throw new NotSupportedException();
    }
}
