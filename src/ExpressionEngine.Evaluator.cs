using System.Collections;
using System.Text.RegularExpressions;

namespace Valsadex;

public static partial class ExpressionEngine
{
    /// <summary>
    /// Evaluates <paramref name="expression"/> on <paramref name="target"/>: every other overload forwards here.
    /// </summary>
    /// <param name="target">The receiver of the names in the expression: an <see cref="IComplex"/>, an <see cref="Item"/>,
    /// an <see cref="IComplexModel"/> (static functions), or null (constants).</param>
    /// <param name="expression">The source text.</param>
    /// <param name="context">Supplies named values (call parameters, step arguments, index variables) and the owner.</param>
    /// <param name="scope">Named values and keyword values.</param>
    /// <param name="request">Records what the evaluation reads, and solves for a result.</param>
    /// <param name="caller">The model whose members are visible to the expression.</param>
    /// <returns>The value; text as a <see cref="string"/>, not as a <see cref="Str"/> slice of another text.</returns>
    public static async Task<object?> EvaluateAsync(this object? target, Str expression, IComplexFront? context, Scope? scope,
        Observation.Request? request = null, IComplexModel? caller = null)
    {
        if (expression.IsNullOrWhitespace)
            return null;
        using var _ = RecursionDetector.Detect(expression, target, context, request);
        var op = await EvaluateOpAsync(target, expression, context, scope ?? new(), request, caller ?? AsCaller(target)).NoSync();
        if (request is Observation.SolveForResultRequest solving)
            solving.TrySolving = op.TrySolve;
        return op.Value is Str text ? text.ToString() : op.Value;
    }

    /// <summary>
    /// Evaluates <paramref name="expression"/> in a new <see cref="Context"/>, keeping the solver of the result.
    /// </summary>
    static Task<Op> EvaluateOpAsync(object? target, Str expression, IComplexFront? context, Scope scope,
        Observation.Request? request, IComplexModel? caller) =>
        new Evaluator(new Cursor
        {
            context = new Context
            {
                expression = expression, original = target, complex = target as IComplex,
                context = context, scope = scope, request = request, caller = caller
            }
        }).EvaluateAsync();

    /// <summary>
    /// The frame of one evaluation: the expression and its components, the receiver, the context, scope, request and caller,
    /// and the value computed so far.
    /// </summary>
    partial class Context
    {
        internal Str expression;
        internal Str[] components = [];
        internal object? original;
        internal IComplex? complex;
        internal IComplexFront? context;
        internal Scope scope = null!;
        internal Observation.Request? request;
        internal IComplexModel? caller;
        internal object? value;
        /// <summary>The request of the entity from which each entity or list was reached.</summary>
        readonly Dictionary<object, Observation.Request> reached = [];

        /// <summary>
        /// The transaction in which links are resolved: that of the entity owning the receiver or the context, else the current one.
        /// </summary>
        internal Transaction AsEnteredTransaction() =>
            (complex ?? original as IComplex ?? context?.Owner)?.FindOwningEntity()?.Transaction
            ?? (original as Item)?.Transaction
            ?? Transaction.Current;

        /// <summary>
        /// Runs <paramref name="stepAsync"/> with the request that observes <paramref name="receiver"/>, nested under the request of the
        /// entity it was reached from, so that what the step observes and reaches nests under <paramref name="receiver"/>.
        /// </summary>
        internal async Task<object?> ThroughAsync(object? receiver, Func<Task<object?>> stepAsync)
        {
            if (request is null || receiver is null)
                return await stepAsync().NoSync();
            var from = request;
            request = reached.GetValueOrDefault(receiver, from);
            if (receiver is IComplex complex && complex.FindOwningEntity() is { } entity)
                request = AdjustedRequest(request, entity);
            try
            {
                var value = await stepAsync().NoSync();
                if (value is IComplex || value is not null && IsEnumerable(value, out _))
                    reached.TryAdd(value, request!);
                return value;
            }
            finally
            {
                request = from;
            }
        }
    }

    /// <summary>
    /// An invocation in an expression: the function name and its raw argument text.
    /// </summary>
    internal struct Invocation(Str function, Str argument)
    {
        public Str function = function;
        public Str argument = argument;

        public override readonly string ToString() => argument.IsNull ? function.ToString() : $"{function}({argument})";
    }

    /// <summary>
    /// A token of the source text, named in messages.
    /// </summary>
    internal readonly struct Ident(Str text)
    {
        public override string ToString() => text.ToString();
    }

    /// <summary>
    /// The arguments and parameter names of <see cref="EvaluateArgumentsAsync"/>, named in its errors.
    /// </summary>
    internal struct ArgumentBinding
    {
        public Str arguments;
        public string[] parameterNames;
    }

    partial class FieldNameFilter
    {
        internal string fieldName = null!;
    }

    partial class FunctionCall
    {
        /// <summary>The invocation: its argument text and function name.</summary>
        ArgumentFunction token => resolution.argumentFunction;

        /// <summary>The position, error reporter and frame of the evaluation.</summary>
        Cursor cursor => token.resolution.evaluation;
    }

    /// <summary>
    /// Reads the components of an expression (operands and operators) and evaluates them by precedence, from low to high:
    /// <c>if … then … else …</c>; <c>else</c> (nil-coalescing); <c>;</c> (append); <c>or xor</c>; <c>and</c>; <c>not</c>;
    /// <c>= ≠ &lt; &gt; ≤ ≥ in is as</c>; <c>..</c> (range); <c>| ∥ ∦</c> (concatenation); <c>+ -</c>; <c>* /</c>; prefix <c>-</c>;
    /// then the operands: paths of names, calls <c>name(…)</c> and indexes <c>[n]</c> starting at a literal, a name, a
    /// <c>$keyword</c> or a parenthesized expression.
    /// </summary>
    sealed class Evaluator
    {
        static readonly Regex literal = new(
            @"\G(\d{4}-\d\d-\d\d(T\d\d:\d\d(:\d\d(\.\d+)?)?(Z|[+-]\d\d:\d\d)?)?|\d+:\d\d(:\d\d(\.\d+)?)?|\d+(\.\d+)?)(?![\p{L}\d_])");

        readonly Cursor cursor;
        readonly Context context;
        readonly List<Str> tokens = [];
        int next;

        internal Evaluator(Cursor cursor)
        {
            this.cursor = cursor;
            context = cursor.context;
            var expression = context.expression;
            List<Str> components = [];
            for (int p = 0, from = 0; ; from = p)
            {
                while (p < expression.Length && char.IsWhiteSpace(expression[p]))
                    p++;
                if (p == expression.Length)
                    break;
                var start = p;
                try
                {
                    p = expression[p] == '.' && p + 1 < expression.Length && expression[p + 1] == '.' ? p + 2
                        : Array.IndexOf(CharOps.infixes, expression[p]) >= 0 ? p + 1
                        : TermEnd(expression, p);
                }
                catch (FormatException e)
                {
                    context.components = [.. components, new Str(expression, from, expression.Length - from)];
                    cursor.position = components.Count;
                    throw cursor.Error<ArgumentException>(e.Message);
                }
                tokens.Add(new Str(expression, start, p - start));
                components.Add(new Str(expression, from, p - from));
            }
            context.components = [.. components];
        }

        internal async Task<Op> EvaluateAsync()
        {
            var op = await ParseAsync(1, true).NoSync();
            if (next < tokens.Count)
            {
                cursor.position = next;
                throw cursor.Error<ArgumentException>($"Unexpected '{tokens[next]}'");
            }
            return op;
        }

        #region Lexing
        static bool IsNameChar(char c) => char.IsLetterOrDigit(c) || c == '_';

        static int NameEnd(Str text, int p)
        {
            if (p >= text.Length || !(char.IsLetter(text[p]) || text[p] == '_'))
                throw new FormatException("Missing name");
            while (p < text.Length && IsNameChar(text[p]))
                p++;
            return p < text.Length && text[p] == '@' ? NameEnd(text, p + 1) : p;
        }

        /// <summary>The end of the literal, name, keyword or parenthesized expression at <paramref name="p"/>.</summary>
        static int PrimaryEnd(Str text, int p)
        {
            var c = text[p];
            if (c == '"')
            {
                var end = new Str(text, p + 1).IndexOf(enquoter: '"');
                return end >= 0 ? p + end + 2 : throw new FormatException("Missing '\"'");
            }
            if (c == '\'')
                return p + 2 < text.Length && text[p + 2] == '\'' ? p + 3 : throw new FormatException("Invalid character literal");
            if (c == '(')
                return Closing(text, p) + 1;
            if (char.IsDigit(c))
            {
                var match = literal.Match(text.ToString(), p);
                return match.Success ? p + match.Length : throw new FormatException($"Invalid number");
            }
            if (c != '$' && !char.IsLetter(c) && c != '_')
                throw new FormatException($"Unexpected '{c}'");
            p = NameEnd(text, c == '$' ? p + 1 : p);
            return p < text.Length && text[p] == '(' ? Closing(text, p) + 1 : p;
        }

        /// <summary>The end of the operand at <paramref name="p"/>: a primary followed by members, calls and indexes.</summary>
        static int TermEnd(Str text, int p)
        {
            p = PrimaryEnd(text, p);
            while (p < text.Length)
                if (text[p] == '.' && p + 1 < text.Length && text[p + 1] != '.')
                {
                    p = NameEnd(text, p + 1);
                    if (p < text.Length && text[p] == '(')
                        p = Closing(text, p) + 1;
                }
                else if (text[p] == '[')
                    p = Closing(text, p) + 1;
                else
                    break;
            return p;
        }

        /// <summary>
        /// The operator that <paramref name="token"/> spells: a <see cref="CharOps"/> character, <see cref="range"/>, one of the
        /// <see cref="InfixOps"/> or <see cref="PrefixOps"/>, or <c>if</c>/<c>then</c>; null for an operand.
        /// </summary>
        static object? AsOperator(Str token) =>
            token.Length == 1 && Array.IndexOf(CharOps.infixes, token[0]) >= 0 ? token[0] :
            token == range ? range :
            !char.IsLetter(token[0]) || token.IndexOf('.') >= 0 || token.IndexOf('(') >= 0 ? null :
            Enum.TryParse<InfixOps>(token, out var infix) ? infix :
            Enum.TryParse<PrefixOps>(token, out var prefix) ? prefix :
            token == @if || token == then ? (string)token :
            null;

        static int Precedence(object? op) => op switch
        {
            InfixOps.@else => 1,
            CharOps.append => 2,
            InfixOps.or or InfixOps.xor => 3,
            InfixOps.and => 4,
            InfixOps.@in or InfixOps.@is or InfixOps.@as => 6,
            char c when Array.IndexOf(CharOps.comparers, c) >= 0 => 6,
            Str => 7,
            CharOps.concat or CharOps.concatSpace or CharOps.concatLineBreak => 8,
            CharOps.plus or CharOps.minus => 9,
            CharOps.mult or CharOps.div => 10,
            _ => -1
        };
        #endregion

        #region Operators
        object? Peek() => next < tokens.Count ? AsOperator(tokens[next]) : null;

        Str Take()
        {
            if (next >= tokens.Count)
                throw cursor.Error<ArgumentException>("Missing operand");
            cursor.position = next;
            return tokens[next++];
        }

        /// <summary>Evaluates the operators of <paramref name="level"/> and above; evaluates nothing unless <paramref name="evaluate"/>.</summary>
        async Task<Op> ParseAsync(int level, bool evaluate)
        {
            switch (level)
            {
                case 5 when Peek() is PrefixOps.not:
                    Take();
                    var operand = await ParseAsync(5, evaluate).NoSync();
                    return new(evaluate ? !AsBoolean(operand.Value) : null);
                case 11 when Peek() is CharOps.neg:
                    Take();
                    var negated = await ParseAsync(11, evaluate).NoSync();
                    return evaluate ? Negate(negated) : default;
                case 5 or 11:
                    return await ParseAsync(level + 1, evaluate).NoSync();
                case 12:
                    return await OperandAsync(evaluate).NoSync();
            }
            var left = await ParseAsync(level + 1, evaluate).NoSync();
            while (IsInfixOperator(Peek()) && Precedence(Peek()) == level)
            {
                var op = AsOperator(Take())!;
                var position = cursor.position;
                switch (op)
                {
                    case InfixOps.and or InfixOps.or or InfixOps.@else:
                        var decided = !evaluate || (op is InfixOps.@else ? left.Value is not (null or Nil)
                            : AsBoolean(left.Value) == (op is InfixOps.or));
                        var right = await ParseAsync(level + 1, !decided).NoSync();
                        if (evaluate && !decided)
                            left = op is InfixOps.@else ? right : new(AsBoolean(right.Value));
                        else if (evaluate && op is not InfixOps.@else)
                            left = new(AsBoolean(left.Value));
                        break;
                    case InfixOps.@is or InfixOps.@as:
                        var type = Take();
                        if (AsOperator(type) is not null || !type.ToString().IsValidIdentifier())
                            throw cursor.Error<ArgumentException>($"'{type}' is not a type name");
                        if (evaluate)
                            left = new(op is InfixOps.@is ? Is(left.Value, type) : Is(left.Value, type) ? left.Value : null);
                        break;
                    default:
                        var operand = await ParseAsync(level + 1, evaluate).NoSync();
                        if (evaluate)
                        {
                            cursor.position = position;
                            left = Apply(op, left, operand);
                        }
                        break;
                }
            }
            return left;
        }

        /// <summary>Applies the binary operator <paramref name="op"/>, and composes the solver of the one solvable operand.</summary>
        Op Apply(object op, Op left, Op right)
        {
            var (a, b) = (left.Value, right.Value);
            object? value = op switch
            {
                CharOps.append => Append(a, b),
                InfixOps.xor => AsBoolean(a) ^ AsBoolean(b),
                CharOps.eq => AreEqual(a, b),
                CharOps.neq => !AreEqual(a, b),
                char c when Array.IndexOf(CharOps.comparers, c) >= 0 => Compare(a, b) is int order
                    ? c switch { CharOps.lt => order < 0, CharOps.gt => order > 0, CharOps.lteq => order <= 0, _ => order >= 0 }
                    : throw cursor.Error<ArgumentException>($"Cannot compare '{a.FormatValue()}' with '{b.FormatValue()}'"),
                InfixOps.@in => IsEnumerable(b, out var list) ? ContainsEqual(list!, a)
                    : b is string or Str ? b.ToString()!.Contains(a.FormatValue() ?? string.Empty) : AreEqual(a, b),
                Str => AsNumeric(a) is int low && AsNumeric(b) is int high ? new Interval(low, high)
                    : throw cursor.Error<ArgumentException>($"Cannot make a range from '{a.FormatValue()}' to '{b.FormatValue()}'"),
                CharOps.concat or CharOps.concatSpace or CharOps.concatLineBreak => Concatenate((char)op, a, b),
                _ => Arithmetic((char)op, a, b, cursor)
            };
            if ((left.TrySolve is null) == (right.TrySolve is null))
                return new(value);
            var (solvable, other) = left.TrySolve is not null ? (left, right.Value) : (right, left.Value);
            var inverse = (op, left.TrySolve is not null) switch
            {
                (CharOps.plus, _) => CharOps.minus,
                (CharOps.mult, _) => CharOps.div,
                (CharOps.minus, true) => CharOps.plus,
                (CharOps.div, true) => CharOps.mult,
                (CharOps.minus or CharOps.div, false) => (char)op,
                _ => '\0'
            };
            Observation.SolveForResultRequest.TrySolveHandler? solver =
                op is CharOps.eq ? result => AsBoolean(result) ? solvable.TrySolve!(other) : (false, null) :
                inverse == '\0' ? null :
                inverse == (char)op ? result => solvable.TrySolve!(Arithmetic(inverse, other, result, cursor)) :
                result => solvable.TrySolve!(Arithmetic(inverse, result, other, cursor));
            return new(value, context.request, solver);
        }

        Op Negate(Op operand) =>
            new(NegateAsNumeric(operand.Value) switch
            {
                Nil => null,
                null => operand.Value is TimeSpan span ? (object)(-span)
                    : throw cursor.Error<ArgumentException>($"Cannot negate '{operand.Value.FormatValue()}'"),
                var negated => negated
            }, context.request, operand.TrySolve is { } solve ? result => solve(NegateAsNumeric(result)) : null);

        static List<object> Append(object? a, object? b)
        {
            var list = new List<object>();
            AddFlattened(list, a);
            AddFlattened(list, b);
            return list;
        }

        static string? Concatenate(char op, object? a, object? b)
        {
            string? x = a.FormatValue(), y = b.FormatValue();
            return string.IsNullOrEmpty(x) ? y : string.IsNullOrEmpty(y) ? x
                : x + op switch { CharOps.concatSpace => " ", CharOps.concatLineBreak => Environment.NewLine, _ => string.Empty } + y;
        }

        /// <summary>Whether <paramref name="value"/> is nil, of the model or mix-in <paramref name="type"/>, or of the primitive <paramref name="type"/>.</summary>
        static bool Is(object? value, Str type) =>
            type == nameof(Consts.nil) ? value is null or Nil :
            value is IComplex complex ? complex.ComplexModel.IsOrInherits(type) || complex.ComplexModel.GetAllMixIns().Any(m => m == type) :
            value.TryGetPrimitive()?.ToString() == (string)type;
        #endregion

        #region Operands
        async Task<Op> OperandAsync(bool evaluate)
        {
            var token = Take();
            switch (AsOperator(token))
            {
                case null:
                    return evaluate ? await TermAsync(token).NoSync() : default;
                case @if:
                    var condition = await ParseAsync(1, evaluate).NoSync();
                    if (!(Peek() is string word && word == then))
                        throw cursor.Error<ArgumentException>($"Missing '{then}'");
                    Take();
                    var holds = evaluate && AsBoolean(condition.Value);
                    var result = await ParseAsync(2, holds).NoSync();
                    if (Peek() is not InfixOps.@else)
                        return holds ? result : default;
                    Take();
                    var alternative = await ParseAsync(1, evaluate && !holds).NoSync();
                    return holds ? result : alternative;
                default:
                    throw cursor.Error<ArgumentException>($"Missing operand before '{token}'");
            }
        }

        /// <summary>Evaluates an operand: its first step on the receiver of the expression, each next step on the value so far.</summary>
        async Task<Op> TermAsync(Str term)
        {
            var solving = context.request as Observation.SolveForResultRequest;
            if (solving is not null)
                solving.TrySolving = null;
            var p = PrimaryEnd(term, 0);
            var first = new Str(term, 0, p);
            object? value;
            if (first[0] == '(')
            {
                var group = await EvaluateOpAsync(context.original, new Str(first, 1, first.Length - 2), context.context,
                    context.scope, context.request, context.caller).NoSync();
                if (p == term.Length)
                    return group;
                value = group.Value;
            }
            else if (first[0] is '"' or '\'' || char.IsDigit(first[0]))
                value = AsScalarConstant(first) ?? throw cursor.Error<ArgumentException>($"Invalid literal {first}");
            else
                value = await StepAsync(context.original, first, true).NoSync();
            if (p == term.Length)
                return new(value, context.request, first.IndexOf('(') < 0 ? solving?.TrySolving : null);
            while (p < term.Length)
            {
                var start = p;
                if (term[p] == '[')
                {
                    p = Closing(term, p) + 1;
                    var index = new Str(term, start + 1, p - start - 2);
                    var n = await ExpressionEngine.EvaluateAsync(context.original, index, context.context, context.scope,
                        context.request, context.caller).NoSync();
                    value = IsEnumerable(value!, out var enumerable) && n is int i
                        ? Indexer(enumerable!, i, new Ident(new Str(term, 0, start)), new Ident(index), cursor)
                        : throw cursor.Error<ArgumentException>($"Cannot index '{new Str(term, 0, start)}' with '{index}'");
                    continue;
                }
                p = NameEnd(term, p + 1);
                if (p < term.Length && term[p] == '(')
                    p = Closing(term, p) + 1;
                value = await StepAsync(value, new Str(term, start + 1, p - start - 1), false).NoSync();
            }
            return new(value);
        }

        /// <summary>
        /// Evaluates <paramref name="step"/>, a name or a call, on <paramref name="receiver"/>; if <paramref name="implicit"/>, the step
        /// starts the operand, and may also name a keyword, named value, value of the context, area or enclosing entity.
        /// </summary>
        Task<object?> StepAsync(object? receiver, Str step, bool @implicit)
        {
            var open = step.IndexOf('(');
            if (open < 0)
                return context.ThroughAsync(receiver, () => NameAsync(receiver, step, @implicit));
            var argument = new Str(step, open + 1, step.Length - open - 2);
            return context.ThroughAsync(receiver,
                () => CallAsync(receiver, new Str(step, 0, open), argument.IsNullOrWhitespace ? Str.Null : argument.Trim(), @implicit));
        }

        async Task<object?> NameAsync(object? receiver, Str name, bool @implicit)
        {
            if (@implicit)
            {
                if (name == nameof(Consts.nil))
                    return null;
                if (AsScalarConstant(name) is bool boolean)
                    return boolean;
                if (context.scope.TryGetNamedValue(name, out var named))
                    return named;
                if (name[0] == '$')
                    return receiver is Item item && GetBuiltInLookup(item, name, out var builtIn, context.request) ? builtIn
                        : throw cursor.EvalException(name, receiver);
                if (context.context?.DefinesField(name) == true)
                    return context.context[name];
                if (name == "base" && context.scope.TryGetBaseExpressionGetter(out var getter))
                {
                    var (model, expression) = getter!();
                    return await ExpressionEngine.EvaluateAsync(receiver, expression, context.context, context.scope, context.request, model).NoSync();
                }
            }
            if (receiver is Link link)
                receiver = await ((LinkBase)link).LazyTargetAsync(context.AsEnteredTransaction()).NoSync();
            if (!@implicit && IsEnumerable(receiver!, out _))
                return await SelectFlattenedAsync(receiver, element => context.ThroughAsync(element, () => NameAsync(element, name, false))).NoSync();
            if (!@implicit && receiver is null)
                return null;
            if (await MemberAsync(receiver, name).NoSync() is (true, var value))
                return value;
            if (@implicit)
            {
                if (context.context?.Owner is { } owner && owner != receiver && await MemberAsync(owner, name).NoSync() is (true, var owned))
                    return owned;
                if (await FindEnclosingAsync(receiver as IComplex, name).NoSync() is { } enclosing)
                    return enclosing;
            }
            throw cursor.EvalException(name, receiver);
        }

        /// <summary>A field, function without parameters, child, area of <paramref name="receiver"/> named <paramref name="name"/>.</summary>
        async Task<(bool, object?)> MemberAsync(object? receiver, Str name)
        {
            if (receiver is IComplex complex)
                switch (complex.ComplexModel.FindMemberByName(context.caller, name))
                {
                    case Field field:
                        var resolution = new TokenResolution { token = name, evaluation = cursor };
                        resolution.ResolveField(complex, field);
                        var value = context.value;
                        AdjustedRequest(context.request, complex.FindOwningEntity())?.CollectValue(complex, field, value);
                        var tx = context.AsEnteredTransaction();
                        return (true, value is Link link ? await ((LinkBase)link).LazyTargetAsync(tx).NoSync()
                            : value is IEnumerable<Link> links ? await links.ToLazyTargetListAsync(tx).NoSync() : value);
                    case Function function when function.Parameters.Length == 0:
                        return (true, await CallAsync(receiver, name, Str.Null, false).NoSync());
                }
            if (receiver is Entity entity && await context.Property(entity, name).NoSync() is { } child)
                return (true, child);
            if (receiver is Entity target && name.IndexOf('@') is > 0 and var at)
                return await AssociatedAsync(target, new Str(name, 0, at), new Str(name, at + 1)).NoSync();
            if ((receiver as Deployment ?? (receiver as Item)?.FindAncestor<Deployment>()) is { } deployment)
            {
                var resolution = new TokenResolution { token = name, evaluation = cursor };
                if ((await deployment.FindItemsAsync<Area>(".*").NoSync())
                    .FirstOrDefault(receiver is Deployment ? resolution.IsNamedArea : resolution.IsNamedAncestorArea) is { } area)
                    return (true, area);
            }
            return (false, null);
        }

        /// <summary>
        /// The step <c>end@Association</c>: the instances of the association, in the collection of the ancestor that nests it, whose
        /// <paramref name="end"/> links to <paramref name="target"/>.
        /// </summary>
        static async Task<(bool, object?)> AssociatedAsync(Entity target, Str end, Str association)
        {
            var (model, myEnd) = target.EntityModel.FindAllIncomingAssociations()
                .FirstOrDefault(i => i.model.Name == association && i.myEnd.Name == end);
            if (model is null || target.FindAncestor<Entity>(e => e.EntityModel.GetAllNested().Contains(model)) is not { } owner)
                return (false, null);
            var instances = await owner.FindAsync(model.CollectionName).NoSync() as IEnumerable<Entity> ?? [];
            return (true, instances.Where(a => a.GetLinks().Any(l => l.Item1.Name == myEnd.Name && l.Item2.LinksTo(target))).ToList());
        }

        /// <summary>
        /// Calls <paramref name="name"/> on <paramref name="receiver"/>: a list function on a list, a date-time or text function on a
        /// value, a model function, one of the <see cref="Funcs"/>, a <see cref="Math"/> function or a C# built-in.
        /// </summary>
        async Task<object?> CallAsync(object? receiver, Str name, Str argument, bool @implicit)
        {
            if (receiver is Link link)
                receiver = await ((LinkBase)link).LazyTargetAsync(context.AsEnteredTransaction()).NoSync();
            var token = new ArgumentFunction
            {
                argument = argument, function = name,
                resolution = new TokenResolution { complex = receiver as IComplex ?? context.context?.Owner, token = name, evaluation = cursor }
            };
            var invocation = new Invocation(name, argument);
            if (!@implicit)
            {
                if (IsEnumerable(receiver!, out var enumerable))
                    return Enum.TryParse<ListFuncs>(name, out var listFunc) ? await ListAsync(enumerable!, listFunc, token).NoSync()
                        : await SelectFlattenedAsync(receiver,
                            element => context.ThroughAsync(element, () => CallAsync(element, name, argument, false))).NoSync();
                if (receiver is DateOnly or DateTimeOffset or TimeSpan && Enum.TryParse<DateTimeFuncs>(name, out var dateTimeFunc))
                    return await DateTimeFunc(receiver, invocation, dateTimeFunc, cursor).NoSync();
                if (Enum.TryParse<TextFuncs>(name, out var textFunc))
                    return await TextFunc(receiver, invocation, textFunc, cursor).NoSync();
                if (receiver is EnumerationModel && name == nameof(EnumerationFuncs.options))
                    return await token.EnumerationModelOptions(receiver).NoSync();
                if (Enum.TryParse<ListFuncs>(name, out var listFunc2))
                    return await ListAsync(receiver is null ? Array.Empty<object>() : new[] { receiver }, listFunc2, token).NoSync();
                if (receiver is null)
                    return null;
            }
            if (receiver.FindCustomFunc(name, context.context, context.caller, @implicit) is (var callee, { } function, var caller))
                return await new OperationCall
                {
                    parameterContext = context.context,
                    resolution = new OperationResolution { ofResult = (callee, function, caller), argumentFunction = token }
                }.InvokeAsync(receiver).NoSync();
            if (Enum.TryParse<Funcs>(name, out var func))
                return await new FunctionCall { func = func, resolution = new OperationResolution { argumentFunction = token } }
                    .EvaluateFunctionAsync(receiver).NoSync();
            if (@implicit && FindMathMethod(name) is { } mathFunc)
                return await MathFunc(receiver, invocation, mathFunc, cursor).NoSync();
            if (receiver is IComplex complex
                && await complex.CallBuiltInFunctionAsync(name, argument, context.context, context.scope, context.request).NoSync() is (true, var value))
                return value;
            if (@implicit && receiver is not (null or IComplex or Item))
                return await CallAsync(receiver, name, argument, false).NoSync();
            throw cursor.EvalException(invocation, receiver);
        }
        #endregion

        #region List functions
        /// <summary>
        /// Applies <paramref name="func"/> to the elements of <paramref name="enumerable"/>; its argument (<paramref name="token"/>) is
        /// evaluated on each element, except for <c>take</c> and <c>find</c>, whose argument is a count and an identity.
        /// </summary>
        async Task<object?> ListAsync(IEnumerable enumerable, ListFuncs func, ArgumentFunction token)
        {
            if (aggregates.Contains(func))
            {
                var (primitive, values) = await token.NumericValuesAsync(enumerable, context.request).NoSync();
                return Aggregate(func, primitive, values);
            }
            if (func is ListFuncs.take or ListFuncs.find)
            {
                var argument = await ExpressionEngine.EvaluateAsync(context.original, token.argument, context.context, context.scope,
                    context.request, context.caller).NoSync();
                if (func == ListFuncs.find)
                    return enumerable is IEntityCollection collection ? await collection.FindAsync(AsStr(argument)).NoSync()
                        : (await ElementsAsync(enumerable).NoSync()).FirstOrDefault(e => AreEqual(e, argument));
                var all = await ElementsAsync(enumerable).NoSync();
                return argument is int n ? (n < 0 ? all.TakeLast(-n) : all.Take(n)).ToList()
                    : throw cursor.Error<ArgumentException>($"Non-integer argument '{token.argument}'(={argument}) was passed to {func}");
            }
            List<object?> list = [];
            List<object?> keys = [];
            var elements = await ElementsAsync(enumerable).NoSync();
            foreach (var element in elements)
            {
                if (func is ListFuncs.select or ListFuncs.orderby or ListFuncs.orderbydescending)
                    keys.Add(await context.ThroughAsync(element, () => token.ValueAsync(element)).NoSync());
                else if (!token.argument.IsNull && func is not ListFuncs.reverse
                    && !AsBoolean(await context.ThroughAsync(element, () => token.ValueAsync(element)).NoSync()))
                    continue;
                list.Add(element);
            }
            var comparer = Comparer<object?>.Create((a, b) => Compare(a, b) ?? 0);
            return func switch
            {
                ListFuncs.count => list.Count,
                ListFuncs.where => list,
                ListFuncs.any => list.Count > 0,
                ListFuncs.all => list.Count == elements.Count,
                ListFuncs.first => list.FirstOrDefault(),
                ListFuncs.last => list.LastOrDefault(),
                ListFuncs.single => list.GetSingleOrDefault(),
                ListFuncs.reverse => Enumerable.Reverse(list).ToList(),
                ListFuncs.select => await SelectFlattenedAsync(keys, Task.FromResult).NoSync(),
                ListFuncs.orderby => list.Zip(keys).OrderBy(e => e.Second, comparer).Select(e => e.First).ToList(),
                _ => list.Zip(keys).OrderByDescending(e => e.Second, comparer).Select(e => e.First).ToList()
            };
        }

        /// <summary>The elements of <paramref name="enumerable"/>, with links replaced by their targets.</summary>
        async Task<List<object?>> ElementsAsync(IEnumerable enumerable)
        {
            List<object?> elements = [];
            Transaction? tx = null;
            foreach (var element in enumerable)
                elements.Add(element is Link link ? await ((LinkBase)link).LazyTargetAsync(tx ??= context.AsEnteredTransaction()).NoSync() : element);
            return elements;
        }

        object? Aggregate(ListFuncs func, Keywords.primitives primitive, IList<object?>? values)
        {
            if (values is null)
                return func == ListFuncs.sum ? 0 : null;
            var promotion = new Promotion { primitive = primitive };
            object? result = (func, primitive) switch
            {
                (ListFuncs.sum, Keywords.primitives.integer) => values.Select(promotion.PromoteInt32).Aggregate(0, (a, b) => checked(a + b)),
                (ListFuncs.sum, Keywords.primitives.@decimal) => values.Select(promotion.PromoteDecimal).Sum(),
                (ListFuncs.sum, Keywords.primitives.real) => values.Select(promotion.PromoteDouble).Sum(),
                (ListFuncs.min, Keywords.primitives.integer) => values.Select(promotion.PromoteInt32).Min(),
                (ListFuncs.min, Keywords.primitives.@decimal) => values.Select(promotion.PromoteDecimal).Min(),
                (ListFuncs.min, Keywords.primitives.real) => values.Select(promotion.PromoteDouble).Min(),
                (ListFuncs.min, Keywords.primitives.date) => values.Select(promotion.PromoteDateOnly).Min(),
                (ListFuncs.min, Keywords.primitives.datetime) => values.Select(promotion.PromoteDateTimeOffset).Min(),
                (ListFuncs.min, Keywords.primitives.time) => values.Select(promotion.PromoteTimeSpan).Min(),
                (ListFuncs.max, Keywords.primitives.integer) => values.Select(promotion.PromoteInt32).Max(),
                (ListFuncs.max, Keywords.primitives.@decimal) => values.Select(promotion.PromoteDecimal).Max(),
                (ListFuncs.max, Keywords.primitives.real) => values.Select(promotion.PromoteDouble).Max(),
                (ListFuncs.max, Keywords.primitives.date) => values.Select(promotion.PromoteDateOnly).Max(),
                (ListFuncs.max, Keywords.primitives.datetime) => values.Select(promotion.PromoteDateTimeOffset).Max(),
                (ListFuncs.max, Keywords.primitives.time) => values.Select(promotion.PromoteTimeSpan).Max(),
                (ListFuncs.avg, Keywords.primitives.integer) => Arithmetic(CharOps.div, values.Select(promotion.PromoteInt32).Sum(), values.Count, cursor),
                (ListFuncs.avg, Keywords.primitives.@decimal) => values.Select(promotion.PromoteDecimal).Average(),
                (ListFuncs.avg, Keywords.primitives.real) => values.Select(promotion.PromoteDouble).Average(),
                (ListFuncs.stdev, Keywords.primitives.integer or Keywords.primitives.@decimal or Keywords.primitives.real) =>
                    values.Count < 2 ? null : StandardDeviation(values.Select(v => Convert.ToDouble(v)).ToList()),
                (ListFuncs.median, Keywords.primitives.integer or Keywords.primitives.@decimal or Keywords.primitives.real) =>
                    Median(values.Select(v => primitive.Promote(v!)).Order(Comparer<object?>.Create((a, b) => Compare(a, b) ?? 0)).ToList()),
                _ => throw cursor.Error<ArgumentException>($"Cannot take the {func} of {primitive} values")
            };
            return result;

            static double StandardDeviation(List<double> numbers)
            {
                var mean = numbers.Average();
                return Math.Sqrt(numbers.Sum(x => (x - mean) * (x - mean)) / (numbers.Count - 1));
            }

            object? Median(List<object?> sorted) => sorted.Count % 2 == 1 ? sorted[sorted.Count / 2]
                : Arithmetic(CharOps.div, Arithmetic(CharOps.plus, sorted[sorted.Count / 2 - 1], sorted[sorted.Count / 2], cursor), 2, cursor);
        }
        #endregion
    }

    /// <summary>The position of the parenthesis or bracket that closes the one at <paramref name="p"/>.</summary>
    internal static int Closing(Str text, int p)
    {
        for (int i = p, depth = 0; i < text.Length; i++)
            switch (text[i])
            {
                case '\\':
                    i++;
                    break;
                case '"':
                    var end = new Str(text, i + 1).IndexOf(enquoter: '"');
                    if (end < 0)
                        throw new FormatException("Missing '\"'");
                    i += end + 1;
                    break;
                case '\'' when i + 2 < text.Length && text[i + 2] == '\'':
                    i += 2;
                    break;
                case '(' or '[' or '{':
                    depth++;
                    break;
                case ')' or ']' or '}':
                    if (--depth == 0)
                        return i;
                    break;
            }
        throw new FormatException($"Missing '{(text[p] == '(' ? ')' : ']')}'");
    }

    /// <summary>
    /// Applies the arithmetic operator <paramref name="op"/> to numbers (promoted to the widest of int, decimal and double), dates,
    /// date-times and time spans (a date plus or minus an int counts days); nil when an operand is nil. An int division gives an
    /// int when exact, else a decimal when the divisor has only the factors two and five, else a double.
    /// </summary>
    static object? Arithmetic(char op, object? a, object? b, Cursor cursor)
    {
        var (x, y) = (AsNumericOrTime(a), AsNumericOrTime(b));
        if (x is Nil || y is Nil)
            return null;
        bool plus = op == CharOps.plus, minus = op == CharOps.minus, additive = plus || minus;
        object? result = (x, y) switch
        {
            (int or decimal or double, int or decimal or double) => Numeric(),
            (DateOnly date, int days) when additive => date.AddDays(plus ? days : -days),
            (DateOnly date, DateOnly other) when minus => date.DayNumber - other.DayNumber,
            (DateOnly date, TimeSpan span) when additive => plus ? date.ToDateTimeOffset() + span : date.ToDateTimeOffset() - span,
            (DateTimeOffset time, int days) when additive => time.AddDays(plus ? days : -days),
            (DateTimeOffset time, TimeSpan span) when additive => plus ? time + span : time - span,
            (DateTimeOffset time, DateTimeOffset other) when minus => time - other,
            (TimeSpan span, TimeSpan other) when additive => plus ? span + other : span - other,
            _ => null
        };
        return result ?? throw cursor.Error<ArgumentException>($"Cannot apply '{op}' to '{a.FormatValue()}' and '{b.FormatValue()}'");

        object Numeric()
        {
            var promotion = new Promotion { primitive = default(Keywords.primitives).CombineWithValue(x!).CombineWithValue(y!) };
            switch (promotion.primitive)
            {
                case Keywords.primitives.integer:
                    int i = promotion.PromoteInt32(x!), j = promotion.PromoteInt32(y!);
                    return op switch
                    {
                        CharOps.plus => checked(i + j),
                        CharOps.minus => checked(i - j),
                        CharOps.mult => checked(i * j),
                        _ => j == 0 ? throw cursor.Error<DivideByZeroException>($"Division of {i} by zero")
                            : i % j == 0 ? i / j
                            : HasOnlyFactorsTwoAndFive(Math.Abs(j / (int)System.Numerics.BigInteger.GreatestCommonDivisor(i, j))) ? (decimal)i / j
                            : (double)i / j
                    };
                case Keywords.primitives.@decimal:
                    decimal m = promotion.PromoteDecimal(x!), n = promotion.PromoteDecimal(y!);
                    return op switch
                    {
                        CharOps.plus => m + n,
                        CharOps.minus => m - n,
                        CharOps.mult => m * n,
                        _ => n == 0 ? throw cursor.Error<DivideByZeroException>($"Division of {m} by zero") : m / n
                    };
                default:
                    double d = promotion.PromoteDouble(x!), e = promotion.PromoteDouble(y!);
                    return op switch
                    {
                        CharOps.plus => d + e,
                        CharOps.minus => d - e,
                        CharOps.mult => d * e,
                        _ => e == 0 ? throw cursor.Error<DivideByZeroException>($"Division of {d} by zero") : d / e
                    };
            }
        }
    }
}
