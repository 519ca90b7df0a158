using System.Text.RegularExpressions;

namespace Valsadex.Tests;

/// <summary>
/// <c>valsadex import</c> and <c>valsadex export</c> as a user runs them (one test per job of issue 7), then the rules of the
/// data files: value conversion per field type, entity paths, template columns, identities by field and by handle.
/// </summary>
public class DataTests
{
    private const string Head = """
        dataset Extra
            deployment: valsadex.test/demo:Shop

        """;

    private const string DemoExport = """
        dataset Shop
            deployment: valsadex.test/demo:Shop
            entityset Customers
                parent: Sales
                entity: Customer
                template: Name;Email;PostalAddress{Street;City;PostalCode;HomeCountry};Since;Code;Active;Rank;Balance
                data:
                    Ann Smith;ann@example.com;{Main Street 1;Amsterdam;1011AA;NL};2023-05-01;C1;True;1;120.50
                    Bob Jones;bob@example.com;{Rue Haute 5;Brussels;1000;BE};2024-01-15;C2;False;2;0
                    Cleo Meyer;;;2024-02-29;C3;True;;
            entityset Products
                parent: Sales
                entity: Product
                template: Sku;Title;Price;WeightKg;Grade;Barcode
                data:
                    P1;Coffee beans 1kg;19.95;1;A;3f2504e0-4f89-11d3-9a0c-0305e82c3301
                    P2;Tea sampler;9.50;0.25;B;
            entityset Orders
                parent: Sales
                entity: Order
                template: Customer;Article;Placed;Created;HandlingTime;Quantity;UnitPrice
                data:
                    #;Sales\Customers\C1;Sales\Products\P1;2024-03-01;2024-03-01T10:15:00.0000000+01:00;00:45:00;2;19.95
                        Notes =
                            Leave at the back door
                    #;Sales\Customers\C2;Sales\Products\P2;2024-03-02;2024-03-02T16:40:00.0000000+01:00;01:30:00;1;9.50
                    #;Sales\Customers\C1;Sales\Products\P2;2024-03-05;2024-03-05T09:00:00.0000000+01:00;00:10:00;4;9.50
            entityset Favourites
                parent: Sales
                entity: Favourite
                template: Customer;Product
                data:
                    Sales\Customers\C1;Sales\Products\P2
                    Sales\Customers\C2;Sales\Products\P1

        """;

    /// <summary>The export with the handles of the orders (which depend on the site) replaced by '#'.</summary>
    private static string WithoutHandles(string export) => Regex.Replace(export, @"(?m)^( +)\d+;", "$1#;");

    [Fact]
    public void ImportReadsTheSitesDataFileByDefaultInOneCommit()
    {
        using var cli = DemoSite.NewCli().With("demo.valsadex-data");
        var (exit, output) = cli.Run("import", "demo");
        Assert.Equal(0, exit);
        Assert.Contains("Importing data to demo.test...\nImporting demo.valsadex-data\nDATASET Initial:\n", output);
        Assert.EndsWith("\nok\n", output);
        Assert.Equal(3, cli.CountTransactions("demo"));
    }

    [Fact]
    public void ExportWritesTheStoredDataWithLinksAsPathsAndNoComputedFieldsAndReimportsTheSame()
    {
        using var cli = DemoSite.NewCli().With("demo.valsadex-data", "demo-favourites.valsadex-data");
        Assert.Equal(0, cli.Run("import", "demo", "demo", "demo-favourites").Exit);
        var (exit, output) = cli.Run("export", "demo", "out");
        Assert.Equal(0, exit);
        Assert.Contains("Exporting data from demo.test to out.valsadex-data...\nok\n", output);
        Assert.Equal(DemoExport, WithoutHandles(cli.Read("out.valsadex-data")));
        Assert.Equal(0, cli.Run("export", "demo").Exit);
        Assert.Equal(cli.Read("out.valsadex-data"), cli.Read("demo.valsadex-data"));

        // imported into a fresh site, the export exports the same
        using var fresh = DemoSite.NewCli();
        fresh.Write("out.valsadex-data", cli.Read("out.valsadex-data"));
        Assert.Equal(0, fresh.Run("import", "demo", "out").Exit);
        Assert.Equal(0, fresh.Run("export", "demo", "again").Exit);
        Assert.Equal(cli.Read("out.valsadex-data"), fresh.Read("again.valsadex-data"));
    }

    [Fact]
    public void ValidateReportsAConstraintThatImportedDataBreaks()
    {
        using var cli = DemoSite.NewCli();
        cli.Write("free.valsadex-data", Head + """
                entityset Products
                    parent: Sales
                    entity: Product
                    template: Sku;Title;Price
                    data:
                        P9;Free sample;0
            """);
        Assert.Equal(0, cli.Run("import", "demo", "free").Exit);
        var (exit, output) = cli.Run("validate", "demo");
        Assert.Equal(2, exit);
        Assert.Contains("Error: Product:P9.Price: Price does not fulfill constraint 'Price > 0'.", output);
    }

    [Fact]
    public void ImportMistakesFailWithTheirLineAndCommitNothing()
    {
        using var cli = DemoSite.NewCli().With("bad-columns.valsadex-data");
        var (exit, output) = cli.Run("import", "demo", "bad-columns");
        Assert.Equal(2, exit);
        Assert.Contains("Error: Failed to import bad-columns.valsadex-data.\n"
            + "Error: bad-columns.valsadex-data. line:11: Count of values (3) does not match template count (2).\n", output);

        cli.Write("bad-link.valsadex-data", Head + """
                entityset Orders
                    parent: Sales
                    entity: Order
                    template: Customer;Quantity
                    data:
                        1;Sales\Customers\C7;5
            """);
        (exit, output) = cli.Run("import", "demo", "bad-link");
        Assert.Equal(2, exit);
        Assert.Matches(@"Error: bad-link.valsadex-data: line: 8\. Could not resolve 'Sales\\Customers\\C7' as a link for Order:\d+\.Customer\.", output);

        cli.Write("bad-column.valsadex-data", Head + """
                entityset Products
                    parent: Sales
                    entity: Product
                    template: Sku;Colour
                    data:
                        P5;Red
            """);
        (exit, output) = cli.Run("import", "demo", "bad-column");
        Assert.Equal(2, exit);
        Assert.Contains("Error: bad-column.valsadex-data. line:6: Colour is not a field of entity Product.\n", output);

        Assert.Equal(2, cli.CountTransactions("demo"));
    }

    [Fact]
    public void ValuesAreConvertedByTheirFieldTypeAndExportedInvariant()
    {
        using var cli = DemoSite.NewCli();
        cli.Write("values.valsadex-data", Head + """
                entityset Customers
                    parent: Sales
                    entity: Customer
                    template: Code;Name;Active;Since;PostalAddress{City;HomeCountry}
                    data:
                        C1;  Ann Smith  ;TRUE;2024-02-29;{Gouda;N}
                entityset Products
                    parent: Sales
                    entity: Product
                    template: Sku;WeightKg;Grade;Barcode
                    data:
                        P1;2.50;z;3F2504E0-4F89-11D3-9A0C-0305E82C3301
                entityset Orders
                    parent: Sales
                    entity: Order
                    template: Placed;Created;HandlingTime;Quantity
                    data:
                        1;2024-03-01;2024-03-01T10:15:00.0000000Z;1:30;3
                            Notes =
                                Ring twice,
                                then wait
            """);
        Assert.Equal(0, cli.Run("import", "demo", "values").Exit);
        Assert.Equal(0, cli.Run("export", "demo").Exit);
        var export = cli.Read("demo.valsadex-data");
        Assert.Contains("\n            Ann Smith;;{;Gouda;;NL};2024-02-29;C1;True;;\n", export);
        Assert.Contains("\n            P1;;;2.5;z;3f2504e0-4f89-11d3-9a0c-0305e82c3301\n", export);
        Assert.Matches(@"\n            \d+;;;2024-03-01;2024-03-01T10:15:00\.0000000\+00:00;01:30:00;3;\n"
            + "                Notes =\n                    Ring twice,\n                    then wait\n", export);

        cli.Write("wrong.valsadex-data", Head + """
                entityset Orders
                    parent: Sales
                    entity: Order
                    template: Placed;Created;Total
                    data:
                        1;2024-02-30;;
                        2;;2024-03-01T10:15:00+01:00;
                        3;;;12
            """);
        var (exit, output) = cli.Run("import", "demo", "wrong");
        Assert.Equal(2, exit);
        Assert.Contains("line:8: Could not set Order:0.Placed = 2024-02-30. String '2024-02-30' was not recognized as a valid DateOnly.\n", output);
        Assert.Contains("line:9: Could not set Order:0.Created = 2024-03-01T10:15:00+01:00.", output);
        Assert.Contains("line:10: Could not set Order:0.Total = 12. Cannot set a value for the read-only field Order:0.Total.\n", output);
    }

    [Fact]
    public void EntityPathsFindRecordsByIdentityFieldAlsoWhenNumericOrDefinedLater()
    {
        using var cli = DemoSite.NewCli();
        cli.Write("paths.valsadex-data", Head + """
                entityset Orders
                    parent: Sales
                    entity: Order
                    template: Customer;Article
                    data:
                        1;\Sales\\Customers\C9;Sales\Products\1001
                entityset Customers
                    parent: Sales
                    entity: Customer
                    template: Code;Name
                    data:
                        C9;Dana Fox
                entityset Products
                    parent: Sales
                    entity: Product
                    template: Sku;Title
                    data:
                        1001;Numbered
                        1001;Again
            """);
        var (exit, output) = cli.Run("import", "demo", "paths");
        Assert.Equal(2, exit);
        Assert.Contains("line:21: Could not initialize Product:1001: Only a single Product:1001 can be saved", output);
        Assert.DoesNotContain("Could not resolve", output);

        cli.Edit("paths.valsadex-data", ("\n            1001;Again", ""));
        Assert.Equal(0, cli.Run("import", "demo", "paths").Exit);
        Assert.Equal(0, cli.Run("export", "demo").Exit);
        Assert.Matches(@"\n            \d+;Sales\\Customers\\C9;Sales\\Products\\1001;", cli.Read("demo.valsadex-data"));
    }

    [Fact]
    public void RecordsIdentifiedByHandleGetNewHandlesThatTheFilesPathsFollow()
    {
        using var cli = new Cli();
        cli.Write("Board.valsadex", """
            site Board
                origin: valsadex.test/demo
                version: 1.0.0
                area Wall
                    entity Note
                        collection: Notes
                        text Text
                        link Previous
                            entity: Note
            """);
        Assert.Equal(0, cli.Run("deploy", "board", "Board").Exit);
        cli.Write("board.valsadex-data", """
            dataset Initial
                deployment: valsadex.test/demo:Board
                entityset Notes
                    parent: Wall
                    entity: Note
                    template: Text;Previous
                    data:
                        7;First;
                        8;Second;Wall\Notes\7
                        9;Third;Wall\Notes\10
                        10;Fourth;Wall\Notes\8
            """);
        Assert.Equal(0, cli.Run("import", "board").Exit);
        Assert.Equal(0, cli.Run("export", "board").Exit);
        var rows = cli.Read("board.valsadex-data").Split('\n').Where(l => Regex.IsMatch(l, @"^ +\d+;")).Select(l => l.Trim().Split(';')).ToArray();
        Assert.Equal(new[] { "First", "Second", "Third", "Fourth" }, rows.Select(r => r[1]));
        Assert.DoesNotContain(rows, r => r[0] is "7" or "8" or "9" or "10");
        Assert.Equal("", rows[0][2]);
        Assert.Equal($@"Wall\Notes\{rows[0][0]}", rows[1][2]);
        Assert.Equal($@"Wall\Notes\{rows[3][0]}", rows[2][2]);
        Assert.Equal($@"Wall\Notes\{rows[1][0]}", rows[3][2]);
    }

    [Fact]
    public void TemplateColumnsNameFieldsAndClassMembersInAnyOrder()
    {
        using var cli = DemoSite.NewCli();
        cli.Write("columns.valsadex-data", Head + """
                entityset Customers
                    parent: Sales
                    entity: Customer
                    template: PostalAddress{HomeCountry;City};Name;Code
                    data:
                        {BE;Gent};Eve Stone;C5
                            Email = eve@example.com
                        {Gent};Fay Stone;C6
            """);
        var (exit, output) = cli.Run("import", "demo", "columns");
        Assert.Equal(2, exit);
        Assert.Contains("line:10: Count of values (1) does not match template count (2) when parsing {Gent} for PostalAddress{HomeCountry;City}.\n", output);

        cli.Edit("columns.valsadex-data", ("\n            {Gent};Fay Stone;C6", ""));
        Assert.Equal(0, cli.Run("import", "demo", "columns").Exit);
        Assert.Equal(0, cli.Run("export", "demo").Exit);
        Assert.Contains("\n            Eve Stone;eve@example.com;{;Gent;;BE};", cli.Read("demo.valsadex-data"));
    }

    [Fact]
    public void ImportCommitsEveryDatasetBlockOfARunTogether()
    {
        using var cli = DemoSite.NewCli();
        cli.Write("two.valsadex-data", Head + """
                entityset Products
                    parent: Sales
                    entity: Product
                    template: Sku;Title
                    data:
                        P1;One
            dataset Second
                deployment: valsadex.test/demo:Shop
                entityset Products
                    parent: Sales
                    entity: Product
                    template: Sku;Title
                    data:
                        P2;Two
            """);
        var (exit, output) = cli.Run("import", "demo", "two");
        Assert.Equal(0, exit);
        Assert.DoesNotContain("committed these changes", output);
        Assert.Equal(3, cli.CountTransactions("demo"));
        Assert.Equal(0, cli.Run("export", "demo").Exit);
        Assert.Contains("            P1;One;;;;\n            P2;Two;;;;\n", cli.Read("demo.valsadex-data"));
    }

    [Fact]
    public void ARecordOnTheDataLineStaysOutOfTheBlockOfAPropertyUnderIt()
    {
        using var cli = DemoSite.NewCli();
        cli.Write("inline.valsadex-data", Head + """
                entityset Orders
                    parent: Sales
                    entity: Order
                    template: Quantity
                    data: 1;3
                        Notes =
                            Ring twice
            """);
        Assert.Equal(0, cli.Run("import", "demo", "inline").Exit);
        Assert.Equal(0, cli.Run("export", "demo").Exit);
        Assert.Matches(@";3;[^\n]*\n                Notes =\n                    Ring twice\n", cli.Read("demo.valsadex-data"));
    }

    [Fact]
    public void ExportWritesEachElementOfAListField()
    {
        using var cli = new Cli();
        cli.Write("Tally.valsadex", """
            site Tally
                origin: valsadex.test/demo
                version: 1.0.0
                area Desk
                    entity Sheet
                        collection: Sheets
                        identity: Code
                        text Code
                        integer Scores
                            list
                            initialization: list(1, 2.0, 3)
            """);
        Assert.Equal(0, cli.Run("deploy", "tally", "Tally").Exit);
        cli.Write("tally.valsadex-data", """
            dataset Initial
                deployment: valsadex.test/demo:Tally
                entityset Sheets
                    parent: Desk
                    entity: Sheet
                    template: Code
                    data:
                        S1
            """);
        Assert.Equal(0, cli.Run("import", "tally").Exit);
        Assert.Equal(0, cli.Run("export", "tally").Exit);
        Assert.Contains("\n            S1\n                Scores =\n                    0 = 1\n                    1 = 2\n                    2 = 3\n",
            cli.Read("tally.valsadex-data"));
    }
}
