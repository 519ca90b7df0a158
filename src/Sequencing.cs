/*
 * Runs its child orchestrations one after another: the first child found is the active one, and
 * only it may advance. When no child remains, the node deletes itself and advances its conductor.
 */
namespace Valsadex;

public sealed class Sequencing : Orchestrating<BehaviourModel.Operation>
{
    /// <summary>
    /// With no child left, the sequence reports Completed.
    /// </summary>
    public override States State => Active?.State ?? States.Completed;
    internal protected override bool CanChildAdvance(Orchestrating child) =>
        Conductor.CanChildAdvance(this) && Active == child;

    public Orchestrating? Active => FindActiveAsync().Await();
    async Task<Orchestrating?> FindActiveAsync() =>
        (await FindItemsAsync<Orchestrating>().NoSync()).FirstOrDefault();

    internal protected override void OnChildAdvancing(Orchestrating child)
    {
        if (!CanChildAdvance(child)) throw new InvalidOperationException();
        Conductor.OnChildAdvancing(this);
    }

    internal protected override async Task<bool> OnAdvanceAsync(Scope scope)
    {
        if (await FindActiveAsync().NoSync() is Orchestrating active) return await active.AdvanceAsync(scope).NoSync();

        await DeleteAsync().NoSync();
        return await Conductor.AdvanceAsync(scope).NoSync();
    }
}
