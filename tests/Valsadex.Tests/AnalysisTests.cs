using System.ComponentModel;
using Valsadex.NonAsyncApi;
using Valsadex.UI;

namespace Valsadex.Tests;

/// <summary>
/// A client app's analysis of a computed value (<see cref="DrillDown"/>, <see cref="Pivot"/>, <see cref="ColumnExtensions"/>) on the
/// demo data, with an aggregate <c>Revenue</c> on area Sales and an association <c>Referral</c> added to Shop: deployed and imported by
/// the program into the data home of this process, then read here as the app reads it.
/// </summary>
public class AnalysisTests
{
    static AnalysisTests() => SiteTests.Host();

    private static readonly Lazy<string> Site = new(() =>
    {
        using var cli = new Cli(Environment.GetEnvironmentVariable("XDG_DATA_HOME")).With("Core.valsadex", "Shop.valsadex", "demo.valsadex-data");
        cli.Edit("Shop.valsadex",
            ("        caption: Sales\n", "        caption: Sales\n        decimal Revenue\n            expression: Orders.sum(Total)\n"),
            ("            end Product\n                multiplicity: *\n", "            end Product\n                multiplicity: *\n"
                + "        association Referral\n            collection: Referrals\n            end Customer\n                multiplicity: *\n"
                + "            end Product\n                multiplicity: 1\n"));
        cli.Write("referrals.valsadex-data", """
            dataset Referrals
                deployment: valsadex.test/demo:Shop
                entityset Referrals
                    parent: Sales
                    entity: Referral
                    template: Customer;Product
                    data:
                        Sales\Customers\C1;Sales\Products\P2
                        Sales\Customers\C2;Sales\Products\P1
            """);
        var (exit, output) = cli.Run("deploy", "analysis", "Core", "Shop");
        Assert.True(exit == 0, output);
        (exit, output) = cli.Run("import", "analysis", "demo", "referrals");
        Assert.True(exit == 0, output);
        return "analysis";
    });

    /// <summary>Evaluates Sales.Revenue with a collect request and drills down into it, in a new session on the site.</summary>
    private static async Task<(Session, Area, Field, DrillDown)> DrillAsync()
    {
        var session = Session.Wrap(LocalFolder.GetTestMoniker(Site.Value).Connect().CreateTx());
        var sales = (await session.Transaction.GetDeploymentAsync("valsadex.test/demo:Shop"))["Sales"];
        await sales.FindItemsAsync<Entity>(".*", Strategy.Deep); // loaded, as in an app that lists them
        var revenue = sales.EntityModel.GetField("Revenue");
        var request = new Observation.CollectRequest(sales);
        Assert.Equal(87.40m, await sales.EvaluateAsync(revenue.Expression, new(), request));
        var drill = new DrillDown();
        await drill.AddSingleAggregationsAsync(request, revenue);
        return (session, sales, revenue, drill);
    }

    [Fact]
    public async Task DrillDownShowsEachOrdersRevenueWithItsDimensions()
    {
        var (session, sales, _, drill) = await DrillAsync();
        using var _ = session;
        var revenue = drill.Columns.GetSingle(c => c.Caption == "Revenue");
        Assert.Equal(new object[] { 39.90m, 9.50m, 38.00m }, drill.Rows.Select(r => r.GetValue(revenue)));
        var referral = Assert.IsType<DimensionAssociate>(drill.Columns.GetSingle(c => c.Caption == "Referral"));
        Assert.Equal("Customer.Customer@Referral.single().Product", referral.LookupExpression);
        Assert.Equal(new[] { "P2", "P1", "P2" }, drill.Rows.Select(r => referral.Format(r.GetValue(referral))));

        // its identity column lists the same orders, whether the rows are the drill-down's or the orders themselves
        var orders = (await sales.FindItemsAsync<Entity>(".*", Strategy.Deep)).Where(e => e.EntityModel.Name == "Order").ToList();
        var identity = new[] { drill.Columns.OfType<Identity>().GetSingle() };
        Assert.Equal("## Orders\n|*Order.identity*|\n|---|\n" + string.Concat(orders.Select(o => $"|*{o.ShortTitle}*|\n")),
            identity.SpitMarkDownTable(session, orders, "Orders").ToString());
        Assert.Equal(identity.SpitMarkDownTable(session, orders, "Orders").ToString(), identity.SpitMarkDownTable(session, drill.Rows, "Orders").ToString());
    }

    [Theory]
    [InlineData("Customer.Code", "Product.Sku", "|Product.Sku|C1|C2|totalling|\n|---|---:|---:|---:|\n|P1|39.90|0.00|39.90|\n|P2|38.00|9.50|47.50|\n")]
    [InlineData("Customer.PostalAddress.HomeCountry", "Product.Sku", "|Product.Sku|NL|BE|totalling|\n|---|---:|---:|---:|\n|P1|39.90|0.00|39.90|\n|P2|38.00|9.50|47.50|\n")]
    [InlineData("Customer", "Product", "|Product|C1|C2|totalling|\n|---|---:|---:|---:|\n|P1|39.90|0.00|39.90|\n|P2|38.00|9.50|47.50|\n")]
    [InlineData("Referral", "Customer", "|Customer|P2|P1|totalling|\n|---|---:|---:|---:|\n|C1|77.90|0.00|77.90|\n|C2|0.00|9.50|9.50|\n")]
    public async Task PivotTotalsTheRevenueByTwoDimensions(string columnizer, string rowizer, string table)
    {
        var (session, sales, revenue, drill) = await DrillAsync();
        using var _ = session;
        var pivot = new Pivot(sales, revenue, drill, new Pivot.Zup { Columnizer = columnizer, Rowizer = rowizer });
        await foreach (var cell in pivot.FillInAsync(session)) { }
        Assert.Equal("## Revenue\n" + table + "|totalling|77.90|9.50|87.40|\n",
            pivot.Columns.SpitMarkDownTable(session, pivot.Rows, "Revenue").ToString());
    }

    private sealed class Memo : ViewModel
    {
        private string text;
        public string Text { get => text; set => Set(ref text, value); }
    }

    [Fact]
    public void AViewModelNotifiesAndRefusesUnderThePropertysName()
    {
        var memo = new Memo();
        var names = new List<string>();
        ((INotifyPropertyChanging)memo).PropertyChanging += (_, e) => names.Add(e.PropertyName);
        ((INotifyPropertyChanged)memo).PropertyChanged += (_, e) => names.Add(e.PropertyName);
        memo.Text = "a";
        Assert.Equal(new[] { "Text", "Text" }, names);
        memo.IsReadOnly = true;
        Assert.Equal("Text is read-only.", Assert.Throws<InvalidOperationException>(() => memo.Text = "b").Message);
    }

    [Fact]
    public async Task ADrillDownFromAnAssociationSkipsItsEndsAndHasNoPivotDimensionsWithoutAggregates()
    {
        var session = Session.Wrap(LocalFolder.GetTestMoniker(Site.Value).Connect().CreateTx());
        using var _ = session;
        var sales = (await session.Transaction.GetDeploymentAsync("valsadex.test/demo:Shop"))["Sales"];
        var referral = (await sales.FindItemsAsync<Entity>(".*", Strategy.Deep)).OfType<Association>().First(a => a.EntityModel.Name == "Referral");
        async Task<DrillDown> DrillOnAsync(string expression)
        {
            var request = new Observation.CollectRequest(referral);
            await referral.EvaluateAsync(expression, new(), request);
            var drill = new DrillDown();
            await drill.AddAsync(request.Current);
            return drill;
        }
        // the referral's customer, aggregated, gets no dimension for the referral's own product
        Assert.DoesNotContain((await DrillOnAsync("list(Customer).sum(Rank)")).Columns, c => c is DimensionAssociate);
        Assert.Empty((await DrillOnAsync("Customer.Name")).PivotDimensions);
    }

    private sealed class Labels : ViewModel
    {
        private string[] tags;
        public string[] Tags { get => tags; set => Set(ref tags, value); }
    }

    [Fact]
    public void AViewModelsArrayPropertyCanBeCleared()
    {
        var labels = new Labels { Tags = ["a"] };
        labels.Tags = null;
        Assert.Null(labels.Tags);
    }
}
