/*
 * Runs a loop with at most one child iteration at a time. While an iteration exists, advancing
 * goes to it; when none exists, the loop condition decides whether a new iteration is instantiated
 * from the iteratee or the loop deletes itself and reports to its conductor.
 */
using System.Threading.Tasks;

namespace Valsadex
{
    public sealed class Looping : Orchestrating<BehaviourModel.IterativeExecution>
    {
        /// <summary>
        /// With no child the loop counts as active; otherwise waiting, failed and completed are
        /// copied from the child and anything else is active.
        /// </summary>
        public override States State => Child == null
            ? States.Active
            : Child.State switch
            {
                States.Waiting => States.Waiting,
                States.Failed => States.Failed,
                States.Completed => States.Completed,
                _ => States.Active
            };

        Orchestrating Child => FindItemsAsync<Orchestrating>().Await().GetSingleOrDefault();

        protected internal override async Task<bool> OnAdvanceAsync(Scope scope)
        {
            var iteration = (await FindItemsAsync<Orchestrating>().NoSync()).GetSingleOrDefault();
            if (iteration != null)
                return iteration.IsInProgress && await iteration.AdvanceAsync(scope).NoSync();

            // The condition is evaluated in a fresh scope, not the caller's.
            if (await ExpressionEngine.IsTrueAsync(Behaviour, Node.Condition, new Scope()).NoSync()) {
                var iterator = await Valsadex.Behaviour.InstantiateAsync(this, Node.Iteratee, scope).NoSync();
                return await iterator.AdvanceAsync(scope).NoSync();
            }

            await DeleteAsync().NoSync();
            return await Conductor.OnChildAdvancedAsync(this, scope).NoSync();
        }

        protected internal override async Task<bool> OnChildAdvancedAsync(Orchestrating child, Scope scope)
        {
            var iteration = (await FindItemsAsync<Orchestrating>().NoSync()).GetSingleOrDefault();
            // When a child reports and an iteration still exists, the entity's whole behaviour is
            // advanced; a new iteration is likewise created and then advanced through the entity's
            // behaviour rather than directly.
            if (iteration != null)
                return await Entity.Behaviour.AdvanceAsync(scope).NoSync();

            if (await ExpressionEngine.IsTrueAsync(Behaviour, Node.Condition, new Scope()).NoSync()) {
                await Valsadex.Behaviour.InstantiateAsync(this, Node.Iteratee, scope).NoSync();
                return await Entity.Behaviour.AdvanceAsync(scope).NoSync();
            }

            await DeleteAsync().NoSync();
            return await Conductor.OnChildAdvancedAsync(this, scope).NoSync();
        }
    }
}
