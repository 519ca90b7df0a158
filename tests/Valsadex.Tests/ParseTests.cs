using System.Collections.Concurrent;
using Valsadex.Modeling;
using Valsadex.NonAsyncApi;

namespace Valsadex.Tests;

/// <summary>
/// <c>valsadex parse</c> as a user runs it (one test per job of issue 4), then the rules of the <c>.valsadex</c> parser and
/// the validation of the models it builds, checked in this process on sources parsed into a transaction of a local test site.
/// </summary>
public class ParseTests
{
    // The data home, LocalFolder and the secure storage can be set up only once per process: SiteTests does it.
    static ParseTests() => SiteTests.Host();

    [Fact]
    public void ParseCoreShopParsesAndValidatesBothModels()
    {
        using var cli = new Cli().With("Core.valsadex", "Shop.valsadex");
        var (exit, output) = cli.Run("parse", "Core", "Shop");
        Assert.Equal(0, exit);
        Assert.Contains("Parsing Core.valsadex:\n    library Core...........\nvalidating\n    library Core", output);
        Assert.Contains("Parsing Shop.valsadex:\n    site Shop...........................\nvalidating\n    site Shop", output);
        Assert.Matches(@"    library Core\.+ok\n", output);
        Assert.Matches(@"    site Shop\.+ok\n\nok\n$", output);
    }

    [Fact]
    public void ParseWithStarScansTheReferencesAndParsesTheLibraryFirst()
    {
        using var cli = new Cli().With("Core.valsadex", "Shop.valsadex");
        var (exit, output) = cli.Run("parse", "Shop", "*");
        Assert.Equal(0, exit);
        Assert.Contains("Scanning references:\n    Shop: Shop -> valsadex.test/demo:Core\n    Core: Core\n    => sources: Core Shop\n", output);
        Assert.True(output.IndexOf("Parsing Core.valsadex:") < output.IndexOf("Parsing Shop.valsadex:"));
        Assert.EndsWith("\nok\n", output);
    }

    [Fact]
    public void ParseBrokenFailsNamingTheBadLine()
    {
        using var cli = new Cli().With("Broken.valsadex");
        var (exit, output) = cli.Run("parse", "Broken");
        Assert.Equal(2, exit);
        Assert.Contains("Error: Failed to parse Broken.valsadex.\nError: Broken.valsadex. line:11; column:9: Cannot add date Due-Date under entity Note. "
            + "'Due-Date' is not a valid identifier", output);
        Assert.DoesNotContain("validating", output);
    }

    [Fact]
    public void ParseReportsWarningsAndMissingSources()
    {
        using var cli = new Cli().With("BrokenWarning.valsadex");
        var (exit, output) = cli.Run("parse", "BrokenWarning");
        Assert.Equal(0, exit);
        Assert.Contains("    Warning: BrokenWarning.valsadex. line:11; column:24: Empty expression\nvalidating\n    library BrokenWarning", output);
        Assert.EndsWith("ok\n\nok\n", output);

        (exit, output) = cli.Run("parse", "Nosuch");
        Assert.Equal(2, exit);
        Assert.Contains("Error: Cannot find 'Nosuch.valsadex'", output);

        (exit, output) = cli.Run("parse");
        Assert.Equal(1, exit);
        Assert.Contains("Error: Please specify one or more .valsadex source files.", output);
    }

    [Fact]
    public void ParseFindsSourcesInTheIncludePathsOfTheSettings()
    {
        using var cli = new Cli();
        var lib = Directory.CreateDirectory(Path.Combine(cli.Folder, "lib")).FullName;
        foreach (var sample in new[] { "Core.valsadex", "Shop.valsadex" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, "samples", sample), Path.Combine(lib, sample));
        cli.Write(".valsadex-settings", "includepaths: lib;../shared\n");
        var (exit, output) = cli.Run("parse", "Core", "Shop");
        Assert.Equal(0, exit);
        Assert.Contains($"Parsing {Path.Combine("lib", "Core.valsadex")}:", output);
        Assert.Contains($"Parsing {Path.Combine("lib", "Shop.valsadex")}:", output);
        Assert.EndsWith("\nok\n", output);
    }

    [Fact]
    public void ParseFailsValidationOfUnknownBaseUnknownLinkTargetAndDuplicateMember()
    {
        using var cli = new Cli();
        cli.Write("Bad.valsadex", """
            library Bad
                entity Named
                    text Name
                class Extra
                    text Name
                entity Order
                    base: Nosuch
                    link Buyer
                        entity: Nobody
                entity Thing
                    base: Named
                    mixin: Extra
            """);
        var (exit, output) = cli.Run("parse", "Bad");
        Assert.Equal(2, exit);
        Assert.Matches(@"    library Bad\.+failed!\n", output);
        Assert.Contains("Error: Failed to validate library Bad.\n", output);
        Assert.Contains("Error: entity Order.base: Could not resolve 'Nosuch'", output);
        Assert.Contains("Error: link Buyer.entity: Could not resolve 'Nobody' as a(n) entity", output);
        Assert.Contains("Error: entity Named.text Name x class Extra.text Name: Member name cannot be reused.", output);
    }

    /// <summary>What the parser made of the sources, in a transaction that stays open until disposed.</summary>
    internal sealed class Parsed : IDisposable
    {
        public Connection Connection;
        public Transaction Tx;
        public bool Succeeded = true;
        public List<Issue> Issues = new();
        public List<Model> Models = new();

        public IEnumerable<string> Messages(Issue.Levels level) => Issues.Where(i => i.Level == level).Select(i => i.ToString());

        public T Find<T>(string name) where T : IModelElement => Models.SelectMany(m => m.Descendants).OfType<T>().GetSingle(e => e.Name == name);

        public void Dispose()
        {
            Tx.Dispose();
            ((IDisposable)Connection).Dispose();
        }
    }

    private static int siteCount;

    /// <summary>Parses each source text in turn (as <c>parse</c> parses each file) into one transaction of a new local test site.</summary>
    internal static async Task<Parsed> ParseAsync(params string[] sources)
    {
        var moniker = LocalFolder.GetTestMoniker("parse" + Interlocked.Increment(ref siteCount));
        await moniker.CreateAsync("Parse");
        var parsed = new Parsed { Connection = moniker.Connect() };
        parsed.Tx = parsed.Connection.CreateTx();
        var parser = Parser.Create();
        for (var s = 0; s < sources.Length; s++)
        {
            var lines = new BlockingCollection<string>();
            foreach (var line in sources[s].Split('\n'))
                lines.Add(line);
            lines.CompleteAdding();
            var (succeeded, issues, models) = await parser.TryParseAsync(parsed.Tx, $"Source{s + 1}.valsadex", lines);
            parsed.Succeeded &= succeeded;
            parsed.Issues.AddRange(issues);
            parsed.Models.AddRange(models);
        }
        return parsed;
    }

    /// <summary>Validates a model as <c>parse</c> does.</summary>
    private static async Task<List<string>> ValidateAsync(Model model)
        => (await Issue.CollectIssuesRecursivelyAsync(model, async (issues, item) =>
        {
            if (item is IComplexModel complex)
                await complex.CollectModelIssuesAsync(issues);
        })).Select(i => i.ToString()).ToList();

    [Fact]
    public async Task IndentationNestsElementsAndADedentReturnsToTheOuterElement()
    {
        using var parsed = await ParseAsync("""
            # a comment line
            library Lib
              entity Outer          # any indent width will do
                    text A

                    entity Inner
                       text B
                    text C
              entity Next
            """);
        Assert.True(parsed.Succeeded);
        Assert.Empty(parsed.Issues);
        var lib = Assert.Single(parsed.Models);
        Assert.Equal(new[] { "entity Outer", "entity Next" }, lib.Children.Where(c => c is not AnyModel).Select(c => c.ToString()));
        Assert.Equal(new[] { "text A", "entity Inner", "text C" }, parsed.Find<EntityModel>("Outer").Children.Select(c => c.ToString()));
        Assert.Equal(new[] { "text B" }, parsed.Find<EntityModel>("Inner").Children.Select(c => c.ToString()));
    }

    [Fact]
    public async Task DeclarationsOutOfScopeOrFailingAreReportedAndTheirLinesSkipped()
    {
        using var parsed = await ParseAsync("""
            entity Stray
            library Lib
                library Nested
                class C
                    filter F
                entity E
                    text Bad-Name
                        caption: not for E
                    Nosuch Thing
                        caption: nor this
                    text
                    text Good
            """);
        Assert.False(parsed.Succeeded);
        Assert.Equal(new[]
        {
            "Error: Source1.valsadex. line:1; column:1: Declaring 'entity Stray' failed:\n  Cannot be declared under <root>.",
            "Error: Source1.valsadex. line:3; column:5: Declaring 'library Nested' failed:\n  Cannot be declared under library Lib.",
            "Error: Source1.valsadex. line:5; column:9: Declaring 'filter F' failed:\n  Cannot be declared under class C.",
            "Error: Source1.valsadex. line:7; column:9: Cannot add text Bad-Name under entity E. 'Bad-Name' is not a valid identifier, and cannot be used as the name of a(n) text.",
            "Error: Source1.valsadex. line:9; column:9: Declaring 'Nosuch Thing' failed:\n  'Nosuch' is not a classifier, a primitive, a class or an enumeration.",
            "Error: Source1.valsadex. line:11; column:9: text must have a name",
        }, parsed.Messages(Issue.Levels.Error).Select(m => m.Replace(Environment.NewLine, "\n")));
        var e = parsed.Find<EntityModel>("E");
        Assert.Equal("E", e.Caption);
        Assert.Equal(new[] { "text Good" }, e.Children.Select(c => c.ToString()));
    }

    [Fact]
    public async Task PropertiesSetTheElementTheyAreIndentedUnder()
    {
        using var parsed = await ParseAsync("""
            library Lib
                origin: valsadex.test/demo
                version: 2.1.0
                caption: The library
                entity E
                    caption: An entity
                    collection: Es
                    identity: Code
                    text Code
                        caption: The code
                    decimal Amount
                        format: N3
                    datetime At
                        precision: Minutes
                    link Other
                        entity: E
                association A
                    end E
                        multiplicity: 1..*
                        direction: Out
            """);
        Assert.Empty(parsed.Issues);
        var lib = Assert.Single(parsed.Models);
        Assert.Equal("valsadex.test/demo:Lib:2.1.0", lib.Identity);
        Assert.Equal("The library", lib.Caption);
        var e = parsed.Find<EntityModel>("E");
        Assert.Equal(("An entity", "Es", "Code"), (e.Caption, e.CollectionName, e.IdentityFieldName));
        Assert.Equal("The code", parsed.Find<TextField>("Code").Caption);
        Assert.Equal("N3", parsed.Find<DecimalField>("Amount").Format);
        Assert.Equal(TimePrecision.Minutes, parsed.Find<DateTimeField>("At").Precision);
        Assert.Same(e, parsed.Find<LinkField>("Other").Entity);
        var end = parsed.Find<EndField>("E");
        Assert.Equal(("1..*", Directions.Out), (end.Multiplicity.ToString(), end.Direction));
        Assert.Empty(await ValidateAsync(lib));
    }

    [Fact]
    public async Task UnknownMisplacedOrInvalidPropertiesAreReported()
    {
        using var parsed = await ParseAsync("""
            library Lib
                version: 1.0
                entity E
                    origin: valsadex.test/demo
                    colour:
                        red
                    caption: still E
            caption: at the root
            """);
        Assert.Equal(new[]
        {
            "Error: Source1.valsadex. line:2; column:14: Cannot set 'version' of library Lib: Not a valid semantic version: 1.0",
            "Error: Source1.valsadex. line:4; column:9: 'origin' is not a property of entity E",
            "Error: Source1.valsadex. line:5; column:9: 'colour' is not a property of entity E",
            "Error: Source1.valsadex. line:8; column:1: 'caption' is not a property of <root>",
        }, parsed.Messages(Issue.Levels.Error));
        Assert.Equal("still E", parsed.Find<EntityModel>("E").Caption);
    }

    [Fact]
    public async Task MultiLineValuesTakeTheDeeperLinesKeepingTheirRelativeIndentation()
    {
        using var parsed = await ParseAsync("""
            library Lib
                description:
                    First line
                      indented second   # a comment is cut

                entity E
                    integer N
                        expression:
                            1 +
                              2
                        constraint: N > 0 ~ "N must be positive"
                        caption: after the block
                enumeration Colour
                    options:
                        Red
                        Green
            """);
        Assert.Empty(parsed.Issues);
        Assert.Equal(new[] { "First line", "  indented second" }, parsed.Models[0].Description.Select(l => (string)l));
        var n = parsed.Find<IntegerField>("N");
        Assert.Equal("1 +\n  2", (string)n.Expression.Body);
        Assert.Equal(("N > 0", "\"N must be positive\""), ((string)n.Constraint.Body, (string)n.Constraint.Instruction));
        Assert.Equal("after the block", n.Caption);
        Assert.Equal(new[] { "Red", "Green" }, parsed.Find<EnumerationModel>("Colour").Options);
    }

    [Fact]
    public async Task ExpressionsAreCheckedAsTheyAreRead()
    {
        using var parsed = await ParseAsync("""
            library Lib
                entity E
                    integer N
                        expression:
                    integer M
                        default: 1 ~ 2
            """);
        Assert.Equal(new[] { "Warning: Source1.valsadex. line:4; column:24: Empty expression" }, parsed.Messages(Issue.Levels.Warning));
        Assert.Equal(new[] { "Error: Source1.valsadex. line:6; column:27: Invalid expression" }, parsed.Messages(Issue.Levels.Error));
    }

    [Fact]
    public async Task BareModifiersSetFlagsOfTheElementTheyAreIndentedUnder()
    {
        using var parsed = await ParseAsync("""
            library Lib
                entity E
                    abstract
                    singleton
                    text T
                        email
                        private
                    integer I
                        percent
                    link L
                        byself
                    percent
            """);
        Assert.Equal(new[] { "Error: Source1.valsadex. line:12; column:9: 'percent' is not a modifier of entity E" }, parsed.Messages(Issue.Levels.Error));
        var e = parsed.Find<EntityModel>("E");
        Assert.True(e.Abstract);
        Assert.False(e.IsMultiple);
        var t = parsed.Find<TextField>("T");
        Assert.True(t.IsEmail && t.Private && !t.IsMultiline);
        Assert.True(parsed.Find<IntegerField>("I").IsPercent);
        Assert.Same(e, parsed.Find<LinkField>("L").Entity);
    }

    [Fact]
    public async Task ReferencesResolveAcrossSourcesForBasesAndTypedFields()
    {
        using var parsed = await ParseAsync("""
            library Core
                origin: valsadex.test/demo
                class Address
                    text City
                enumeration Country
                    options: NL
                entity Party
                    text Name
            """, """
            site Shop
                origin: valsadex.test/demo
                references:
                    valsadex.test/demo:Core
                entity Customer
                    base: Party
                    Address Home
                    Country Land
            """);
        Assert.Empty(parsed.Issues);
        var (core, shop) = (parsed.Models[0], parsed.Models[1]);
        Assert.Equal(new[] { core }, shop.ReferencedModels);
        var customer = parsed.Find<EntityModel>("Customer");
        Assert.Same(parsed.Find<EntityModel>("Party"), customer.Base);
        Assert.Same(parsed.Find<ClassModel>("Address"), parsed.Find<ClassField>("Home").Class);
        Assert.Same(parsed.Find<EnumerationModel>("Country"), parsed.Find<EnumField>("Land").Enum);
        Assert.Equal(new[] { "Name", "Home", "Land" }, customer.AllMembers.Select(m => m.Name));
        Assert.Empty(await ValidateAsync(shop));

        using var wrong = await ParseAsync("""
            site Shop
                references: valsadex.test/demo:Core[1.0]
            """);
        Assert.Equal(new[] { "Error: Source1.valsadex. line:2; column:18: valsadex.test/demo:Core[1.0] is not a valid references expression" },
            wrong.Messages(Issue.Levels.Error));
    }

    [Fact]
    public async Task AnOverrideDeclaresAMemberOfTheInheritedKind()
    {
        using var parsed = await ParseAsync("""
            library Lib
                entity Party
                    abstract
                    text Name
                    function Greeting
                        expression: "Hello"
                entity Person
                    base: Party
                    Name -> FullName
                        caption: Full name
                    Greeting -> Welcome
                        expression: "Welcome"
                    Nosuch -> Other
            """);
        Assert.Equal(new[] { "Error: Source1.valsadex. line:13; column:9: Declaring 'Nosuch Other' failed:\n  entity Person does not inherit a member named 'Nosuch'." },
            parsed.Messages(Issue.Levels.Error).Select(m => m.Replace(Environment.NewLine, "\n")));
        var fullName = parsed.Find<TextField>("FullName");
        Assert.Equal(("Name", "Full name"), (fullName.Override, fullName.Caption));
        Assert.Equal("Greeting", parsed.Find<Function>("Welcome").Override);
        Assert.Equal(new[] { "FullName", "Welcome" }, parsed.Find<EntityModel>("Person").AllMembers.Select(m => m.Name));
    }

    [Fact]
    public async Task ValidationNamesTheElementWhoseNamesDoNotResolve()
    {
        using var parsed = await ParseAsync("""
            library Lib
                entity Order
                    identity: Number
                    mixin: Nothing
                    text Code
            """, """
            site Shop
                references:
                    valsadex.test/demo:Nowhere
            """);
        Assert.Empty(parsed.Issues);
        Assert.Equal(new[]
        {
            "Error: entity Order.mixin: Could not resolve 'Nothing' as a(n) model element in the scope of library Lib.",
            "Error: entity Order.identity: entity Order does not have a field named 'Number'.",
        }, await ValidateAsync(parsed.Models[0]));
        Assert.Equal(new[] { "Error: site Shop: Cannot resolve 'reference valsadex.test/demo:Nowhere[]'. No candidate models named 'Nowhere'." },
            await ValidateAsync(parsed.Models[1]));
    }

    [Fact]
    public async Task ValidationChecksWhereMembersAreDeclaredAndHowComplexesInherit()
    {
        using var parsed = await ParseAsync("""
            library Lib
                text Loose
                entity Sealed
                    sealed
                    text Name
                entity Derived
                    base: Sealed
                    end Tail
                class Kind
                entity Wrong
                    base: Kind
            """);
        Assert.Empty(parsed.Issues);
        Assert.Equal(new[]
        {
            "Error: text Loose: Cannot be defined in library Lib.",
            "Error: entity Derived.base: Cannot inherit from a sealed base entity Sealed.",
            "Error: end Tail: Cannot be defined in entity Derived.",
            "Error: entity Wrong.base: Cannot derive from class Kind.",
        }, await ValidateAsync(parsed.Models[0]));
    }

    [Fact]
    public async Task VersionsTakeBuildMetadataAndOrderPreReleasesBySemanticVersioning()
    {
        using var parsed = await ParseAsync("""
            library Lib
                version: 1.0.0+build-7
            """);
        Assert.Empty(parsed.Messages(Issue.Levels.Error));
        Assert.Equal("1.0.0+build-7", Assert.Single(parsed.Models).Version.ToString());
        Assert.True(SemanticVersion.Parse("1.0.0-1") < SemanticVersion.Parse("1.0.0-alpha"));
        Assert.True(SemanticVersion.Parse("1.0.0-alpha.beta") > SemanticVersion.Parse("1.0.0-alpha.1"));
    }

    [Fact]
    public async Task ABehaviourParsesForAStepAlone()
    {
        using var parsed = await ParseAsync(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "samples", "Flow.valsadex")));
        var finish = parsed.Find<StepModel>("Finish");
        var behaviour = await BehaviourModel.ParseAsync((Str)"Bump(); Finish()", step: finish);
        var root = Assert.IsType<BehaviourModel.CombinedExecution>(await behaviour.GetRootAsync());
        Assert.Equal("Bump()", (string)Assert.IsType<BehaviourModel.ImperativeExecution>(root.Children.First()).Expression);
        Assert.Same(finish, Assert.IsType<BehaviourModel.StepExecution>(root.Children.Last()).Model);
    }

    [Fact]
    public async Task ADeepLookupEndsInModelsThatReferenceEachOther()
    {
        using var parsed = await ParseAsync("""
            library A
                origin: valsadex.test/cyc
                references: valsadex.test/cyc:B
                entity X
            """, """
            library B
                origin: valsadex.test/cyc
                references: valsadex.test/cyc:A
            """);
        Assert.Null(ModelLink.Deep<EntityModel>("Nobody").TryLookup(parsed.Models[0]));
        Assert.Same(parsed.Find<EntityModel>("X"), ModelLink.Deep<EntityModel>("X").TryLookup(parsed.Models[1]));
    }

    [Fact]
    public void AnExactReferenceAndTheMultiplicityNoneSurviveTheirText()
    {
        var pin = new Reference { Origin = "valsadex.test/demo", Name = "Core", MinCompatibleVersion = SemanticVersion.Parse("1.0.0"), MaxCompatibleVersion = SemanticVersion.Parse("1.0.0") };
        Assert.Equal(pin.MaxCompatibleVersion, Reference.Parse(pin.Identity).MaxCompatibleVersion);

        Assert.Equal(Multiplicity.None, Multiplicity.Parse(Multiplicity.None.ToString()));
        Assert.Equal(Multiplicity.None, Multiplicity.None.Combine(Multiplicity.One));
        Assert.Equal(Multiplicity.ZeroOrOne, Multiplicity.ZeroOrOne.Combine(Multiplicity.One));
        Assert.Equal(Multiplicity.Any, Multiplicity.One.Combine(Multiplicity.Any));
    }

    [Fact]
    public async Task AComplexWithoutValuesOfItsOwnReadsThoseOfItsBase()
    {
        using var parsed = await ParseAsync("""
            library Lib
                entity Kind
                    abstract
                    property Colour
                        type: text
                entity Tagged
                    base: Kind
                    Colour: red
                entity Plain
                    base: Tagged
            """);
        Assert.Empty(parsed.Issues);
        Assert.True(parsed.Find<EntityModel>("Plain").Values.TryGetValue("Colour", out var colour));
        Assert.Equal("red", colour);
    }

    /// <summary>A source whose reader queues each chunk of lines only once the ones before are taken, and then a moment later.</summary>
    private static BlockingCollection<string> Late(params string[] chunks)
    {
        var lines = new BlockingCollection<string>();
        _ = Task.Run(async () =>
        {
            foreach (var chunk in chunks)
            {
                SpinWait.SpinUntil(() => lines.Count == 0);
                await Task.Delay(300);
                foreach (var line in chunk.Split('\n'))
                    lines.Add(line);
            }
            lines.CompleteAdding();
        });
        return lines;
    }

    [Fact]
    public async Task BlocksWaitForTheLinesThatTheReaderHasNotYetQueued()
    {
        using var parsed = await ParseAsync();
        var (_, issues, models) = await Parser.Create().TryParseAsync(parsed.Tx, "Late.valsadex", Late(
            "library Lib\n    description:", "        First line\n    entity E\n        Nosuch Thing", "            caption: nor this\n        text Good"));
        Assert.Equal("Declaring 'Nosuch Thing' failed:", Assert.Single(issues).Message.Split(Environment.NewLine)[0]);
        var lib = Assert.Single(models);
        Assert.Equal(new[] { "First line" }, lib.Description.Select(l => (string)l));
        var e = lib.Descendants.OfType<EntityModel>().GetSingle(e => e.Name == "E");
        Assert.Equal(("E", "text Good"), (e.Caption, string.Join(", ", e.Children)));

        // the runner of data and test files reads its blocks so too
        var (ran, messages) = await Runner.CreateDataImporter().TryRunAsync(parsed.Tx, "late.valsadex-data", Late("dataset D\n    onemail:", "        true"));
        Assert.True(ran, string.Join("\n", messages));
        Assert.Empty(messages);
    }
}
