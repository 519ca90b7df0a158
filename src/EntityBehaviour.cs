/*
 * Two behaviour roots. EntityBehaviour runs an entity model's behaviour; it does not advance when
 * asked but requests a move forward from its deployment, which then calls MoveForwardAsync.
 * StepBehaviour runs a step's nested behaviour and advances only when its enclosing orchestrator
 * allows it.
 */
namespace Valsadex
{
    public sealed class EntityBehaviour: Behaviour
    {
        internal override BehaviourModel GetModel() => Entity.EntityModel.Behaviour!;

        /// <summary>
        /// Always reports no commit; the real advance is deferred, and a locked entity is not even
        /// queued.
        /// </summary>
        internal override async Task<Boolean> AdvanceAsync(Scope scope)
        {
            if (!await Entity.IsLockedAsync().NoSync())
            {
                GetAncestor<Deployment>().RequestMoveForward(this);
            }

            return false;
        }

        /// <summary>
        /// Returns false for a locked entity; otherwise it returns the result of advancing with a
        /// fresh Scope.
        /// </summary>
        public async Task<Boolean> MoveForwardAsync()
        {
            var moved = !await Entity.IsLockedAsync().NoSync();

            if (moved)
            {
                moved = await OnAdvanceAsync(new()).NoSync();
            }

            return moved;
        }

        /// <summary>
        /// Yields the Stepping descendants whose stage is not Completed, or none while the entity
        /// is locked.
        /// </summary>
        public async Task<IEnumerable<Stepping>> FindLiveStepsAsync()
        {
            return (await Entity.IsLockedAsync().NoSync())
                ? Array.Empty<Stepping>()
                : (await FindItemsAsync<Stepping>(".*", 0).NoSync())
                    .Where(s => s.Stage != StepStages.Completed);
        }
    }

    public sealed class StepBehaviour: Behaviour
    {
        internal override BehaviourModel GetModel() => ((Stepping)Parent!).Model.Behaviour!;

        /// <summary>
        /// Advances only when the enclosing orchestrator, such as a Choosing that chose another
        /// branch, lets this behaviour advance; otherwise it reports false.
        /// </summary>
        internal override Task<Boolean> AdvanceAsync(Scope scope)
        {
            return GetAncestor<Orchestrating>().CanChildAdvance(this)
                ? OnAdvanceAsync(scope)
                : Task.FromResult(false);
        }
    }
}
