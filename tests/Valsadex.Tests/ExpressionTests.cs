using Valsadex.NonAsyncApi;

namespace Valsadex.Tests;

/// <summary>
/// The expression evaluator (<see cref="ExpressionEngine.EvaluateAsync(object, Str, IComplexFront, Scope, Observation.Request, IComplexModel)"/>)
/// and the statements (<see cref="ExecutionEngine.ActAsync"/>), in process, grouped by rule. Entities live in a local site made with the
/// program's own classes: a "Shop" site model deployed once, with two customers and two orders; each test reads it in a new transaction
/// that it never commits.
/// </summary>
public class ExpressionTests
{
    static ExpressionTests() =>
        // Local sites are kept under one root per process: share the data home that SiteTests sets up.
        SiteTests.Host();

    private static readonly Lazy<Task<Moniker>> Shop = new(CreateShopAsync);

    private static async Task<Moniker> CreateShopAsync()
    {
        var moniker = LocalFolder.GetTestMoniker("expressions-" + Guid.NewGuid().ToString("N"));
        await moniker.CreateAsync("Expression tests", Guid.Empty);
        using var connection = moniker.Connect();
        using var tx = connection.CreateTx();
        var site = await tx.Items.AddAsync(new SiteModel { Name = "Shop", Origin = "valsadex.test/expressions" });
        var address = await site.AddAsync(new ClassModel { Name = "Address" });
        await address.AddAsync(new TextField { Name = "City" });
        var sales = await site.AddAsync(new AreaModel { Name = "Sales" });
        var customer = await sales.AddAsync(new EntityModel { Name = "Customer", CollectionName = "Customers", IdentityFieldName = "Code" });
        await customer.AddAsync(new TextField { Name = "Code" });
        await customer.AddAsync(new TextField { Name = "Name", Constraint = (Str)"Name.isnonwhitespace()" });
        await customer.AddAsync(new BooleanField { Name = "Active" });
        await customer.AddAsync(new ClassField { Name = "PostalAddress", Class = address });
        await customer.AddAsync(new Function { Name = "Label", Expression = (Str)"join(\" - \", Code, Name)" });
        await customer.AddAsync(new ActionModel { Name = "Activate", AutoCommit = true, Execution = (Str)"Active = true; Name = Name | \"!\"" });
        var order = await sales.AddAsync(new EntityModel { Name = "Order", CollectionName = "Orders" });
        await order.AddAsync(new LinkField { Name = "Customer", EntityName = "Customer" });
        await order.AddAsync(new IntegerField { Name = "Quantity", Constraint = (Str)"Quantity > 0" });
        await order.AddAsync(new DecimalField { Name = "UnitPrice" });
        await order.AddAsync(new DateField { Name = "Placed" });
        await order.AddAsync(new DecimalField { Name = "Total", Expression = (Str)"Quantity * UnitPrice" });
        var split = await sales.AddAsync(new EntityModel { Name = "Split", CollectionName = "Splits", Invariant = (Str)"A + B = 10" });
        await split.AddAsync(new IntegerField { Name = "A" });
        await split.AddAsync(new IntegerField { Name = "B" });
        var area = (await tx.DeployAsync(site))["Sales"];
        var ann = await area.CreateAsync("Customer", ("Code", "C1"), ("Name", "Ann"), ("Active", true));
        ann.SetValue("PostalAddress", Instance.New(((ClassField)ann.EntityModel.GetField("PostalAddress")).Class, ("City", "Gent")));
        var bob = await area.CreateAsync("Customer", ("Code", "C2"), ("Name", "Bob"), ("Active", false));
        await area.CreateAsync("Order", ("Customer", ann), ("Quantity", 2), ("UnitPrice", 19.95m), ("Placed", new DateOnly(2024, 3, 1)));
        await area.CreateAsync("Order", ("Customer", bob), ("Quantity", 1), ("UnitPrice", 9.50m), ("Placed", new DateOnly(2024, 3, 2)));
        await tx.CommitAsync();
        return moniker;
    }

    /// <summary>Opens a new transaction on the shop and returns its area Sales.</summary>
    private static async Task<(Transaction, Area)> OpenSalesAsync()
    {
        var tx = (await Shop.Value).Connect().CreateTx();
        return (tx, (await tx.GetDeploymentAsync("valsadex.test/expressions:Shop"))["Sales"]);
    }

    static Task<object> EvalAsync(string expression, object target = null, Scope scope = null) =>
        ExpressionEngine.EvaluateAsync(target, expression, null, scope ?? new Scope());

    static object Eval(string expression, object target = null, Scope scope = null) => EvalAsync(expression, target, scope).Result;

    static string Fails(string expression, object target = null) =>
        Assert.ThrowsAny<Exception>(() => EvalAsync(expression, target).GetAwaiter().GetResult()).Message;

    [Fact]
    public void OperatorsBindByPrecedence()
    {
        Assert.Equal(7, Eval("1 + 2 * 3"));
        Assert.Equal(9, Eval("(1 + 2) * 3"));
        Assert.Equal(-5, Eval("-2 * 3 + 1"));
        Assert.Equal(true, Eval("1 + 1 = 2 and not 2 < 1"));
        Assert.Equal(true, Eval("1 = 2 or 3 > 2 and 2 ≥ 2"));
        Assert.Equal("a bc", Eval("\"a\" ∥ \"b\" | \"c\""));
        Assert.Equal(true, Eval("2 + 1 in list(1, 3)"));
        Assert.Equal(new object[] { 1, 2, 3 }, Eval("1; 2..3"));
        Assert.Equal("big", Eval("if 5 > 3 then \"big\" else \"small\""));
        Assert.Equal(2, Eval("if 1 > 3 then 1 else if 2 > 1 then 2 else 3"));
        Assert.Equal(true, Eval("true xor false"));
    }

    [Fact]
    public void DivisionStaysExactWhenItCan()
    {
        Assert.Equal(3, Eval("6 / 2"));
        Assert.Equal(2.5m, Eval("5 / 2"));
        Assert.IsType<double>(Eval("1 / 3"));
        Assert.Equal(19.9m, Eval("2 * 9.95"));
        Assert.Contains("by zero", Fails("1 / 0"));
    }

    [Fact]
    public void NilPropagatesAndCoalesces()
    {
        Assert.Null(Eval("nil"));
        Assert.Null(Eval("nil + 1"));
        Assert.Equal(5, Eval("nil else 5"));
        Assert.Equal(1, Eval("1 else 5"));
        Assert.Equal(true, Eval("nil = nil"));
        Assert.Equal(false, Eval("nil = 0"));
        Assert.Equal(false, Eval("nil and 1 / 0"));
        Assert.Equal(true, Eval("nil is nil"));
    }

    [Fact]
    public void LiteralsAndErrorsNameTheirPlace()
    {
        Assert.Equal("a \"b\"", Eval("\"a \\\"b\\\"\"").ToString().Replace("\\", ""));
        Assert.Equal('c', Eval("'c'"));
        Assert.Equal(new DateOnly(2024, 3, 1), Eval("2024-03-01"));
        Assert.Equal(new DateOnly(2024, 3, 1), Eval("date(2024-03-01)"));
        Assert.Contains("'1 +'", Fails("1 + "));
        Assert.Contains("Unexpected ')'", Fails("1 + 2)"));
        Assert.Contains("'Nothing' is not defined", Fails("1 + Nothing"));
        Assert.StartsWith("Too bad in 'fail(\"Too bad\")'", Fails("fail(\"Too bad\")"));
    }

    [Fact]
    public void TextDateAndMathFunctions()
    {
        Assert.Equal(5, Eval("\"hello\".length()"));
        Assert.Equal("HELLO", Eval("\"hello\".uppercase()"));
        Assert.Equal(true, Eval("\"a@b.nl\".isemail()"));
        Assert.Equal("he", Eval("\"hello\".trim(2)"));
        Assert.Equal("hexxo", Eval("\"hello\".replace(\"l\", \"x\")"));
        Assert.Equal(false, Eval("\"  \".isnonwhitespace()"));
        Assert.Equal(2, Eval("\"two words\".aswords().count()"));
        Assert.Equal(new DateOnly(2024, 3, 31), Eval("2024-03-05.monthend()"));
        Assert.Equal(new DateOnly(2024, 4, 4), Eval("date(2024-03-05).adddays(30)"));
        Assert.Equal(2024, Eval("2024-03-05.year()"));
        Assert.Equal(new DateOnly(2024, 3, 6), Eval("2024-03-05 + 1"));
        Assert.Equal(3.0, Eval("sqrt(9)"));
        Assert.Equal(3.0m, Eval("floor(3.7)"));
        Assert.Equal(2, Eval("min(2, 3)"));
        Assert.Equal("x - y", Eval("join(\" - \", \"x\", nil, \"y\")"));
        Assert.Equal("two", Eval("case(2, 1: \"one\", 2: \"two\", default: \"many\")"));
    }

    [Fact]
    public void ListFunctionsEvaluateTheirArgumentPerElement()
    {
        Assert.Equal(6, Eval("list(1, 2, 3).sum()"));
        Assert.Equal(0, Eval("list().sum()"));
        Assert.Equal(2.5m, Eval("list(1, 2, 3, 4).avg()"));
        Assert.Equal(3, Eval("list(3, 1, 2).max()"));
        Assert.Equal(2, Eval("list(3, 1, 2).median()"));
        Assert.Equal(2, Eval("list(\"a\", \"bb\", \"cc\").where(length() > 1).count()"));
        Assert.Equal(new object[] { "b", "cc" }, Eval("list(\"a\", \"b\", \"cc\").where(length() > 1 or uppercase() = \"B\")"));
        Assert.Equal(true, Eval("list(1, 2).any()"));
        Assert.Equal(false, Eval("list(1, 2).all(length() = 2)"));
        Assert.Equal(3, Eval("list(1, 2, 3).last()"));
        Assert.Equal(new object[] { "cc", "a", "b" }, Eval("list(\"a\", \"cc\", \"b\").orderbydescending(length())"));
        Assert.Equal(new object[] { 3, 2 }, Eval("list(1, 2, 3).reverse().take(2)"));
        Assert.Equal(new object[] { "A", "B" }, Eval("list(\"a\", \"b\").select(uppercase())"));
        Assert.Equal(2, Eval("list(1, 2, 3)[2]"));
    }

    [Fact]
    public async Task PathsReadFieldsLinksChildrenAndFunctions()
    {
        var (tx, sales) = await OpenSalesAsync();
        using var _ = tx;
        var order = (Entity)await EvalAsync("Orders.where(Quantity = 2).single()", sales);
        Assert.Equal(39.90m, await EvalAsync("Total", order));
        Assert.Equal(true, await EvalAsync("Total = Quantity * UnitPrice", order));
        Assert.Equal("Ann ordered 2", await EvalAsync("Customer.Name ∥ \"ordered\" ∥ Quantity", order));
        Assert.Equal("C1 - Ann", await EvalAsync("Customer.Label()", order));
        Assert.Equal(true, await EvalAsync("Customer is Customer and not (Customer is Order)", order));
        Assert.Equal(2, await EvalAsync("Sales.Customers.count()", order));
        Assert.Equal(2, await EvalAsync("Sales.Orders.count()", sales.GetDeployment()));
        Assert.Equal(new object[] { "Ann", "Bob" }, await EvalAsync("Orders.Customer.Name", sales));
        Assert.Equal(new object[] { "C1 - Ann", "C2 - Bob" }, await EvalAsync("Customers.Label", sales));
        Assert.Equal("Bob", await EvalAsync("Customers.find(\"C2\").Name", sales));
        Assert.Equal("C2", await EvalAsync("Customers[2].Code", sales));
        Assert.Equal(new DateOnly(2024, 3, 4), await EvalAsync("Placed.adddays(3)", order));
        Assert.Equal("Sales", await EvalAsync("$identity", sales));
        Assert.Equal("Gent", await EvalAsync("Customer.PostalAddress.City", order));
        Assert.Equal(3, await EvalAsync("extra + 1", order, new Scope().SetNamedValue("extra", 2)));
    }

    [Fact]
    public async Task ListFunctionsAggregateOverCollections()
    {
        var (tx, sales) = await OpenSalesAsync();
        using var _ = tx;
        Assert.Equal(2, await EvalAsync("Customers.count()", sales));
        Assert.Equal(1, await EvalAsync("Customers.where(Active).count()", sales));
        Assert.Equal(3, await EvalAsync("Orders.sum(Quantity)", sales));
        Assert.Equal(49.40m, await EvalAsync("Orders.sum(Total)", sales));
        Assert.Equal(24.70m, await EvalAsync("Orders.avg(Total)", sales));
        Assert.Equal(new DateOnly(2024, 3, 2), await EvalAsync("Orders.max(Placed)", sales));
        Assert.Equal(9.50m, await EvalAsync("Orders.orderby(Total).first().Total", sales));
        Assert.Equal(39.90m, await EvalAsync("Orders.where(Customer.Active).single().Total", sales));
        Assert.Equal(true, await EvalAsync("Orders.all(Quantity > 0) and not Orders.any(Quantity > 2)", sales));
    }

    [Fact]
    public async Task ObservationRecordsTheValuesAndChildrenRead()
    {
        var (tx, sales) = await OpenSalesAsync();
        using var _ = tx;
        var request = new Observation.CollectRequest(sales);
        Assert.Equal(false, await ExpressionEngine.EvaluateAsync(sales, "Customers.count() = 5", null, new Scope(), request));
        Assert.Contains("Sales:Sales: { Customers[2] }", ExecutionEngine.FormatError("failed", new Scope(), request, 1));
        var order = (Entity)await EvalAsync("Orders.where(Quantity = 2).single()", sales);
        request = new Observation.CollectRequest(order);
        Assert.Equal(false, await ExpressionEngine.EvaluateAsync(order, "Total > 100 or Customer.Name = \"x\"", null, new Scope(), request));
        var dump = ExecutionEngine.FormatError("failed", new Scope(), request, 2);
        Assert.Contains("{ Quantity:2;UnitPrice:19.95;Total:39.90;Customer:C1 }", dump);
        Assert.Contains("Customer:C1: { Name:Ann }", dump);
        Assert.DoesNotContain("Customer:C1", ExecutionEngine.FormatError("failed", new Scope(), request, 0));
    }

    [Fact]
    public async Task SolvingForAnInvariantSetsTheOtherOperand()
    {
        var (tx, sales) = await OpenSalesAsync();
        using var _ = tx;
        var split = await sales.CreateAsync("Split");
        await ExecutionEngine.ActAsync(split, "A = 3", null, new Scope());
        Assert.Equal(7, split.GetValue("B"));
        await ExecutionEngine.ActAsync(split, "B = 4", null, new Scope());
        Assert.Equal(6, split.GetValue("A"));
    }

    [Fact]
    public async Task StatementsAssignCreateAndBranch()
    {
        var (tx, sales) = await OpenSalesAsync();
        using var _ = tx;
        var scope = new Scope();
        Assert.False(await ExecutionEngine.ActAsync(sales, "getoradd(Customer: \"C9\", Name: \"Dana\", Active: true); n = Customers.count()", null, scope));
        Assert.True(scope.TryGetNamedValue("n", out var n) && n is 3);
        var order = (Entity)await EvalAsync("Orders.where(Quantity = 2).single()", sales);
        await ExecutionEngine.ActAsync(order, "Quantity = 4; UnitPrice = 2; Customer = Sales.Customers.find(\"C2\")", null, new Scope());
        Assert.Equal(8m, await EvalAsync("Total", order));
        Assert.Equal("C2", await EvalAsync("Customer.Code", order));
        await ExecutionEngine.ActAsync(sales, "if Customers.count() > 2 then Customers.find(\"C1\").Name = \"Big\" else Customers.find(\"C1\").Name = \"Small\"", null, new Scope());
        scope = new Scope().SetNamedValue("n", 0);
        await ExecutionEngine.ActAsync(sales, "foreach c in Customers do (c.Active = false; c.set(Code: c.Code | \"x\"); n = n + 1)", null, scope);
        Assert.True(scope.TryGetNamedValue("n", out n) && n is 3);
        Assert.Equal("Big", await EvalAsync("Customers.find(\"C1x\").Name", sales));
        var big = (Entity)await EvalAsync("Customers.find(\"C1x\")", sales);
        await ExecutionEngine.ActAsync(big, "Name = Name.trim(2)", null, new Scope());
        Assert.Equal("Bi", big.Values["Name"]);
        Assert.Equal(0, await EvalAsync("Customers.where(Active).count()", sales));
        Assert.Contains("Quantity does not fulfill constraint 'Quantity > 0'",
            (await Assert.ThrowsAnyAsync<ArgumentException>(() => ExecutionEngine.ActAsync(order, "Quantity = 0", null, new Scope()))).Message);
        Assert.False(await ExecutionEngine.ActAsync(sales, "assertfailure fail(\"boom\")", null, new Scope()));
        await Assert.ThrowsAsync<ExecutionEngine.FailureException>(() => ExecutionEngine.ActAsync(sales, "assertfailure x = 1", null, new Scope()));
    }

    [Fact]
    public async Task StatementsCallActionsAndHooks()
    {
        var (tx, sales) = await OpenSalesAsync();
        using var _ = tx;
        Assert.True(await ExecutionEngine.ActAsync(sales, "Customers.find(\"C2\").Activate()", null, new Scope()));
        Assert.Equal("true Bob!", await EvalAsync("Customers.find(\"C2\").Active ∥ Customers.find(\"C2\").Name", sales));
        List<string> calls = [];
        var (confirm, email, cancel) = (ExecutionEngine.ConfirmAsync, ExecutionEngine.SendEmailAsync, ExecutionEngine.CancelAsync);
        try
        {
            ExecutionEngine.ConfirmAsync = (title, message, accept, no) => { calls.Add($"{title}|{message}|{accept}|{no}"); return Task.CompletedTask; };
            ExecutionEngine.SendEmailAsync = (from, to, name, subject, body) => { calls.Add($"{from}|{to}|{name}|{subject}|{body}"); return Task.CompletedTask; };
            ExecutionEngine.CancelAsync = () => throw new OperationCanceledException("cancelled");
            await ExecutionEngine.ActAsync(sales, "confirm(\"Sure?\", message: \"Go\", accept: \"Yes\", cancel: \"No\"); " +
                "email(\"shop@x.nl\", \"ann@x.nl\", Customers.find(\"C1\").Name, \"Hi\", \"Hello\")", null, new Scope());
            Assert.Equal(["Sure?|Go|Yes|No", "shop@x.nl|ann@x.nl|Ann|Hi|Hello"], calls);
            await Assert.ThrowsAsync<OperationCanceledException>(() => ExecutionEngine.ActAsync(sales, "cancel()", null, new Scope()));
        }
        finally
        {
            (ExecutionEngine.ConfirmAsync, ExecutionEngine.SendEmailAsync, ExecutionEngine.CancelAsync) = (confirm, email, cancel);
        }
    }

    [Fact]
    public void TimesAreOfThePrimitiveTimeAndAggregate()
    {
        Assert.Equal(TimeSpan.FromMinutes(90), Eval("list(time(00:45:00), time(01:30:00)).max()"));
        Assert.Equal(TimeSpan.FromMinutes(45), Eval("list(time(00:45:00), time(01:30:00)).min()"));
        Assert.Equal(true, Eval("time(00:45:00) is time"));
    }

    [Fact]
    public async Task LinkChoicesMeetTheFilters()
    {
        var (tx, sales) = await OpenSalesAsync();
        using var _ = tx;
        var customer = ((Entity)await EvalAsync("Customers.find(\"C1\")", sales)).EntityModel;
        var code = new IdentitySpecification(["Code"]);
        var active = new Filter(FilterOperator.All, [new FilterMember((Str)"Active", Str.Null, true)]);
        var choices = await tx.Items.ChooseLinksOfAllMultiplesAsync([customer], code, [active, new Filter(FilterOperator.Any)], Observation.PossiblyDefaulted, true);
        Assert.Equal(["C1"], choices.Select(c => c.SafeGet("Code")));
        Assert.Null(await tx.Items.ChooseLinksOfAllMultiplesAsync([customer], code,
            [new Filter(FilterOperator.Any, [new FilterMember((Str)"Code", Str.Null, "C9")])], Observation.PossiblyDefaulted, true));
    }

    [Fact]
    public async Task AQueryFiltersItsAnyCheckAndTakesItsTopAndBottomCounts()
    {
        var (tx, sales) = await OpenSalesAsync();
        using var _ = tx;
        Query Customers(string filter) => new(sales, new QueryModel { Entities = (Str)"Customers.first().type()", Filter = (Str)filter, Depth = 0 });
        Assert.False(await Customers("Code = \"C9\"").GetAnyAsync());
        Assert.True(await Customers("Active").GetAnyAsync());
        Assert.Equal(["C1"], (await Customers("not (Code = \"C9\")").GetTopAsync(1)).Select(c => c.Identity));
        Assert.Equal(["C2"], (await Customers("not (Code = \"C9\")").GetBottomAsync(1)).Select(c => c.Identity));
        Assert.Empty(await Customers("not (Code = \"C9\")").GetTopAsync(0));
    }

    [Fact]
    public async Task InitializingOwnershipRecursivelyReachesTheInstancesInAListField()
    {
        var (tx, sales) = await OpenSalesAsync();
        using var _ = tx;
        var site = sales.GetDeployment().SiteModel;
        var line = await site.AddAsync(new ClassModel { Name = "Line", RuntimeType = typeof(Instance) });
        var card = await site.AddAsync(new ClassModel { Name = "Card", RuntimeType = typeof(Instance) });
        await card.AddAsync(new ClassField { Name = "Lines", Class = line, IsList = true });
        var holder = await site.AddAsync(new ClassModel { Name = "Holder", RuntimeType = typeof(Instance) });
        await holder.AddAsync(new ClassField { Name = "Card", Class = card });
        var (first, owned) = (Instance.New(line), Instance.New(card));
        owned.Values["Lines"] = new List<Instance> { first };
        Ownership.Initialize(Instance.New(holder), holder.GetField("Card"), owned, true);
        Assert.Same(owned, first.Ownership?.Owner);
        Assert.Equal("Lines[0]", first.Ownership?.Lookup);
    }

    [Fact]
    public void NilOrdersFirstAndDoublesCompareWithDecimals()
    {
        Assert.Equal(-1, ExpressionEngine.CompareValues(null, 5));
        Assert.Equal(-1, ExpressionEngine.Compare(Nil.Instance, 5));
        Assert.Equal(1, ExpressionEngine.Compare(5, Nil.Instance));
        Assert.Equal(-1, ExpressionEngine.CompareValues(1.5, 2m));
        Assert.Equal(0, ExpressionEngine.CompareValues(2.0, 2m));
    }

    [Fact]
    public async Task TheSameExpressionEvaluatesOnSeveralThreadsAtOnce()
    {
        var sums = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => Task.Run(async () =>
        {
            var sum = 0;
            for (var i = 0; i < 200; i++)
                sum += (int)await EvalAsync("1 + 2 * 3");
            return sum;
        })));
        Assert.All(sums, sum => Assert.Equal(1400, sum));
    }

    [Fact]
    public async Task ACheckWithoutContextRecordsItsIssueOnTheValue()
    {
        var (tx, sales) = await OpenSalesAsync();
        using var _ = tx;
        var order = (Entity)await EvalAsync("Orders.where(Quantity = 2).single()", sales);
        var issues = new List<Issue>();
        await issues.ErrIfNotAsync(order, (Str)"Quantity > 5", "constraint");
        Assert.Same(order, Assert.Single(issues).Item);
    }
}
