/*
 * Lifecycle states for a run and for its individual steps.
 */
namespace Valsadex;

public enum States
{
    Waiting,
    Active,
    Aborting,
    Failed,
    Completed
}

public enum StepStages
{
    Waiting,
    NotReady,
    Ready,
    Executing,
    Executed,
    Failed,
    Completed
}
