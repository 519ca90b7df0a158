/*
 * Helpers for the expression engine: built-in lookups by token, finding a callable function for a
 * value, ordering values of mixed types, flattening sequences, and a Call that holds a callable's
 * argument values. CompareValues picks its rule from the left operand's runtime type and hands
 * sequences to CompareSequences, which, like ContainsEqual, compares elements through Compare. A
 * Call keeps only the values set on it and sends names its callable does not declare on to the
 * surrounding context.
 */
using System.Collections;
using System.Linq;
using System.Reflection;

namespace Valsadex;

public static partial class ExpressionEngine
{
    /// <param name="r">The optional request we need to prepare or adjust.</param>
    /// <param name="entity">The current <paramref name="entity"/> to use when adjusting <paramref name="r"/>.</param>
    /// <returns>Returns the adjusted <paramref name="r"/>, or <see langword="null"/> if <paramref name="r"/> is <see langword="null"/>.</returns>
    private static Observation.Request? AdjustedRequest(Observation.Request? r, Entity? entity)
        => r is not null && entity != r.Current.Entity && r.Current.Entity is not null
        ? r.FindUpwards(entity) ?? r.Include(entity) : r;

    /// <summary>
    /// Strips one leading '$' and looks the token up in itemLookups. On a hit it computes the value
    /// from the item and records it on the request, which is first moved to the item's entity.
    /// </summary>
    public static bool GetBuiltInLookup(Item item, Str token,
                                        out object? value,
                                        Observation.Request request = null!)
    {
        if (token.StartsWith('$'))
            token = new(token, 1);
        if (itemLookups.TryGetValue(token, out var func))
        {
            value = func(item);
            // The adjusted request is null when no request was passed, so the recording is then
            // skipped.
            AdjustedRequest(request, item as Entity)?.CollectBuiltIn(token, value);
            return true;
        }
        value = null!;
        return false;
    }

    /// <summary>
    /// The message ends with the binding's argument text and its comma-joined parameter names in
    /// parentheses.
    /// </summary>
    internal static ArgumentException Error(string message, ref ArgumentBinding binding)
        => new($"{message} in '{binding.arguments}' for parameters: ({binding.parameterNames.Join()})");

    /// <summary>
    /// The checks run in a fixed order and the first match wins: a member of a complex value, then
    /// a static function of a model value, then the context owner's function, then the "base"
    /// keyword.
    /// </summary>
    private static (IComplex? Callee, Function? Func, IComplexModel? Caller) FindCustomFunc
        (this object? value, Str function, IComplexFront? context, IComplexModel? caller, bool implicitContext = false)
    {
        // For an enumerable value only its first element is examined. An empty one yields null, so
        // only the implicit-context check can still match.
        object? val = IsEnumerable(value, out var enumerable)
            ? enumerable.GetEnumerator() is { } enumerator && enumerator.MoveNext() ? enumerator.Current : null
            : value;
        if (val is IComplex complex
            && complex.ComplexModel.FindMemberByName(caller, function) is Function exp)
            return (complex, exp, caller);
        // The value is a model itself, so the function is returned only if it is static, and with
        // no callee.
        if (val is IComplexModel complexModel
            && complexModel.FindMemberByName(complexModel, function) is Function exp2
            && exp2.Static)
            return (null, exp2, caller);
        if (implicitContext
            && context?.Owner?.ComplexModel.FindMemberByName(context?.Owner?.ComplexModel, function) is Function exp3)
            return (context.Owner, exp3, caller);
        // "base" needs the context to be a Call. The base model becomes the caller, so lookups
        // resolve against the parent model.
        if (function == "base"
            && val is IComplex complex1
            && complex1.ComplexModel.Base is IComplexModel baseModel
            && context is Call call
            && call.FindBaseFunc() is Function meth)
            return (complex1, meth, baseModel);
        // All three parts are null when nothing matched.
        return (null, null, null);
    }

    internal static bool IsInfixOperator(object? op)
        => op is char || op is Str str && str == range || op is InfixOps;

    /// <summary>
    /// Flattens a single level only. A null value is skipped, but null elements inside a sequence
    /// are added.
    /// </summary>
    internal static void AddFlattened(IList<object> sequence, object? value)
    {
        if (IsEnumerable(value, out var items))
        {
            foreach (var item in items)
                sequence.Add(item);
        }
        else if (value is not null)
            sequence.Add(value);
    }

    /// <summary>
    /// Divides out 2s and then 5s until 1 is reached, for positive n. For 40: 20, 10, 5, 1 gives
    /// true. For 12: 6, 3, and 3 is not divisible by 5, so false.
    /// </summary>
    internal static bool HasOnlyFactorsTwoAndFive(int n)
        => n == 1
        || (n % 2 == 0
            ? HasOnlyFactorsTwoAndFive(n / 2)
            : n % 5 == 0 && HasOnlyFactorsTwoAndFive(n / 5));

    /// <summary>
    /// Returns the sign of the comparison, or null when the two values cannot be ordered against
    /// each other.
    /// </summary>
    internal static int? CompareValues(object? a, object? b)
    {
        switch (a)
        {
            case Nil or null:
                // Nil or null equals another Nil or null and sorts below any value that AsNumeric
                // converts.
                return b is Nil or null ? 0 : AsNumeric(b) is null ? null : -1;
            case bool boolean:
                // Uses bool ordering, so false sorts before true.
                return boolean.CompareTo(AsBoolean(b));
            case char character:
                return b switch
                {
                    char other => character.CompareTo(other),
                    string text => character.ToString().CompareTo(text),
                    Str str => character.ToString().CompareTo((string)str),
                    _ => null
                };
            case int integer:
                // An int against a TimeSpan counts as days. For example, 2 against 36 hours is 2
                // days against 1.5 days, so the result is positive.
                return AsNumericOrTime(b) switch
                {
                    int other => integer.CompareTo(other),
                    decimal other => decimal.Compare(integer, other),
                    double other => Convert.ToDouble(integer).CompareTo(other),
                    TimeSpan other => TimeSpan.FromDays(integer).CompareTo(other),
                    Nil => 1,
                    _ => null
                };
            case decimal number:
                return AsNumeric(b) switch
                {
                    decimal other => number.CompareTo(other),
                    double other => number.CompareTo(Convert.ToDecimal(other)),
                    Nil => 1,
                    _ => null
                };
            case double number:
                // When b is decimal, the double is converted to decimal, so the comparison uses
                // decimal precision.
                return AsNumeric(b) switch
                {
                    double other => number.CompareTo(other),
                    decimal other => Convert.ToDecimal(number).CompareTo(other),
                    Nil => 1,
                    _ => null
                };
            case DateOnly date:
                // String operands are parsed with DateOnly.Parse, so text that is not a date
                // throws instead of returning null.
                return b switch
                {
                    DateOnly other => date.CompareTo(other),
                    DateTimeOffset other => DateExtensions.ToDateTimeOffset(date).CompareTo(other),
                    string text => date.CompareTo(DateOnly.Parse(text)),
                    Nil or null => 1,
                    _ => null
                };
            case DateTimeOffset moment:
                return b switch
                {
                    DateTimeOffset other => moment.CompareTo(other),
                    string text => moment.CompareTo(DateTimeOffset.Parse(text)),
                    Nil or null => 1,
                    _ => null
                };
            case TimeSpan span:
                // An int is taken as days, mirroring the int case above.
                return b switch
                {
                    int days => span.CompareTo(TimeSpan.FromDays(days)),
                    TimeSpan other => span.CompareTo(other),
                    string text => span.CompareTo(TimeSpan.Parse(text)),
                    Nil or null => 1,
                    _ => null
                };
            case Str str:
                return b switch
                {
                    Str other => str.CompareTo(other),
                    string text => str.CompareTo(text),
                    Nil or null => 1,
                    _ => null
                };
            case string text:
                // string.CompareTo is culture-sensitive, not ordinal.
                return b switch
                {
                    Str other => text.CompareTo((string)other),
                    string other => text.CompareTo(other),
                    Nil or null => 1,
                    _ => null
                };
            case Instance instance:
                // Only instances of the same class model with a Comparison expression are ordered.
                // The expression runs with "other" bound to b, is waited on synchronously, and its
                // result is cast to int.
                return b switch
                {
                    Instance other when ReferenceEquals(instance.ClassModel, other.ClassModel)
                                        && instance.ClassModel.Comparison
                        => (int)EvaluateAsync(instance, (Str)instance.ClassModel.Comparison,
                                              new Scope().SetKeywordValue("other", other), null).Await()!,
                    Nil or null => 1,
                    _ => null
                };
            default:
                // Strings and Str are caught by earlier cases, so this branch sees other
                // enumerables. A sequence sorts above Nil or null.
                if (!IsEnumerable(a, out var sequence))
                    return null;
                if (IsEnumerable(b, out var otherSequence))
                    return CompareSequences(sequence, otherSequence);
                return b is Nil or null ? 1 : null;
        }
    }

    /// <summary>
    /// Compares element by element. If one sequence ends first, it is the smaller one: [1,2]
    /// against [1,2,3] runs out on the left, so the result is -1.
    /// </summary>
    internal static int? CompareSequences(IEnumerable l1, IEnumerable l2)
    {
        var left = l1.GetEnumerator();
        var right = l2.GetEnumerator();
        while (left.MoveNext())
        {
            if (!right.MoveNext())
                return 1;
            var comparison = Compare(left.Current, right.Current);
            if (comparison != 0)
                return comparison;
        }
        return right.MoveNext() ? -1 : 0;
    }

    /// <summary>
    /// Maps each element and splices in any enumerable result one level deep. A non-enumerable
    /// input is mapped once and its result returned as is.
    /// </summary>
    internal static async Task<object?> SelectFlattenedAsync(object? v, Func<object?, Task<object?>> funcAsync)
    {
        if (IsEnumerable(v, out var items))
        {
            List<object?> list = [];
            foreach (var item in items)
            {
                var result = await funcAsync(item).NoSync();
                if (IsEnumerable(result, out var results))
                {
                    foreach (var element in results)
                        list.Add(element);
                    continue;
                }
                list.Add(result);
            }
            return list;
        }
        return await funcAsync(v).NoSync();
    }

    /// <summary>
    /// Membership is decided by Compare returning 0, so values of different types count as equal
    /// whenever Compare orders them as such.
    /// </summary>
    internal static bool ContainsEqual(IEnumerable iEnumerable, object? candidate)
    {
        foreach (var item in iEnumerable)
            if (Compare(item, candidate) == 0)
                return true;
        return false;
    }

    /// <summary>
    /// Capitalises the first letter and looks for a Math method taking one double; "sqrt" resolves
    /// to Math.Sqrt. The name must not be empty.
    /// </summary>
    internal static MethodInfo? FindMathMethod(Str funcName)
        => typeof(Math).GetMethod($"{char.ToUpper(funcName[0])}{new Str(funcName, 1)}", [typeof(double)]);

    /// <summary>
    /// Walks outward from the complex until a model named modelName, or one inheriting from it, is
    /// found. Entities move to their ancestor entity and instances to their owner; any other type
    /// ends the search.
    /// </summary>
    internal static async Task<IComplex?> FindEnclosingAsync(IComplex? complex, Str modelName)
    {
        if (modelName.IsNullOrEmpty)
            return null;
        while (complex is not null)
        {
            switch (complex)
            {
                case Entity entity:
                    if (entity.EntityModel.IsOrInherits(modelName))
                        return entity;
                    // The next step is set before the Area check, so if that check fails the walk
                    // continues from the ancestor entity.
                    complex = entity.FindAncestor<Entity>();
                    // For an Area, the parent is also asked for a matching Area, and that result
                    // wins over walking further up.
                    if (entity is Area
                        && await entity.Parent.FindAsync<Area>(modelName).NoSync() is Area area)
                        return area;
                    break;
                case Instance instance:
                    if (instance.ClassModel.IsOrInherits(modelName))
                        return instance;
                    complex = instance.Ownership?.Owner;
                    break;
                default:
                    return null;
            }
        }
        return null;
    }

    #region Call

    public partial class Call(IComplex? complex, ICallable callable, IComplexFront? context) : IComplexFront
    {
        /// <summary>
        /// Shows the callable's name followed by the stored key:value pairs in parentheses.
        /// </summary>
        public override string ToString()
        {
            return $"{((IModelElement)callable).Name}({values.Select(kv => $"{kv.Key}:{kv.Value}").Join()})";
        }

        readonly IComplex? complex = complex;
        readonly ICallable callable = callable ?? throw new ArgumentNullException(nameof(callable));
        readonly IComplexFront? context = context;
        /// <summary>
        /// Holds only the parameters explicitly set through the indexer, keyed by parameter name.
        /// </summary>
        readonly Dictionary<string, object?> values = [];

        /// <summary>
        /// True only when the argument set has the same size and every stored value equals the
        /// argument of the same name; null matches null.
        /// </summary>
        public bool Matches(IReadOnlyDictionary<Str, object?> arguments)
            => arguments.Count == values.Count
                && values.All(kv => kv.Value?.Equals(arguments[kv.Key]) ?? arguments[kv.Key] == null);

        /// <summary>
        /// Looks up a function with the callable's name on the owner's base model. The result is
        /// null without an owner, a base model, or a Function member.
        /// </summary>
        public Function? FindBaseFunc()
            => complex?.ComplexModel.Base?.FindMemberByName(complex.ComplexModel.Base, ((IModelElement)callable).Name) as Function;

        public ActionModel? FindBaseAction()
            => complex?.ComplexModel.Base?.FindMemberByName(complex.ComplexModel.Base, ((IModelElement)callable).Name) as ActionModel;

        /// <summary>
        /// A declared but unset parameter reads as null rather than falling through, so parameters
        /// hide context fields of the same name.
        /// </summary>
        public object? this[string parameterName]
        {
            get => values.TryGetValue(parameterName, out var value) ? value
                : callable.Parameters.Any(p => p.Name == parameterName)
                ? null : context?[parameterName];
            set
            {
                if (callable.Parameters.FirstOrDefault(p => p.Name == parameterName)
                    is Parameter parameterModel)
                {
                    // The value is stored before the constraint runs, so a value that fails the
                    // constraint stays stored when the exception is thrown.
                    values[parameterName] = value;
                    if (parameterModel.Constraint
                        && !IsTrueAsync(value, parameterModel.Constraint, this, new Scope()).Await())
                        throw new ArgumentException(GetInstructionAsync(value, parameterModel.Constraint, this).Await()
                            ?? $"{((ModelItem)parameterModel).Name} does not fulfill {Keywords.properties.constraint}: '{parameterModel.Constraint.Body}'");
                }
                else if (context?.DefinesField(parameterName) == true)
                    context[parameterName] = value;
                else
                    throw new ArgumentOutOfRangeException(parameterName, $"{callable} {(context is not null ? $"or {context} do" : "does")} not declare '{parameterName}'");
            }
        }

        public IComplex? Owner => complex;

        public bool DefinesField(string parameterName)
            => callable.Parameters.Any(p => p.Name == parameterName)
            || context?.DefinesField(parameterName) == true;

        /// <summary>
        /// Forwards to the static overload, passing this call, its callable and the callable's
        /// Guard.
        /// </summary>
        public Task SetParametersAsync(object callee, Str argument, IComplexFront? parameterContext, Scope scope, Observation.Request? request = null)
            => SetParametersAsync(this, callee, callable, argument, parameterContext, scope, request, callable.Guard);
    }
    #endregion
}
