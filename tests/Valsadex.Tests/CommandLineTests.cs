namespace Valsadex.Tests;

public class CommandLineTests
{
    [Fact]
    public void NoArgumentsPrintsLabelAndUsage()
    {
        using var cli = new Cli();
        var (exit, output) = cli.Run();
        Assert.Equal(0, exit);
        Assert.Contains("Valsadex", output);
        Assert.Contains("deploy", output);
    }

    [Fact]
    public void UnknownCommandIsRejectedWithUsage()
    {
        using var cli = new Cli();
        var (exit, output) = cli.Run("frobnicate");
        Assert.Equal(0, exit);
        Assert.Contains("Invalid arguments: frobnicate", output);
        Assert.Contains("deploy", output);
    }

    [Fact]
    public void QuestionMarkPrintsTheCommandsUsage()
    {
        using var cli = new Cli();
        var (exit, output) = cli.Run("deploy", "?");
        Assert.Equal(1, exit);
        Assert.Contains("Usage:", output);
        Assert.Contains("deploy", output);
    }

    [Fact]
    public void SitesWithoutAnySiteSaysOk()
    {
        using var cli = new Cli();
        var (exit, output) = cli.Run("sites");
        Assert.Equal(0, exit);
        Assert.EndsWith("    sites\nok\n", output);
    }

    [Fact]
    public void SitesListsTheTestSiteFolders()
    {
        using var cli = new Cli();
        Directory.CreateDirectory(Path.Combine(cli.SitesRoot, "demo.test"));
        Directory.CreateDirectory(Path.Combine(cli.SitesRoot, "other.temp"));
        var (exit, output) = cli.Run("sites");
        Assert.Equal(0, exit);
        Assert.Contains("    demo\n", output);
        Assert.DoesNotContain("other", output);
        Assert.EndsWith("ok\n", output);
    }

    [Fact]
    public void ListOutputAndDeleteOutputFindTheGeneratedFiles()
    {
        using var cli = new Cli();
        Assert.Contains("no output files", cli.Run("listoutput").Output);
        cli.Write("Shop.valsadex.cs", "");
        cli.Write("shop.valsadex.dot", "");
        cli.Write("Shop.valsadex", "");
        var listed = cli.Run("listoutput").Output;
        Assert.Contains("Shop.valsadex.cs", listed);
        Assert.Contains("shop.valsadex.dot", listed);
        Assert.DoesNotContain("Shop.valsadex\n", listed);
        var matching = cli.Run("listoutput", "*.dot").Output;
        Assert.Contains("shop.valsadex.dot", matching);
        Assert.DoesNotContain("Shop.valsadex.cs", matching);
        var (exit, deleted) = cli.Run("deleteoutput", "-a");
        Assert.Equal(0, exit);
        Assert.Contains("deleted 2 files", deleted);
        Assert.True(File.Exists(Path.Combine(cli.Folder, "Shop.valsadex")));
        Assert.False(File.Exists(Path.Combine(cli.Folder, "Shop.valsadex.cs")));
    }

    [Fact]
    public async Task SpitGlobalsEncryptsGlobalsTxtForGetGlobal()
    {
        using var cli = new Cli().With("globals.txt");
        var (exit, output) = cli.Run("spitglobals");
        Assert.Equal(0, exit);
        Assert.EndsWith("ok\n", output);
        var encrypted = File.ReadAllBytes(Path.Combine(cli.Folder, "globals.bin"));
        Assert.NotEmpty(encrypted);
        Assert.DoesNotContain("Garble", System.Text.Encoding.UTF8.GetString(encrypted));
        Connection.GlobalsUri = new Uri(Path.Combine(cli.Folder, "globals.bin"));
        Assert.Equal("4242", await Connection.GetGlobalAsync("Garble"));
        Assert.Equal("cli-local-client-id", await Connection.GetGlobalAsync("LocalFolder.Private"));
    }
}
