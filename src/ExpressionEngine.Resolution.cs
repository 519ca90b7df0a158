/*
 * Nested helper classes hold the state used while an expression resolves a token, an argument, an
 * aggregate or an operation call, and they expose small methods that can serve as delegates.
 * TokenResolution carries the Cursor whose context supplies the request, scope and current value.
 * ArgumentFunction reads that context through its resolution, and OperationResolution and
 * OperationCall reach it through ArgumentFunction. Promotion converts values to the primitive
 * found by combining them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Valsadex;

public static partial class ExpressionEngine
{
    private sealed partial class FieldNameFilter
    {
        internal bool IsNamed(Field p) => p.Name == fieldName;
    }

    private sealed class TokenResolution
    {
        public IComplex? complex;
        public Str token;
        public Field? @field;
        public Cursor evaluation = null!;

        /// <summary>
        /// An area matches when its model name equals the token, or when its full path ends with a
        /// backslash and the token, so token "B" matches "A\B".
        /// </summary>
        internal bool IsNamedArea(Area a) =>
            a.AreaModel.Name == token || a.AreaModel.FullName.EndsWith($"\\{token}");

        internal bool IsNamedAncestorArea(Area a) =>
            a.AreaModel.Name == token || a.AreaModel.FullName.EndsWith($"\\{token}");

        /// <summary>
        /// Each resolution accepts only one field; a second call finds complex or field already set
        /// and throws.
        /// </summary>
        internal void ResolveField(IComplex owner, Field f)
        {
            if (complex != null || @field is not null) throw null!;
            // Records owner and field, then reads the value with the request adjusted for the
            // owner's entity and stores it as the context value.
            evaluation.context.value = (complex = owner).GetValue(@field = f, AdjustedRequest(evaluation.context.request, owner.FindOwningEntity()));
        }
    }

    private sealed class ArgumentFunction
    {
        public Str argument;
        public Str function;
        public TokenResolution resolution = null!;

        internal async Task<object?> ValueAsync(object? v)
        {
            // Splits at the first ':' or '?'. "x?expr" reuses x from scope if present, and
            // "x:expr" always evaluates expr and stores it as x.
            var (name, rest) = argument.Separate(':', '?');
            if (!rest.IsNull && name.ToString().IsValidIdentifier())
            {
                // argument[name.Length] is the separator character that ended the name.
                if (argument[name.Length] == '?' && resolution.evaluation.context.scope.TryGetNamedValue((string)name, out v))
                    return v;
                v = await EvaluateAsync(v, rest, resolution.evaluation.context.context, resolution.evaluation.context.scope, resolution.evaluation.context.request, null).NoSync();
                resolution.evaluation.context.scope.SetNamedValue((string)name, v);
                return v;
            }
            // Without a valid named binding, the whole argument is evaluated against v.
            return await EvaluateAsync(v, argument, resolution.evaluation.context.context, resolution.evaluation.context.scope, resolution.evaluation.context.request, null).NoSync();
        }

        /// <summary>
        /// Links are resolved lazily, and the transaction entered for the first link is reused for
        /// the rest.
        /// </summary>
        internal async Task<(Keywords.primitives primitive, IList<object?>? numericValues)> NumericValuesAsync(IEnumerable enumerable, Observation.Request? request)
        {
            List<object?>? numericValues = null;
            var primitive = default(Keywords.primitives);
            Transaction? txnInLoop = null;
            foreach (object? next in enumerable)
            {
                object? element = next is Link link
                    ? await ((LinkBase)link).LazyTargetAsync(txnInLoop ??= resolution.evaluation.context.AsEnteredTransaction()).NoSync()
                    : next;
                IComplex? complex = element as IComplex;
                Observation.Request? aggregated = complex != null && request != null
                    ? await request.AggregateAsync(complex.FindOwningEntity()).NoSync()
                    : null;
                // With a request, complex elements whose aggregated request is null are skipped
                // entirely.
                if (request != null && aggregated == null && complex != null) continue;
                object? v = argument.IsNullOrEmpty
                    ? element
                    : await EvaluateAsync(element, argument, resolution.evaluation.context.context, resolution.evaluation.context.scope, aggregated, null).NoSync();
                object? numeric = AsNumericOrTime(v);
                // Conversion failure throws, while Nil values pass conversion but are then
                // skipped.
                if (numeric == null) throw resolution.evaluation.Error<ArgumentException>($"Non-numeric value, '{v}', for {element}");
                v = numeric;
                if (v is Nil) continue;
                // primitive widens to cover every kept value; the list stays null when nothing is
                // kept.
                primitive = primitive.CombineWithValue(v);
                (numericValues ??= new()).Add(v);
            }
            return (primitive, numericValues);
        }

        /// <summary>
        /// Only enumeration models have options; any other value throws.
        /// </summary>
        internal Task<object?> EnumerationModelOptions(object? v) =>
            v is EnumerationModel m
                ? Task.FromResult<object?>(m.Options)
                : throw new NotSupportedException($"Cannot call '{function}' on {v}");
    }

    private sealed class OperationResolution
    {
        /// <summary>
        /// Holds the owner, the function whose Expression is run, and the model passed to
        /// evaluation.
        /// </summary>
        public (IComplex, Function, IComplexModel) ofResult;
        public ArgumentFunction argumentFunction = null!;
    }

    private sealed class OperationCall
    {
        public IComplexFront parameterContext = null!;
        public OperationResolution resolution = null!;

        internal async Task<object?> InvokeAsync(object? v)
        {
            // The call uses the owner and function, with the current evaluation context as its
            // caller.
            var call = new Call(resolution.ofResult.Item1, resolution.ofResult.Item2, resolution.argumentFunction.resolution.evaluation.context.context);
            try
            {
                await call.SetParametersAsync(v, resolution.argumentFunction.argument, parameterContext
                    , resolution.argumentFunction.resolution.evaluation.context.scope, resolution.argumentFunction.resolution.evaluation.context.request).NoSync();
                // Parameters must be bound first, because the function's expression is evaluated
                // with the call as its context.
                return await EvaluateAsync(v, (Str)resolution.ofResult.Item2.Expression, call
                    , resolution.argumentFunction.resolution.evaluation.context.scope, resolution.argumentFunction.resolution.evaluation.context.request
                    , resolution.ofResult.Item3).NoSync();
            }
            catch (Exception e)
            {
                // Any failure is rethrown as an ArgumentException whose message names the call.
                throw new ArgumentException($"{e.Message} in {call}");
            }
        }
    }

    private sealed class Promotion
    {
        public Keywords.primitives primitive;

        /// <summary>
        /// Each method casts the result of Promote, so primitive must describe the requested type.
        /// </summary>
        internal int PromoteInt32(object n) => (int)primitive.Promote(n)!;
        internal decimal PromoteDecimal(object d) => (decimal)primitive.Promote(d)!;
        internal double PromoteDouble(object d) => (double)primitive.Promote(d)!;
        internal DateOnly PromoteDateOnly(object d) => (DateOnly)primitive.Promote(d)!;
        internal DateTimeOffset PromoteDateTimeOffset(object d) => (DateTimeOffset)primitive.Promote(d)!;
        internal TimeSpan PromoteTimeSpan(object d) => (TimeSpan)primitive.Promote(d)!;
    }

    private sealed partial class FunctionCall
    {
        public Funcs func;
        public OperationResolution resolution = null!;
    }
}
