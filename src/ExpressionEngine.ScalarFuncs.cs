/*
 * Resolves named children of an entity and applies built-in numeric, math, text and date/time
 * functions to a value inside the expression engine. Property first looks for a collection under
 * the name, then falls back to nested entity models that are or inherit that name, and records
 * what it finds on the tracked request. The function helpers share one flow: evaluate the argument
 * expression with EvaluateAsync against the cursor's context and scope, then dispatch on the
 * runtime type of the value. Cursor supplies the current component index, so errors name the part
 * of the expression being evaluated.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Valsadex;

public static partial class ExpressionEngine
{
    partial class Context
    {
        /// <summary>
        /// Returns the collection found under baseName, a single entity when exactly one nested
        /// model matches, a chained sequence when several match, or null when no nested model
        /// matches.
        /// </summary>
        internal async Task<object?> Property(Entity owner, Str baseName)
        {
            if (await owner.FindAsync((string)baseName).NoSync() is IEntityCollection entities)
            {
                // Request bookkeeping only runs when a request is being tracked: each nested model
                // whose CollectionName equals the name is registered on the current node, then the
                // found entities are collected under the adjusted request.
                if (request is { })
                {
                    foreach (var cm in owner.EntityModel.GetAllNested().OfType<EntityModel>()
                        .Where(m => m.CollectionName == baseName))
                        request.Current.CollectChild(cm);
                    AdjustedRequest(request, owner).CollectChildren(baseName, entities);
                }
                return entities;
            }

            // IsOrInherits lets a base name pick up models of derived types, which is why several
            // nested models can match a single name.
            var nested = owner.EntityModel.GetAllNested().OfType<EntityModel>().Where(c => c.IsOrInherits(baseName)).ToArray();
            if (nested.Length == 0)
                return null;

            // *** Can be more than 1 children ***
            IEnumerable<Entity>? children = null;
            // Records collection names already chained, so two multiple-valued models that share
            // one CollectionName add that collection only once.
            HashSet<Str> collections = [];
            foreach (var cm in nested)
            {
                request?.Current.CollectChild(cm);
                if (cm.IsMultiple)
                {
                    // A shared collection may hold entities of other types, so its items are
                    // filtered to those whose model is or inherits baseName.
                    if (collections.Add(cm.CollectionName))
                        children = children.Chain(
                            ((IEntityCollection?)await owner.FindAsync(cm.CollectionName).NoSync())
                                ?.Where(c => c.EntityModel.IsOrInherits(baseName)));
                }
                else
                {
                    // Single-valued models are looked up by their own model Name, not by a
                    // collection name.
                    var entity = await owner.FindAsync<Entity>(cm.Name).NoSync();
                    // With one match the loop runs once, and the entity is returned on its own and
                    // recorded as a singleton instead of being wrapped in a sequence.
                    if (nested.Length == 1)
                    {
                        AdjustedRequest(request, owner)?.CollectSingleton(baseName, entity);
                        return entity;
                    }
                    children = children.Chain(entity);
                }
            }

            AdjustedRequest(request, owner)?.CollectChildren(baseName, children);
            return children;
        }
    }

    /// <summary>
    /// Carries the index of the expression component being evaluated, so error messages can show
    /// the part of the expression reached so far.
    /// </summary>
    sealed class Cursor
    {
        public int position;
        public Context context = null!;

        internal ArgumentException EvalException(object func, object? target) =>
            Error<ArgumentException>($"'{func}' is not defined for {target?.ToString() ?? "nil"}");

        /// <summary>
        /// Example: with three components and position 1, the first two are joined with no
        /// separator, and because 1 is below the last index 2 the whole expression follows after
        /// "of". The "on" suffix is added only when context.original has non-empty text.
        /// </summary>
        internal E Error<E>(string message) where E : Exception
        {
            string location = $"'{string.Join("", context.components.Take(position + 1))}'" +
                (position < context.components.Length - 1 ? $" of '{context.expression}'" : string.Empty) +
                (string.IsNullOrEmpty(context.original?.ToString()) ? string.Empty : $" on {context.original}");
            // Keeps the location from being added twice when the message already ends with it.
            var text = message.EndsWith(location) ? message : message + " in " + location;
            // ArgumentOutOfRangeException's one-string constructor takes a parameter name, not a
            // message, so it is built with (null, text). Other types are created through their
            // string constructor.
            return (E)(typeof(E) == typeof(ArgumentOutOfRangeException) ? new ArgumentOutOfRangeException(null, text) : Activator.CreateInstance(typeof(E), text)!);
        }
    }

    /// <summary>
    /// Uses a 1-based index: n is decremented before each check and the element at zero is
    /// returned. Example: n=2 over [x, y, z] becomes 1 at x and 0 at y, so y is returned. An n of
    /// zero or less, or one above the count, never reaches zero and throws.
    /// </summary>
    static object? Indexer(IEnumerable enumerable, int n, Ident indexableExpression, Ident index, Cursor cursor)
    {
        foreach (var e in enumerable)
            if (--n == 0)
                return e;
        throw cursor.Error<ArgumentOutOfRangeException>($"'{index}'(={n}) out of range for '{indexableExpression}'");
    }

    /// <summary>
    /// AsNumeric picks which delegate runs: int, double or decimal each go to their own handler,
    /// and a null or Nil argument yields null instead of an error.
    /// </summary>
    static async Task<object?> NumberFunc(object? v, Invocation func, Func<int, object?> nFunc, Func<double, object?> realFunc,
        Func<decimal, object?> decFunc, Cursor cursor)
    {
        object? argument = await EvaluateAsync(v, func.argument, cursor.context.context, cursor.context.scope,
            null, null).NoSync();
        return AsNumeric(argument) switch
        {
            int n => nFunc(n),
            double d => realFunc(d),
            decimal m => decFunc(m),
            null or Nil => null,
            _ => throw new ArgumentException($"Cannot call {func} for '{func.argument}'(={argument})")
        };
    }

    /// <summary>
    /// The argument is widened to double whatever its numeric type, and mathFunc is invoked as a
    /// static method taking one double. A null or Nil argument returns null before any conversion.
    /// </summary>
    static async Task<object?> MathFunc(object? v, Invocation func, System.Reflection.MethodInfo? mathFunc, Cursor cursor)
    {
        object? argument = await EvaluateAsync(v, func.argument, cursor.context.context, cursor.context.scope,
            null, null).NoSync();
        if (argument is null or Nil)
            return null;
        double arg = AsNumeric(argument) switch { int n1 => n1, double n2 => n2, decimal n3 => (double)n3,
            _ => throw new ArgumentException($"Invalid argument '{func.argument}'(={argument})") };

        return mathFunc!.Invoke(null, new object[] { arg });
    }

    /// <summary>
    /// Works in three phases: evaluate and check any argument, apply the function to the value,
    /// then cut the result to the trim length when one was given.
    /// </summary>
    static async Task<object?> TextFunc(object? v, Invocation func, TextFuncs textFunc, Cursor cursor)
    {
        // main
        object? num = null, pattern = null, replacement = null;
        // Only trim and the pattern functions accept an argument; every other function throws when
        // argument text is present.
        if (!func.argument.IsNullOrWhitespace)
        {
            switch (textFunc)
            {
                case TextFuncs.trim:
                    // .trim(<num>)
                    num = await EvaluateAsync(v, func.argument, cursor.context.context, cursor.context.scope,
                        null, null).NoSync();
                    // A null result is accepted, and then trim only removes whitespace and does no
                    // length cut.
                    if (num is not (int or null))
                        throw cursor.Error<ArgumentException>(
                            $"Non-integer argument '{func.argument}'(={num}) was passed to {TextFuncs.trim}");
                    break;

                case TextFuncs.replace or TextFuncs.startswith or TextFuncs.endswith
                    or TextFuncs.contains or TextFuncs.matches:
                    // .<func>(<pattern>[,<replacement>])
                    var (patternExp, replacementExp) = func.argument.Separate(',');
                    pattern = await EvaluateAsync(v, patternExp, cursor.context.context, cursor.context.scope,
                        null, null).NoSync();
                    if (pattern is not (Str or string))
                        throw cursor.Error<ArgumentException>($"Non-text pattern '{patternExp}'(={pattern}) was passed to {textFunc}");

                    if (textFunc == TextFuncs.replace)
                    {
                        replacement = await EvaluateAsync(v, replacementExp, cursor.context.context, cursor.context.scope,
                            null, null).NoSync();
                        if (replacement is not (Str or string))
                            throw cursor.Error<ArgumentException>(
                                $"Non-text replacement '{replacementExp}'(={replacement}) was passed to {textFunc}");
                    }
                    break;

                default:
                    throw cursor.Error<ArgumentException>($"{textFunc} does not accept arguments - '{func.argument}' was passed");
            }
        }

        // value
        if (v is { })
        {
            // A null value skips this phase, so the function returns null. Str values are handled
            // directly, while other values are first turned into text with FormatValue. replace
            // and matches treat the pattern as a regular expression, whereas startswith, endswith
            // and contains compare it as literal text.
            if (v is Str s)
                v = textFunc switch
                {
                    TextFuncs.length => s.Length,
                    TextFuncs.lowercase => s.ToString().ToLower(),
                    TextFuncs.uppercase => s.ToString().ToUpper(),
                    TextFuncs.trim => s.Trim(),
                    TextFuncs.isempty => s.IsEmpty,
                    TextFuncs.isnonwhitespace => !s.IsNullOrWhitespace,
                    TextFuncs.isidentifier => s.ToString().IsValidIdentifier(),
                    TextFuncs.isemail => s.ToString().IsValidEmail(),
                    TextFuncs.replace => Regex.Replace(s.ToString(), pattern!.ToString()!, replacement!.ToString()!),
                    TextFuncs.startswith => s.ToString().StartsWith(pattern!.ToString()!),
                    TextFuncs.endswith => s.ToString().EndsWith(pattern!.ToString()!),
                    TextFuncs.contains => s.ToString().Contains(pattern!.ToString()!),
                    TextFuncs.matches => Regex.IsMatch(s.ToString(), pattern!.ToString()!),
                    TextFuncs.aswords => s.AsWords(),
                    TextFuncs.aslines => s.Split(['\n', '\r']),
                    _ => throw null!
                };
            else
            {
                string s2 = FormatValue(v);
                v = textFunc switch
                {
                    TextFuncs.length => s2.Length,
                    TextFuncs.lowercase => s2.ToLower(),
                    TextFuncs.uppercase => s2.ToUpper(),
                    TextFuncs.trim => s2.Trim(),
                    TextFuncs.isempty => s2 == string.Empty,
                    TextFuncs.isnonwhitespace => v is { } && !string.IsNullOrWhiteSpace(s2),
                    TextFuncs.isidentifier => s2.IsValidIdentifier(),
                    TextFuncs.isemail => s2.IsValidEmail(),
                    TextFuncs.replace => Regex.Replace(s2, pattern!.ToString()!, replacement!.ToString()!),
                    TextFuncs.startswith => s2.StartsWith(pattern!.ToString()!),
                    TextFuncs.endswith => s2.EndsWith(pattern!.ToString()!),
                    TextFuncs.contains => s2.Contains(pattern!.ToString()!),
                    TextFuncs.matches => Regex.IsMatch(s2, pattern!.ToString()!),
                    TextFuncs.aswords => new Str(s2).AsWords(),
                    TextFuncs.aslines => new Str(s2).Split(['\n', '\r']),
                    _ => throw null!
                };
            }
        }

        // trim
        if (num is int n)
        {
            // The whitespace trim has already run. A positive n keeps the first n characters and a
            // negative n keeps the last -n, clamped to the length. Example on "abcdef": 3 gives
            // "abc", -2 starts at 6-2=4 with length 2 giving "ef", and 10 is clamped to 6, keeping
            // the whole text.
            if (v is Str s3)
            {
                n = n < 0 ? -Math.Min(s3.Length, -n) : Math.Min(s3.Length, n);
                v = n < 0 ? new Str(s3, s3.Length + n, -n) : new Str(s3, 0, n);
            }
            else if (v is string s4)
            {
                n = n < 0 ? -Math.Min(s4.Length, -n) : Math.Min(s4.Length, n);
                // A plain string input also comes back as a Str here.
                v = n < 0 ? new Str(s4, s4.Length + n, -n) : new Str(s4, 0, n);
            }
        }

        return v;
    }

    /// <summary>
    /// Only the add functions (integer count), tooffset (offset literal) and format (format string)
    /// take an argument. Without an argument num stays 0, so for example adddays returns the date
    /// unchanged.
    /// </summary>
    static async Task<object?> DateTimeFunc(object? v, Invocation func, DateTimeFuncs dtoFunc, Cursor cursor)
    {
        // main
        int num = 0; string? formatArgument = null; TimeSpan offset = default;
        if (!func.argument.IsNullOrWhitespace)
        {
            if (dtoFunc is not (DateTimeFuncs.adddays or DateTimeFuncs.addmonths or DateTimeFuncs.addyears
                or DateTimeFuncs.addhours or DateTimeFuncs.addminutes or DateTimeFuncs.addseconds
                or DateTimeFuncs.addmilliseconds or DateTimeFuncs.tooffset or DateTimeFuncs.format))
                throw cursor.Error<ArgumentException>($"{dtoFunc} does not take an argument");
            if (dtoFunc == DateTimeFuncs.tooffset)
            {
                // The tooffset argument is not evaluated as an expression: its raw text is parsed
                // with the "zz" or "zzz" patterns, such as "+02" or "+02:00", and text that fits
                // neither makes ParseExact throw a FormatException.
                var dto = DateTimeOffset.ParseExact((string)func.argument, new[] { "zz", "zzz" }, null, DateTimeStyles.None);
                offset = dto.Offset;
            }
            else
            {
                var arg = await EvaluateAsync(v, func.argument, cursor.context.context, cursor.context.scope,
                    null, null).NoSync();
                // format accepts only a plain string result; the add functions accept only an int
                // result.
                if (dtoFunc == DateTimeFuncs.format)
                {
                    if (arg is not (string s))
                        throw cursor.Error<ArgumentException>($"'{func.argument}'({arg}) is not a valid argument for {dtoFunc}");
                    formatArgument = s;
                }
                else if (arg is int n)
                    num = n;
                else
                    throw cursor.Error<ArgumentException>($"'{func.argument}'({arg}) is not a valid integer argument for {dtoFunc}");
            }
        }

        // value
        object? result = v switch
        {
            DateOnly d => dtoFunc switch
            {
                DateTimeFuncs.day => d.Day,
                DateTimeFuncs.month => d.Month,
                DateTimeFuncs.year => d.Year,
                DateTimeFuncs.dayofweek => d.DayOfWeek.ToString(),
                DateTimeFuncs.dayofyear => d.DayOfYear,
                DateTimeFuncs.monthstart => d.GetMonthStart(),
                DateTimeFuncs.monthend => d.GetMonthEnd(),
                DateTimeFuncs.quarterstart => d.GetQuarterStart(),
                DateTimeFuncs.quarterend => d.GetQuarterEnd(),
                DateTimeFuncs.yearstart => d.GetYearStart(),
                DateTimeFuncs.yearend => d.GetYearEnd(),
                DateTimeFuncs.adddays => d.AddDays(num),
                DateTimeFuncs.addmonths => d.AddMonths(num),
                DateTimeFuncs.addyears => d.AddYears(num),
                DateTimeFuncs.addhours => d.ToDateTimeOffset().AddHours(num),
                DateTimeFuncs.addminutes => d.ToDateTimeOffset().AddMinutes(num),
                DateTimeFuncs.addseconds => d.ToDateTimeOffset().AddSeconds(num),
                DateTimeFuncs.addmilliseconds => d.ToDateTimeOffset().AddMilliseconds(num),
                DateTimeFuncs.tooffset => d.ToDateTimeOffset().ToOffset(offset),
                DateTimeFuncs.format => d.ToDateTimeOffset().ToString(formatArgument),
                _ => null
            },
            DateTimeOffset d => dtoFunc switch
            {
                DateTimeFuncs.day => d.Day,
                DateTimeFuncs.month => d.Month,
                DateTimeFuncs.year => d.Year,
                DateTimeFuncs.dayofweek => d.DayOfWeek.ToString(),
                DateTimeFuncs.dayofyear => d.DayOfYear,
                DateTimeFuncs.monthstart => new DateOnly(d.Year, d.Month, d.Day).GetMonthStart(),
                DateTimeFuncs.monthend => new DateOnly(d.Year, d.Month, d.Day).GetMonthEnd(),
                DateTimeFuncs.quarterstart => new DateOnly(d.Year, d.Month, d.Day).GetQuarterStart(),
                DateTimeFuncs.quarterend => new DateOnly(d.Year, d.Month, d.Day).GetQuarterEnd(),
                DateTimeFuncs.yearstart => new DateOnly(d.Year, d.Month, d.Day).GetYearStart(),
                DateTimeFuncs.yearend => new DateOnly(d.Year, d.Month, d.Day).GetYearEnd(),
                DateTimeFuncs.date => new DateOnly(d.Year, d.Month, d.Day),
                DateTimeFuncs.adddays => d.AddDays(num),
                DateTimeFuncs.addmonths => d.AddMonths(num),
                DateTimeFuncs.addyears => d.AddYears(num),
                DateTimeFuncs.addhours => d.AddHours(num),
                DateTimeFuncs.addminutes => d.AddMinutes(num),
                DateTimeFuncs.addseconds => d.AddSeconds(num),
                DateTimeFuncs.addmilliseconds => d.AddMilliseconds(num),
                DateTimeFuncs.tooffset => d.ToOffset(offset),
                DateTimeFuncs.format => d.ToString(formatArgument),
                _ => null
            },
            TimeSpan t => dtoFunc switch
            {
                DateTimeFuncs.adddays => t.Add(TimeSpan.FromDays(num)),
                DateTimeFuncs.addhours => t.Add(TimeSpan.FromHours(num)),
                DateTimeFuncs.addminutes => t.Add(TimeSpan.FromMinutes(num)),
                DateTimeFuncs.addseconds => t.Add(TimeSpan.FromSeconds(num)),
                DateTimeFuncs.addmilliseconds => t.Add(TimeSpan.FromMilliseconds(num)),
                DateTimeFuncs.format => t.ToString(formatArgument),
                _ => null
            }, _ => null
        };
        // A DateOnly converts to a DateTimeOffset for hour and smaller additions, tooffset and
        // format, so the result type changes. A TimeSpan supports only the day and smaller
        // additions and format. Any unsupported pair, as well as a nil value, yields null and
        // becomes an ArgumentException with the location.
        return result ?? throw cursor.Error<ArgumentException>($"{dtoFunc} cannot be called on {v ?? "nil"}");
    }
}
