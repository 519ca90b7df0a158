using System.ComponentModel;
using System.Diagnostics;

namespace Valsadex.Tests;

/// <summary>The generated outputs: <c>spitcs</c>, <c>spitdescs</c> and <c>dot</c>.</summary>
public class OutputTests
{
    /// <summary>A site with a stereotype, nesting, a link to any, a list link, a function with a parameter, an abstract
    /// association and diagram hints.</summary>
    private const string Zoo = """
        site Zoo
            origin: valsadex.test/zoo
            version: 1.0.0
            description:
                Animals & keepers <all of them>.

            area Park
                diagramhint:
                    cluster:style=filled
                text Motto

                entity Animal
                    stereotype
                    collection: Animals
                    text Name

                entity Lion
                    base: Animal
                    collection: Lions
                    diagramhint:
                        color=red
                    integer Roar
                    function Loudness
                        parameter Factor
                            default: 2
                            constraint: Factor > 0
                        expression: Roar * Factor

                entity Cub
                    base: Lion
                    collection: Cubs
                    diagramhint:
                        nobaselink

                entity Keeper
                    collection: Keepers
                    link Favourite
                        entity: Animal
                        diagramhint:
                            xlabel
                    link Anything
                        entity: any
                    link Pets
                        entity: Animal
                        list

                    entity Badge
                        collection: Badges
                        text Code

                association Care
                    abstract
                    collection: Cares
                    end Keeper
                    end Animal
                        multiplicity: 1..*
        """;

    private static Cli ShopCli() => new Cli().With("Core.valsadex", "Shop.valsadex");

    private static Cli ZooCli()
    {
        var cli = new Cli();
        cli.Write("Zoo.valsadex", Zoo);
        return cli;
    }

    /// <summary>Runs <c>dot</c> and returns the written diagram.</summary>
    private static string Dot(Cli cli, params string[] args)
    {
        var (exit, output) = cli.Run(["dot", "t", .. args]);
        Assert.True(exit == 0, output);
        return cli.Read("t.valsadex.dot");
    }

    /// <summary>Checks that Graphviz renders the diagram without errors or warnings; skipped where Graphviz is not installed.</summary>
    private static void AssertGraphvizRenders(Cli cli, string dotFile)
    {
        var psi = new ProcessStartInfo("dot", ["-Tsvg", "-o", "diagram.svg", dotFile]) { WorkingDirectory = cli.Folder, RedirectStandardError = true };
        Process process;
        try { process = Process.Start(psi)!; }
        catch (Win32Exception) { return; }
        var errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0 && errors == "", errors);
    }

    [Fact]
    public void SpitCsWritesTheModelsClassesAndSkipsUntilForced()
    {
        using var cli = ShopCli();
        var (exit, output) = cli.Run("spitcs", "Shop", "*");
        Assert.True(exit == 0, output);
        Assert.False(File.Exists(Path.Combine(cli.Folder, "Core.valsadex.cs")));
        var cs = cli.Read("Shop.valsadex.cs");
        Assert.Contains("namespace Valsadex;", cs);
        Assert.Contains("public partial class Customer : Core.Party {", cs);
        Assert.Contains("public partial class Favourite : Association {", cs);
        Assert.Contains("public int? Rank { get => (int?)GetVal(); set => SetVal(value); }", cs);
        Assert.Contains("DataExtensions.RegisterComplexTypeMap(complex => complex switch {", cs);
        Assert.Contains("    Shop.valsadex.cs is up to date", cli.Run("spitcs", "Shop", "*").Output);
        Assert.Contains("writing Shop.valsadex.cs", cli.Run("spitcs", "-force", "Shop", "*").Output);
    }

    [Fact]
    public void SpitCsInAnotherNamespaceCompilesAgainstTheProgram()
    {
        using var cli = ShopCli();
        var (exit, output) = cli.Run("spitcs", "-namespace:Demo", "Core", "Shop");
        Assert.True(exit == 0, output);
        Assert.Contains("namespace Demo;", cli.Read("Shop.valsadex.cs"));
        Assert.Contains("public static class Country {", cli.Read("Core.valsadex.cs"));
        cli.Write("Demo.csproj", $"""
            <Project Sdk="Microsoft.NET.Sdk">
              <PropertyGroup>
                <TargetFramework>net10.0</TargetFramework>
              </PropertyGroup>
              <ItemGroup>
                <Reference Include="valsadex" HintPath="{Path.Combine(AppContext.BaseDirectory, "valsadex.dll")}" />
              </ItemGroup>
            </Project>
            """);
        var psi = new ProcessStartInfo("dotnet", ["build", "-nologo", "-v:q", "-nodeReuse:false", "-p:UseSharedCompilation=false", "-p:RunAnalyzers=false"]) { WorkingDirectory = cli.Folder, RedirectStandardOutput = true };
        using var build = Process.Start(psi)!;
        var log = build.StandardOutput.ReadToEnd();
        build.WaitForExit();
        Assert.True(build.ExitCode == 0, log);
    }

    [Fact]
    public void SpitDescsWritesOneFilePerDescribedElement()
    {
        using var cli = ShopCli();
        var (exit, output) = cli.Run("spitdescs", "Core", "Shop");
        Assert.True(exit == 0, output);
        Assert.Equal("Everything the sales department maintains.", cli.Read("Sales.description"));
        Assert.Equal("A small shop with customers, products and orders," + Environment.NewLine +
            "plus a many-to-many \"favourite\" association.", cli.Read("Shop.description"));
        Assert.StartsWith("Shared enumeration", cli.Read("Core.description"));
        Assert.Equal(3, Directory.GetFiles(cli.Folder, "*.description").Length);
    }

    [Fact]
    public void DotWritesADiagramThatGraphvizRendersAndSkipsUntilForced()
    {
        using var cli = ShopCli();
        var (exit, output) = cli.Run("dot", "shop", "Shop", "*");
        Assert.True(exit == 0, output);
        var lines = File.ReadAllLines(Path.Combine(cli.Folder, "shop.valsadex.dot"));
        Assert.StartsWith("    compound=true label=<<table border=\"0\"><tr><td>Valsadex CLI v", lines[2]);
        Assert.Contains("</td><td>    dot shop Shop *    </td><td>", lines[2]);
        var dot = string.Join('\n', lines);
        foreach (var node in new[] { "«enumeration»<br/>Country", "«class»<br/>Address", "«entity»<br/><i>Party</i>", "«entity»<br/>Customer",
            "«entity»<br/>Product", "«entity»<br/>Order", "«association»<br/>Favourite" })
            Assert.Contains(node, dot);
        Assert.Matches(@"_\d+_Party -> _\d+_Customer \[dir=back arrowtail=empty\]", dot);
        Assert.Matches(@"_\d+_Order -> _\d+_Product \[label=<Article>", dot);
        Assert.Matches(@"_\d+_Favourite -> _\d+_Customer \[arrowhead=none label=<\*>", dot);
        Assert.Matches(@"_\d+_Shop -> _\d+_Core \[style=dashed", dot);
        AssertGraphvizRenders(cli, "shop.valsadex.dot");
        Assert.Contains("    shop.valsadex.dot is up to date", cli.Run("dot", "shop", "Shop", "*").Output);
        Assert.Contains("writing shop.valsadex.dot", cli.Run("dot", "shop", "-force", "Shop", "*").Output);
        Assert.Contains("writing shop.valsadex.dot", cli.Run("dot", "shop", "-nolabel", "Shop", "*").Output);
    }

    [Fact]
    public void OptionMistakesAreRejected()
    {
        using var cli = ShopCli();
        var (exit, output) = cli.Run("dot", "x", "-z", "Shop");
        Assert.Equal(1, exit);
        Assert.Contains("Error: Unexpected option: '-z'", output);
        Assert.Contains("Error: Please do not specify both -d and +d.", cli.Run("dot", "x", "+d", "-d", "Shop").Output);
        Assert.Contains("Error: Please specify one or more .valsadex source files.", cli.Run("spitcs").Output);
        Assert.False(File.Exists(Path.Combine(cli.Folder, "x.valsadex.dot")));
    }

    [Fact]
    public void DotMembersAreOwnWithPlusMAndAlsoInheritedWithPlusI()
    {
        using var cli = ShopCli();
        var own = Dot(cli, "+m", "Shop", "*");
        Assert.Contains("«entity»<br/>Customer</td></tr><tr><td align=\"left\" balign=\"left\">=text Code<br/>boolean Active<br/>|integer Rank", own);
        Assert.DoesNotContain("Customer</td></tr><tr><td align=\"left\" balign=\"left\">text Name", own);
        Assert.Contains("/decimal Total<br/>text Notes*", own);
        Assert.Contains("<i>Everything the sales department maintains.</i>", own);
        var inherited = Dot(cli, "+i", "-d", "Shop", "*");
        Assert.Contains("«entity»<br/>Customer</td></tr><tr><td align=\"left\" balign=\"left\">text Name<br/>text Email<br/>Address PostalAddress<br/>\\date Since<br/>=text Code", inherited);
        Assert.DoesNotContain("Everything the sales department maintains.", inherited);
    }

    [Fact]
    public void DotMinusLDropsLinksButNotEndsAndNoLabelHidesTheLabel()
    {
        using var cli = ShopCli();
        var dot = Dot(cli, "-l", "-nolabel", "Shop", "*");
        Assert.DoesNotMatch(@"_Order -> ", dot);
        Assert.Matches(@"_Favourite -> _\d+_Product \[arrowhead=none", dot);
        var lines = dot.Split('\n');
        Assert.Contains("</td><td>    dot t -l -nolabel Shop *    </td><td>", lines[2]);
        Assert.Equal("    label=\"\"", lines[3]);
    }

    [Fact]
    public void DotReferencesOverviewListsClassifiersWithPlusRAndGoesWithMinusR()
    {
        using var cli = ShopCli();
        var index = Dot(cli, "+r", "+f", "Shop", "*");
        Assert.Contains("valsadex_test_demo_Shop [label=<<table border=\"0\" cellborder=\"1\" cellspacing=\"0\" cellpadding=\"4\"><tr><td>«site»<br/>Shop</td></tr>" +
            "<tr><td align=\"left\" balign=\"left\">area Sales<br/>entity Customer<br/>entity Product<br/>entity Order<br/>association Favourite</td></tr>", index);
        Assert.Contains("valsadex_test_demo_Shop -> valsadex_test_demo_Core [style=dashed", index);
        Assert.Contains("subgraph clustervalsadex_test_demo_Shop_Sales {", index);
        var none = Dot(cli, "-r", "Shop", "*");
        Assert.DoesNotContain("_Core [label", none);
        Assert.DoesNotContain("style=dashed", none);
    }

    [Fact]
    public void DotMinusBDropsTheEdgeToAnAbstractBaseOnly()
    {
        using var cli = ShopCli();
        var dot = Dot(cli, "-b", "Shop", "*");
        Assert.Contains("«entity»<br/><i>Party</i>", dot);
        Assert.DoesNotContain("arrowtail=empty", dot);
    }

    [Fact]
    public void DotOnZooAppliesHintsAndDrawsNestingLinksToAnyAndParameters()
    {
        using var cli = ZooCli();
        var dot = Dot(cli, "+m", "+d", "Zoo");
        Assert.Contains("<i>Animals &amp; keepers &lt;all of them&gt;.</i>", dot);
        Assert.Matches(@"subgraph cluster_\d+_Park \{\n\s+graph \[label=<.*> style=filled\]", dot);
        Assert.Matches(@"_Lion \[label=<.*«Animal»<br/>Lion.*function Loudness\(\{Factor &gt; 0\}Factor=2\).*> color=red\]", dot);
        Assert.Matches(@"_\d+_Animal -> _\d+_Lion \[dir=back arrowtail=empty\]", dot);
        Assert.DoesNotMatch(@"-> _\d+_Cub", dot);
        Assert.Matches(@"_\d+_Keeper -> _\d+_Badge \[dir=back arrowtail=diamond\]", dot);
        Assert.Matches(@"_\d+_Keeper -> _\d+_Animal \[xlabel=<Favourite>", dot);
        Assert.Matches(@"_\d+_Keeper -> _\d+_Animal \[label=<Pets\*>", dot);
        Assert.Matches(@"_\d+_Keeper -> any \[label=<Anything>", dot);
        Assert.Contains("\n  any [label=<", dot);
        Assert.Matches(@"_\d+_Care -> _\d+_Animal \[arrowhead=none label=<1\.\.\*>", dot);
        AssertGraphvizRenders(cli, "t.valsadex.dot");
    }

    [Fact]
    public void DotMinusSAndMinusADropStereotypeBaseEdgesAndAbstractAssociations()
    {
        using var cli = ZooCli();
        var dot = Dot(cli, "-s", "-a", "Zoo");
        Assert.DoesNotContain("arrowtail=empty", dot);
        Assert.DoesNotContain("Care", dot);
        Assert.Contains("«entity»<br/><i>Animal</i>", dot);
    }

    [Fact]
    public void DotMinusEDropsAbstractEntitiesButNotAbstractAssociations()
    {
        using var cli = ZooCli();
        var dot = Dot(cli, "-e", "Zoo");
        Assert.DoesNotContain("_Animal [label", dot);
        Assert.Contains("«association»<br/><i>Care</i>", dot);
        Assert.Contains("_Lion [label", dot);
    }

    /// <summary>The classifier nodes of a diagram, by name.</summary>
    private static string[] Nodes(string dot) =>
        System.Text.RegularExpressions.Regex.Matches(dot, @"\n\s+_\d+_(\w+) \[label=<<table").Select(m => m.Groups[1].Value).Order().ToArray();

    [Fact]
    public void FilterWithAKeepsTheClassifierAndItsAssociates()
    {
        using var cli = ShopCli();
        Assert.Equal(new[] { "Customer", "Favourite", "Order", "Product" }, Nodes(Dot(cli, "-r", "-filter:Customer-a", "Shop", "*")));
    }

    [Fact]
    public void FilterWithBAndDKeepsBasesAndDerivedAndBangExcludes()
    {
        using var cli = ShopCli();
        Assert.Equal(new[] { "Customer", "Party" }, Nodes(Dot(cli, "-r", "-filter:Customer-b", "Shop", "*")));
        Assert.Equal(new[] { "Customer" }, Nodes(Dot(cli, "-r", "-filter:Party-d", "-filter:!Core", "Shop", "*")));
        Assert.Equal(new[] { "Customer", "Favourite", "Order", "Product" }, Nodes(Dot(cli, "-r", "-filter:!Core", "Shop", "*")));
    }

    [Fact]
    public void FilterDollarMatchesTheEndAndTKeepsThoseWithTheStereotype()
    {
        using var cli = ZooCli();
        Assert.Equal(new[] { "Cub", "Keeper", "Lion" }, Nodes(Dot(cli, "-r", "-filter:Keeper$+Animal-t", "Zoo")));
        Assert.Equal(new[] { "Animal", "Badge", "Cub", "Keeper", "Lion" }, Nodes(Dot(cli, "-r", "-filter:Keeper+Animal-ts", "Zoo")));
    }

    [Fact]
    public void UpToDateChecksPassAnIncludePathWithoutSources()
    {
        using var cli = ShopCli();
        Directory.CreateDirectory(Path.Combine(cli.Folder, "lib"));
        cli.Write(".valsadex-settings", "includepaths: lib\n");
        var (exit, output) = cli.Run("spitcs", "Shop", "*");
        Assert.True(exit == 0, output);
        Assert.Contains("    Shop.valsadex.cs is up to date", cli.Run("spitcs", "Shop", "*").Output);
    }
}
