/*
 * Binds a call's argument text to a callable's parameters and supplies helpers for expression
 * evaluation: operator character tables, a recursion guard that follows the async flow, an operand
 * wrapper and an integer range. SetParametersAsync splits the argument text on ',', evaluates each
 * piece, stores the value on the call under the parameter's name, then checks an optional guard.
 * RecursionDetector records each (expression, target, context, request) tuple while it is being
 * evaluated. It throws if the same tuple is entered again before the handle returned by Detect is
 * disposed.
 */
using System.Collections;

namespace Valsadex;

/// <summary>
///   Provides methods to evaluate expressions.
/// </summary>
public static partial class ExpressionEngine {

  public partial class Call : IComplexFront {
    public static async Task SetParametersAsync(
      IComplexFront call, object? callee, ICallable callable, Str argument, IComplexFront? parameterContext, Scope? scope,
      Observation.Request? request = null, Str? guard = default) {

      // Each argument is evaluated against the callee in parameterContext, not in the call being
      // filled.
      async Task SetAsync(Parameter parameter, Str expression) {
        var value = await EvaluateAsync(callee, expression, parameterContext, scope, request, null).NoSync();
        call[parameter.Name] = value;
      }

      var arguments = argument.Split(ScanModes.Nesting, ',').ToArray();
      // Index of the next positional argument; set to -1 once a named argument appears, so any
      // later positional argument throws.
      var position  = 0;
      foreach (var item in arguments) {
        var (name, value) = item.Separate(':');
        if (value.IsNull) {
          if (position < 0)
            throw new ArgumentException("Cannot pass a positional parameter after named ones to " + callable.Name);
          // Walks the parameters up to index position. With two parameters and a third positional
          // argument (position 2), no parameter matches, count ends at 2, and 2 >= 2 throws.
          var count = 0;
          foreach (var parameter in callable.Parameters) {
            if (count++ == position) {
              await SetAsync(parameter, name.Trim()).NoSync();
              break;
            }
          }
          if (position++ >= count)
            throw new ArgumentException("Too many parameters passed to " + callable.Name);
        } else {
          var parameterName = name.Trim();
          position = -1;
          if (callable.Parameters.GetSingleOrDefault(p => p.Name == parameterName) is { } parameter)
            await SetAsync(parameter, value.Trim()).NoSync();
          else
            throw new ArgumentException($"{callable.Name} does not declare a parameter named '{parameterName}'");
        }
      }

      // The guard runs only after every argument is bound and uses the call as its context, so the
      // condition can refer to the parameters.
      if (guard is { IsNull: false } condition && !await IsTrueAsync(callee, condition, call, scope, null).NoSync())
        throw new ArgumentException($"Cannot call {callable} on {callee}, " +
                                    $"because the {Keywords.properties.guard}, '{condition}', is not fulfilled");
    }
  }

  internal class CharOps {
    public const char neg             = '-';
    public const char append          = ';';
    public const char concat          = '|';
    public const char concatSpace     = '∥';
    public const char concatLineBreak = '∦';
    public const char mult            = '*';
    public const char div             = '/';
    public const char plus            = '+';
    public const char minus           = '-';
    public const char lt              = '<';
    public const char eq              = '=';
    public const char gt              = '>';
    public const char lteq            = '≤';
    public const char gteq            = '≥';
    public const char neq             = '≠';

    /// <summary>
    /// '-' is both the prefix negation and the infix minus.
    /// </summary>
    public static readonly char[] prefixes  = [neg];
    public static readonly char[] infixes   = [append, concat, concatSpace, concatLineBreak, mult, div, plus, minus, lt, eq, gt, lteq, gteq, neq];
    public static readonly char[] comparers = [lt, eq, gt, lteq, gteq, neq];
  }

  private struct RecursionDetector {
    /// <summary>
    /// Copies of the struct share this set by reference, so entries added through one copy are seen
    /// and removed through the others.
    /// </summary>
    private HashSet<(string, object?, IComplexFront?, Observation.Request?)>? calls;
    private static readonly AsyncLocal<RecursionDetector> detector = new();

    private IDisposable Enter((string expression, object? target, IComplexFront? context, Observation.Request? request) call) {
      calls ??= new HashSet<(string, object?, IComplexFront?, Observation.Request?)>();
      // Add is tried a second time if it throws IndexOutOfRangeException; a second failure
      // propagates.
      if (!RobustAdd(call))
        throw new ArgumentException(
          $"Recursive expression '{call.expression}' on {call.target}{(call.context?.ToString() != call.target?.ToString() ? $" @ {call.context}" : string.Empty)}");
      return new Exiter { Detector = this, Call = call };
    }

    private bool RobustAdd((string, object?, IComplexFront?, Observation.Request?) call) {
      try {
        return calls!.Add(call);
      } catch (IndexOutOfRangeException) {
        return calls!.Add(call);
      }
    }

    private void Leave((string, object?, IComplexFront?, Observation.Request?) call) => calls!.Remove(call);

    internal static IDisposable Detect(string expression, object? target, IComplexFront? context, Observation.Request? request) {
      var current = detector.Value;
      var exiter = current.Enter((expression, target, context, request));
      // Writes the copy back so that a set created lazily by Enter is kept in the AsyncLocal for
      // this flow.
      detector.Value = current;
      return exiter;
    }

    /// <summary>
    /// Holds its own copy of the detector, which still points at the same set, so Dispose removes
    /// the entry that Enter added.
    /// </summary>
    private struct Exiter : IDisposable {
      public RecursionDetector Detector;
      public (string, object?, IComplexFront?, Observation.Request?) Call;
      public void Dispose() => Detector.Leave(Call);
    }
  }

  /// <summary>
  ///   Helper struct to facilitate evaluation in EvaluateAsync, which, in turn,
  ///   evaluates simple arithmetic expressions.
  /// </summary>
  private struct Op {
    public object? Value;
    public Observation.SolveForResultRequest.TrySolveHandler? TrySolve { get; init; }

    public Op(object? value) {
      Value    = value;
      TrySolve = null;
    }

    public Op(object? value, Observation.Request? request, Observation.SolveForResultRequest.TrySolveHandler? solver) {
      Value    = value;
      // TrySolve is kept only for solve-for-result requests; for any other request it stays null.
      TrySolve = request is Observation.SolveForResultRequest ? solver : null;
    }

    /// <summary>
    /// Both null and Nil format as null rather than as text.
    /// </summary>
    public override readonly string? ToString() => Value is null or Nil ? null : FormatValue(Value);
  }

  /// <summary>
  /// Inclusive at both ends and counts down when From &gt; To, so 3..1 yields 3, 2, 1; Contains
  /// ignores the direction.
  /// </summary>
  private readonly record struct Interval(int From, int To) : IEnumerable<int> {
    public IEnumerator<int> GetEnumerator() {
      if (From > To)
        for (var i = From; i >= To; i--)
          yield return i;
      else
        for (var i = From; i <= To; i++)
          yield return i;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public bool Contains(int i) => From <= To ? From <= i && i <= To : To <= i && i <= From;

    public override string ToString() => $"{From}..{To}";
  }
}
