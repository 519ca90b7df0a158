/*
 * Runs actions and expressions against an entity and wraps evaluation failures in messages that
 * list the scope's named values and any observed entity values. The public entry points create a
 * fresh Scope or take a given one, use a dump level of 1, and reach the private ActAsync pair.
 * That pair checks an action's guard and then hands the body to the target's own ActAsync.
 * Expression evaluation goes through EvaluateAsync, which collects values only after a first
 * attempt has thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using static Valsadex.Modeling.ModelExtensions;
using static Valsadex.Observation;
using static Valsadex.StringExtensions;
using static Valsadex.ExecutionEngine;
using static Valsadex.ExpressionEngine;
using static Valsadex.Tokens;

namespace Valsadex;

public static partial class ExecutionEngine
{
    /// <summary>
    /// These are callbacks supplied by the host. Each property stays null until it is assigned, so
    /// code that uses one has to check it for null first.
    /// </summary>
    public delegate Task AsyncSendEmailHandler(string from, string toEmail, string toName, string subject, StringBuilder body);
    public delegate Task AsyncShareTextHandler(string title, StringBuilder body);
    public delegate Task AsyncConfirmHandler(string title, string message, string accept, string cancel);
    public static AsyncSendEmailHandler? SendEmailAsync { get; set; }
    public static AsyncShareTextHandler? ShareTextAsync { get; set; }
    public static AsyncConfirmHandler? ConfirmAsync { get; set; }
    public static Func<Task>? CancelAsync { get; set; }

    public class FailureException : Exception
    {
        public FailureException(string message):base(message) { }
    }

    /// <summary>
    /// Returns the message unchanged when dumpValueLevel is 0. Otherwise it appends an indented
    /// block of the scope's named values, then one line per observation whose value text is not
    /// blank, written as the entity followed by its values in braces.
    /// </summary>
    public static string FormatError(string message, Scope? scope, CollectRequest request, uint dumpValueLevel)
    {
        string indentation = Indentation.Indent("    ");
        var builder = new StringBuilder(message);
        if (dumpValueLevel > 0u)
        {
            // The delimiter puts each named value on its own indented line, so the block reads as
            // one entry per line.
            string text = scope?.DumpValues(";" + Environment.NewLine + indentation);
            if (!string.IsNullOrWhiteSpace(text))
            {
                builder.AppendLine().Append("    ").Append("Named values")
                    .Append(':').AppendLine().Append(indentation).Append(text);
            }

            IEnumerable<Observation> observations = request.EnumerateObservations(dumpValueLevel);
            if (observations.Any())
            {
                // The 'Observed values:' header is written only once, just before the first
                // observation with non-blank text, so observations with nothing to show never
                // leave an empty header behind.
                bool first = true;
                foreach (Observation observation in observations)
                {
                    text = observation.ValuesAsString;
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        if (first)
                        {
                            first = false;
                            builder.AppendLine().Append("    ").Append("Observed values:");
                        }
                        builder.AppendLine().Append("    ").Append(observation.Entity)
                            .Append(':').Append(" { ").Append(text).Append(" }");
                    }
                }
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Goes through EvaluateAsync, so a failing condition gets the same error wrapping, and then
    /// converts the result with AsBoolean.
    /// </summary>
    public static async Task<bool> IsTrueAsync(object value, Str condition, IComplexFront? context, 
        Scope scope, uint dumpValueLevel, IComplexModel? caller = null)
    {
        var result = await EvaluateAsync(value, condition, context, scope, dumpValueLevel, caller).NoSync();
        return AsBoolean(result);
    }

    public static async Task<object> EvaluateAsync(object value, Str expression, IComplexFront?  context, 
        Scope? scope, uint dumpValueLevel, IComplexModel? caller = null)
    {
        // The first attempt runs without a CollectRequest, so observations are collected only on
        // the failure path.
        try
        {
            return await ExpressionEngine.EvaluateAsync(value, expression, context, scope, null, caller).NoSync();
        }
        catch (Exception)
        {
            // On any failure the expression is evaluated a second time, now with a request that
            // records observations of the entity, which is null when value is not an Entity. If
            // this retry succeeds, its result is returned and the first exception is dropped.
            var request = new CollectRequest(value as Entity);
            try
            {
                return await ExpressionEngine.EvaluateAsync(value, expression, context, scope, request, caller).NoSync();
            }
            catch (Exception e)
            {
                // The wrapping ArgumentException keeps the retry's exception as its inner
                // exception and adds the dump from FormatError.
                throw new ArgumentException(FormatError(e.Message, scope, request, dumpValueLevel), e);
            }
        }
    }

    /// <summary>
    /// The calling model is the action's nearest ClassModel ancestor, falling back to the nearest
    /// EntityModel. The guard, its message and the body are all evaluated with that caller.
    /// </summary>
    private static async Task<bool> ActAsync(object target, ActionModel action, ExpressionEngine.Call call, Scope scope, Entity entity, uint dumpValueLevel)
    {
        IComplexModel? caller = (IComplexModel?)action.FindAncestor<ClassModel>() ?? action.FindAncestor<EntityModel>();

        // A guard that is set and evaluates false stops the action. The thrown message comes from
        // evaluating the guard's Instruction when one exists, and otherwise is a generic text
        // naming the guard, entity and call.
        if ((bool)action.Guard && !await IsTrueAsync(entity, action.Guard, call, scope, dumpValueLevel, caller).NoSync())
        {
            string message;
            if (!action.Guard.Instruction.IsNull)
                message = (await EvaluateAsync(entity, action.Guard.Instruction!, call, scope, dumpValueLevel, caller).NoSync()).FormatValue();
            else
                message = $"The {Keywords.properties.property} '{action.Guard}' is violated on {entity}.{call}";
            throw new ArgumentException(message);
        }
        return await ActAsync(target, caller!, action.Execution!, call, scope, entity, dumpValueLevel).NoSync();
    }

    private static Task<bool> ActAsync(object target, IComplexModel caller, Str body, ExpressionEngine.Call call, Scope scope, Entity entity, uint dumpValueLevel)
        => target.ActAsync(body, call, scope, dumpValueLevel, entity, null, caller);

    /// <summary>
    /// A fresh scope per action run means named values never carry over between calls, and dump
    /// level 1 makes error messages include values.
    /// </summary>
    public static Task<bool> ExecuteActionAsync(this Entity entity, ActionModel action, ExpressionEngine.Call call) =>
        ActAsync(entity, action, call, new Scope(), entity, 1u);

    /// <summary>
    /// Runs an expression with no call and the entity's own ComplexModel as the caller. Passing in
    /// a scope keeps named values from earlier runs visible.
    /// </summary>
    public static Task ExecuteAsync(this Entity entity, Expr exec, Scope? scope = null) =>
        ActAsync(entity, entity.ComplexModel, exec, null, scope ?? new Scope(), entity, 1u);
}
