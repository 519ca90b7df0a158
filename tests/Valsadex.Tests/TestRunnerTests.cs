using System.Text.RegularExpressions;

namespace Valsadex.Tests;

/// <summary>
/// <c>valsadex test</c> and <c>valsadex testsite</c> as a user runs them (one test per job of issue 6), then the runner's
/// blocks: <c>basis:</c>, <c>on:</c>, <c>invariant:</c>, <c>stoponfailure</c> and the hooks of <c>act:</c>.
/// </summary>
public class TestRunnerTests
{
    private const string Base = """
        dataset Base
            deployment: valsadex.test/demo:Shop
            entityset Customers
                parent: Sales
                entity: Customer
                template: Code;Name
                data:
                    C1;Ann Smith

        """;

    /// <summary>Runs <paramref name="text"/> as a test file against Core and Shop in a folder of its own.</summary>
    private static (int Exit, string Output) RunTests(string text)
    {
        using var cli = new Cli().With("Core.valsadex", "Shop.valsadex");
        cli.Write("blocks.valsadex-test", Base + text);
        return cli.Run("test", "Core", "Shop", ",", "blocks");
    }

    /// <summary>The <c>PASSING</c> or <c>FAILING</c> that ends <paramref name="test"/> in <paramref name="output"/>.</summary>
    private static string Outcome(string output, string test)
    {
        var start = output.IndexOf($"TEST {test}:\n");
        Assert.True(start >= 0, $"TEST {test} not run:\n{output}");
        return Regex.Match(output[start..], "^(PASSING|FAILING)$", RegexOptions.Multiline).Value;
    }

    private static string[] TestSites(Cli cli)
        => Directory.Exists(cli.SitesRoot) ? Directory.GetDirectories(cli.SitesRoot).Select(Path.GetFileName).ToArray() : [];

    [Fact]
    public void PassingTestsDeleteTheTestSiteAndEndOk()
    {
        using var cli = new Cli().With("Core.valsadex", "Shop.valsadex", "shop.valsadex-test");
        var (exit, output) = cli.Run("test", "Core", "Shop", ",", "shop");
        Assert.Equal(0, exit);
        Assert.Contains("    library Core (valsadex.test/demo:Core v1.0.0)\n    site Shop (valsadex.test/demo:Shop v1.0.0)\n", output);
        Assert.Equal("PASSING", Outcome(output, "CountsAfterLoad"));
        Assert.Equal("PASSING", Outcome(output, "OrderQuantities"));
        Assert.Matches(@"deleting test site LocalFolder>shop-\d{8}T\d{6}\nok\n$", output);
        Assert.Empty(TestSites(cli));
    }

    [Fact]
    public void FailingTestReportsTheObservedValuesExitsTwoAndKeepsTheTestSite()
    {
        using var cli = new Cli().With("Core.valsadex", "Shop.valsadex", "shop-failing.valsadex-test");
        var (exit, output) = cli.Run("test", "Core", "Shop", ",", "shop-failing");
        Assert.Equal(2, exit);
        Assert.Equal("FAILING", Outcome(output, "WrongCount"));
        Assert.Contains("""
            Error: shop-failing.valsadex-test. line:17: Assertion failed:
              'Customers.count() = 5' within 'test WrongCount'
                Observed values:
                Sales:Sales: { Customers[1] }
            """, output);
        Assert.Matches(@"^shop-failing-\d{8}T\d{6}\.test$", Assert.Single(TestSites(cli)));

        using var undumped = new Cli().With("Core.valsadex", "Shop.valsadex", "shop-failing.valsadex-test");
        (exit, output) = undumped.Run("test", "Core", "Shop", ",", "-d", "shop-failing");
        Assert.Equal(2, exit);
        Assert.EndsWith("'Customers.count() = 5' within 'test WrongCount'\n", output);

        // what is read through an entity reached by a path (or in a list function's argument) nests one level under it
        const string wrongCodes = """

            test WrongCodes
                basis: Base
                deployment: valsadex.test/demo:Shop
                on: Sales
                assert: Orders.Customer.Code = list("C1")

            test WrongActive
                basis: Base
                deployment: valsadex.test/demo:Shop
                on: Sales
                assert: Orders.where(Customer.Active).count() = 2
            """;
        using var level1 = new Cli().With("Core.valsadex", "Shop.valsadex", "shop.valsadex-test");
        File.AppendAllText(Path.Combine(level1.Folder, "shop.valsadex-test"), wrongCodes);
        (exit, output) = level1.Run("test", "Core", "Shop", ",", "shop");
        Assert.Equal(2, exit);
        Assert.DoesNotContain("    Customer:C", output);
        Assert.Equal(2, Regex.Matches(output, @"    Sales:Sales: \{ Orders\[2\] \}\n    Order:\d+: \{ Customer:C1 \}\n    Order:").Count);

        using var level2 = new Cli().With("Core.valsadex", "Shop.valsadex", "shop.valsadex-test");
        File.AppendAllText(Path.Combine(level2.Folder, "shop.valsadex-test"), wrongCodes);
        (exit, output) = level2.Run("test", "Core", "Shop", ",", "+d2", "shop");
        Assert.Equal(2, exit);
        Assert.Matches(@"Order:\d+: \{ Customer:C1 \}\n    Customer:C1: \{ Code:C1 \}\n    Order:\d+: \{ Customer:C2 \}\n    Customer:C2: \{ Code:C2 \}\n", output);
        Assert.Matches(@"Order:\d+: \{ Customer:C1 \}\n    Customer:C1: \{ Active:true \}\n    Order:\d+: \{ Customer:C2 \}\n    Customer:C2: \{ Active:false \}\n", output);
    }

    [Fact]
    public void ActChangesEntitiesThatAssertsCheckAndABrokenConstraintFailsTheTest()
    {
        using var cli = new Cli().With("Core.valsadex", "Shop.valsadex", "shop-compute.valsadex-test");
        var (exit, output) = cli.Run("test", "Core", "Shop", ",", "shop-compute");
        Assert.Equal(2, exit);
        Assert.Equal("PASSING", Outcome(output, "ActAndCompute"));
        Assert.Contains("    Add:\n      Customer 'C3' Cy Young|", output);
        Assert.Equal("FAILING", Outcome(output, "BrokenConstraint"));
        Assert.Matches(@"line:52: Order:\d+\.Quantity: Quantity does not fulfill constraint 'Quantity > 0'\.\n$", output);
    }

    [Fact]
    public void TestSiteRunsTheTestsAgainstTheModelsOfADeployedSite()
    {
        using var cli = DemoSite.NewCli().With("shop.valsadex-test", "shop-failing.valsadex-test");
        var (exit, output) = cli.Run("testsite", "demo", "shop");
        Assert.Equal(0, exit);
        Assert.Contains("    library Core (valsadex.test/demo:Core v1.0.0)\n    site Shop (valsadex.test/demo:Shop v1.0.0)\n", output);
        Assert.Equal("PASSING", Outcome(output, "OrderQuantities"));
        Assert.EndsWith("ok\n", output);
        Assert.Equal(["demo.test"], TestSites(cli));

        (exit, output) = cli.Run("testsite", "demo", "-d", "shop-failing");
        Assert.Equal(2, exit);
        Assert.EndsWith("'Customers.count() = 5' within 'test WrongCount'\n", output);
    }

    [Fact]
    public void ArgumentMistakesAreExplained()
    {
        using var cli = new Cli().With("Core.valsadex", "Shop.valsadex");
        var (exit, output) = cli.Run("test", "Core", "Shop");
        Assert.Equal(1, exit);
        Assert.Contains("Error: Missing ',' (comma) to separate test files from source files.\nUsage:", output);
        (exit, output) = cli.Run("test", "Core", "Shop", ",");
        Assert.Equal(1, exit);
        Assert.Contains("Error: No .valsadex-test files to parse!\nUsage:", output);
        Assert.Empty(TestSites(cli));
    }

    [Fact]
    public void BasisRollsBackToItsDataSetAndMustNameOneBeforeTheDeployment()
    {
        var (exit, output) = RunTests("""
            test AddsOnBase
                basis: Base
                deployment: valsadex.test/demo:Shop
                on: Sales
                act: getoradd(Customer: "C9", Name: "Dana Fox")
                assert: Customers.count() = 2

            test KeepsWhatWasAdded
                deployment: valsadex.test/demo:Shop
                on: Sales
                assert: Customers.count() = 2

            test StartsAgainFromBase
                basis: Base
                deployment: valsadex.test/demo:Shop
                on: Sales
                assert: Customers.count() = 1

            test NoSuchBasis
                basis: Nope

            test BasisAfterDeployment
                deployment: valsadex.test/demo:Shop
                basis: Base
            """);
        Assert.Equal(2, exit);
        Assert.Equal("PASSING", Outcome(output, "AddsOnBase"));
        Assert.Equal("PASSING", Outcome(output, "KeepsWhatWasAdded"));
        Assert.Equal("PASSING", Outcome(output, "StartsAgainFromBase"));
        Assert.Contains("line:28: Could not find dataset Nope to set as basis.", output);
        Assert.Contains("line:32: Cannot set basis after deployment.", output);
    }

    [Fact]
    public void OnTargetsAnEntityByPathOrExpressionAndNeedsTheDeployment()
    {
        var (exit, output) = RunTests("""
            test OnAPath
                basis: Base
                deployment: valsadex.test/demo:Shop
                on: Sales\Customers\C1
                assert: Name = "Ann Smith"

            test OnAnExpression
                basis: Base
                deployment: valsadex.test/demo:Shop
                on: Sales.Customers.find("C1")
                act: Name = "Ann Jones"
                assert: Name = "Ann Jones"

            test WithoutOnTheDeployment
                basis: Base
                deployment: valsadex.test/demo:Shop
                assert: Sales.Customers.count() = 1

            test OnNoEntity
                basis: Base
                deployment: valsadex.test/demo:Shop
                on: Sales\Customers\C7

            test OnBeforeDeployment
                on: Sales
            """);
        Assert.Equal(2, exit);
        Assert.Equal("PASSING", Outcome(output, "OnAPath"));
        Assert.Equal("PASSING", Outcome(output, "OnAnExpression"));
        Assert.Equal("PASSING", Outcome(output, "WithoutOnTheDeployment"));
        Assert.Equal("FAILING", Outcome(output, "OnNoEntity"));
        Assert.Contains(@"line:30: Could not evaluate 'Sales\Customers\C7' to an entity", output);
        Assert.Contains("line:33: Must set deployment on test OnBeforeDeployment before on.", output);
    }

    [Fact]
    public void InvariantIsCheckedAfterActsOfItsOwnTestOnly()
    {
        var (exit, output) = RunTests("""
            test KeepsOneCustomer
                basis: Base
                deployment: valsadex.test/demo:Shop
                on: Sales
                invariant: Customers.count() = 1
                act: Customers.find("C1").Name = "Ann Jones"

            test AddsACustomer
                basis: Base
                deployment: valsadex.test/demo:Shop
                on: Sales
                act: getoradd(Customer: "C9", Name: "Dana Fox")

            test BreaksTheInvariant
                basis: Base
                deployment: valsadex.test/demo:Shop
                on: Sales
                invariant: Customers.count() = 1
                act: getoradd(Customer: "C9", Name: "Dana Fox")
            """);
        Assert.Equal(2, exit);
        Assert.Equal("PASSING", Outcome(output, "KeepsOneCustomer"));
        Assert.Equal("PASSING", Outcome(output, "AddsACustomer"));
        Assert.Equal("FAILING", Outcome(output, "BreaksTheInvariant"));
        Assert.Single(Regex.Matches(output, "Assertion failed:"));
        Assert.Contains("'Customers.count() = 1' within 'test BreaksTheInvariant'", output);
    }

    [Fact]
    public void StopOnFailureFailsTheLaterTests()
    {
        var (exit, output) = RunTests("""
            test FailsAlone
                basis: Base
                deployment: valsadex.test/demo:Shop
                on: Sales
                assert: Customers.count() = 5

            test PassesAfterAFailure
                basis: Base
                deployment: valsadex.test/demo:Shop
                on: Sales
                assert: Customers.count() = 1

            test FailsAndStops
                stoponfailure
                basis: Base
                deployment: valsadex.test/demo:Shop
                on: Sales
                assert: Customers.count() = 6

            test Stopped
                basis: Base
                deployment: valsadex.test/demo:Shop
                on: Sales
                assert: Customers.count() = 1
            """);
        Assert.Equal(2, exit);
        Assert.Equal("FAILING", Outcome(output, "FailsAlone"));
        Assert.Equal("PASSING", Outcome(output, "PassesAfterAFailure"));
        Assert.Equal("FAILING", Outcome(output, "FailsAndStops"));
        Assert.Equal("FAILING", Outcome(output, "Stopped"));
        Assert.Equal(2, Regex.Matches(output, "Assertion failed:").Count);
    }

    [Fact]
    public void HooksHandleConfirmEmailAndSharedTextOfTheirOwnTestOnly()
    {
        var (exit, output) = RunTests("""
            test Handled
                basis: Base
                deployment: valsadex.test/demo:Shop
                on: Sales
                onconfirm: $accept = "Yes"
                onemail: getoradd(Customer: "C8", Name: $toName)
                ontextshared: getoradd(Customer: "C7", Name: $title)
                act:
                    confirm("Sure?", "Add customers?", "Yes", "No");
                    getoradd(Customer: "C9", Name: "Dana Fox");
                    email("shop", "eve@example.com", "Eve Post", "Hi", "Hello");
                    share("Tea Time", "Tea for two")
                assert: Customers.count() = 4

            test Unhandled
                basis: Base
                deployment: valsadex.test/demo:Shop
                on: Sales
                act:
                    email("shop", "eve@example.com", "Eve Post", "Hi", "Hello");
                    share("Tea Time", "Tea for two");
                    confirm("Sure?", "Add customers?", "Yes", "No");
                    getoradd(Customer: "C9", Name: "Dana Fox")
                assert: Customers.count() = 2
            """);
        Assert.Equal(0, exit);
        Assert.Contains("confirm(Sure?, Add customers?, Yes, No) was accepted", output);
        Assert.Equal("PASSING", Outcome(output, "Handled"));
        Assert.Contains("email from: shop@valsadex.com, to: eve@example.com <Eve Post>,\nsubject: Hi\nHello\n", output);
        Assert.Contains("shared text title: Tea Time\nTea for two\n", output);
        Assert.Contains("confirm(Sure?, Add customers?, Yes, No) was cancelled", output);
        Assert.Equal("PASSING", Outcome(output, "Unhandled"));
    }

    [Fact]
    public void ALinkToARecordFurtherOnIsSetBeforeItsDatasetIsCommitted()
    {
        var (exit, output) = RunTests("""
            dataset Forward
                deployment: valsadex.test/demo:Shop
                entityset Orders
                    parent: Sales
                    entity: Order
                    template: Customer;Quantity
                    data:
                        1;Sales\Customers\C5;2
                entityset Customers
                    parent: Sales
                    entity: Customer
                    template: Code;Name
                    data:
                        C5;Eve Stone

            test LinkedInTheDataset
                basis: Forward
                deployment: valsadex.test/demo:Shop
                on: Sales
                assert: Orders.Customer.Code = list("C5")

            test LinkedAcrossAnAct
                basis: Forward
                deployment: valsadex.test/demo:Shop
                on: Sales
                entityset Orders
                    parent: Sales
                    entity: Order
                    template: Customer;Quantity
                    data:
                        2;Sales\Customers\C6;1
                act: getoradd(Customer: "C9", Name: "Dana Fox")
                entityset Customers
                    parent: Sales
                    entity: Customer
                    template: Code;Name
                    data:
                        C6;Fay Lake

            test KeepsTheLink
                deployment: valsadex.test/demo:Shop
                on: Sales
                assert: Orders.Customer.Code = list("C5", "C6")
            """);
        Assert.True(exit == 0, output);
        Assert.Equal("PASSING", Outcome(output, "LinkedInTheDataset"));
        Assert.Equal("PASSING", Outcome(output, "KeepsTheLink"));

        using var cli = new Cli().With("Core.valsadex", "Shop.valsadex", "Flow.valsadex");
        cli.Edit("Shop.valsadex", ("    area Sales\n", "    class Delivery\n        link Courier\n            entity: Customer\n\n    area Sales\n"),
            ("                multiline\n", "                multiline\n            Delivery Shipping\n"));
        cli.Write("blocks.valsadex-test", """
            test LinkedInAClassValueAcrossADeployment
                deployment: valsadex.test/demo:Shop
                on: Sales
                entityset Orders
                    parent: Sales
                    entity: Order
                    template: Quantity;Shipping{Courier}
                    data:
                        1;2;{Sales\Customers\C5}
                act: getoradd(Customer: "C9", Name: "Dana Fox")
                entityset Customers
                    parent: Sales
                    entity: Customer
                    template: Code;Name
                    data:
                        C5;Eve Stone
                deployment: valsadex.test/flow:Flow

            test KeepsTheLinkInTheClassValue
                deployment: valsadex.test/demo:Shop
                on: Sales
                assert: Orders.Shipping.Courier.Code = list("C5")

            test LinksToAMissingRecord
                deployment: valsadex.test/demo:Shop
                entityset Orders
                    parent: Sales
                    entity: Order
                    template: Customer;Quantity
                    data:
                        2;Sales\Customers\C7;1
            """);
        (exit, output) = cli.Run("test", "Core", "Shop", "Flow", ",", "blocks");
        Assert.Equal(2, exit);
        Assert.Equal("PASSING", Outcome(output, "KeepsTheLinkInTheClassValue"));
        Assert.Equal("FAILING", Outcome(output, "LinksToAMissingRecord"));
        Assert.Contains("Could not resolve 'Sales\\Customers\\C7'", output);
    }
}
