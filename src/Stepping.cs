/*
 * A behaviour step moves through stages: it waits for its entry time, stays not ready until its
 * guard holds, becomes ready, runs its behaviour child while executing, stays executed until its
 * success condition holds, and then completes, or else fails. OnAdvanceAsync is the stage machine;
 * it falls through several stages in one call with goto case and returns whether the advance
 * should commit. Step arguments are filled lazily from the node's arguments, and the indexer
 * exposes them alongside the stage, creation, ready and entry fields. Setting entry registers the
 * step as pending on the ancestor Deployment, and deletion clears it there.
 */
using System.Diagnostics;
using static Valsadex.Serializer;

namespace Valsadex;

public partial class Stepping : Orchestrating<BehaviourModel.StepExecution>
{
    /// <summary>
    /// The text shows the stage followed by the formatted entry time, which is empty unless the
    /// step is waiting.
    /// </summary>
    public override string ToString() => $"{TxStatus}{base.ToString()}({s}{FormattedEntry})";

    public const string EntryPrefix = "⏲️";

    StepStages s;
    DateTimeOffset ct;
    DateTimeOffset? et, rt, st;
    /// <summary>
    /// This stays null until LazyInitializeParametersAsync assigns a dictionary and fills it.
    /// </summary>
    [Exclude] Dictionary<Str, object> arguments = null!;

    /// <summary>
    /// These are the built-in names that the indexer reads and DefinesField accepts.
    /// </summary>
    enum Fields { stage, creation, ready, entry }

    public StepStages Stage => s;
    public DateTimeOffset Creation { get => ct; private set => ct = value; }
    public DateTimeOffset? Entry { get => et; private set => et = value; }
    public DateTimeOffset? ReadyAt { get => rt; private set => rt = value; }
    public DateTimeOffset? CompletedAt { get => st; private set => st = value; }
    /// <summary>
    /// Any other stage, such as NotReady, Ready, Executing or Executed, counts as Active.
    /// </summary>
    public override States State => Stage switch
    {
        StepStages.Waiting => States.Waiting,
        StepStages.Failed => States.Failed,
        StepStages.Completed => States.Completed,
        _ => States.Active
    };

    public string Name => Model.Name;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public StepModel Model => Node.Model;

    /// <summary>
    /// Argument values are appended in brackets, joined by '|'; for example, values formatted as a
    /// and b give Caption[a|b].
    /// </summary>
    public string Caption => Model.Caption +
        (Arguments?.Any() == true ? "[" + string.Join('|', Arguments.Values.Select(ExpressionEngine.FormatValue)) + "]" : string.Empty);

    /// <summary>
    /// With no LastSavedBy, the first element of the connection's authorizee names the actor.
    /// </summary>
    public string Status =>
        Caption + " " +
        (Stage switch
        {
            StepStages.Waiting => $"{Stage} {FormattedEntry}",
            StepStages.Completed => $"@ {CompletedAt}",
            _ => $"{Stage}",
        }) + " by " + (LastSavedBy?.IdentityCaption ?? Transaction.Connection.Authorizee.Item1);
    public string? FormattedEntry
    {
        get
        {
            // Null unless the step is waiting on an entry time still in the future.
            if (Stage != StepStages.Waiting || Entry == null || Entry.Value <= DateTimeOffset.Now) return null;

            return EntryPrefix + FormatTime(Entry.Value);

            string FormatTime(DateTimeOffset time)
            {
                // Each case pairs a refresh interval with text, and only the text is used. Under
                // one day the text is mm:ss when under an hour and hh:mm otherwise, so an entry 90
                // minutes ahead shows 01:30. Beyond a day it shows the date alone for a midnight
                // entry, and the general date and time otherwise.
                var interval = (time - DateTimeOffset.Now) switch
                {
                    { Ticks: < 0L } => (default(TimeSpan?), "⛔"),
                    { TotalDays: < 1 } i => i.Hours < 1 ? (TimeSpan.FromMilliseconds(500), $"{i:mm':'ss}") : (TimeSpan.FromSeconds(30), $"{i:hh':'mm}"),
                    _ => time.TimeOfDay.Ticks == 0L ? (TimeSpan.FromMinutes(5), $"{time:d}") : (TimeSpan.FromSeconds(30), $"{time:g}")
                };
                return interval.Item2;
            }
        }
    }
    public IReadOnlyDictionary<Str, object> Arguments
    {
        get
        {
            if (arguments == null) LazyInitializeParametersAsync().Await();
            return arguments!;
        }
    }

    private Task LazyInitializeParametersAsync()
    {
        if (arguments == null)
        {
            // The empty dictionary is assigned before the fill starts, so a reentrant call sees it
            // non-null and returns at once instead of filling twice.
            arguments = [];
            return ExpressionEngine.Call.SetParametersAsync(this, this, Node.Model, Node.Arguments, this, new Scope());
        }
        return Task.CompletedTask;
    }

    protected internal override async Task OnAddedAsync(Item? clonedFrom)
    {
        // Only a new step stamps Creation; this method does not restamp it for a clone.
        if (clonedFrom == null) Creation = DateTimeOffset.Now;
        await base.OnAddedAsync(clonedFrom).NoSync();
        await LazyInitializeParametersAsync().NoSync();
    }

    /// <summary>
    /// The stage is written only when it changes, and it is persisted through UpdateAsync only when
    /// IsAsRead.
    /// </summary>
    private Task GotoAsync(StepStages newState)
    {
        if (Stage != newState)
        {
            s = newState;
            if (IsAsRead) return UpdateAsync();
        }
        return Task.CompletedTask;
    }

    public Task<bool> IsTrueAsync(Str expression, Scope scope) => ExpressionEngine.IsTrueAsync(this, expression, scope);
    public override Task<object?> EvaluateAsync(string expression) => ExpressionEngine.EvaluateAsync(this, expression, new());

    /// <summary>
    /// The check passes only when the entity is unlocked and either no guard is defined or the
    /// guard evaluates true.
    /// </summary>
    async Task<bool> TestGuardAsync() =>
        !await Entity.IsLockedAsync().NoSync() && (!(bool)Model.Guard || await IsTrueAsync(Model.Guard, new()).NoSync());

    internal protected override async Task<bool> OnAdvanceAsync(Scope scope)
    {
        await LazyInitializeParametersAsync().NoSync();
        // This records that entry was computed, so the caller can commit even when no stage
        // completes.
        bool entryUpdated = false;
        switch (Stage)
        {
            case StepStages.Waiting:
                // Entry is computed once and stored through the indexer, which also registers the
                // step as pending.
                if (Entry == null && Model.Entry)
                {
                    this["entry"] = await EvaluateAsync(Model.Entry.Body).NoSync();
                    entryUpdated = true;
                }
                // While entry is in the future, the step stays Waiting and the call ends here.
                if (Entry != null && DateTimeOffset.Now < Entry.Value) return entryUpdated;
                await GotoAsync(StepStages.NotReady).NoSync();
                goto case StepStages.NotReady;

            case StepStages.NotReady:
                if (await TestGuardAsync().NoSync())
                {
                    await GotoAsync(StepStages.Ready).NoSync();
                    ReadyAt = DateTimeOffset.Now;
                }
                else return entryUpdated;
                // Without AutoExecute, the step stays Ready until ExecuteAsync is called.
                if (Model.AutoExecute)
                    await GotoAsync(StepStages.Executing).NoSync();
                else return entryUpdated;
                goto case StepStages.Executing;

            case StepStages.Ready:
                // A Ready step rechecks its guard on each advance; if the guard fails, ReadyAt is
                // cleared and the step drops back to NotReady.
                if (!await TestGuardAsync().NoSync())
                {
                    ReadyAt = null;
                    await GotoAsync(StepStages.NotReady).NoSync();
                    return entryUpdated;
                }
                if (Model.AutoExecute)
                    await GotoAsync(StepStages.Executing).NoSync();
                else return entryUpdated;
                goto case StepStages.Executing;

            case StepStages.Executing:
                if (Model.Behaviour != null)
                {
                    // The behaviour child is created on the first execution, after notifying the
                    // conductor; later advances reuse it.
                    var behaviours = await FindItemsAsync<StepBehaviour>().NoSync();
                    var behaviour = behaviours.GetSingleOrDefault();
                    if (behaviour == null)
                    {
                        Conductor.OnChildAdvancing(this);
                        behaviour = await AddAsync(new StepBehaviour()).NoSync();
                    }
                    try
                    {
                        if (await Entity.IsLockedAsync().NoSync()) throw new InvalidOperationException($"Cannot execute '{Model}' on {Keywords.properties.entity} '{Entity}'.");

                        bool autoCommit = await behaviour.AdvanceAsync(scope).NoSync();

                        // While the behaviour is Waiting or Active, the step stays Executing, so
                        // the next advance resumes it.
                        var next = behaviour.State switch
                        {
                            States.Waiting => StepStages.Executing,
                            States.Active => StepStages.Executing,
                            States.Completed => StepStages.Executed,
                            States.Failed => StepStages.Failed,
                            _ => throw null!
                        };
                        await GotoAsync(next).NoSync();
                        if (next != StepStages.Executed) return autoCommit || entryUpdated;
                    }
                    catch
                    {
                        // Any exception marks the step Failed before it is rethrown.
                        await GotoAsync(StepStages.Failed).NoSync();
                        throw;
                    }
                }
                else await GotoAsync(StepStages.Executed).NoSync();

                goto case StepStages.Executed;

            case StepStages.Executed:
                // If the success condition is false, the step stays Executed, and CanExecuteAsync
                // then allows a rerun.
                if (!(bool)Model.Success || await IsTrueAsync(Model.Success, new()).NoSync())
                {
                    await GotoAsync(StepStages.Completed).NoSync();
                    CompletedAt = DateTimeOffset.Now;
                    await DeleteAsync().NoSync();
                    var advanced = await Conductor.OnChildAdvancedAsync(this, scope).NoSync();

                    // The result is true if entry was updated, the model auto-commits, or the
                    // conductor advanced.
                    return (entryUpdated || Model.AutoCommit) | advanced;
                }
                else return entryUpdated;

            case StepStages.Failed:
                return entryUpdated;

            default: throw null!;
        }
    }

    protected internal override Task OnDeleteAsync() => GetAncestor<Deployment>()!.ClearPendingStepAsync(this);

    /// <summary>
    /// Manual execution is allowed from Ready, from Failed, or from Executed with a false success
    /// condition. It also needs conductor permission, an entity behaviour, a passing guard and
    /// write permission.
    /// </summary>
    public async Task<bool> CanExecuteAsync() =>
        Conductor.CanChildAdvance(this) && Entity.Behaviour != null &&
        (Stage switch
        {
            StepStages.Ready or StepStages.Failed => true,
            StepStages.Executed =>
                (bool)Model.Success && !await IsTrueAsync(Model.Success, new()).NoSync(),
            _ => false
        }) && await TestGuardAsync().NoSync() && DoesParentAllow(Permissions.Write);

    public async Task<bool> ExecuteAsync()
    {
        if (!await CanExecuteAsync().NoSync()) return false;
        // Forcing Executing makes AdvanceAsync enter the stage machine at the execution case.
        await GotoAsync(StepStages.Executing).NoSync();
        return await AdvanceAsync(new()).NoSync();
    }

    public override IComplex Owner => Entity;

    public override bool DefinesField(string fieldName) =>
        Enum.TryParse<Fields>(fieldName, out _) ||
        Node.Model.Parameters.Any(p => p.Name == fieldName) ||
        base.DefinesField(fieldName);

    public override object? this[string fieldName]
    {
        // A name is looked up first in the arguments, then in the built-in fields, then in the
        // base.
        get => Arguments.TryGetValue(fieldName, out var value) ? value :
               Enum.TryParse<Fields>(fieldName, out var sf) ?
                   sf switch
                   {
                       Fields.stage => Stage,
                       Fields.creation => Creation,
                       Fields.ready => ReadyAt,
                       Fields.entry => Entry,
                       _ => throw null!
                   } : base[fieldName];
        set
        {
            // Parameter names write to the arguments; the only other settable field is entry.
            if (Node.Model.Parameters.Any(f => f.Name == fieldName))
            {
                arguments[fieldName] = value;
                return;
            }
            if (fieldName == "entry")
            {
                // An unchanged value returns without saving or registering anything.
                if (Entry.Equals(value))
                    return;

                Entry = value switch
                {
                    DateTimeOffset d => d,
                    DateOnly d => d.ToDateTimeOffset(),
                    string d => DateTimeOffset.Parse(d),
                    null => null,
                    _ => throw new ArgumentException($"Cannot set {this}.{fieldName} to {value}.")
                };
                // The step is persisted only when IsAsRead, but it is always registered as
                // pending.
                if (IsAsRead)
                    UpdateAsync().Await();
                GetAncestor<Deployment>()!.SetPendingStepAsync(this).Await();
            }
            else throw new ArgumentException($"Cannot set '{fieldName}' on {this}");
        }
    }
}
