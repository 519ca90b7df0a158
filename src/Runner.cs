/*
 * Reads an indented script line by line from a blocking collection and either imports data sets
 * into a transaction or runs tests against it. TryRunAsync installs the email, share, confirm and
 * cancel handlers on ExecutionEngine, then passes each line to ProcessLineAsync. ProcessLineAsync
 * keeps a stack of open constructs keyed by indent, and a dedent closes constructs and runs their
 * closing work: late link resolution, invariants, test finishing and commits. Declared functions
 * and actions go into a synthesized RunnerModel added to the current transaction. Entity-set
 * records are built from templates, and link values naming local handles not yet mapped are queued
 * as late links and retried later. Every commit, rollback or cancellation replaces the transaction
 * and reattaches the model graph in the new one, and errors and warnings gather in parsingIssues,
 * which decides the result.
 */
using Valsadex.Modeling;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;

namespace Valsadex;

public partial class Runner: ParserBase, IComplexFront, IComplex
{
    /// <summary>
    /// Synthesized model in the current transaction that holds the functions and actions declared
    /// by the script; IComplex.ComplexModel returns it, and it is deleted and set to null when a
    /// dataset or test closes.
    /// </summary>
    RunnerModel model = null;
    /// <summary>
    /// Current transaction; replaced by a new one on each commit, rollback, cancelled act, site
    /// switch and discarded test.
    /// </summary>
    Transaction tx = null;
    /// <summary>
    /// Set by the deployment: attribute and used as the root of every entity path in
    /// ResolveEntityAsync; reset to null when a dataset or test opens and on each site switch.
    /// </summary>
    Deployment deployment = null;
    /// <summary>
    /// Created fresh for each dataset or test, so it stays null until the first one opens; it
    /// carries keyword values to the handlers and expressions.
    /// </summary>
    Scope scope;

    /// <summary>
    /// Errors and warnings of the whole run, with the source name and line; TryRunAsync returns
    /// them and derives its boolean result from them.
    /// </summary>
    ICollection<Issue> parsingIssues;
    IssueItem sourceItem;
    /// <summary>
    /// Count of source lines taken so far, including lines consumed by ReadBlockAsync, so it is the
    /// number of the line being handled when messages are written.
    /// </summary>
    int lineCount;

    /// <summary>
    /// Turned on only by the keeptestbranchonsuccess decoration under a test; nothing in this class
    /// turns it off again.
    /// </summary>
    public bool KeepTestBranchOnSuccess {get; private set; } = false;

    /// <summary>
    /// Set by Err, and by Warn under FailOnWarning; while set, asserts, acts, invariants, on:
    /// lookups and the dataset commit are skipped, and it is cleared when a dataset or test opens
    /// unless stoponfailure is on.
    /// </summary>
    bool failure = false;

    public RunnerOptions Options {get; init;}

    /// <summary>
    /// Target entity named by the on: attribute; expressions and actions run against it in
    /// preference to the deployment, and it is the only field exposed through IComplexFront.
    /// </summary>
    Entity on = null;
    /// <summary>
    /// Item under which entity-set records are added; taken from on when an entity set opens or on:
    /// is set, or resolved by the parent: attribute.
    /// </summary>
    Item parent = null;

    /// <summary>
    /// Expressions checked after each act list, when a dataset, test or entity set closes, and once
    /// more at the end of the run.
    /// </summary>
    IEnumerable<Str> invariant = null;
    /// <summary>
    /// Expression evaluated by ConfirmHandler; when it converts to false, as an empty expression
    /// does in the emptiness check of ReadExpressionAsync, every confirm is cancelled.
    /// </summary>
    Expr onConfirm;
    /// <summary>
    /// Act expressions run by SendEmailHandler; when null or blank, the email is printed to the
    /// console instead.
    /// </summary>
    Str[] onEmail = null;
    /// <summary>
    /// Act expressions run by ShareTextHandler; when null or blank, the text is printed to the
    /// console instead.
    /// </summary>
    Str[] onTextShared = null;

    Function currentFunction = null;
    Parameter currentParameter = null;
    ActionModel currentAction = null;
    EntityModel entity = null;

    /// <summary>
    /// Transactions saved by GoToSiteAsync and restored in last-in-first-out order by a $popsite()
    /// entry in an act list; the depth is exposed as the pushedSites keyword.
    /// </summary>
    readonly Stack<Transaction> pushedSites = [];
    /// <summary>
    /// Link assignments that could not be made yet because a local handle had no mapping: the
    /// owner, field name, source line and raw value, retried by ResolveLateLinksAsync.
    /// </summary>
    readonly List<(IComplex owner, string lValue, int lineNumber, string rValue)> lateLinks = [];
    /// <summary>
    /// Act list entry that restores the previous site's transaction instead of being passed to
    /// ExecutionEngine.
    /// </summary>
    const string popsite = "$popsite()";

    const ScanModes PathScanModes = ScanModes.SkipDelimiters;
    /// <summary>
    /// Quotes and braces are balanced so a nested layout such as addr{street;zip} stays one
    /// template entry instead of being cut at its inner ';'.
    /// </summary>
    const ScanModes TemplateScanModes = ScanModes.SkipDelimiters | ScanModes.BalanceQuotes | ScanModes.BalanceBraces;
    const ScanModes ListScanModes = ScanModes.SkipDelimiters | ScanModes.BalanceScopesAndQuotes;
    /// <summary>
    /// Empty splits are kept so that positions line up with the template: "a;;c" gives three
    /// values, the middle one empty and skipped when fields are set.
    /// </summary>
    const ScanModes ValueScanModes = ScanModes.IncludeEmptySplits | ScanModes.SkipDelimiters | ScanModes.BalanceQuotes | ScanModes.BalanceBraces;

    /// <summary>
    /// Used in assertion messages; it reads model, so it needs a model to be set.
    /// </summary>
    public override string ToString()
        => $"{model.Construct} {model.Name}"; 
        
    /// <summary>
    /// Runner whose options do not mark it as a test runner, so CanDeclare refuses test constructs.
    /// </summary>
    public static Runner CreateDataImporter(bool failOnWarning = false) => new()
    {
        Options = new RunnerOptions(FailOnWarning: failOnWarning)
    };

    /// <summary>
    /// Runner that accepts test constructs, commits each closed dataset so it can serve as a basis,
    /// and can pause at each commit or dump values on errors.
    /// </summary>
    public static Runner CreateTestRunner(bool failOnWarning = false, bool stepThroughCommits = false, uint dumpValueLevel = 0) => new()
    {
        Options = new RunnerOptions(FailOnWarning: failOnWarning, IsTestRunner: true, StepThroughCommits: stepThroughCommits, DumpValueLevel: dumpValueLevel)
    };

    /// <summary>
    /// Private, so instances come only from the two factory methods and Options is always set.
    /// </summary>
    Runner() {}
    
    /// <summary>
    /// Prints the transaction's info under a headline with every line indented by four spaces;
    /// nothing is printed when the info is null or blank.
    /// </summary>
    static void WriteInfo(Transaction tx, string headline)
    {
        var parsingInfo = tx.GetInfo(true);
        if (parsingInfo != null && !string.IsNullOrWhiteSpace(parsingInfo))
        {
            Console.WriteLine(headline);
            var indent = "    ";
            // For "a\nb\n" this yields "a\n    b\n    ", and with the leading indent added and the
            // last four characters cut the output is "    a\n    b\n", so no dangling indent
            // follows the final newline.
            var indented = parsingInfo.Replace(Environment.NewLine, Environment.NewLine + indent);
            Console.Write(indent + indented.Substring(0, indented.Length - indent.Length));
        }
    }

    /// <summary>
    /// Reads a value from the current scope and returns it only when it has type T; a missing name
    /// and a value of another type each throw ArgumentException naming the value.
    /// </summary>
    public T GetNamedValue<T>(string name)
    {
        if (!scope.TryGetNamedValue(name, out object value))
            throw new ArgumentException($"'{name}' is not a named value");
        if (value is T t)
            return t;
        throw new ArgumentException($"'{name}' is not a {ExpressionEngine.FormatTypeName(typeof(T))} named value, " +
            $"but a {ExpressionEngine.FormatTypeName(value)} one: '{value}'");
    }

    /// <summary>
    /// Commits the transaction when it is dirty, then carries the runner's state into a fresh
    /// transaction on the same connection. A clean transaction returns at once, so nothing is
    /// committed or replaced. On any failure the message is printed and either recorded as an error
    /// (raiseErr) or just printed, and the exception is rethrown in both cases.
    /// </summary>
    async Task CommitAsync(string message = null, bool raiseErr = true)
    {
        if (!tx.IsDirty)
            return;
        try
        {
            await tx.CommitAsync().NoSync();
            // The model graph is detached before the transaction is replaced, so the finally block
            // can attach it to the new transaction.
            var modelGraph = await tx.DetachGraphAsync(model).NoSync();
            try
            {
                WriteInfo(tx, $"line {lineCount}: {(message == null ? "" : message + " - ")}committed these changes:");
                // With StepThroughCommits the run waits for a key after each commit has been
                // shown.
                if (Options.StepThroughCommits)
                {
                    Console.WriteLine("  press Ctrl+C to cancel, or any other key to continue.");
                    Console.ReadKey();
                }
                tx = await tx.Connection.CreateTransactionAsync().NoSync();
                await scope.RefreshAsync(tx).NoSync();
                // Items held from the old transaction are replaced by their counterparts found by
                // link in the new one; a lookup result of another type leaves null because of the
                // as cast.
                if (deployment != null)
                    deployment = await Link.To(deployment).LookupItemAsync(tx).NoSync() as Deployment;
                if (on != null)
                    on = await Link.To(on).LookupItemAsync(tx).NoSync() as Entity;
                if (parent != null)
                    parent = await Link.To(parent).LookupItemAsync(tx).NoSync() as Item;
                // Late-link owners also belong to the old transaction and are moved or dropped the
                // same way.
                await MoveLateLinksAsync().NoSync();
                // References to the declarations being built are dropped, so an attribute of the
                // previous construct that follows a commit no longer reaches it.
                currentFunction = null;
                currentParameter = null;
                currentAction = null;
                entity = null;
            }
            finally
            {
                // Runs even when a lookup above throws, so model is always reattached in the
                // transaction that tx now holds.
                model = await tx.AttachGraphAsync<RunnerModel>(modelGraph).NoSync();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(message);
            if (raiseErr)
                Err(ex.Message);
            else
                Console.WriteLine("  commit failed: " + ex.Message);
            // Rethrown after reporting, so the act loops and FinishTestAsync see the failure in
            // their own catch blocks.
            throw;
        }
    }

    // the owners of links still to be resolved, as found in the new transaction; an owner that is not there is dropped
    async Task MoveLateLinksAsync()
    {
        // Walks backwards so RemoveAt does not shift entries that are still to be visited.
        for (int i = lateLinks.Count - 1; i >= 0; i--)
            if (await LookupAsync(lateLinks[i].owner).NoSync() is IComplex owner)
                lateLinks[i] = lateLinks[i] with { owner = owner };
            else
                lateLinks.RemoveAt(i);

        // An Item is found again by link; any other complex is found by first finding its owner
        // recursively and then reading the owner's field of the same name; a complex without both
        // owner and field name gives null.
        async Task<IComplex> LookupAsync(IComplex c) => c is Item item
            ? await Link.To(item).LookupItemAsync(tx).NoSync() as IComplex
            : c.Ownership is { Owner: { } owner, FieldName: { } name } && await LookupAsync(owner).NoSync() is { } found ? found[name] as IComplex : null;
    }

    /// <summary>
    /// Returns to the state at transaction counter targetTx and opens a new transaction, keeping
    /// the synthesized model by detaching and reattaching its graph. Deployment and on are not
    /// looked up again: basis: is refused once deployment is set, and on cannot be set without
    /// deployment.
    /// </summary>
    async Task RollBackAsync(uint targetTx)
    {
        var modelGraph = await tx.DetachGraphAsync(model).NoSync();
        // roll back unless targetTx is the transaction counter at current open transaction.
        if (targetTx < await tx.GetInSyncWithTxAsync().NoSync())
            await tx.RollbackToTxAsync(targetTx).NoSync();
        tx = await tx.Connection.CreateTransactionAsync().NoSync();
        await scope.RefreshAsync(tx).NoSync();
        currentFunction = null;
        currentParameter = null;
        currentAction = null;
        entity = null;
        model = await tx.AttachGraphAsync<RunnerModel>(modelGraph).NoSync();
    }

    /// <summary>
    /// Records an error at the current line and marks the run as failed, which makes later asserts,
    /// acts and commits skip.
    /// </summary>
    void Err(string message)
    {
        parsingIssues.Add(Issue.Error(message, sourceItem, $" line:{lineCount}"));
        failure = true;
    }

    /// <summary>
    /// Records a warning at the current line; it marks the run as failed only when FailOnWarning is
    /// set.
    /// </summary>
    void Warn(string message)
    {
        parsingIssues.Add(Issue.Warning(message, sourceItem, $" line:{lineCount}"));
        if (Options.FailOnWarning) failure = true;
    }

    /// <summary>
    /// Saves the current transaction and switches to the transaction of a new session on the given
    /// connection; $popsite() in an act list switches back.
    /// </summary>
    public async Task GoToSiteAsync(Connection connection)
    {
        pushedSites.Push(tx);
        var session = await Session.CreateAsync(connection).NoSync();
        await SetTransactionAsync(session.Transaction).NoSync();
    }

    /// <summary>
    /// Stack.Pop throws InvalidOperationException when no site was pushed.
    /// </summary>
    Task PopSiteAsync() => SetTransactionAsync(pushedSites.Pop());

    /// <summary>
    /// Moves the runner to another transaction by deleting the synthesized model from the old one
    /// when it is attached and adding a new model with the same construct and name to the new one.
    /// Functions and actions declared earlier are not in the new model, and deployment, on and
    /// parent start out null there.
    /// </summary>
    async Task SetTransactionAsync(Transaction newTx)
    {
        Console.WriteLine($"line {lineCount}: switching to {newTx}");
        if (this.model.Parent != null)
            await model.DeleteAsync().NoSync();
        tx = newTx;
        // The initializer reads Construct and Name from the old model before the assignment takes
        // effect.
        this.model = new RunnerModel{IsSynthesized = true, Construct = model.Construct, Name = model.Name };
        await tx.Types.AddAsync(model).NoSync();
        deployment = null;
        on = null;
        parent = null;
        // The keyword is only present while at least one site is pushed, so scripts can test for
        // its existence.
        if (pushedSites.Count > 0)
            scope.SetKeywordValue("pushedSites", pushedSites.Count);
        else
            scope.ClearKeywordValue("pushedSites");
    }

    /// <summary>
    /// "on" is the only field this front exposes.
    /// </summary>
    bool IComplexFront.DefinesField(string fieldName)
    {
        return fieldName == "on";
    }
    object IComplexFront.this[string fieldName]
    {
        // Any other name throws ArgumentException, and setting is never supported.
        get => fieldName == "on" ? on : throw new ArgumentException("Unknown named value", fieldName);
        set => throw new NotSupportedException();
    }

    /// <summary>
    /// Runs a whole script and returns whether it produced no errors (and no warnings under
    /// FailOnWarning) together with all issues. Lines are taken until the source is completed, then
    /// late links are resolved, the last invariants run, a test runner finishes its test, and the
    /// synthesized model is removed.
    /// </summary>
    public async Task<(bool result, IEnumerable<Issue> exceptions)> TryRunAsync(Transaction transaction, string sourceName, BlockingCollection<string> source)
    {
        #region action handlers
        // Runs the onEmail acts with from, toEmail, toName, subject and the body lines as keywords
        // when the run has not failed and at least one act is non-blank; otherwise it prints the
        // email.
        async Task SendEmailHandler(string from, string toEmail, string toName, string subject, StringBuilder body)
        {
            Console.Write($"line {lineCount}: email ");
            if (!failure && onEmail?.Any(l => !string.IsNullOrWhiteSpace((string)l)) == true)
            {
                Console.WriteLine($"processing by {nameof(Tokens.attributes.onemail)}({from},{toEmail},{toName},{subject},...)");

                scope
                    .SetKeywordValue("from", from)
                    .SetKeywordValue("toEmail", toEmail)
                    .SetKeywordValue("toName", toName)
                    .SetKeywordValue("subject", subject)
                    .SetKeywordValue("body", body.ToString().Split(Environment.NewLine));
                // Each act is run against on, or the deployment when on is null, and an act for
                // which ActAsync returns true is committed at once; a failing commit is printed
                // and rethrown.
                foreach (Str act in onEmail)
                    if (await ExecutionEngine.ActAsync(
                        this.on ?? (object)this.deployment, act, this, scope, Options.DumpValueLevel).NoSync())
                    {
                        await CommitAsync($"'{act}' - autocommit", raiseErr: false).NoSync();
                    }
            }
            else
            {
                Console.WriteLine($"from: {from}@valsadex.com, to: {toEmail} <{toName}>,");
                Console.WriteLine($"subject: " + subject);
                Console.WriteLine(body);
            }
        }

        // Same flow as SendEmailHandler for shared text, with title and body lines as keywords,
        // but it completes the work before returning an already completed task.
        Task ShareTextHandler(string title, StringBuilder body)
        {
            Console.Write($"line {lineCount}: shared text ");
            if (!failure && onTextShared?.Any(l => !string.IsNullOrWhiteSpace((string)l)) == true)
            {
                Console.WriteLine($"processing by {Tokens.attributes.ontextshared}({title},...)");
                
                scope
                    .SetKeywordValue("title", title)
                    .SetKeywordValue("body", body.ToString().Split(Environment.NewLine));
                foreach (Str act in onTextShared)
                    if (ExecutionEngine.ActAsync(
                        this.on ?? (object)this.deployment, act, this, scope, Options.DumpValueLevel).Await())
                    {
                        CommitAsync($"'{act}' - autocommit", raiseErr: false).Await();
                    }
            }
            else
            {
                Console.WriteLine($"title: " + title);
                Console.WriteLine(body);
            }
            return Task.CompletedTask;
        }

        // Accepts only when onConfirm is non-empty and evaluates true with title, message, accept
        // and cancel as keywords; every other case prints cancelled and throws
        // UserCancelledException.
        async Task ConfirmHandler(string title, string message, string accept, string cancel)
        {
            Console.Write($"line {lineCount}: confirm({title}, {message}, {accept}, {cancel}) was ");
            if ((bool)onConfirm)
            {
                scope
                    .SetKeywordValue("title", title)
                    .SetKeywordValue("message", message)
                    .SetKeywordValue("accept", accept)
                    .SetKeywordValue("cancel", cancel);
                if (await ExpressionEngine.IsTrueAsync(this.on ?? (object)this.deployment,
                    (Str)onConfirm, this, scope, null).NoSync())
                {
                    Console.WriteLine("accepted");
                    return;
                }
            }
            Console.WriteLine("cancelled");
            throw new UserCancelledException();
        }
        
        // Always throws UserCancelledException, which the act loop handles by discarding the
        // pending changes.
        Task CancelHandler()
        {
            Console.WriteLine($"line {lineCount}: cancel() was called");
            throw new UserCancelledException();
        }
        #endregion // action handlers

        // The handlers are assigned on ExecutionEngine as closures over this run's state, so
        // actions running during this run reach these locals and fields.
        ExecutionEngine.SendEmailAsync = SendEmailHandler;
        ExecutionEngine.ShareTextAsync = ShareTextHandler;
        ExecutionEngine.ConfirmAsync = ConfirmHandler;
        ExecutionEngine.CancelAsync = CancelHandler;
        
        tx = transaction;
        Console.Write(Options.IsTestRunner ? "Running " : "Importing ");
        Console.WriteLine(sourceName);
        // Name of each dataset closed by the test runner, mapped to the transaction counter right
        // after its closing commit; basis: rolls back to such a counter.
        Dictionary<string, uint> dataSetToTxMap = [];
        // Handles written in the source for new entities, mapped to the handles the entities get
        // once added, so later link values can name them by the source handle.
        Dictionary<uint, uint> localToNewHandleMap = [];
        
        sourceItem = new IssueItem(sourceName);
        parsingIssues = [];

        // Open constructs with their indent and the text after the token; the root sits at level
        // -1, so no indent is small enough to pop it.
        var stack = new Stack<(int level, Tokens.constructs declaration, string reference)>();
        stack.Push((-1, Tokens.constructs.root, null));
        lineCount = 0;
        deployment = null;
        on = null;
        // When true, a failure is carried into the next dataset or test instead of being cleared;
        // data imports start with it on, and the stoponfailure decoration turns it on.
        bool stoponfailure = Options.IsDataImporter;
        failure = false;
        scope = null;
        currentFunction = null;
        currentParameter = null;
        currentAction = null;
        parent = null;
        entity = null;
        Str[] template = null;
        lateLinks.Clear();

        // TakeSourceLineAsync and ReadBlockAsync both take from the same source, so lines consumed
        // by a block are never seen here.
        while (!source.IsCompleted)
        {
            string sourceLine = await TakeSourceLineAsync(sourceName, source).NoSync();
            await ProcessLineAsync(sourceLine).NoSync();
        }

        // resolve links that could not be resolved at first attempt
        await ResolveLateLinksAsync().NoSync();

        // Constructs still open at the end are not popped from the stack, so their closing work is
        // done by these lines instead.
        await RunActionsAsync((object)this.on ?? this.deployment, invariant, scope).NoSync();
        // Fewer than two entries means nothing beyond the root is open at the end, as when the
        // source declared no construct.
        if (stack.Count < 2)
            parsingIssues.Add(Issue.Warning("Nothing to parse", sourceItem));
        if (Options.IsTestRunner)
            await FinishTestAsync(!failure).NoSync();

        Console.WriteLine();
        // The synthesized model is removed only when it is still attached, since closing a dataset
        // or test already deletes it.
        if (model?.Parent != null)
            await model.DeleteAsync().NoSync();  // remove test node

        // Warnings count against the result only under FailOnWarning.
        return (!parsingIssues.Any(i => i.Level == Issue.Levels.Error || Options.FailOnWarning && i.Level == Issue.Levels.Warning), parsingIssues);

        #region Support methods
        // Commits the test's changes when it succeeded; otherwise, or when that commit fails,
        // lists the pending changes and leaves them uncommitted by starting a new transaction. The
        // verdict printed is PASSING only when both success and the commit hold.
        async Task FinishTestAsync(bool success)
        {
            bool committed = false;
            if (success)
            {
                try
                {
                    await CommitAsync($"Succesful end of test").NoSync();
                    committed = true;
                }
                catch (Exception)
                {
                    Err("Failed to commit at end of test");
                }
            }
            if (!success || !committed)
            {
                if (tx.IsDirty)
                    WriteInfo(tx, "Skipping these pending changes:");
                tx = await tx.Connection.CreateTransactionAsync().NoSync();
            }
            Console.WriteLine(success & committed ? "PASSING" : "FAILING");
        }

        // Evaluates each expression against target and records an error with the evaluation
        // details when it is false or cannot be evaluated; nothing runs after a failure or for a
        // null list. The collect request is built from target as Entity, so it gets null when the
        // target is the deployment.
        async Task RunActionsAsync(object target, IEnumerable<Str> expressions, Scope scope)
        {
            if (failure || expressions == null) return;
            foreach (var expression in expressions)
            {
                var request = new Observation.CollectRequest(target as Entity);
                try
                {
                    if (!await ExpressionEngine.IsTrueAsync(target, expression, this, scope, request).NoSync())
                        Err($"Assertion failed:{Environment.NewLine}  '{expression}' within '{this}'", scope, request);
                }
                catch (Exception ex)
                {
                    Err($"Cannot evaluate assertion:{Environment.NewLine}  {ex.Message}", scope, request);
                }
            }
        }

        // Retries every queued link with deferral off, so a handle that is still unmapped is used
        // as written; each unresolved link or failed assignment becomes an error at its own source
        // line, and the queue is emptied afterwards.
        async Task ResolveLateLinksAsync()
        {
            foreach (var (c, p, l, v) in lateLinks)
            {
                // try again
                var entry = await ResolveEntityAsync(v).NoSync();
                if ( entry == null )
                {
                    parsingIssues.Add(Issue.Error($"line: {l}. Could not resolve '{v}' as a link for {c}.{p}.", sourceItem));
                    failure = true;
                }
                else
                {
                    var e = SetValueCapturingError(c, p, entry);
                    if ( e != null )
                    {
                        parsingIssues.Add(Issue.Error($"line: {l}. Could not set {c}.{p} = {entry}. {e.Message}", sourceItem));
                        failure = true;
                    }
                }
            }
            lateLinks.Clear();
        }

        // a numeric segment is a local handle of this file; one not (yet) mapped is taken as it is, unless deferred to the late links
        async Task<Entity> ResolveEntityAsync(Str value, bool deferUnmappedHandles = false)
        {
            var tokens = value.Split(PathScanModes, '\\').ToArray();
            var sb = new StringBuilder("@Items\\" + deployment.Identity);
            for (int i = 0; i < tokens.Length; i++)
            {
                sb.Append('\\');
                if (tokens[i][0] == '#')
                    sb.AppendStr(new Str(tokens[i], 1));
                else if (uint.TryParse((string)tokens[i], CultureInfo.InvariantCulture, out uint localDataSetHandle))
                {
                    if (localToNewHandleMap.TryGetValue(localDataSetHandle, out uint mappedHandle))
                        sb.Append(mappedHandle);
                    else if (deferUnmappedHandles)
                        return null;
                    else
                        sb.AppendStr(tokens[i]);
                }
                else
                    sb.AppendStr(tokens[i]);
            }
            return await (new Link(sb.ToString())).LookupItemAsync(this.tx).NoSync() as Entity;
        }

        // Sets one template entry on owner, where the layout is a field name or a name followed by
        // a braced layout for a class-typed field. A blank value sets nothing and counts as
        // success. False means an error has already been recorded and the caller stops the record.
        async Task<bool> SetFieldValueAsync(IComplex owner, Str layout, Str value)
        {
            if (value.IsNullOrWhitespace)
                return true;
            int x = layout.IndexOf('{');
            Str name = x < 0 ? layout : new Str(layout, 0, x);
            Field field = await owner.ComplexModel.GetFieldAsync((string)name).NoSync();
            if (field is ClassField classField)
            {
                // The braces of the layout and the first and last characters of the value are cut
                // off: layout "addr{street;zip}" with value "{Main;12}" pairs street with Main and
                // zip with 12.
                var names = new Str(layout, x + 1, layout.Length - x - 2).Split(TemplateScanModes, ';').ToArray();
                var values = new Str(value, 1, value.Length - 2).Split(ValueScanModes, ';').ToArray();
                if (values.Length != names.Length)
                {
                    Err(
                        $"Count of values ({values.Length}) does not match " +
                        $"template count ({names.Length}) when parsing {value} " +
                        $"for {layout}.");
                    return false;
                }
                // The class value is built as a separate instance, filled recursively, and only
                // then assigned to the owner's field.
                var instance = await Instance.CreateAsync(classField.Class, owner.GetFront()).NoSync();
                for (int i = 0; i < names.Length; i++)
                {
                    // Empty values leave the sub-field untouched.
                    if (!string.IsNullOrEmpty((string)values[i])
                        && !await SetFieldValueAsync(instance, names[i], values[i]).NoSync())
                        return false;
                }
                var exception = SetValueCapturingError(owner, field.Name, instance);
                if (exception != null)
                {
                    Err($"Could not set {owner}.{field.Name} = {value} because {exception.Message}");
                    return false;
                }
                for (int i = 0; i < lateLinks.Count; i++) // the owner holds a copy of the instance
                    if (lateLinks[i].owner == instance)
                        lateLinks[i] = lateLinks[i] with { owner = owner[field.Name] as IComplex };
            }
            else if (field is LinkField)
            {
                // An unmapped local handle yields null here, and the assignment is queued so that
                // a record appearing later in the file can still supply the handle.
                var entry = await ResolveEntityAsync(value, deferUnmappedHandles: true).NoSync();
                if ( entry == null )
                    lateLinks.Add((owner, (string)layout, lineCount, (string)value));
                else
                {
                    var exception = SetValueCapturingError(owner, (string)layout, entry);
                    if ( exception != null )
                    {
                        Err($"Could not set {owner}.{layout} = {entry}. {exception.Message}");
                        return false;
                    }
                }
            }
            else
            {
                // Any other field gets the value as a string and converts it itself; the error
                // message of the failed assignment is kept.
                var exception = SetValueCapturingError(owner, (string)layout, value.ToString());
                if ( exception != null )
                {
                    Err($"Could not set {owner}.{layout} = {value}. {exception.Message}");
                    return false;
                }
            }
            return true;
        }

        // Handles one source line: skips blank and '#' lines, splits the line into indent, token,
        // declaration and right-hand side, closes the constructs the indent leaves, then treats
        // the token as a construct, an attribute or a decoration. Attribute values can continue on
        // more deeply indented lines, which ReadBlockAsync takes from the source directly.
        async Task ProcessLineAsync(string line)
        {
            lineCount++;
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#")) return;
            var current = stack.Peek();
            Match m = lineMatcher.Match(line);
            if (!m.Success)
            {
                Err($"Ill formatted declaration: {line.Trim()}");
                return;
            }
            string indent = m.Groups["indent"].Value;
            string token = m.Groups["token"].Value;
            string declaration = m.Groups["declaration"].Value;
            string rhs = m.Groups["rhs"].Value;
            string comment = m.Groups["comment"].Value;

            // The declaration kind is decided from the untrimmed right-hand side, before rhs is
            // trimmed for later use.
            Declarations decl = declaration.ParseDeclaration(rhs);
            rhs = rhs.Trim();

            // A line closes every open construct whose indent is at least its own: with a dataset
            // at indent 0 and an entity set at 4, a line at indent 0 closes the entity set first
            // and then the dataset.
            while (indent.Length <= current.level)
            {
                // check things that are relevant at closing of a construct.
                var old = stack.Pop();

                switch (old.declaration)
                {
                    case Tokens.constructs.dataset or Tokens.constructs.test or Tokens.constructs.entityset:
                        if (old.declaration is Tokens.constructs.dataset or Tokens.constructs.test)
                            await ResolveLateLinksAsync().NoSync(); // with its own deployment and transaction
                        await RunActionsAsync(on ?? (object)deployment, invariant, scope).NoSync();
                        if (old.declaration == Tokens.constructs.test)
                            await FinishTestAsync(!failure).NoSync();
                        // A test runner commits each dataset that closes without failure and
                        // records the counter so later constructs can use it as basis;
                        // Dictionary.Add throws when a dataset name recurs.
                        if (old.declaration == Tokens.constructs.dataset && !failure && Options.IsTestRunner)
                        {
                            await CommitAsync().NoSync();
                            dataSetToTxMap.Add(old.reference, await tx.GetInSyncWithTxAsync().NoSync());
                        }
                        if (old.declaration is Tokens.constructs.dataset or Tokens.constructs.test)
                        {
                            // The synthesized model belongs to one dataset or test; the next one
                            // creates its own.
                            await this.model.DeleteAsync().NoSync();
                            model = null;
                        }
                        break;
                    case Tokens.constructs.function:
                        currentFunction = null;
                        break;
                    case Tokens.constructs.action:
                        currentAction = null;
                        break;
                    case Tokens.constructs.parameter:
                        currentParameter = null;
                        break;
                }

                current = stack.Peek(); // outer level
            }

            // A construct is an element declaration whose token starts lowercase and names a
            // construct; CanDeclare checks it against the enclosing construct.
            if (decl == Declarations.Element && char.IsLower(token[0]) && Enum.TryParse(token, out Tokens.constructs construct))
            {
                // check that construct can be instantiated here
                if (CanDeclare(construct))
                {
                    // The right-hand side is kept as the construct's reference, which names the
                    // dataset for dataSetToTxMap when it closes.
                    stack.Push((indent.Length, construct, rhs));
                    switch (construct)
                    {
                        case Tokens.constructs.dataset or Tokens.constructs.test:
                            Console.WriteLine($"{construct.ToString().ToUpperInvariant()} {rhs}:");
                            // Failure carries into the new dataset or test only when stoponfailure
                            // is on.
                            var keepFailure = failure & stoponfailure;
                            deployment = null;
                            on = null;
                            failure = keepFailure;
                            scope = new();
                            currentFunction = null;
                            currentAction = null;
                            invariant = null;
                            onConfirm = default;
                            onEmail = onTextShared = null;

                            model = new RunnerModel{IsSynthesized = true, Construct = construct, Name = rhs};
                            await tx.Types.AddAsync(model).NoSync();
                            break;
                        case Tokens.constructs.entityset:
                            Console.WriteLine($"{Indentation.Indent("    ")}{construct} {rhs}");
                            // An entity set starts adding under on until parent: says otherwise.
                            parent = on;
                            entity = null;
                            template = null;
                            break;
                        case Tokens.constructs.function:
                            var function = new Function{Name = rhs};
                            currentFunction = await model.AddAsync(function).NoSync();
                            break;
                        case Tokens.constructs.parameter:
                            // CanDeclare allows parameters only under a function or an action, so
                            // the owner is one of the two.
                            var owner = current.declaration == Tokens.constructs.function ? currentFunction : (Item)currentAction;
                            var parameter = new Parameter{Name = rhs};
                            currentParameter = await owner.AddAsync(parameter).NoSync();
                            break;
                        case Tokens.constructs.action:
                            var action = new ActionModel{Name = rhs};
                            currentAction = await model.AddAsync(action).NoSync();
                            break;
                    }
                }
                else
                    Err($"Cannot declare a(n) {construct} under {current.declaration} {current.reference}");
            }
            else
            {
                // An attribute is a lowercase token naming an attribute, valid only as a property
                // value (token followed by ':'); the switch pairs it with the enclosing construct.
                if (char.IsLower(token[0]) && Enum.TryParse(token, out Tokens.attributes attribute))
                {
                    if (decl == Declarations.PropertyValue)
                    {
                        switch ((current.declaration, attribute))
                        {
                            // basis: must come before deployment: and names a dataset already
                            // closed by the test runner.
                            case (Tokens.constructs.dataset or Tokens.constructs.test, Tokens.attributes.basis):
                                if (deployment != null)
                                {
                                    Err($"Cannot set {Tokens.attributes.basis} after {Tokens.attributes.deployment}.");
                                    break;
                                }
                                if (dataSetToTxMap.TryGetValue(rhs, out uint targetTx))
                                {
                                    // go back to the transaction ending this deployment
                                    Console.WriteLine($"setting {Tokens.constructs.dataset} {rhs} as basis");
                                    await RollBackAsync(targetTx).NoSync();
                                    // After the rollback a previous failure is kept only under
                                    // stoponfailure.
                                    failure = failure && stoponfailure;
                                    // Datasets recorded after the target are forgotten because the
                                    // rollback removed their transactions: with A at 5 and B at 8,
                                    // basis A removes B.
                                    foreach (var item in dataSetToTxMap.Keys.Where(ds => dataSetToTxMap[ds] > targetTx).ToArray())
                                        dataSetToTxMap.Remove(item);
                                }
                                else
                                    Err($"Could not find {Tokens.constructs.dataset} {rhs} to set as basis.");
                                break;
                            case (Tokens.constructs.dataset or Tokens.constructs.test, Tokens.attributes.deployment):
                                await ResolveLateLinksAsync().NoSync(); // against the deployment that they were read in
                                try
                                {
                                    deployment = await tx.GetDeploymentAsync(rhs).NoSync();
                                }
                                catch (Exception ex)
                                {
                                    Err($"Failed to set {nameof(deployment)} to '{rhs}': {ex.Message}");
                                }
                                break;
                            // on: needs a deployment and is tried first as an entity path, then as
                            // an expression evaluated against the current target; parent follows
                            // the new value even when it is null.
                            case (Tokens.constructs.dataset or Tokens.constructs.test, Tokens.attributes.on):
                                if (deployment == null)
                                {
                                    Err($"Must set {Tokens.attributes.deployment} on {current.declaration} {current.reference} " +
                                        $"before {attribute}.");
                                    break;
                                }
                                // After a failure the line is ignored and on keeps its previous
                                // value.
                                if (failure) break;
                                var found = await ResolveEntityAsync(rhs).NoSync();
                                if (found == null)
                                    try
                                    {
                                        found = await ExpressionEngine.EvaluateAsync(this.on ?? (object)deployment, (Str)rhs, null, scope).NoSync() as Entity;
                                    }
                                    catch (Exception ex)
                                    {
                                        Err($"Could not evaluate '{rhs}' to an entity: {ex.Message}");
                                        break;
                                    }
                                on = found;
                                if (on == null)
                                    Err($"Could not evaluate '{rhs}' to an entity.");
                                parent = on;
                                break;
                            case (Tokens.constructs.dataset or Tokens.constructs.test, Tokens.attributes.assert):
                                // assert that evaluations are true and report failing items to issues
                                if (!failure)
                                {
                                    var expectTarget = on ?? (object)deployment;
                                    await RunActionsAsync(expectTarget, await ReadListAsync().NoSync(), scope).NoSync();
                                }
                                else
                                    await ReadListAsync().NoSync();
                                break;
                            case (Tokens.constructs.dataset or Tokens.constructs.test, Tokens.attributes.invariant):
                                invariant = await ReadListAsync().NoSync();
                                break;
                            case (Tokens.constructs.dataset or Tokens.constructs.test, Tokens.attributes.act):
                                // A test commits its pending setup before acting, so the changes
                                // made by the act are separate from it.
                                if (current.declaration == Tokens.constructs.test && !failure)
                                    await CommitAsync("Start-of-act").NoSync();
                                var target = (object)this.on ?? deployment;
                                if (!failure)
                                {
                                    foreach (var expr in await ReadListAsync().NoSync())
                                    {
                                        try
                                        {
                                            // $popsite() is handled here and is never passed to
                                            // ExecutionEngine.
                                            if (expr == popsite)
                                            {
                                                await PopSiteAsync().NoSync();
                                                continue;
                                            }
                                            if (await ExecutionEngine.ActAsync(target, expr, this, scope, Options.DumpValueLevel).NoSync())
                                            {
                                                await CommitAsync($"'{expr}' - autocommit", raiseErr: false).NoSync();
                                                // A commit replaces on with its counterpart in the
                                                // new transaction, so the target is taken again.
                                                target = (object)this.on ?? deployment;
                                            }
                                        }
                                        catch (UserCancelledException)
                                        {
                                            // A cancelled act discards its pending changes by
                                            // moving to a new transaction without committing,
                                            // carrying state over the same way CommitAsync does.
                                            var modelGraph = await tx.DetachGraphAsync(model).NoSync();
                                            try
                                            {
                                                WriteInfo(tx, "  cancelled changes:");
                                                if (Options.StepThroughCommits)
                                                {
                                                    Console.WriteLine("  press Ctrl+C to cancel, or any other key to continue.");
                                                    Console.ReadKey();
                                                }
                                                tx = await tx.Connection.CreateTransactionAsync().NoSync();
                                                await scope.RefreshAsync(tx).NoSync();
                                                if (deployment != null)
                                                    deployment = await Link.To(deployment).LookupItemAsync(tx).NoSync() as Deployment;
                                                if (this.on != null)
                                                    on = await Link.To(this.on).LookupItemAsync(tx).NoSync() as Entity;
                                                if (parent != null)
                                                    parent = await Link.To(parent).LookupItemAsync(tx).NoSync() as Item;
                                                await MoveLateLinksAsync().NoSync();
                                                currentFunction = null;
                                                currentParameter = null;
                                                currentAction = null;
                                                entity = null;
                                                target = (object)this.on ?? deployment;
                                            }
                                            finally
                                            {
                                                model = await tx.AttachGraphAsync<RunnerModel>(modelGraph).NoSync();
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // Any other exception is recorded and the next
                                            // expression still runs.
                                            Err(ex.Message);
                                        }
                                    }
                                    // Invariants are checked against the final target once all
                                    // expressions are done.
                                    await RunActionsAsync(target, invariant, scope).NoSync();
                                }
                                else
                                    await ReadListAsync().NoSync();
                                break;
                            case (Tokens.constructs.dataset or Tokens.constructs.test, Tokens.attributes.onemail):
                                onEmail = (await ReadListAsync().NoSync()).ToArray();
                                break;
                            case (Tokens.constructs.dataset or Tokens.constructs.test, Tokens.attributes.ontextshared):
                                onTextShared = (await ReadListAsync().NoSync()).ToArray();
                                break;
                            case (Tokens.constructs.dataset or Tokens.constructs.test, Tokens.attributes.onconfirm):
                                // All lines together form a single expression, unlike onemail and
                                // ontextshared, which are lists.
                                onConfirm = new Expr((await ReadListAsync().NoSync()).ToArray());
                                break;
                            case (Tokens.constructs.function, Tokens.attributes.expression):
                                // Passing whether an expression existed before means an empty
                                // block is an error only when there was none before.
                                currentFunction.Expression = await ReadExpressionAsync((bool)currentFunction.Expression).NoSync();
                                break;
                            case (Tokens.constructs.parameter, Tokens.attributes.constraint):
                                currentParameter.Constraint = await ReadInstructionAsync((bool)currentParameter.Constraint).NoSync();
                                break;
                            case (Tokens.constructs.action, Tokens.attributes.execution):
                                currentAction.Execution = await ReadExpressionAsync((bool)currentAction.Execution).NoSync();
                                break;
                            case (Tokens.constructs.entityset, Tokens.attributes.parent):
                                if (deployment == null)
                                {
                                    Err($"Must set {Tokens.attributes.deployment} on dataset before {attribute}.");
                                    break;
                                }
                                // parent: resolves a path under the deployment, and a failed
                                // lookup is an error that leaves parent null.
                                this.parent = await ResolveEntityAsync(rhs).NoSync();
                                if (this.parent == null)
                                    Err($"Could not find parent from '{rhs}'.");
                                break;
                            case (Tokens.constructs.entityset, Tokens.attributes.area):
                                if (deployment == null)
                                    Err($"Must set {Tokens.attributes.deployment} on dataset before {attribute}.");
                                else
                                    entity = deployment[rhs].AreaModel;
                                break;
                            case (Tokens.constructs.entityset, Tokens.attributes.entity):
                                if (parent == null)
                                {
                                    Err($"Must set {Tokens.attributes.parent} before {attribute}.");
                                    break;
                                }
                                // The entity model is looked up by name relative to the parent's
                                // item type; an abstract model is reported but kept, so its data
                                // lines are skipped with a warning.
                                entity = await ModelLink.Shallow<EntityModel>(rhs).LookupAsync((Item)parent.ItemType).NoSync();
                                if (entity.IsAbstract)
                                    Err($"Cannot deploy data to {entity}, because it is abstract.");
                                // Every level of the base chain must share its model's parent with
                                // the deployment's site model; otherwise BugException is thrown
                                // and not caught here.
                                for (var level = entity; level != null; level = level.Base)
                                    if (!ReferenceEquals(level.Model.Parent, deployment.SiteModel.Parent))
                                        throw new BugException($"incoherent deployment of {entity}.");
                                break;
                            case (Tokens.constructs.entityset, Tokens.attributes.template):
                                if (entity == null)
                                {
                                    Err($"Must set {Tokens.attributes.entity} or {Tokens.attributes.area} before {attribute}.");
                                    break;
                                }
                                // Each template entry must name an existing field that fits in a
                                // list or is scalar multiline text; rejected entries are reported
                                // and removed.
                                template = new Str(rhs).Split(TemplateScanModes, ';').ToArray();
                                for (int i = 0; i < template.Length; i++)
                                {
                                    int n = template[i].IndexOf('{');
                                    Str name = n < 0 ? template[i] : new Str(template[i], 0, n);
                                    var field = await ((IComplexModel)entity).TryGetFieldAsync((string)name).NoSync();
                                    if (field == null ||
                                        (!field.FitsList && !(field.IsScalar && field is TextField text && text.IsMultiline)))
                                    {
                                        if (field == null)
                                            Err($"{name} is not a field of {entity}.");
                                        else
                                            Err($"Values of {entity}.{name} does not fit in a line of text.");
                                        // The entry is removed and i stepped back so the entry
                                        // that moves into its place is checked too: with [a,b,c]
                                        // and b rejected, the template becomes [a,c] and c is
                                        // checked next at index 1.
                                        template = [.. template.Take(i), .. template.Skip(i + 1)];
                                        i--;
                                    }
                                }
                                break;
                            case (Tokens.constructs.entityset, Tokens.attributes.data):
                                if (template == null)
                                {
                                    Err($"Must set {Tokens.attributes.template} before {attribute}.");
                                    break;
                                }
                                // Shared by all lines of the block, so an assignment line with '='
                                // applies to the record read before it.
                                Entity entry = null;
                                await ReadBlockAsync(async item =>
                                {
                                    // A line without '=' is a record with values in template
                                    // order; a line with '=' assigns one property of the last
                                    // record.
                                    int separator = item.IndexOf('=');
                                    if (separator < 0)
                                    {
                                        if (entity.IsAbstract)
                                        {
                                            Warn($"Skipping line because {entity} is abstract.");
                                            return true; // abstract entities cannot be instantiated.
                                        }
                                        var values = new Str(item).Split(ValueScanModes, ';').ToList();
                                        // An area gives the deployment's existing area entity, a
                                        // multiple entity a new unattached one, and a single
                                        // entity the parent's existing child of that name.
                                        entry = entity is AreaModel area ?
                                            deployment[area.Name] : entity.IsMultiple ?
                                                Entity.New(entity) :
                                                await parent.GetAsync<Entity>(entity.Name).NoSync();
                                        uint? localDataSetHandle = null;
                                        if (entity.IdentifiesByHandle)
                                        {
                                            // first value is not a field, but rather a handle of new entity
                                            localDataSetHandle = uint.Parse((string)values[0]);
                                            values.RemoveAt(0);
                                        }
                                        if (values.Count != template.Length)
                                        {
                                            Err($"Count of values ({values.Count}) does not match " +
                                                $"template count ({template.Length}).");
                                            return false;
                                        }
                                        for (int i = 0; i < template.Length; i++)
                                        {
                                            if (values[i].IsNullOrWhitespace) continue;
                                            if (!await SetFieldValueAsync(entry, template[i], values[i]).NoSync())
                                                return false;
                                        }
                                        // Only a newly created entity has no parent yet; an
                                        // existing area or child is updated in place.
                                        if (entry.Parent == null)
                                        { // not yet added to container
                                            try
                                            {
                                                if (entity.IsMultiple)
                                                {
                                                    var collection = await ((Entity)parent).GetEntityParentAsync(entity).NoSync();
                                                    if (collection is IEntityCollection)
                                                        await collection.AddAsync(entry).NoSync();
                                                    else
                                                        throw new BugException($"{collection} under {parent} is not an " + "entity collection as expected.");
                                                }
                                                else
                                                {
                                                    await parent.AddAsync(entry).NoSync();
                                                }
                                                await entry.InitializeAsync().NoSync();
                                                // From here on, link values that name this source
                                                // handle resolve to the entity's real handle.
                                                if (localDataSetHandle.HasValue)
                                                    localToNewHandleMap[localDataSetHandle.Value] = entry.Handle.Value;
                                            }
                                            catch (Exception ex)
                                            {
                                                Err($"Could not initialize {entry}: {ex.Message}");
                                            }
                                        }
                                    }
                                    else // single property assignment rather than record assumption
                                    {
                                        var complexProperty = item[..separator].Trim();
                                        string simpleValue = item[(separator + 1)..];
                                        if (!string.IsNullOrWhiteSpace(simpleValue))
                                        {
                                            simpleValue = simpleValue.Trim();
                                            var problem = SetValueCapturingError(entry, complexProperty, simpleValue);
                                            if (problem != null)
                                                Err($"Could not set {entry}.{complexProperty} = {simpleValue} because {problem.Message}");
                                        }
                                        else // behave like multiline
                                        {
                                            // An empty value after '=' continues on the following
                                            // lines, which must be indented deeper than the
                                            // property name. ReadBlockAsync has just assigned line
                                            // to this data line, so its position gives that
                                            // column, and rhs is cleared so the data line is not
                                            // read as the first value line.
                                            var lines = new List<string>();
                                            var indentBefore = indent;
                                            var newIndent = line.IndexOf(complexProperty);
                                            indent = "".PadRight(newIndent);
                                            rhs = null; // the record on the data: line is not part of this value
                                            await ReadBlockAsync(blockLine =>
                                            {
                                                lines.Add(blockLine.Trim());
                                                return Task.FromResult(true);
                                            }).NoSync();
                                            indent = indentBefore;
                                            // No lines set null, one line sets that line, and
                                            // several lines are joined with newlines, which only a
                                            // multiline text field accepts.
                                            if (lines.Count < 2)
                                            {
                                                simpleValue = lines.Count > 0 ? lines[0] : null;
                                                Exception problem = SetValueCapturingError(entry, complexProperty, simpleValue);
                                                if (problem != null)
                                                    Err($"Could not set {entry}.{complexProperty} = {simpleValue} because {problem.Message}");
                                            }
                                            else
                                            {
                                                var textField = ((IComplexModel)entity).TryGetField(complexProperty) as TextField;
                                                if (textField == null || !textField.IsMultiline)
                                                    Err($"{entity}.{complexProperty} is not a multiline text field.");
                                                else
                                                {
                                                    simpleValue = string.Join(Environment.NewLine, lines);
                                                    Exception problem = SetValueCapturingError(entry, complexProperty, simpleValue);
                                                    if (problem != null)
                                                        Err($"Could not set {entry}.{complexProperty} = {simpleValue} because {problem.Message}");
                                                }
                                            }
                                        }
                                    }
                                    return true;
                                }).NoSync();
                                break;
                            // Any other pairing of construct and attribute is reported and
                            // ignored.
                            case (_, _):
                                Err($"{current.declaration} does not support setting {attribute}");
                                break;
                        }
                    }
                    else
                        Err($"Expected attribute declaration (:)");
                }
                else if (char.IsLower(token[0]) && Enum.TryParse(token, out Tokens.decorations decoration))
                {
                    // Decorations are accepted only directly under a test.
                    if (current.declaration == Tokens.constructs.test)
                    {
                        switch (decoration)
                        {
                            case Tokens.decorations.keeptestbranchonsuccess:
                                KeepTestBranchOnSuccess = true;
                                return;
                            case Tokens.decorations.stoponfailure:
                                stoponfailure = true;
                                return;
                        }
                    }
                    Err($"{current.declaration} does not support setting {decoration}");
                }
                else
                    Err($"Unexpected token: {token}");

                // Reads the attribute's lines and splits them into ';'-separated entries, keeping
                // separators inside scopes and quotes.
                async Task<IEnumerable<Str>> ReadListAsync()
                {
                    return (await ReadLinesAsync().NoSync()).Reduce(true).Split(ListScanModes, ';');
                }

                // Reads the attribute's lines as one expression and reports an empty expression
                // (when none existed before) or a '~' in its body; the expression is returned even
                // when it is reported.
                async Task<Expr> ReadExpressionAsync(bool previouslyNonEmpty)
                {
                    var lines = await ReadLinesAsync();
                    var expr = new Expr(lines);
                    if (!(bool)expr && !previouslyNonEmpty)
                        Err("Empty expression");
                    else if (expr.Body.IndexOf('~') >= 0)
                        Err("Invalid expression");
                    return new Expr(lines);
                }

                // Like ReadExpressionAsync, but it also reports a '~' in the instruction part.
                async Task<ExprI> ReadInstructionAsync(bool previouslyNonEmpty)
                {
                    var lines = await ReadLinesAsync();
                    var expr = new ExprI(lines);
                    if (!(bool)expr && !previouslyNonEmpty)
                        Err("Empty expression");
                    else if (expr.Body.IndexOf('~') >= 0)
                        Err("Invalid expression");
                    if (expr.Instruction.IndexOf('~') >= 0)
                        Err("Invalid instruction");
                    return new ExprI(lines);
                }

                // Collects the right-hand side and its continuation lines, each trimmed, in source
                // order.
                async Task<Str[]> ReadLinesAsync()
                {
                    List<Str> lines = [];
                    await ReadBlockAsync(part =>
                    {
                        lines.Add(new Str(part).Trim());
                        return Task.FromResult(true);
                    }).NoSync();
                    return lines.ToArray();
                }

                // Feeds the right-hand side, when not blank, and then each following line that
                // starts with at least one more space than the current indent to takeAsync. Text
                // from the first '#' on is dropped and lines left empty are skipped, and a false
                // result is reported as an error without stopping the block. With indent "" any
                // line starting with a space continues the block; the first line that does not is
                // left in the source for the main loop.
                async Task ReadBlockAsync(Func<string, Task<bool>> takeAsync)
                {
                    if (!string.IsNullOrWhiteSpace(rhs) && !await takeAsync(rhs).NoSync())
                    {
                        Err($"'{rhs}' is not a valid {attribute} expression");
                    }
                    while (!source.IsCompleted && PeekSourceLine(source)?.StartsWith("".PadRight(indent.Length + 1)) == true)
                    {
                        line = await TakeSourceLineAsync(sourceName, source).NoSync();
                        // Lines taken here never pass through ProcessLineAsync, so the count is
                        // kept in step here.
                        lineCount++;
                        // trim and remove comments.
                        string thisLine = line;
                        int x = thisLine.IndexOf('#');
                        if (x >= 0) thisLine = thisLine[..x];
                        thisLine = thisLine.Trim();
                        if (string.IsNullOrEmpty(thisLine) || thisLine.StartsWith("#")) continue;
                        if (!await takeAsync(thisLine).NoSync())
                        {
                            Err($"'{line.Trim()}' is not a valid {attribute} line");
                        }
                    }
                }
            }

            // Datasets and tests sit at the root (tests only for a test runner); entity sets,
            // functions and actions sit directly under them; parameters sit under a function or
            // action; nothing else can be declared.
            bool CanDeclare(Tokens.constructs declared) => declared switch
            {
                Tokens.constructs.dataset => current.declaration == Tokens.constructs.root,
                Tokens.constructs.test => current.declaration == Tokens.constructs.root && Options.IsTestRunner,
                Tokens.constructs.entityset or
                Tokens.constructs.function or
                Tokens.constructs.action => current.declaration is Tokens.constructs.dataset or Tokens.constructs.test,
                Tokens.constructs.parameter => current.declaration is Tokens.constructs.function or Tokens.constructs.action,
                _ => false,
            };
        }
        #endregion Support methods
    }

    /// <summary>
    /// Adds the scope's values and the observations collected during evaluation to the message, at
    /// the configured dump level.
    /// </summary>
    void Err(string message, Scope scope, Observation.CollectRequest request)
    {
        Err(ExecutionEngine.FormatError(message, scope, request, Options.DumpValueLevel));
    }

    #region IComplex conversions
    IComplex IComplexFront.Owner => this;
    #endregion IComplex conversions
    /// <summary>
    /// Assigns through the owner's indexer and returns the exception instead of throwing it, so
    /// callers can report it with the owner, field and value.
    /// </summary>
    internal static Exception SetValueCapturingError(IComplex owner, string fieldName, object value)
    {
        try
        {
            owner[fieldName] = value;
            return null;
        }
        catch (Exception ex)
        {
            return ex;
        }
    }
    /// <summary>
    /// The runner acts as a synthesized complex whose model is the current RunnerModel; it has no
    /// values, reading any field gives null, and realizing, setting, cloning and ownership are not
    /// available.
    /// </summary>
    bool IComplex.IsSynthesized => true;
    void IComplex.Realize() => throw new NotSupportedException();
    IComplexModel IComplex.ComplexModel => (this.model);
    IDictionary<string, object> IComplex.Values => null;
    object IComplex.this[string fieldName] { get => null; set => throw new NotSupportedException(); }
    IComplex IComplex.Clone() => throw new NotSupportedException();
    Ownership? IComplex.Ownership => null;

    #region Types
    /// <summary>
    /// Thrown by the confirm and cancel handlers and caught in the act loop, where it discards the
    /// pending changes instead of recording an error.
    /// </summary>
    class UserCancelledException : ApplicationException
    {
        public UserCancelledException() {}
    }
    #endregion Types
    /// <summary>
    /// Registers once that a RunnerModel complex maps to the Runner type; every other complex gets
    /// null from this map.
    /// </summary>
    static Runner()
    {
        DataExtensions.RegisterComplexTypeMap(new ComplexTypeMap(complex
            => complex is RunnerModel ? typeof(Runner) : null));
    }
}
