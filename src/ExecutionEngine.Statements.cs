using System.Collections;
using System.Text;

namespace Valsadex;

public static partial class ExecutionEngine
{
    /// <summary>The statement that sends an email through <see cref="SendEmailAsync"/>: <c>email(from, toEmail, toName, subject, body)</c>.</summary>
    const string email = "email";

    /// <summary>The statement that shares a text through <see cref="ShareTextAsync"/>: <c>share(title, body)</c>.</summary>
    const string share = "share";

    /// <summary>
    /// Executes the statements of <paramref name="statements"/>, separated by ';', on <paramref name="target"/>.
    /// A statement is
    /// <list type="bullet">
    /// <item><c>if</c> condition <c>then</c> statement [<c>else</c> statement], <c>while</c> condition <c>do</c> statement,
    /// <c>foreach</c> name <c>in</c> expression <c>do</c> statement, or <c>assertfailure</c> statement (which must fail);</item>
    /// <item>several statements in parentheses;</item>
    /// <item><c>confirm(title, message, accept, cancel)</c>, <c>cancel()</c>, <c>email(from, toEmail, toName, subject, body)</c> or
    /// <c>share(title, body)</c>, which call the hooks of this class;</item>
    /// <item>an assignment <c>path = expression</c>: to a field of the target (or of the complex the path leads to), which fails when
    /// the value breaks the field's constraint; to a value of the context; or else to a named value of the scope;</item>
    /// <item>a call of an action of the target, of the complex the path leads to or of the context, or of a C# built-in action;</item>
    /// <item>any other expression, such as <c>getoradd(…)</c>, <c>set(…)</c> or <c>fail(…)</c>, which is evaluated for its effect.</item>
    /// </list>
    /// </summary>
    /// <param name="target">The receiver of the names in the statements.</param>
    /// <param name="statements">The source text.</param>
    /// <param name="context">Supplies named values and the owner.</param>
    /// <param name="scope">Named values and keyword values.</param>
    /// <param name="dumpValueLevel">How deep observed values are shown in error messages.</param>
    /// <param name="entity">The entity the statements act on, if any.</param>
    /// <param name="call">The call of an action, if any.</param>
    /// <param name="caller">The model whose members are visible to the statements.</param>
    /// <returns>Whether an autocommit is required.</returns>
    public static async Task<bool> ActAsync(this object target, Str statements, IComplexFront? context, Scope scope, uint dumpValueLevel = 0,
        Entity? entity = null, ExpressionEngine.Call? call = null, IComplexModel? caller = null)
    {
        context ??= call;
        caller ??= ExpressionEngine.AsCaller(target);
        entity ??= target as Entity;
        var doAutoCommit = false;
        foreach (var statement in statements.Split(ScanModes.SkipAll | ScanModes.BreakOnSeparator, ';'))
            if (await ActOnceAsync(statement).NoSync())
                doAutoCommit = true;
        return doAutoCommit;

        async Task<bool> ActOnceAsync(Str statement)
        {
            var words = statement.Split(ScanModes.FindWhiteSpace | ScanModes.BalanceScopesAndQuotes).ToList();
            switch ((string)words[0])
            {
                case Tokens.@if:
                    var thenAt = Tokens.IndexOf(words, Tokens.then);
                    var elseAt = thenAt < 0 ? -1 : FindElse(words, thenAt);
                    if (thenAt < 0)
                        throw new ArgumentException($"Missing '{Tokens.then}' in '{statement}'");
                    if (await IsTrueAsync(target, Between(words, 0, thenAt), context, scope, dumpValueLevel, caller).NoSync())
                        return await target.ActAsync(Between(words, thenAt, elseAt < 0 ? words.Count : elseAt), context, scope, dumpValueLevel, entity, null, caller).NoSync();
                    return elseAt >= 0
                        && await target.ActAsync(Between(words, elseAt, words.Count), context, scope, dumpValueLevel, entity, null, caller).NoSync();

                case Tokens.@while:
                    var whileDoAt = Tokens.IndexOf(words, Tokens.@do);
                    if (whileDoAt < 0)
                        throw new ArgumentException($"Missing '{Tokens.@do}' in '{statement}'");
                    var loopAutoCommit = false;
                    while (await IsTrueAsync(target, Between(words, 0, whileDoAt), context, scope, dumpValueLevel, caller).NoSync())
                        loopAutoCommit |= await target.ActAsync(Between(words, whileDoAt, words.Count), context, scope, dumpValueLevel, entity, null, caller).NoSync();
                    return loopAutoCommit;

                case Tokens.@foreach:
                    var inAt = Tokens.IndexOf(words, Tokens.@in);
                    var doAt = inAt < 0 ? -1 : Tokens.IndexOf(words, Tokens.@do, inAt);
                    if (inAt != 2 || doAt < 0)
                        throw new ArgumentException($"Expected '{Tokens.@foreach} <name> {Tokens.@in} <expression> {Tokens.@do} <statement>' in '{statement}'");
                    var sequence = await EvaluateAsync(target, Between(words, inAt, doAt), context, scope, dumpValueLevel, caller).NoSync();
                    var eachAutoCommit = false;
                    IEnumerable each = sequence is null ? Array.Empty<object>() : sequence.IsEnumerable(out var elements) ? elements! : new[] { sequence };
                    foreach (var element in each)
                        eachAutoCommit |= await target.ActAsync(Between(words, doAt, words.Count), context,
                            scope.SetNamedValue(words[1], element), dumpValueLevel, entity, null, caller).NoSync();
                    return eachAutoCommit;

                case Tokens.assertfailure:
                    try
                    {
                        await target.ActAsync(Between(words, 0, words.Count), context, scope, dumpValueLevel, entity, null, caller).NoSync();
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                    throw new FailureException($"'{Between(words, 0, words.Count)}' did not fail");
            }
            if (statement[0] == '(' && ExpressionEngine.Closing(statement, 0) == statement.Length - 1)
                return await target.ActAsync(new Str(statement, 1, statement.Length - 2), context, scope, dumpValueLevel, entity, null, caller).NoSync();

            var (left, right) = statement.Separate('=');
            if (!right.IsNull)
            {
                await AssignAsync(left.Trim(), await EvaluateAsync(target, right.Trim(), context, scope, dumpValueLevel, caller).NoSync()).NoSync();
                return false;
            }

            var (receiverPath, name, argument) = SplitCall(statement);
            if (!name.IsNull)
            {
                switch ((string)name)
                {
                    case nameof(Tokens.imperatives.confirm) when receiverPath.IsNull:
                        var confirmation = await ArgumentsAsync(argument, "title", "message", "accept", "cancel").NoSync();
                        if (ConfirmAsync is not null)
                            await ConfirmAsync(confirmation[0], confirmation[1], confirmation[2], confirmation[3]).NoSync();
                        return false;
                    case nameof(Tokens.imperatives.cancel) when receiverPath.IsNull:
                        await (CancelAsync ?? throw new OperationCanceledException($"'{statement}'")).Invoke().NoSync();
                        return false;
                    case email when receiverPath.IsNull:
                        var mail = await ArgumentsAsync(argument, "from", "toEmail", "toName", "subject", "body").NoSync();
                        if (SendEmailAsync is not null)
                            await SendEmailAsync(mail[0], mail[1], mail[2], mail[3], new StringBuilder(mail[4])).NoSync();
                        return false;
                    case share when receiverPath.IsNull:
                        var text = await ArgumentsAsync(argument, "title", "body").NoSync();
                        if (ShareTextAsync is not null)
                            await ShareTextAsync(text[0], new StringBuilder(text[1])).NoSync();
                        return false;
                }
                var receiver = receiverPath.IsNull ? target
                    : await EvaluateAsync(target, receiverPath, context, scope, dumpValueLevel, caller).NoSync();
                var (owner, action) =
                    receiver is IComplex complex && complex.ComplexModel.FindMemberByName(caller, name) is ActionModel a ? (complex, a) :
                    receiverPath.IsNull && context?.Owner is { } contextOwner
                        && contextOwner.ComplexModel.FindMemberByName(contextOwner.ComplexModel, name) is ActionModel b ? (contextOwner, b) :
                    default;
                if (action is not null)
                {
                    var actionCall = new ExpressionEngine.Call(owner, action, context);
                    await ExpressionEngine.Call.SetParametersAsync(actionCall, target, action, argument, context, scope).NoSync();
                    return await ActAsync(receiver, action, actionCall, scope, receiver as Entity ?? entity, dumpValueLevel).NoSync()
                        || action.AutoCommit;
                }
                if (receiver is IComplex builtInReceiver
                    && await builtInReceiver.ExecuteBuiltInActionAsync(name, argument, context, scope).NoSync())
                    return false;
            }

            await EvaluateAsync(target, statement, context, scope, dumpValueLevel, caller).NoSync();
            return false;
        }

        async Task AssignAsync(Str path, object? value)
        {
            var (receiverPath, name, argument) = SplitCall(path);
            if (name.IsNull || !argument.IsNull)
                throw new ArgumentException($"Cannot assign to '{path}'");
            if (receiverPath.IsNull && context?.DefinesField(name) == true)
                context[name] = value;
            else if ((receiverPath.IsNull ? target : await EvaluateAsync(target, receiverPath, context, scope, dumpValueLevel, caller).NoSync())
                is IComplex complex && complex.ComplexModel.FindMemberByName(caller, name) is Field field)
            {
                complex.SetValue(field, value);
                if (await field.GetValueValidationAsync(complex, null).NoSync() is Issue issue)
                    throw new ArgumentException(issue.Format(showLevel: false));
            }
            else if (receiverPath.IsNull)
                scope.SetNamedValue(name, value);
            else
                throw new ArgumentException($"'{receiverPath}' has no field named '{name}'");
        }

        async Task<string[]> ArgumentsAsync(Str argument, params string[] parameterNames)
        {
            var (error, values) = await target.EvaluateArgumentsAsync(argument, context, scope, null, parameterNames).NoSync();
            if (error is not null)
                throw error;
            return values!.Select(v => v.IsEnumerable(out var lines)
                ? string.Join(Environment.NewLine, lines!.Cast<object>().Select(l => l.FormatValue()))
                : v.FormatValue()).ToArray();
        }
    }

    /// <summary>The text between the words at <paramref name="after"/> and <paramref name="before"/>.</summary>
    static Str Between(List<Str> words, int after, int before)
    {
        var start = words[after].Start + words[after].Length;
        return new Str(words[after].Original, start, words[before - 1].Start + words[before - 1].Length - start).Trim();
    }

    /// <summary>The position of the <c>else</c> of the <c>if</c> whose <c>then</c> is at <paramref name="thenAt"/>, or -1.</summary>
    static int FindElse(List<Str> words, int thenAt)
    {
        for (int i = thenAt + 1, nested = 0; i < words.Count; i++)
            if (words[i] == Tokens.@if)
                nested++;
            else if (words[i] == Tokens.@else && nested-- == 0)
                return i;
        return -1;
    }

    /// <summary>
    /// Splits a path that ends in a name, optionally called, into the path before it (or <see cref="Str.Null"/>), the name and the
    /// argument text (<see cref="Str.Null"/> without parentheses); all are <see cref="Str.Null"/> when the text is no such path.
    /// </summary>
    static (Str receiverPath, Str name, Str argument) SplitCall(Str path)
    {
        path = path.Trim();
        if (path.IsEmpty || path.Split(ScanModes.FindWhiteSpace | ScanModes.BalanceScopesAndQuotes).Skip(1).Any())
            return default;
        var last = path.Split(ScanModes.BalanceScopesAndQuotes, '.').Last();
        var open = last.IndexOf('(');
        var name = open < 0 ? last : new Str(last, 0, open);
        if (!name.ToString().IsValidIdentifier() || open >= 0 && ExpressionEngine.Closing(last, open) != last.Length - 1)
            return default;
        return (last.Start == path.Start ? Str.Null : new Str(path, 0, last.Start - path.Start - 1), name,
            open < 0 ? Str.Null : new Str(last, open + 1, last.Length - open - 2).Trim());
    }
}
