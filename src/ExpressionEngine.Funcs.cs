/*
 * Evaluates the built-in functions of the expression language for one parsed call.
 * EvaluateFunctionAsync switches on the call's func value and reads its raw argument text from
 * token.argument. Most cases evaluate that text, or comma-separated pieces of it, through
 * EvaluateAsync with the context, scope and request held by cursor.context, then compute a result.
 * Most functions that act on an object take the complex argument and, when it is null, fall back
 * to the owner of the current context. Bad arguments are raised through cursor.Error or
 * cursor.EvalException, and a call that no case handles ends in NotSupportedException.
 */
using System.Security.Cryptography;
using System.Text;

namespace Valsadex
{
    public static partial class ExpressionEngine
    {
        private sealed partial class FunctionCall
        {
            /// <summary>
            /// Each case returns or throws directly. Only set with a target that isn't IComplex, or
            /// a func value with no case, reaches the closing NotSupportedException.
            /// </summary>
            internal async Task<object?> EvaluateFunctionAsync(object? complex)
            {
                switch (func)
                {
                    case Funcs.list:
                        // Each comma-separated piece is evaluated in order and its result
                        // appended, so list(1, 2+3) yields a two-element list.
                        var list = new List<object>();
                        foreach (var arg in token.argument.Split(ScanModes.Nested, ','))
                            list.Add(await EvaluateAsync(complex, arg, cursor.context.context, cursor.context.scope, cursor.context.request).NoSync()!);
                        return list;

                    case Funcs.join:
                        var sb = new StringBuilder();
                        // The first piece is the separator and the rest are the values to join.
                        var argsJoin = token.argument.Split(ScanModes.Nested, ',').ToArray();
                        if (argsJoin.Length < 1)
                            throw cursor.Error<ArgumentException>($"Invalid argument ({token.argument})");
                        object? separatorValue = await EvaluateAsync(complex, argsJoin[0], cursor.context.context, cursor.context.scope, cursor.context.request).NoSync();
                        // A null separator is mapped to Str.Null instead of going through AsStr.
                        Str separator = separatorValue is null ? Str.Null : AsStr(separatorValue);
                        foreach (var arg in argsJoin.Skip(1))
                        {
                            object? joinValue = await EvaluateAsync(complex, arg, cursor.context.context, cursor.context.scope, cursor.context.request).NoSync();
                            // Values that are null, empty or whitespace after FormatValue are
                            // dropped. The separator is written only between kept parts, so
                            // join(", ", "a", nil, "b") gives "a, b" with no doubled separator.
                            string? strValue = joinValue is null ? null : FormatValue(joinValue);
                            if (!string.IsNullOrWhiteSpace(strValue))
                            {
                                if (sb.Length > 0)
                                    sb.Append((string)separator);
                                sb.Append(strValue);
                            }
                        }
                        // When nothing was kept the result is null, not an empty string.
                        return sb.Length > 0 ? sb.ToString() : default;

                    case Funcs.format:
                        return FormatValue(await EvaluateAsync(complex, token.argument, cursor.context.context, cursor.context.scope, cursor.context.request).NoSync());

                    case Funcs.evaluate:
                        // Evaluation happens in two stages. The argument is first evaluated to
                        // obtain expression text, which must be a Str or a string. That text
                        // replaces token.argument and is then evaluated as an expression itself.
                        // Any other result type is rejected.
                        object? evalArg = await EvaluateAsync(complex, token.argument, cursor.context.context, cursor.context.scope, cursor.context.request).NoSync();
                        if (evalArg is Str str)
                            token.argument = str;
                        else
                            if (evalArg is string strArg)
                                token.argument = (Str)strArg;
                            else
                                throw cursor.Error<ArgumentException>($"Invalid argument ({token.argument})");
                        return await EvaluateAsync(complex, token.argument, cursor.context.context, cursor.context.scope, cursor.context.request).NoSync();

                    case Funcs.guid:
                        // guid, datetime, date and time parse the raw argument text without
                        // evaluating it, so the literal must be written directly in the call.
                        // Malformed text makes the .NET Parse method throw FormatException.
                        return Guid.Parse(token.argument);

                    case Funcs.newguid:
                        return Guid.NewGuid();

                    case Funcs.datetime:
                        return DateTimeOffset.Parse(token.argument);

                    case Funcs.now:
                        // now reads the local clock at each call and carries the local offset.
                        return DateTimeOffset.Now;

                    case Funcs.date:
                        return DateOnly.Parse(token.argument);

                    case Funcs.today:
                        return DateExtensions.Today;

                    case Funcs.time:
                        return TimeSpan.Parse(token.argument);

                    case Funcs.randomseed:
                        // The seed must evaluate to an int. Any other type, including long or
                        // double, is rejected.
                        object? seedObj = await EvaluateAsync(complex, token.argument, cursor.context.context, cursor.context.scope, cursor.context.request).NoSync();
                        int seedValue;
                        if (seedObj is int @seed)
                            seedValue = @seed;
                        else
                            throw cursor.Error<ArgumentException>($"Invalid argument ({token.argument})");
                        // Replacing prng makes later random calls that draw from it repeat the
                        // same sequence for the same seed. The seed itself is returned.
                        prng = new Random(seedValue);
                        return seedValue;

                    case Funcs.random:
                        // Separate divides the argument into a lower and an upper bound at the
                        // comma.
                        var (argMin, argMax) = token.argument.Separate(',');
                        object? minObj = await EvaluateAsync(complex, argMin, cursor.context.context, cursor.context.scope).NoSync();
                        // The upper bound is evaluated only when the lower one is an int, and both
                        // must be ints.
                        if (minObj is int min && await EvaluateAsync(complex, argMax, cursor.context.context, cursor.context.scope).NoSync() is int max)
                        {
                            // Reversed bounds are accepted by swapping them.
                            if (min > max)
                                (max, min) = (min, max); // swap
                            // Next(n) returns 0 to n-1, so adding one makes the range inclusive.
                            // For example, random(3, 5) calls Next(3), gets 0 to 2, and returns 3
                            // to 5.
                            return prng.Next(max - min + 1) + min;
                        }
                        else
                            throw cursor.Error<ArgumentException>($"Invalid arguments ({argMin},{argMax})");

                    case Funcs.floor:
                        // NumberFunc receives one delegate that returns its input unchanged and
                        // two that apply Math.Floor. The ceiling and round cases differ only in
                        // the Math method used.
                        return await NumberFunc(complex, new(func.ToString(), token.argument), n => n, d => Math.Floor(d), d => Math.Floor(d), cursor).NoSync();

                    case Funcs.ceiling:
                        return await NumberFunc(complex, new(func.ToString(), token.argument), n => n, d => Math.Ceiling(d), d => Math.Ceiling(d), cursor).NoSync();

                    case Funcs.round:
                        // Math.Round without a MidpointRounding argument rounds halves to the even
                        // neighbour, so round(2.5) gives 2 and round(3.5) gives 4.
                        return await NumberFunc(complex, new(func.ToString(), token.argument), n => n, d => Math.Round(d), d => Math.Round(d), cursor).NoSync();

                    case Funcs.min:
                    case Funcs.max:
                        var (argLeft, argRight) = token.argument.Separate(',');
                        object? minOrMaxLeft = await EvaluateAsync(complex, argLeft, cursor.context.context, cursor.context.scope).NoSync();
                        object? minOrMaxRight = await EvaluateAsync(complex, argRight, cursor.context.context, cursor.context.scope).NoSync();
                        // Compare returns null when the two values can't be compared, and min or
                        // max then yields null instead of throwing.
                        int? compMinMax = Compare(minOrMaxLeft, minOrMaxRight);
                        // Only c < 0 picks the left value for min, so ties go to the right operand
                        // for min and to the left operand for max.
                        return !(compMinMax is { } c) ? null
                            : func == Funcs.min ? (c < 0 ? minOrMaxLeft : minOrMaxRight)
                            : (c < 0 ? minOrMaxRight : minOrMaxLeft);

                    case Funcs.deviceid:
                        return Connection.DeviceId;

                    case Funcs.sitehash:
                        // The transaction comes from the owning entity of the target or of the
                        // context owner, and otherwise from Transaction.Current. A null anywhere
                        // along the chain makes the result null.
                        return ((complex as IComplex ?? cursor.context.context?.Owner)?.FindOwningEntity()?.Transaction ?? Transaction.Current)?.Connection.SiteHash;

                    case Funcs.hash:
                        using (var memoryStream = new MemoryStream())
                        {
                            // EvaluateAndWriteArgumentsAsync writes each argument's evaluated
                            // value into the stream. The SHA-256 digest of all those bytes is
                            // returned as Base64, which is a 44-character string for the 32-byte
                            // hash.
                            await EvaluateAndWriteArgumentsAsync(memoryStream, complex, token.argument, cursor.context.context, cursor.context.scope, cursor.context.request).NoSync();
                            // If nothing was written the result is null rather than the hash of
                            // empty input.
                            return memoryStream.Length > 0 ? Convert.ToBase64String(SHA256.HashData(memoryStream.ToArray())) : null;
                        }

                    case Funcs.@case:
                        // The first piece is the subject, and each later piece is a guard:outcome
                        // pair.
                        var argsCase = token.argument.Split(ScanModes.Nested, ',').ToArray();
                        if (argsCase.Length < 2)
                            throw cursor.Error<ArgumentException>("Not a valid case expression");
                        var caseLeft = await EvaluateAsync(complex, argsCase[0], cursor.context.context, cursor.context.scope, cursor.context.request).NoSync();
                        var conds = new (Str, Str)[argsCase.Length - 1];
                        // cursor.position serves as the loop index while the pairs are split, so
                        // afterwards it holds the number of pairs.
                        for (cursor.position = 0; cursor.position < argsCase.Length - 1; cursor.position++)
                            conds[cursor.position] = argsCase[cursor.position + 1].Separate(':');
                        bool matched = false;
                        foreach (var (guard, outcome) in conds)
                        {
                            // A pair is skipped unless an earlier pair already matched, its guard
                            // is the word default, or it fits the subject. For an IComplex
                            // subject, the guard is compared as a name with its model, an
                            // inherited model or a mixin. For a null subject, the guard must be
                            // nil. Otherwise the guard is evaluated: a string must compare equal,
                            // a collection must contain the subject, and any other value must
                            // Compare equal. Strings are tested before IEnumerable because a
                            // string is itself enumerable.
                            if (!(matched || guard == "default"
                                || (caseLeft is IComplex cx ? cx.ComplexModel.IsOrInherits(guard) || cx.ComplexModel.GetAllMixIns().Any(m => m == guard)
                                : caseLeft is null ? guard == "nil"
                                : await EvaluateAsync(complex, guard, cursor.context.context, cursor.context.scope, cursor.context.request).NoSync() switch
                                {
                                    string text => text.CompareTo(caseLeft) == 0,
                                    System.Collections.IEnumerable enumerable => ContainsEqual(enumerable, caseLeft),
                                    { } match => Compare(caseLeft, match) == 0,
                                    null => caseLeft is null
                                })))
                                continue;
                            // A pair with no outcome falls through. matched stays true, so the
                            // next pair's outcome is returned without its guard being tested. For
                            // example, case(x, 1:, 2:"low", default:"high") with x = 1 returns
                            // "low".
                            if (outcome.IsNull)
                            {
                                matched = true;
                                continue;
                            }
                            return await EvaluateAsync(complex, outcome, cursor.context.context, cursor.context.scope, cursor.context.request).NoSync();
                        }
                        // If no matching pair has an outcome, the result is null.
                        return null;

                    case Funcs.type:
                        // type and stereotype take no argument and need an IComplex target. type
                        // returns the target's ComplexModel, and stereotype returns that model's
                        // stereotype.
                        if (!token.argument.IsNull)
                            throw cursor.Error<ArgumentException>($"Cannot pass '{token.argument}' to {func}");
                        if ((complex ?? cursor.context.context?.Owner) is not IComplex complexObjType)
                            throw cursor.EvalException(func, complex ?? cursor.context.context?.Owner);
                        return complexObjType.ComplexModel;

                    case Funcs.stereotype:
                        if (!token.argument.IsNull)
                            throw cursor.Error<ArgumentException>($"Cannot pass '{token.argument}' to {func}");
                        if ((complex ?? cursor.context.context?.Owner) is not IComplex complexStereotype)
                            throw cursor.EvalException(func, complex ?? cursor.context.context?.Owner);
                        return complexStereotype.ComplexModel.GetStereotype();

                    case Funcs.isreadonly:
                        // Unlike type, isreadonly checks the target before the argument. With a
                        // member name, only a visible Field is accepted and that field's read-only
                        // state is returned. Without a name, the state of the whole object is
                        // returned.
                        if ((complex ?? cursor.context.context?.Owner) is not IComplex complexReadOnly)
                            throw cursor.EvalException(func, complex ?? cursor.context.context?.Owner);
                        if (!token.argument.IsNull)
                        {
                            if (complexReadOnly.ComplexModel.FindMemberByName(cursor.context.caller, token.argument) is not Field fieldReadOnly || fieldReadOnly.IsHidden)
                                throw cursor.Error<ArgumentException>($"Cannot pass '{token.argument}' to {func}");
                            return await complexReadOnly.IsReadOnlyAsync(fieldReadOnly).NoSync();
                        }
                        return await complexReadOnly.IsReadOnlyAsync().NoSync();

                    case Funcs.hasvalue:
                        // All four conditions must hold. A missing target, an empty argument, a
                        // member that isn't a field and a hidden field all end in the same
                        // EvalException.
                        if ((complex ?? cursor.context.context?.Owner) is IComplex complexHasValue
                            && !token.argument.IsNull
                            && complexHasValue.ComplexModel.FindMemberByName(cursor.context.caller, token.argument) is Field field
                            && !field.IsHidden)
                            return complexHasValue.HasValue(field.Name);
                        throw cursor.EvalException(func, complex ?? cursor.context.context?.Owner);

                    case Funcs.canexecute:
                        if ((complex ?? cursor.context.context?.Owner) is IComplex complexCanExecute
                            && !token.argument.IsNull
                            && complexCanExecute.ComplexModel.FindMemberByName(cursor.context.caller, token.argument) is { } member)
                            switch (member)
                            {
                                case ActionModel action:
                                    // When the action's Guard converts to false, the action counts
                                    // as executable. Otherwise the guard is evaluated as a
                                    // condition against the target in a fresh Scope, so variables
                                    // of the calling scope are not visible to it.
                                    return !(bool)action.Guard || await IsTrueAsync(complexCanExecute, (Str)action.Guard, cursor.context.context, new Scope(), cursor.context.request).NoSync();
                                case StepModel step:
                                    // A step can execute only if the target is an Entity with a
                                    // Behaviour whose live steps include one built from this step
                                    // model.
                                    return complexCanExecute is Entity { Behaviour: { } behaviour }
                                        && (await behaviour.FindLiveStepsAsync().NoSync()).Any(x => x.Model == step);
                            }
                        // Members that are neither actions nor steps fall through to this
                        // exception.
                        throw cursor.EvalException(func, complex ?? cursor.context.context?.Owner);

                    case Funcs.isvalid:
                    case Funcs.getissues:
                        if (!token.argument.IsNull)
                            throw cursor.Error<ArgumentException>($"Cannot pass '{token.argument}' to {func}");
                        IEnumerable<Issue>? issues;
                        switch (complex ?? cursor.context.context?.Owner)
                        {
                            case Entity entityIssues:
                                // Entity issues are filtered to those with Level above zero, while
                                // Instance issues are kept as collected.
                                issues = (await Issue.CollectIssuesAsync(entityIssues).NoSync()).Where(i => i.Level > 0);
                                break;

                            case Instance instance:
                                issues = await instance.CollectIssuesAsync().NoSync();
                                break;

                            default:
                                throw cursor.EvalException(func, complex ?? cursor.context.context?.Owner);
                        }
                        // isvalid is true when no issues remain. getissues returns the formatted
                        // messages as a lazily evaluated sequence.
                        return func == Funcs.isvalid
                             ? !issues.Any()
                             : issues.Select(i => i.Format());

                    case Funcs.getaliases:
                        // The optional argument is evaluated to a name that limits which aliases
                        // are returned; without it, every Entity alias is returned. A null target
                        // gives null.
                        Str? aliasName = token.argument.IsNull ? null : AsStr(await EvaluateAsync(complex, token.argument, cursor.context.context, cursor.context.scope, cursor.context.request).NoSync());
                        return (complex ?? cursor.context.context?.Owner) switch
                        {
                            Entity entityAliases => entityAliases.Aliases.OfType<Entity>().Where(a => aliasName == null || a.Name == aliasName),
                            null => null,
                            _ => throw cursor.EvalException(func, complex ?? cursor.context.context?.Owner)
                        };

                    case Funcs.isaliasedwith:
                        // A candidate that isn't an Entity is passed to IsAliasedWith as null, and
                        // a null target gives false.
                        object? aliasCandidate = await EvaluateAsync(complex, token.argument, cursor.context.context, cursor.context.scope, cursor.context.request).NoSync();
                        return (complex ?? cursor.context.context?.Owner) switch
                        {
                            Entity entityAliased => entityAliased.IsAliasedWith(aliasCandidate as Entity),
                            null => false,
                            _ => throw cursor.EvalException(func, complex ?? cursor.context.context?.Owner)
                        };

                    case Funcs.usercount:
                    case Funcs.usernames:
                        if (!token.argument.IsNull)
                            throw cursor.Error<ArgumentException>($"Cannot pass '{token.argument}' to {func}");
                        // The profile is the target Model itself, or the model of a profile
                        // Entity, or a profile EntityModel. Any other target is rejected.
                        IModelElement confirmed = (complex ?? cursor.context.context?.Owner) switch
                        {
                            Model { } modelObj => modelObj,
                            Entity { EntityModel: { IsProfile: true } } entityObj => entityObj.EntityModel,
                            EntityModel { IsProfile: true } entityModelObj => entityModelObj,
                            _ => throw cursor.EvalException(func, complex ?? cursor.context.context?.Owner)
                        };
                        // The security item named by the element's FullName is the role that users
                        // are tested against.
                        Item profile = await confirmed.Transaction!.Security.GetAsync(confirmed.FullName).NoSync();
                        // Users found in the security store are filtered to those in that role.
                        var users = (await profile.Transaction!.Security.FindItemsAsync<User>(".*", 1).NoSync()).Where(u => u.IsInRole(profile));
                        // A user's name comes from Name for basic users, from Account for storage
                        // users and from Identity otherwise.
                        return func == Funcs.usercount ? users.Count() : users.Select(u => u is BasicUser basic ? basic.Name : u is StorageUser storage ? storage.Account : u.Identity);

                    case Funcs.@get:
                    case Funcs.getoradd:
                        // Only Entity targets are accepted, taken from complex or else from the
                        // context owner.
                        if ((complex as Entity ?? cursor.context.context?.Owner as Entity) is not Entity entityFounder)
                            throw cursor.Error<ArgumentException>($"'{func}' is not defined for {complex} or {cursor.context.context?.Owner.ToString() ?? "nil"}");
                        // The argument has the form name:key, filters. The part before the comma
                        // names the child model, with an optional key expression after the colon.
                        // The rest holds name-value filters.
                        var (entityName, indexed) = token.argument.Separate(',');
                        var (entityChildName, entityFilter) = entityName.Separate(':');
                        entityChildName = entityChildName.Trim();
                        entityFilter = entityFilter.Trim();
                        object? key;
                        if (entityFilter.IsNullOrWhitespace)
                            key = null;
                        else
                        {
                            // The key is evaluated only when present. Without one, all children of
                            // the matching models are searched.
                            key = await EvaluateAsync(complex, entityFilter, cursor.context.context, cursor.context.scope).NoSync();
                        }
                        // Filter values are evaluated against token.resolution.complex, not
                        // against complex.
                        FilterMember[] filter = await EvaluateNameValuePairsAsync(token.resolution.complex, indexed, cursor.context.context, cursor.context.scope).NoSync();
                        // The named model is resolved relative to the founder's model.
                        var entityModel = new DeepLink<EntityModel> { Identity = entityChildName }.Lookup(entityFounder.EntityModel);
                        // The candidates are every concrete nested model that matches the named
                        // one, so a single name can select several derived models.
                        var candidates = entityFounder.EntityModel.GetAllNested().OfType<EntityModel>().Where(em => !em.IsAbstract && em.MatchesType(entityModel));
                        List<Entity> entities = [];
                        foreach (var child in candidates)
                        {
                            if (await entityFounder.FindEntityHostAsync(child).NoSync() is { } entityHost)
                            {
                                Item site = await entityHost.GetEntityParentAsync(child).NoSync();
                                // Defaulted children are synthesized first with the key and
                                // filter, so the lookup below can find them.
                                if (child.IsDefaulted)
                                    await entityHost.SynthesizeChildAsync(child, false, key, filter).NoSync();
                                if (key is not null)
                                {
                                    // With a key, only the item stored under the key's serialized
                                    // form is checked against the filter.
                                    if (await site.FindAsync<Entity>(Serializer.Serialize(key)).NoSync() is { } found && found.IsMatch(filter))
                                        entities.Add(found);
                                }
                                else
                                {
                                    // Without a key, every child of this model one level down is
                                    // checked against the filter.
                                    foreach (var found in await site.FindItemsAsync<Entity>(".*", 1, new[] { child }).NoSync())
                                        if (found.IsMatch(filter))
                                            entities.Add(found);
                                }
                            }
                        }
                        if (entities.Any())
                            return (object?)entities.GetSingleOrDefault() ?? entities;
                        if (func == Funcs.getoradd)
                        {
                            // getoradd creates an entity only when nothing matched and the
                            // requested model is concrete and among the candidates. Plain get
                            // returns null instead.
                            if (entityModel.IsAbstract || !candidates.Contains(entityModel))
                                throw cursor.Error<ArgumentException>($"Cannot create a '{entityModel}' under '{entityFounder}'");
                            Entity? host = await entityFounder.FindEntityHostAsync(entityModel).NoSync() ?? throw cursor.Error<ArgumentException>($"Cannot find owner for '{entityModel}' from '{entityFounder}'");
                            Item parent = await host.GetEntityParentAsync(entityModel).NoSync();
                            Entity entity = await Entity.CreateAsync(entityModel, parent).NoSync();
                            // Filter values are applied before InitializeAsync runs with the key.
                            entity.InitValues(filter);
                            await entity.InitializeAsync(key).NoSync();
                            return entity;
                        }
                        return null;

                    case Funcs.set:
                        // set needs complex itself to be IComplex, with no fallback to the context
                        // owner; otherwise it breaks out to NotSupportedException. On success it
                        // returns the target object after assigning the evaluated pairs.
                        if (complex is IComplex complexSetter)
                        {
                            var members = await EvaluateNameValuePairsAsync(complexSetter, token.argument, cursor.context.context, cursor.context.scope).NoSync();
                            complexSetter.SetValues(members);
                            return complexSetter;
                        }
                        break;

                    case Funcs.isabstract:
                        if (!token.argument.IsNull)
                            throw cursor.Error<ArgumentException>($"Cannot pass '{token.argument}' to {func}");
                        // isabstract needs the target to be a model, not an object.
                        if ((complex ?? cursor.context.context?.Owner) is not IComplexModel complexModelIsAbstract)
                            throw cursor.EvalException(func, complex ?? cursor.context.context?.Owner);
                        return complexModelIsAbstract.IsAbstract();

                    case Funcs.model:
                        if (!token.argument.IsNull)
                            throw cursor.Error<ArgumentException>($"Cannot pass '{token.argument}' to {func}");
                        // A model element target is used directly; otherwise the context owner's
                        // ComplexModel is used. The nearest Model ancestor is returned.
                        if (((complex as IModelElement ?? cursor.context.context?.Owner?.ComplexModel) is not { } getModel
                            || getModel.GetAncestor<Model>() is not { } modelAncestor))
                            throw cursor.EvalException(func, complex ?? cursor.context.context?.Owner);
                        return modelAncestor;

                    case Funcs.fail:
                        // fail evaluates its message and always throws FailureException, so it
                        // never returns a value.
                        object? failMessage = await EvaluateAsync(complex, token.argument, cursor.context.context, cursor.context.scope).NoSync();
                        throw cursor.Error<ExecutionEngine.FailureException>(AsStr(failMessage)!.ToString());
                }
                // This is reached by set on a target that isn't IComplex and by any func value
                // without a case.
                throw new NotSupportedException($"Unsupported function '{func}'");
            }
        }
    }
}
