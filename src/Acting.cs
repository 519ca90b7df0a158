namespace Valsadex
{
    public partial class Acting: Orchestrating<BehaviourModel.ImperativeExecution>
    {
        private States s;

        public override States State => s;

        protected internal override async Task<Boolean> OnAdvanceAsync(Scope scope)
        {
            s = States.Active;
            Boolean autoCommit;

            try
            {
                autoCommit = await ExecuteAsync(Node.Expression, scope).NoSync();
                s = States.Completed;
            }

            catch (Exception ex)
            {
                s = States.Failed;
                throw new ArgumentException($"Executing '{Node.Expression}' of {Behaviour} failed: {ex.Message}");
            }

            await DeleteAsync().NoSync();
            return await Conductor.OnChildAdvancedAsync(this, scope).NoSync() | autoCommit;
        }

        /// <summary>
        /// Executes the statements of the node on the entity, in the context of this step of its behaviour.
        /// </summary>
        /// <returns>Whether the statements require an autocommit.</returns>
        private Task<Boolean> ExecuteAsync(Str expression, Scope scope) =>
            ExecutionEngine.ActAsync(Entity!, expression, this, scope, 1u, Entity, null, Entity!.ComplexModel);
    }
}
