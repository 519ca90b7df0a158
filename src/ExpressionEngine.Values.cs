/*
 * Value helpers for the expression engine. They turn raw values and literal text into numbers,
 * times, booleans and Str, format values, filters and large counts as text, and run expressions
 * against complexes and fronts. They also bind argument lists, compare values and write values to
 * a stream as bytes. Most evaluation overloads work out a front, taken from the complex or from
 * its owner, and then pass it as the context to an EvaluateAsync overload with more parameters.
 * The only shared mutable state is the internal prng instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace Valsadex;

public static partial class ExpressionEngine
{
  const string @if = "if", then = "then", @else = "else";
  internal static Random prng = new();
  static readonly char[] splitters = ['.', '>', '(', ')', '{', '}', ',', ':'];
  static readonly string[] reservedWords = [@if, then, @else];
  static readonly Str range = new("..");
  static readonly ListFuncs[] aggregates = [
    ListFuncs.min, ListFuncs.max, ListFuncs.avg,
    ListFuncs.stdev, ListFuncs.median, ListFuncs.sum
  ];
  /// <summary>
  /// Keys are matched with the default case-sensitive string comparer, so only these exact
  /// lowercase names resolve to an Item accessor.
  /// </summary>
  static readonly IReadOnlyDictionary<string, Func<Item, object?>> itemLookups = new Dictionary<string, Func<Item, object?>>
  {
    ["handle"] = item => item.Handle,
    ["identity"] = item => item.Identity,
    ["parent"] = item => item.Parent,
    ["fullname"] = item => item.FullName,
    ["lastsaved"] = item => item.LastSaved,
  };

  /// <summary>
  /// A primitive name from TryGetPrimitive wins; otherwise a complex shows its model caption, a
  /// Type object shows "type" and anything else shows its runtime type name.
  /// </summary>
  public static string FormatTypeName(this object? value)
    => value.TryGetPrimitive()?.ToString()
    ?? (value is IComplex complex ? complex.ComplexModel.Caption :
      value is Type ? "type" : value?.GetType().Name);
  public static string FormatTypeName(this Type type)
    => type.TryGetPrimitive()?.ToString() ?? type.Name;
  /// <summary>
  /// Returns null when the expression has no instruction; otherwise it evaluates the instruction
  /// with value as target and a new Scope when none is given, then formats the result.
  /// </summary>
  public static async Task<string?> GetInstructionAsync(
    this object value,
    ExprI expr,
    IComplexFront? context = null,
    Scope? scope = null
  ) => expr.HasInstruction
    ? FormatValue(await value.EvaluateAsync(
      expr.Instruction,
      context, scope ?? new(),
      null
    ).NoSync()) : null;
  /// <summary>
  /// Numbers pass through unchanged and text is parsed, while null becomes Nil.Instance, so callers
  /// can tell "no value" (Nil) apart from "not numeric" (null).
  /// </summary>
  static object? AsNumeric(object? value) => value switch
  {
    int intValue => intValue,
    decimal decimalValue => decimalValue,
    double doubleValue => doubleValue,
    Str str => AsNumericFromString(str.ToString()),
    string s => AsNumericFromString(s),
    null => Nil.Instance,
    _ => null
  };
  /// <summary>
  /// The narrowest type is tried first: "12" gives int 12, "3000000000" overflows int and gives
  /// decimal, "1e3" is rejected by the int and decimal parsers and gives double 1000, and "abc"
  /// gives null.
  /// </summary>
  static object? AsNumericFromString(string s) =>
    int.TryParse(
      s, CultureInfo.InvariantCulture, out var intValue
    ) ? intValue :
    decimal.TryParse(
      s, CultureInfo.InvariantCulture, out var decimalValue
    ) ? decimalValue :
    double.TryParse(
      s, CultureInfo.InvariantCulture, out var doubleValue
    ) ? doubleValue :
    null;
  /// <summary>
  /// Works like AsNumeric but also keeps date, time and span values; text is tried as a number
  /// before it is tried as a time.
  /// </summary>
  static object? AsNumericOrTime(object? value) => value switch
  {
    int intValue => intValue,
    decimal decimalValue => decimalValue,
    double doubleValue => doubleValue,
    DateOnly date => date,
    DateTimeOffset time => time,
    TimeSpan span => span,
    Str str => AsNumericFromString(str.ToString()) ?? AsTimeFromString(str.ToString()),
    string s => AsNumericFromString(s) ?? AsTimeFromString(s),
    null => Nil.Instance,
    _ => null
  };
  /// <summary>
  /// The DateOnly parse takes no format provider, so it follows the current culture, while the
  /// later parses use the invariant culture.
  /// </summary>
  static object? AsTimeFromString(string s) =>
    DateOnly.TryParse(s, out var date) ? date :
    DateTimeOffset.TryParse(
      s, CultureInfo.InvariantCulture, out var time
    ) ? time :
    TimeSpan.TryParse(
      s, CultureInfo.InvariantCulture, out var span
    ) ? span :
    null;
  /// <summary>
  /// Mirrors AsNumeric but returns the negated value, with the same Nil/null split for null and
  /// non-numeric input.
  /// </summary>
  static object? NegateAsNumeric(object? value) =>
   value is int intValue ? -intValue :
   value is decimal decimalValue ? -decimalValue :
   value is double doubleValue ? -doubleValue :
   value is Str str ? NegateAsNumericFromString(str.ToString()) :
   value is string s ? NegateAsNumericFromString(s) :
   value is null ? Nil.Instance :
   null;
  static object? NegateAsNumericFromString(string s) =>
    int.TryParse(
      s, CultureInfo.InvariantCulture, out var intValue
    ) ? -intValue :
    decimal.TryParse(
      s, CultureInfo.InvariantCulture, out var decimalValue
    ) ? -decimalValue :
    double.TryParse(
      s, CultureInfo.InvariantCulture, out var doubleValue
    ) ? -doubleValue :
    null;

  /// <summary>
  /// Truthiness rules: text is false only when blank or when it parses as false ("False" gives
  /// false, "no" gives true), numbers are true when nonzero, complexes are always true, other
  /// sequences are true when they have at least one element, and null is false. Strings are tested
  /// before IEnumerable so they are never read as character sequences.
  /// </summary>
  public static bool AsBoolean(object value)
    => value is bool result ? result :
    value is string text ? !string.IsNullOrWhiteSpace(text)
      && (!bool.TryParse(text, out bool bresult) || bresult) :
    value is decimal decimalValue ? decimalValue != decimal.Zero :
    value is double doubleValue ? doubleValue != 0 :
    value is int intValue ? intValue != 0 :
    value is IComplex ? true :
    value is IEnumerable enumerable ? enumerable.GetEnumerator().MoveNext() :
    value is null ? false :
    true;
  /// <summary>
  /// Strings are wrapped, an existing Str is returned as is, and any other value is first rendered
  /// through FormatValue.
  /// </summary>
  public static Str AsStr(object? value)
    => value is string s ? new(s) :
    value is Str ss ? ss :
    new Str(FormatValue(value));
  /// <summary>
  /// Recognises a literal by its first character and returns null when the text is not a constant.
  /// </summary>
  static object? AsScalarConstant(Str value)
  {
    if (value.Length <= 0)
      return null;
    switch (value[0])
    {
      case '"':
        // s is the text after the opening quote. The literal is accepted only when the closing
        // quote IndexOf reports in s is the last character of value, so "ab" in quotes gives ab,
        // while a quote in the middle gives null.
        var s = new Str(value, 1);
        return s.IndexOf(enquoter: '"') == value.Length - 2 ?
          (s = new Str(value, 1, value.Length - 2)).ToString() :
          null;
      // A character literal must be exactly a quote, one character and a quote, and yields that
      // char.
      case '\'' when value.Length == 3 && value[2] == '\'':
        return value[1];
      // Text starting with a digit is parsed as a number or a time; text with a leading minus sign
      // never reaches here and falls through to the boolean test.
      case '0':
      case '1':
      case '2':
      case '3':
      case '4':
      case '5':
      case '6':
      case '7':
      case '8':
      case '9':
        return AsNumericOrTime(value);
      default:
        // bool.TryParse accepts true or false in any letter case; anything else is not a constant.
        return bool.TryParse(value, out var result) ? result : null;
    }
  }
  // Format support
  public static bool IsEnumerable(
    this object instance,
    out IEnumerable? enumerable
  ) {
    // These types are kept as single values even if they can be enumerated, so they format and
    // stream as one item.
    if (instance is Str || instance is string || instance is Entity || instance is Deployment)
    {
      enumerable = null;
      return false;
    }
    if (instance is IEntityCollection entities)
    {
      enumerable = entities;
      return true;
    }
    return (enumerable = instance as IEnumerable) != null;
  }
  /// <summary>
  /// The order of tests matters. Nil maps to null, Entity is tested before the general IComplex
  /// branch, and bool is lowercased before the enumerable test. A complex summary is awaited
  /// synchronously.
  /// </summary>
  public static string FormatValue(this object? value)
  {
    // Elements are formatted recursively inside parentheses and separated by semicolons, so a list
    // of 1, Nil and 2 gives "(1;;2)", because the null text for Nil appends nothing.
    static string FormatEnumerable(IEnumerable enumerable)
    {
      var sb = new StringBuilder();
      sb.Append('(');
      bool first = true;
      foreach (var item in enumerable)
      {
        if (first)
          first = false;
        else
          sb.Append(';');
        sb.Append(FormatValue(item));
      }
      return sb.Append(')').ToString();
    }
    return
      value is null || value is Nil ? null :
      value is Link link ? link.Target is { } item ? FormatValue(item) : link.ToString() :
      value is Handle handle ? handle.IsTemp ? $"[{handle.Value}]" : handle.Value.ToString() :
      value is Entity entity ? entity.Title :
      value is IComplex complex ? complex.GetSummaryAsync().Await() :
      value is IComplexModel model ? model.Caption :
      value is bool ? value.ToString()!.ToLowerInvariant() :
      value is DateTimeOffset time ? time.LocalDateTime.ToString(CultureInfo.CurrentCulture) :
      IsEnumerable(value, out var enumerable) ? FormatEnumerable(enumerable!) :
      value.ToString();
  }

  /// <summary>
  /// Uses the complex's own front as the evaluation context.
  /// </summary>
  public static Task<FilterMember[]> EvaluateNameValuePairsAsync(
    this IComplex complex,
    Str memberList,
    Scope scope
  ) => complex.EvaluateNameValuePairsAsync(memberList, complex.GetFront(), scope);

  public static async Task<FilterMember[]> EvaluateNameValuePairsAsync(
    this object target,
    Str memberList,
    IComplexFront? context,
    Scope scope
  )
  {
    // Each comma-separated entry has the form name: expression and is evaluated in turn against
    // the target.
    var items = memberList.Split(
      ScanModes.IncludeEscapes, splitters: [',']
    ).ToArray();
    var members = new List<FilterMember>(items.Length);
    foreach (var item in items)
    {
      var (name, expr) = item.Separate(':');
      expr = expr.Trim();
      name = name.Trim();
      var value = await target.EvaluateAsync(expr, context, scope).NoSync();
      // Items found in a filter are stored as links rather than as the item objects.
      if (value is Item item2)
        value = Link.To(item2);
      members.Add(
        (FilterMember)(name, expr, value)
      );
    }
    return [.. members];
  }

  /// <summary>
  /// A member with field age, value 5 and expression x+1 formats as "age: 5(x+1)" and short-formats
  /// as "age:5"; arrays join these with " | " or "|".
  /// </summary>
  public static string Format(this FilterMember member)
    => $"{member.field}: {member.value}({member.expression})";
  public static string ShortFormat(this FilterMember member)
    => $"{member.field}:{member.value}";
  public static string Format(this FilterMember[] filter)
    => filter.Select(m => m.Format()).Join(" | ");
  public static string ShortFormat(this FilterMember[] filter)
    => filter.Select(m => m.ShortFormat()).Join("|");
  public static string Format(this uint number, string? lead = null, string? unit = null)
    => Format((long)number, lead, unit);
  /// <summary>
  /// The prefix band is chosen so that about three significant digits show: 12_345 falls in the
  /// 10_000 to 100_000 band and prints with one decimal as 12.3 k. Negative numbers always take the
  /// first branch and print in full.
  /// </summary>
  public static string Format(this long number, string? lead = null, string? unit = null)
  {
    var (decimals, prefix, divisor) =
      number < 1000 ? (0, '\0', 1m) :
      number < 10_000 ? (2, 'k', 1000m) :
      number < 100_000 ? (1, 'k', 1000m) :
      number < 1000_000 ? (0, 'k', 1000m) :
      number < 10_000_000 ? (2, 'M', 1000_000m) :
      number < 100_000_000 ? (1, 'M', 1000_000m) :
      number < 1000_000_000 ? (0, 'M', 1000_000m) :
      number < 10_000_000_000 ? (2, 'G', 1000_000_000m) :
      number < 100_000_000_000 ? (1, 'G', 1000_000_000m) :
      number < 1000_000_000_000 ? (0, 'G', 1000_000_000m) :
      number < 10_000_000_000_000 ? (2, 'T', 1000_000_000_000m) :
      number < 100_000_000_000_000 ? (1, 'T', 1000_000_000_000m) :
      number < 1000_000_000_000_000 ? (0, 'T', 1000_000_000_000m) :
      number < 10_000_000_000_000_000 ? (2, 'P', 1000_000_000_000_000m) :
      number < 100_000_000_000_000_000 ? (1, 'P', 1000_000_000_000_000m) :
      number < 1000_000_000_000_000_000 ? (0, 'P', 1000_000_000_000_000m) :
      (2, 'E', 1000_000_000_000_000_000m);
    var prefixText = prefix == '\0' ? "" : prefix.ToString();
    // lead and unit are inserted into the format string around an n-format item, so 1_500_000 with
    // unit B gives "1.50 MB" under an English culture; the division is done in decimal.
    return string.Format($"{lead}{{0:n{decimals}}} {prefixText}{unit}", number / divisor);
  }
  // As Complex Expression Evaluator
  public static Task<bool> IsTrueAsync(
    this IComplexFront front,
    Str expression,
    Scope scope
  ) => front.IsTrueAsync(expression, front, scope);

  /// <summary>
  /// The front acts as both target and context, and its owner's model is passed as the caller.
  /// </summary>
  public static Task<object?> EvaluateAsync(
    this IComplexFront front,
    Str expression,
    Scope scope
  ) => front.EvaluateAsync(expression, front, scope, caller: front.Owner.ComplexModel);
  /// <summary>
  /// Only Instance and Entity have front wrappers; for any other complex the result is null.
  /// </summary>
  public static IComplexFront? GetFront(
    this IComplex complex,
    IComplexFront? context = null
  ) => complex switch
  {
    Instance instance => new Instance.Front(instance, context),
    Entity entity => new Entity.Front(entity, context),
    _ => null
  };
  public static Task<bool> IsTrueAsync(
    this IComplex complex,
    Str expression,
    Scope scope
  ) => complex.IsTrueAsync(expression, complex.GetFront(), scope);
  /// <summary>
  /// Evaluates in the owner's front, then adapts non-null results to link fields. A scalar link
  /// gives one Link&lt;Entity&gt;. A list link wraps a single value as a one-element list and gives
  /// null when no links result. Other link shapes throw, and non-link receivers get the raw result.
  /// </summary>
  public static async Task<object?> EvaluateAsync(
    this IComplex complex,
    Field receiver,
    Str expression,
    Scope scope,
    Observation.Request? request
  )
  {
    // An owned complex evaluates in its owner's front, so expressions see the owner's members.
    var context = (complex.Ownership?.Owner ?? complex).GetFront();
    var result = await complex.EvaluateAsync(expression, context, scope, request, receiver.Complex).NoSync();
    if (receiver is LinkField linkField && result is not null)
    {
      if (linkField.IsScalar)
        return await getReferenceAsync(result).NoSync();
      if (linkField.IsList)
      {
        List<Link<Entity>> links = [];
        if (result is not IEnumerable list)
          list = new[] { result };
        foreach (var item in list)
          links.Add(await getReferenceAsync(item).NoSync());
        return links.Any() ? links : null;
      }
      throw new NotImplementedException("Map of links");
    }
    return result;
    // Items are wrapped directly and existing links are resolved through GetAsync; any other value
    // throws and names the receiving field.
    async Task<Link<Entity>> getReferenceAsync(object? linkTarget) =>
      linkTarget is Item item ? new Link<Entity>(item) :
      linkTarget is Link link ? await link.GetAsync() :
      throw new InvalidOperationException(
        $"Cannot create link to '{linkTarget?.GetType().FormatTypeName()}' in '{receiver.QualifiedName}'"
      );
  }
  /// <summary>
  /// complex may be null, and then the front passed on is null too.
  /// </summary>
  public static Task<object?> EvaluateAsync(
    this IComplex? complex,
    Str expression,
    Scope scope,
    Observation.Request? request = null
  ) => complex.EvaluateAsync(expression, (complex?.Ownership?.Owner ?? complex)?.GetFront(), scope, request);

  public static async Task<bool> IsTrueAsync(
    this object target,
    Str predicate,
    IComplexFront? context,
    Scope scope,
    Observation.Request? request = null
  ) => AsBoolean(await target.EvaluateAsync(predicate, context, scope, request).NoSync());
  /// <summary>
  /// Evaluates with no complex, scope or request. A null Str, or any exception, including a failed
  /// cast to T, yields default.
  /// </summary>
  public static async Task<T?> AsStatic<T>(this Str expr)
  {
    if (expr.IsNull)
      return default;
    try
    {
      return (T?)await EvaluateAsync(
        complex: null,
        expression: expr,
        scope: null,
        request: null
      ).NoSync();
    }
    catch
    {
      return default;
    }
  }
  public static IComplexModel? AsCaller(object? target) =>
    target is IComplexModel model ? model :
    target is IComplex complex ? complex.ComplexModel :
    target is Ownership ownership ? ownership.Owner.ComplexModel :
    null;

  /// <summary>
  /// Failures are returned as the first tuple item rather than thrown. Positional arguments fill
  /// parameters in order until the first named one; after that pos is -1 and unnamed arguments are
  /// rejected. With parameters a, b, c, the input "1, c: 3" gives [1, null, 3]. Parameters not
  /// supplied stay null, and a later argument for the same index overwrites an earlier one.
  /// </summary>
  public static async Task<(Exception?, object?[]?)>
    EvaluateArgumentsAsync(
    this object? target,
    Str arguments,
    IComplexFront? context,
    Scope scope,
    Observation.Request? request = null,
    params string[] parameterNames
  )
  {
    var items = arguments.Split(
      ScanModes.IncludeEscapes,
      splitters: [',']
    ).ToArray();
    var binding = new ArgumentBinding { arguments = arguments, parameterNames = parameterNames };
    if (items.Length > parameterNames.Length)
      return (Error("Too many arguments", ref binding), null);
    int pos = 0;
    var names = parameterNames.ToList();
    var values = new object?[parameterNames.Length];
    foreach (var item in items.Select(a => a.Separate(':')))
    {
      var (name, tail) = item;
      if (pos < 0 && tail.IsNull)
        return (Error("Cannot use unnamed arguments after named ones", ref binding), null);
      // Named arguments are looked up by exact, case-sensitive parameter name.
      var index = tail.IsNull ? pos : names.IndexOf((string)name);
      if (index < 0)
        return (Error($"'{name}' is an invalid parameter name", ref binding), null);
      var arg = tail.IsNull ? name : tail;
      try
      {
        values[index] = await EvaluateAsync(target, arg, context, scope, request).NoSync();
      }
      catch (Exception ex)
      {
        return (Error($"Failed to evaluate '{arg}' for '{names[index]}': {ex.Message}", ref binding), null);
      }
      pos = tail.IsNull ? pos + 1 : -1;
    }
    return (null, values);
  }

  /// <summary>
  /// Items compare by reference. Instances are equal when every value of a matches b's value under
  /// the same key, and only a's keys are checked. Links use ==, and everything else goes through
  /// Compare.
  /// </summary>
  public static bool AreEqual(object? a, object? b) =>
    a is Item ? ReferenceEquals(a, b) :
    a is Instance instance ? (
      b is Instance other &&
      instance.Values.All(kvp => AreEqual(kvp.Value, other[kvp.Key]))
    ) :
    a is Link link ? (
      b is Link otherLink && link == otherLink
    ) :
    Compare(a, b) == 0;
  /// <summary>
  /// Arguments are split on commas and each evaluated value is written in order, with no separators
  /// between them.
  /// </summary>
  public static async Task EvaluateAndWriteArgumentsAsync(
    Stream stream,
    object target,
    Str arguments,
    IComplexFront? context,
    Scope scope,
    Observation.Request request
  )
  {
    foreach (var arg in arguments.Split(
      ScanModes.Spaces,
      splitters: [',']
    ))
      Write(stream, await target.EvaluateAsync(arg, context, scope, request).NoSync());
  }
  /// <summary>
  /// Writes raw bytes with no type tags or length prefixes. bool, char, int and double use
  /// BitConverter in machine byte order, a Guid writes 16 bytes and a decimal writes its four bit
  /// ints. Text is UTF-8, complexes write each of their values, and links, Nil and null write
  /// nothing. Other sequences write element by element, and any remaining type throws.
  /// </summary>
  public static void Write(Stream stream, object? value)
  {
    if (value is bool boolean)
      stream.Write(BitConverter.GetBytes(boolean));
    else if (value is Guid guid)
      stream.Write(guid.ToByteArray());
    else if (value is char charValue)
      stream.Write(BitConverter.GetBytes(charValue));
    else if (value is string stringValue)
      stream.Write(Encoding.UTF8.GetBytes(stringValue));
    else if (value is Str strValue)
      stream.Write(Encoding.UTF8.GetBytes(strValue.Original!, strValue.Start, strValue.Length));
    else if (value is int intValue)
      stream.Write(BitConverter.GetBytes(intValue));
    else if (value is decimal decValue)
      foreach (int i in decimal.GetBits(decValue))
        Write(stream, i);
    else if (value is double doubleValue)
      stream.Write(BitConverter.GetBytes(doubleValue));
    else if (value is IComplex complex)
      foreach (var innerValue in complex.Values.Values)
        Write(stream, innerValue);
    else if (value is Link || value is Nil || value is null)
    {
      // Nothing
    }
    else if (value.IsEnumerable(out var enumerable))
      foreach (var enumerated in enumerable!)
        Write(stream, enumerated);
    else
      throw new NotSupportedException("Cannot stream a " + value.GetType().Name);
  }
  /// <summary>
  /// If CompareValues cannot order a against b, the reversed comparison is tried and negated, so a
  /// reversed result of 1 gives -1. When neither direction works the result is null.
  /// </summary>
  public static int? Compare(object? a, object? b)
    => CompareValues(a, b) is int result ? result : -CompareValues(b, a);
}
