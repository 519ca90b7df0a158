using Valsadex.NonAsyncApi;

namespace Valsadex.Tests;

/// <summary>
/// <c>valsadex deploy</c> and <c>valsadex validate</c> as a user runs them (one test per job of issue 5), then the rules
/// underneath: the patch computed from the deployed and the parsed model (add, delete, rename, move) and how the stored data
/// follows it, the installation refusing a site whose references are missing, and field defaults.
/// </summary>
public class DeployTests
{
    // The data home, LocalFolder and the secure storage can be set up only once per process: SiteTests does it.
    static DeployTests() => SiteTests.Host();

    private const string Favourite = """

                association Favourite
                    collection: Favourites
                    end Customer
                        multiplicity: *
                    end Product
                        multiplicity: *
        """;

    [Fact]
    public void DeployCreatesTheSiteInstallsEachModelValidatesAndCommits()
    {
        Assert.Contains("Creating test site 'demo.test' at LocalFolder>demo.\n", DemoSite.Output);
        Assert.Contains("Deploying to demo.test...\n    library Core - deploying... ok.\n", DemoSite.Output);
        Assert.Contains("    site Shop - deploying... ok.\n\nValidating data in demo.test\n    valsadex.test/demo:Shop\n        Sales:Sales:\nok\n", DemoSite.Output);
        using var cli = DemoSite.NewCli();
        Assert.EndsWith("    sites\n    demo\nok\n", cli.Run("sites").Output);
        Assert.Equal(2, cli.CountTransactions("demo"));
    }

    [Fact]
    public void DeployFindsReferencesByStarUsesTheCaptionAndCanSkipValidation()
    {
        using var cli = new Cli().With("Core.valsadex", "Shop.valsadex");
        var (exit, output) = cli.Run("deploy", "demo", "-caption:Demo", "-skipvalidation", "Shop", "*");
        Assert.Equal(0, exit);
        Assert.Contains("Creating test site 'Demo' at LocalFolder>demo.\n", output);
        Assert.Contains("    => sources: Core Shop\n", output);
        Assert.EndsWith("Deploying to demo.test...\n    library Core - deploying... ok.\n    site Shop - deploying... ok.\nok\n", output);
    }

    [Fact]
    public void DeployingTheSameSourcesAgainChangesNothing()
    {
        using var cli = DemoSite.NewCli();
        var (exit, output) = cli.Run("deploy", "demo", "Core", "Shop");
        Assert.Equal(0, exit);
        Assert.Contains("    library Core - computing patch from valsadex.test/demo:Core:1.0.0 to valsadex.test/demo:Core:1.0.0... no changes.\n"
            + "    site Shop - computing patch from valsadex.test/demo:Shop:1.0.0 to valsadex.test/demo:Shop:1.0.0... no changes.\n"
            + "nothing to deploy - ok\n", output);
        Assert.Equal(2, cli.CountTransactions("demo"));
    }

    [Fact]
    public void RedeployingAChangedSourcePatchesTheModelAndTheData()
    {
        using var cli = DemoSite.NewCli().With("demo.valsadex-data", "demo-favourites.valsadex-data");
        Assert.Equal(0, cli.Run("import", "demo", "demo", "demo-favourites").Exit);
        cli.Edit("Shop.valsadex",
            ("            guid Barcode\n", "            guid Barcode\n            text Colour\n"),
            ("            decimal Balance\n", "            decimal Credit\n"),
            (Favourite, ""));
        var (exit, output) = cli.Run("deploy", "demo", "Core", "Shop");
        Assert.Equal(0, exit);
        Assert.Contains("""
                site Shop - computing patch from valsadex.test/demo:Shop:1.0.0 to valsadex.test/demo:Shop:1.0.0... done:
                patch Shop_patch
                    origin: valsadex.test/demo
                    version: 1.0.0
                    references: valsadex.test/demo:Shop
                    modification Balance_rename
                        target: valsadex.test/demo:Shop\Sales\Customer.Balance
                        renameto: Credit
                    modification Colour_add
                        target: valsadex.test/demo:Shop\Sales\Product
                        text Colour
                    modification Favourite_delete
                        target: valsadex.test/demo:Shop\Sales\Favourite
                        delete
                patch Shop_patch - applying... ok.

            """.Replace("\r", ""), output);
        Assert.EndsWith("\nok\n", output);

        Assert.Equal(0, cli.Run("export", "demo").Exit);
        var export = cli.Read("demo.valsadex-data");
        Assert.Contains("template: Name;Email;PostalAddress{Street;City;PostalCode;HomeCountry};Since;Code;Active;Rank;Credit\n", export);
        Assert.Contains(";C1;True;1;120.50\n", export);
        Assert.Contains("template: Sku;Title;Price;WeightKg;Grade;Barcode;Colour\n", export);
        Assert.DoesNotContain("Favourite", export);
        Assert.Contains("site Shop - computing patch from valsadex.test/demo:Shop:1.0.0 to valsadex.test/demo:Shop:1.0.0... no changes.", cli.Run("deploy", "demo", "Core", "Shop").Output);
    }

    [Fact]
    public void ValidateListsTheAreasAndFailsOnAValueUnderAFieldTheModelNoLongerHas()
    {
        using var cli = DemoSite.NewCli().With("demo.valsadex-data");
        var (exit, output) = cli.Run("validate", "demo");
        Assert.Equal(0, exit);
        Assert.EndsWith("Validating data in demo.test\n    valsadex.test/demo:Shop\n        Sales:Sales:\nok\n", output);
        (exit, output) = cli.Run("validate", "nosuch");
        Assert.Equal(2, exit);
        Assert.Contains("Error: LocalFolder>nosuch does not exist.", output);

        // The data of a renamed member of a class is not patched (the deploy says so), and -skipvalidation commits it as it is.
        Assert.Equal(0, cli.Run("import", "demo").Exit);
        cli.Edit("Core.valsadex", ("        text Street\n", "        text Road\n"));
        (exit, output) = cli.Run("deploy", "demo", "-skipvalidation", "Core", "Shop");
        Assert.Equal(0, exit);
        Assert.Contains("No data patching done for the modification(s) Street_rename.", output);
        (exit, output) = cli.Run("validate", "demo");
        Assert.Equal(2, exit);
        Assert.Contains("Error: Customer:C1.PostalAddress.Street: unmodeled field: '\"Main Street 1\"'\n"
            + "Error: Customer:C2.PostalAddress.Street: unmodeled field: '\"Rue Haute 5\"'\n", output);
    }

    [Fact]
    public void DeployNeedsASiteNameAndSources()
    {
        using var cli = new Cli();
        var (exit, output) = cli.Run("deploy");
        Assert.Equal(1, exit);
        Assert.Contains("Error: No name of test site!", output);
        (exit, output) = cli.Run("deploy", "demo", "-skipvalidation");
        Assert.Equal(1, exit);
        Assert.Contains("Error: Please specify one or more .valsadex source files.", output);
        Assert.False(Directory.Exists(cli.SitesRoot) && Directory.EnumerateDirectories(cli.SitesRoot).Any());
    }

    [Fact]
    public void ARenamedEntityKeepsItsDataAndTheLinksToIt()
    {
        using var cli = DemoSite.NewCli().With("demo.valsadex-data", "demo-favourites.valsadex-data");
        Assert.Equal(0, cli.Run("import", "demo", "demo", "demo-favourites").Exit);
        cli.Edit("Shop.valsadex", ("        entity Product\n", "        entity Article\n"), ("entity: Product", "entity: Article"), ("end Product", "end Article"));
        var (exit, output) = cli.Run("deploy", "demo", "Core", "Shop");
        Assert.Equal(0, exit);
        Assert.Contains("    modification Product_rename\n            target: valsadex.test/demo:Shop\\Sales\\Product\n            renameto: Article\n", output);
        Assert.DoesNotContain("_delete", output);
        Assert.DoesNotContain("_add", output);

        Assert.Equal(0, cli.Run("export", "demo").Exit);
        var export = cli.Read("demo.valsadex-data");
        Assert.Contains("        entity: Article\n        template: Sku;Title;Price;WeightKg;Grade;Barcode\n        data:\n            P1;Coffee beans 1kg;", export);
        Assert.Matches(@"\n            \d+;Sales\\Customers\\C1;Sales\\Products\\P1;2024-03-01;", export);
        Assert.Contains("template: Customer;Article\n        data:\n            Sales\\Customers\\C1;Sales\\Products\\P2\n", export);
    }

    [Fact]
    public void APatchOfALibraryReachesTheDataOfDerivedEntitiesInTheSite()
    {
        using var cli = DemoSite.NewCli().With("demo.valsadex-data");
        Assert.Equal(0, cli.Run("import", "demo").Exit);
        cli.Edit("Core.valsadex", ("        text Email\n", "        text Mail\n"), ("        date Since\n            initialization: today()\n", ""));
        var (exit, output) = cli.Run("deploy", "demo", "Core", "Shop");
        Assert.Equal(0, exit);
        Assert.Contains("""
                    modification Email_rename
                        target: valsadex.test/demo:Core\Party.Email
                        renameto: Mail
                    modification Since_delete
                        target: valsadex.test/demo:Core\Party.Since
                        delete
            """.Replace("\r", ""), output);
        Assert.Contains("Information: Customer:C1.Email: renamed to Mail", output);
        Assert.Contains("Information: Customer:C1.Since: deleted", output);

        Assert.Equal(0, cli.Run("validate", "demo").Exit);
        Assert.Equal(0, cli.Run("export", "demo").Exit);
        Assert.Contains("template: Name;Mail;PostalAddress{Street;City;PostalCode;HomeCountry};Code;Active;Rank;Balance\n"
            + "        data:\n            Ann Smith;ann@example.com;{Main Street 1;Amsterdam;1011AA;NL};C1;True;1;120.50\n", cli.Read("demo.valsadex-data"));
    }

    [Fact]
    public void AFieldMovedToAnotherEntityIsOneMoveModification()
    {
        using var cli = DemoSite.NewCli();
        cli.Edit("Shop.valsadex",
            ("            decimal Balance\n                format: N2\n", ""),
            ("            guid Barcode\n", "            guid Barcode\n            decimal Balance\n                format: N2\n"));
        // The storage refuses to commit a new parent of a stored item, so the deploy itself fails after printing the patch.
        var output = cli.Run("deploy", "demo", "Core", "Shop").Output;
        Assert.Contains("""
                    modification Balance_move
                        target: valsadex.test/demo:Shop\Sales\Customer.Balance
                        moveto: valsadex.test/demo:Shop\Sales\Product
                patch Shop_patch - applying...
            """.Replace("\r", ""), output);
        Assert.DoesNotContain("Balance_add", output);
        Assert.DoesNotContain("Balance_delete", output);
    }

    [Fact]
    public async Task InstallRefusesASiteWhoseReferencesAreMissing()
    {
        using var parsed = await ParseTests.ParseAsync(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "samples", "Core.valsadex")),
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "samples", "Shop.valsadex")));
        Assert.True(parsed.Succeeded);
        var core = Assert.Single(parsed.Models.OfType<Library>());
        var shop = Assert.Single(parsed.Models.OfType<SiteModel>());

        var moniker = LocalFolder.GetTestMoniker("norefs");
        await moniker.CreateAsync("No references");
        using var connection = moniker.Connect();
        using var destination = connection.CreateTx();
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => destination.DeployAsync(shop, Issue.Levels.Warning));
        Assert.StartsWith("Cannot resolve these references from site Shop at ", refused.Message);
        Assert.Empty(await destination.Types.FindItemsAsync<Model>(".*", 1));

        await destination.DeployAsync(core, Issue.Levels.Warning);
        await destination.DeployAsync(shop, Issue.Levels.Warning);
        Assert.Equal(new[] { "Core", "Shop" }, (await destination.Types.FindItemsAsync<Model>(".*", 1)).Select(m => m.Name).Order());
    }

    [Fact]
    public void AFieldWithoutAValueReadsItsDefault()
    {
        using var cli = new Cli().With("Core.valsadex", "Shop.valsadex");
        cli.Write("defaults.valsadex-test", """
            dataset Base
                deployment: valsadex.test/demo:Shop
                entityset Customers
                    parent: Sales
                    entity: Customer
                    template: Code;Name
                    data:
                        C3;Cleo Meyer
                entityset Orders
                    parent: Sales
                    entity: Order
                    template: UnitPrice
                    data:
                        1;2.50

            test Defaults
                basis: Base
                deployment: valsadex.test/demo:Shop
                on: Sales
                assert:
                    Customers.sum(Rank) = 3;
                    Orders.sum(Quantity) = 1
            """);
        var (exit, output) = cli.Run("test", "Core", "Shop", ",", "defaults");
        Assert.True(exit == 0, output);
        Assert.Contains("PASSING", output);
    }

    [Fact]
    public void APatchCarriesAShortTextADestructiveActionAndAParameterDefault()
    {
        using var cli = new Cli().With("Flow.valsadex");
        cli.Edit("Flow.valsadex", ("            action Bump\n", "            action Bump\n                parameter By\n"));
        Assert.Equal(0, cli.Run("deploy", "flow", "Flow").Exit);
        cli.Edit("Flow.valsadex",
            ("            text Status\n", "            text Status\n                short\n"),
            ("            action Bump\n", "            action Bump\n                destructive\n"),
            ("                parameter By\n", "                parameter By\n                    default: 1\n"));
        var (exit, output) = cli.Run("deploy", "flow", "Flow");
        Assert.True(exit == 0, output);
        Assert.Contains("short: off -> on\n", output);
        Assert.Contains("destructive: off -> on\n", output);
        Assert.Contains("default: -> 1\n", output);
        Assert.Contains("no changes.", cli.Run("deploy", "flow", "Flow").Output);
    }

    [Fact]
    public void AFieldMovedToAnotherClassIsOneMoveModification()
    {
        using var cli = new Cli();
        cli.Write("Lib.valsadex", "library Lib\n    origin: valsadex.test/lib\n    class A\n        text X\n        text Y\n    class B\n        text Z\n");
        Assert.Equal(0, cli.Run("deploy", "lib", "Lib").Exit);
        cli.Edit("Lib.valsadex", ("        text Y\n", ""), ("        text Z\n", "        text Z\n        text Y\n"));
        Assert.Contains("""
                    modification Y_move
                        target: valsadex.test/lib:Lib\A.Y
                        moveto: valsadex.test/lib:Lib\B
            """.Replace("\r", ""), cli.Run("deploy", "lib", "Lib").Output);
    }

    [Fact]
    public async Task AnAreasPathStartsWithItsSitesCaptionOnceASiteHoldsTwoDeployments()
    {
        using var parsed = await ParseTests.ParseAsync(new[] { "Core.valsadex", "Shop.valsadex", "Flow.valsadex" }
            .Select(f => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "samples", f))).ToArray());
        var moniker = LocalFolder.GetTestMoniker("twodeployments");
        await moniker.CreateAsync("Two deployments");
        using var connection = moniker.Connect();
        using var destination = connection.CreateTx();
        foreach (var model in parsed.Models)
            await destination.DeployAsync(model, Issue.Levels.Warning);
        Assert.Equal("Demo shop>Sales", (await destination.GetDeploymentAsync("valsadex.test/demo:Shop"))["Sales"].Path);
    }
}
