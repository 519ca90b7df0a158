using Valsadex.NonAsyncApi;

namespace Valsadex.Tests;

public class PublishTests
{
    [Fact]
    public void PublishWritesTheSiteAndItsFingerprintThenSkipsUntilForced()
    {
        using var cli = new Cli().With("Core.valsadex", "Shop.valsadex");
        var (exit, output) = cli.Run("publish", "Shop", "*");
        Assert.Equal(0, exit);
        var fingerprint = System.Text.RegularExpressions.Regex.Match(output, @"Writing 'Shop\.v1\.0\.0\.valsadex-site\.bin'\.* \(Fingerprint:([^)]+)\)").Groups[1].Value;
        Assert.NotEmpty(fingerprint);
        Assert.Contains("Writing 'Shop.v1.0.0.valsadex-site.txt'", output);
        Assert.EndsWith("ok\n", output);
        var txt = cli.Read("Shop.v1.0.0.valsadex-site.txt");
        Assert.Contains("SiteName:\"Shop\"", txt);
        Assert.Contains("Version:1.0.0", txt);
        Assert.Contains("Timestamp:", txt);
        Assert.Contains(fingerprint, txt);

        Assert.Contains("Shop.v1.0.0.valsadex-site.bin is up to date", cli.Run("publish", "Shop", "*").Output);
        Assert.Contains("Writing 'Shop.v1.0.0.valsadex-site.bin'", cli.Run("publish", "-force", "Shop", "*").Output);
    }

    [Fact]
    public async Task ThePublishedSiteIsReadBackByTheStreamReader()
    {
        using var cli = new Cli().With("Core.valsadex", "Shop.valsadex");
        Assert.Equal(0, cli.Run("spitsite", "-force", "Shop", "*").Exit);
        var file = Path.Combine(cli.Folder, "Shop.valsadex-site.bin");
        Assert.True(File.Exists(file));

        SiteTests.Host();
        ReadonlyStreamStorage.Register();
        using var connection = new UriMoniker(new Uri(file).AbsoluteUri).Connect(default, (BasicUser.Credentials)"Valsadex");
        using var tx = connection.CreateTx();
        var models = (await tx.Items.FindItemsAsync<Model>(".*", 1)).Select(m => m.Name).ToList();
        Assert.Equal(new[] { "Core", "Shop" }, models.Order());
        var shop = Assert.Single(await tx.Items.FindItemsAsync<SiteModel>(".*", 1));
        var entities = (await shop.FindItemsAsync<EntityModel>(".*", Strategy.Deep)).Select(e => e.Name).ToList();
        Assert.Contains("Customer", entities);
        Assert.Contains("Favourite", entities);
    }

    [Fact]
    public void PublishRefusesWarningsAndNeedsSources()
    {
        using var cli = new Cli().With("BrokenWarning.valsadex");
        var (exit, output) = cli.Run("publish", "BrokenWarning");
        Assert.Equal(2, exit);
        Assert.Contains("Failed to parse BrokenWarning.valsadex.", output);
        Assert.Contains("Warning:", output);
        Assert.Contains("Please specify one or more .valsadex source files.", cli.Run("publish").Output);
    }
}
