/*
 * Runs several child orchestrations side by side: each advance steps every live child, and once
 * all are completed it deletes itself and notifies its conductor.
 */
using System.Linq;
using System.Threading.Tasks;

namespace Valsadex
{
    public sealed class MultiTasking : Orchestrating<BehaviourModel.Operation>
    {
        /// <summary>
        /// Checked in order: all completed, including when there are no children, then any failed,
        /// then all waiting, else active.
        /// </summary>
        public override States State
        {
            get
            {
                var children = FindItemsAsync<Orchestrating>().Await().ToArray();
                if (children.All(c => c.State == States.Completed))
                    return States.Completed;
                if (children.Any(c => c.State == States.Failed))
                    return States.Failed;
                if (children.All(c => c.State == States.Waiting))
                    return States.Waiting;
                return States.Active;
            }
        }

        protected internal override async Task<bool> OnAdvanceAsync(Scope scope)
        {
            var children = (await FindItemsAsync<Orchestrating>().NoSync()).ToArray();

            if (children.All(c => c.State == States.Completed)) {
                // The deletion guard keeps a repeated advance from deleting twice, while the
                // conductor is still notified each time.
                if (!IsDeleted)
                    await DeleteAsync().NoSync();
                return await Conductor.OnChildAdvancedAsync(this, scope).NoSync();
            }

            bool autoCommit = false;
            // Every live child is advanced even after one returns true; the result is true when
            // any did.
            foreach (var child in children) {
                if (!child.IsDeleted && await child.AdvanceAsync(scope).NoSync())
                    autoCommit = true;
            }

            return autoCommit;
        }
    }
}
