/*
 * Command-line front end for a modeling tool: Kickoff turns the first argument into a command and
 * keeps all arguments, and Dispatch checks the remaining arguments for that command and routes to
 * a helper. Most commands parse source files into a temporary, per-process cache site through
 * UsingCache. That call creates the cache, runs Parse inside its creation transaction, hands a
 * connection to an action (deploy, test, C# or description output, diagram, publish) and deletes
 * the cache again. Other commands work directly on a named local test site: import, export,
 * validate, list or roll back transactions, delete. Kickoff must have returned true before
 * Dispatch or WriteCommandUsage run, because both read the shared static Command and Args.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

using Valsadex.Modeling;
using Valsadex.NonAsyncApi;
using static Valsadex.Parser;
using static Valsadex.Serializer;

namespace Valsadex;

public static partial class Engine
{
  /// <summary>
  /// Attribute fragment in Graphviz DOT syntax that sets the font name and size.
  /// </summary>
  private const string SetFont = "fontname=\"Arial\" fontsize=\"10\"";

  /// <summary>
  /// Appended by Dispatch to a data file argument that contains no '.', so "people" becomes
  /// "people.valsadex-data".
  /// </summary>
  public const string DataExtension = ".valsadex-data";
  /// <summary>
  /// Appended to a test file argument that contains no '.', so "smoke" becomes
  /// "smoke.valsadex-test".
  /// </summary>
  public const string TestExtension = ".valsadex-test";

  /// <summary>
  /// Set by Kickoff from args[0], case-insensitively; Dispatch, CommandUsage and WriteCommandUsage
  /// all switch on it.
  /// </summary>
  private static Commands Command;

  internal static bool fullNames;

  /// <summary>
  /// Turns off the up-to-date skip. It is also filtered out of DiagramArgs, so a forced run and an
  /// unforced run with otherwise equal arguments write the same diagram label.
  /// </summary>
  private const string forceOption = "-force";
  /// <summary>
  /// Adds DiagramFlags.NoLabel for the dot command.
  /// </summary>
  private const string noLabelOption = "-nolabel";

  /// <summary>
  /// DiagramArgsMatch expects an existing diagram's label line to contain the "Valsadex CLI v"
  /// prefix of this text.
  /// </summary>
  public static readonly string Label =
    $"Valsadex CLI v{Assembly.GetExecutingAssembly().GetVersionLabel()}";

  /// <summary>
  /// The whole command line, with the command name at index 0. For most commands Args[1] is the
  /// test site name, the diagram file or the first source.
  /// </summary>
  private static string[] Args;

  /// <summary>
  /// Backing field for TargetTimestamp. It stays null until the first read and is then reused for
  /// the rest of the process.
  /// </summary>
  private static DateTime? targetTimestamp;

  /// <summary>
  /// Format string for Console.WriteLine; {0} is the name of the output file found to be newer than
  /// its inputs.
  /// </summary>
  private const string skipMessage = "    {0} is up to date";

  /// <summary>
  /// These commands can still be run, but WriteUsage leaves them out of the command list it prints.
  /// </summary>
  private static readonly Commands[] internalCommands =
  {
    Commands.spitcs,
    Commands.spitsite,
    Commands.spitdescs,
    Commands.spitglobals
  };

  internal static bool anyEntity = false;

  /// <summary>
  /// The process id in the folder name gives each concurrently running CLI process its own cache
  /// site.
  /// </summary>
  private static readonly Moniker Cache = LocalFolder.GetMoniker($"cache{Environment.ProcessId}.temp");

  /// <summary>
  /// Cleared by any -force argument. While true, dot, spitcs, publish and spitsite skip work when
  /// their output file is newer than TargetTimestamp.
  /// </summary>
  private static bool allowSkip = true;

  /// <summary>
  /// Extra folders read from .valsadex-settings. FindSource searches them after the current
  /// directory, and TargetTimestamp includes their *.valsadex files. Empty when there is no
  /// settings file.
  /// </summary>
  private static IEnumerable<string> IncludePaths { get; set; } = Array.Empty<string>();

  /// <summary>
  /// Runs once, before any Engine member is first used. It sets up the tooling context and the
  /// local folder registration, installs a VoidSecureStorage, and then loads include paths from
  /// .valsadex-settings in the current directory.
  /// </summary>
  static Engine()
  {
    ModelContext.SetTooling();
    LocalFolder.Register();

    Storage.SecureStorage = new VoidSecureStorage();

    ParseSettingsFile();
  }

  /// <summary>
  /// Returns true only if there is at least one argument and args[0] parses as a Commands value,
  /// ignoring case; a numeric string such as "3" also parses, to testsite. Args is assigned only in
  /// that case, because the &amp;&amp; chain stops at the first false operand. The null comparison
  /// only serves to embed the assignment in the expression.
  /// </summary>
  public static bool Kickoff(string[] args)
  {
    return (args.Length != 0 && Enum.TryParse(args[0], ignoreCase: true, out Command)
      && (Args = args) != null);
  }

  /// <summary>
  /// Requires Args[1] to be a non-blank valid identifier. Callers check that Args has at least two
  /// entries. The site may not exist yet, which deploy relies on to create it.
  /// </summary>
  private static void InitializeSite(out Moniker moniker)
  {
    string name = Args[1];
    if (string.IsNullOrWhiteSpace(name) || !name.IsValidIdentifier())
      throw new ArgumentException($"'{name}' is not a valid name for a test site.");

    moniker = LocalFolder.GetTestMoniker(name);
  }
  /// <summary>
  /// Same as InitializeSite, but also fails with InvalidOperationException when no site exists
  /// under that name.
  /// </summary>
  private static void InitializeExistingSite(out Moniker moniker)
  {
    InitializeSite(out moniker);
    if (!moniker.Exists())
      throw new InvalidOperationException($"{moniker} does not exist.");
  }

  /// <summary>
  /// Brings each top-level model of the parsed cache onto the site. A model with no counterpart on
  /// the site is deployed as is. A model whose unversioned name is already deployed is turned into
  /// a patch, and an empty patch is skipped. Changes go into one destination transaction that is
  /// committed once, after all models.
  /// </summary>
  private static void Deploy(
    Moniker moniker,
    Connection cache,
    bool skipValidation)
  {
    Console.WriteLine($"Deploying to {moniker.Name}...");
    using var destination = moniker.Connect();
    using var source = cache.CreateTx();
    using var dest = destination.CreateTx();

    // A snapshot of the models already on the site, taken before any change in this run, and used
    // to find the counterpart of each source model.
    var deployed = dest.Types.FindItems<Model>(".*", depth: 1).ToList();
    var toolingIndent = Indentation.Indent(s: "    ");
    var deployments = new HashSet<Deployment>();
    var issues = new List<Issue>();
    foreach (var model in source.Items.FindItems<Model>(".*", depth: 1))
    {
      Console.Write($"    {model}");
      // m starts as the source model and is replaced by the computed patch when an earlier version
      // exists, so the switch below gets a Patch in that case.
      var m = model;
      // Pairing by unversioned name lets, for example, version 1 on the site be paired with
      // version 2 from the sources.
      var existingVersion = deployed.FirstOrDefault(m => m.UnversionedName == model.UnversionedName);
      if (existingVersion != null)
      {
        Console.Write($" - computing patch from {existingVersion.Identity} to {m.Identity}...");
        // A null result means the two versions do not differ, so nothing is deployed for this
        // model.
        m = Patch.ComputePatchAsync(existingVersion, m).Await();
        if (m == null)
        {
          Console.WriteLine(" no changes.");
          continue;
        }
        Console.WriteLine(" done:");
        Console.Write(new StringBuilder().AppendModel("    ", m, withProperties: true));
        Console.Write($"    {m}");
      }

      // New models arrive as Library or SiteModel; Patch only occurs when a previous version was
      // found. Any other kind throws.
      switch (m)
      {
        case Library library:
          Console.Write(" - deploying...");
          dest.DeployAsync(library, Issue.Levels.Warning).Await();
          break;
        case SiteModel site:
          Console.Write(" - deploying...");
          dest.DeployAsync(site, Issue.Levels.Warning).Await();
          break;
        case Patch patch:
          Console.Write(" - applying...");
          // The patcher records its issues in the shared issues list and reports the deployments
          // it touched. The patch item is deleted after it has been applied.
          using (var patcher = new InstanceDataPatcher(patch, issues))
          {
            patch.ApplyAsync(patcher).Await();
            deployments.UnionWith(patcher.Deployments);
            patch.Delete();
          }
          break;
        default:
          throw new UnreachableException();
      }

      // Issues above Warning abort the whole run here, which skips the Commit at the end of the
      // method.
      if (issues.Any(i => i.Level > Issue.Levels.Warning))
        throw new Exception(issues.Select(i => i.ToString()).Join(Environment.NewLine));

      Console.WriteLine(" ok.");

      // Validation runs after each model against dest, the transaction that holds this run's
      // uncommitted changes.
      if (!skipValidation)
      {
        Console.WriteLine();
        ValidateData(dest);
      }

      if (issues.Any())
      {
        Console.Write(toolingIndent);
        Console.WriteLine(issues.Select(i => i.ToString())
          .Join(Environment.NewLine + toolingIndent));
      }
    }
    // Commits only when the transaction reports changes. Otherwise the message is written without
    // a line break.
    if (dest.IsDirty)
      dest.Commit();
    else
      Console.Write("nothing to deploy - ");
  }

  /// <summary>
  /// Validates the data of the existing test site named by Args[1], in a transaction of its own.
  /// </summary>
  private static void ValidateTestSiteData()
  {
    InitializeExistingSite(out var moniker);
    using var connection = moniker.Connect();
    using var tx = connection.CreateTx();
    ValidateData(tx);
  }

  /// <summary>
  /// Walks every top-level Deployment and its descendants and gathers each item's issues. It also
  /// turns the unknown or unparsable field values captured during the walk into issues. Progress is
  /// printed as area names on their own lines and dots for other items, with brackets around their
  /// children. Warnings are printed, and errors then throw after all output is done.
  /// </summary>
  private static void ValidateData(Transaction tx)
  {
    Console.Write($"Validating data in {tx.Connection.Moniker.Name}");
    var issues = new List<Issue>();
    var second = Indentation.Indent(s: "    ");
    // The capturer's scope spans the whole walk, so the captures that VisitRecursively reads
    // belong to this walk.
    using (var capturer = new Serializer.InvalidValueCapturer())
      foreach (var d in tx.Items.FindItems<Deployment>(".*", depth: 1))
      {
        Console.WriteLine();
        Console.Write($"    {d.Identity}");
        VisitRecursively(d);
      }
    Console.WriteLine();

    // Issues above Warning count as errors; everything else is printed as information. Except also
    // removes duplicates among the remaining issues.
    var errs = issues.Where(i => i.Level > Issue.Levels.Warning);
    var rest = issues.Except(errs);
    if (rest.Any())
      Console.WriteLine(
        rest.Select(i => i.ToString()).Join(Environment.NewLine));
    if (errs.Any())
      throw new Exception(errs.Select(i => i.ToString()).Join(Environment.NewLine));

    // Depth-first walk that records issues for each item before visiting its children.
    void VisitRecursively(Item item)
    {
      issues.AddRange(Issue.CollectIssuesAsync(item).Await());
      // Areas start an indented line ending in ':', and other items except the deployment itself
      // print one '.', so output looks like "AreaA:..[..]".
      if (item is Area)
      {
        Console.WriteLine();
        Console.Write(second + item.ToString());
        Console.Write(':');
      }
      else if (item is not Deployment)
        Console.Write('.');

      if (item is Entity entity)
      {
        // Captured values are keyed by entity. IsUnknown marks a field the model does not declare;
        // any other capture carries the exception raised when the value was read.
        if (Serializer.InvalidValueCapturer.Captures.TryGetValue(entity, out var invalidValues))
          foreach (var warning in invalidValues)
            if (warning.IsUnknown)
              issues.Err("unmodeled field: '" + warning.Value + "'", entity, warning.MemberName);
            else
              issues.Err($"invalid field value: '{warning.Value}' " +
                $"- {warning.Exception.Message} ({warning.Exception.GetType().Name})",
                entity, warning.MemberName);
      }

      // Direct children only; deeper levels are reached by the recursion.
      var children = item.FindItems(".*", depth:1);
      if (children.Any())
      {
        // Only children of plain items get brackets; areas and deployments already get a header
        // line.
        if (item is not (Area or Deployment))
          Console.Write('[');
        foreach (var child in children)
          VisitRecursively(child);
        if (item is not (Area or Deployment))
          Console.Write(']');
      }
    }
  }

  /// <summary>
  /// Opens and closes each data file first so that a missing file fails before the site is touched.
  /// The files are then imported in order into one transaction, committed only after all of them
  /// succeed.
  /// </summary>
  private static void TestImportData(IEnumerable<string> dataFiles)
  {
    InitializeExistingSite(out var site);
    foreach (var dataFile in dataFiles)
      File.OpenText(dataFile).Close();

    Console.WriteLine($"Importing data to {site.Name}...");
    using var connection = site.Connect();
    using var destination = connection.CreateTx();
    var runner = Runner.CreateDataImporter();
    foreach (var dataFile in dataFiles)
    {
      var data = new BlockingCollection<string>();
      // A background task streams the file's lines into the collection while the runner consumes
      // them. CompleteAdding tells the consumer that no more lines will come.
      _ = Task.Factory.StartNew(async () =>
      {
        var reader = File.OpenText(dataFile);
        while (!reader.EndOfStream)
          data.Add(await reader.ReadLineAsync().NoSync());
        data.CompleteAdding();
      });

      // Every file goes into the same destination transaction. The first failure throws with the
      // runner's messages, so Commit is never reached.
      var (successfully, messages) = runner.TryRunAsync(destination, dataFile, data).Await();
      if (!successfully)
        throw new Exception(LinqExtensions.Chain($"Failed to import {dataFile}.", messages.Select(i => i.ToString())).Join(Environment.NewLine));
    }
    destination.Commit();
  }

  /// <summary>
  /// Writes the site's complete data as text to the given file, replacing any existing file.
  /// </summary>
  private static void TestExportData(string file)
  {
    InitializeExistingSite(out var site);
    Console.WriteLine($"Exporting data from {site.Name} to {file}...");
    File.WriteAllText(file, new StringBuilder().AppendDataAsync(site).Await().ToString());
  }

  /// <summary>
  /// Reads the third line of an existing DOT file, which is expected to be the graph's label line.
  /// It returns true only if that line starts with this tool's label prefix and contains the
  /// current DiagramArgs, so a diagram made with other arguments is regenerated.
  /// </summary>
  private static bool DiagramArgsMatch(FileInfo dotFileInfo)
  {
    var reader = dotFileInfo.OpenText();
    reader.ReadLine();
    reader.ReadLine();
    var labelLine = reader.ReadLine();
    reader.Close();
    return labelLine.StartsWith("    compound=true label=" +
        "<<table border=\"0\"><tr><td>Valsadex CLI v") &&
      labelLine.Contains(DiagramArgs);
  }

  /// <summary>
  /// The arguments without -force, joined by spaces and wrapped in table cell tags. For example
  /// "dot m.dot -force x" gives "&lt;/td&gt;&lt;td&gt;    dot m.dot x    &lt;/td&gt;&lt;td&gt;".
  /// </summary>
  private static string DiagramArgs =>
    $"</td><td>    {Args.Where(a => a != forceOption).Join(' ') }    </td><td>";

  /// <summary>
  /// The newest write time among the running executable, the *.valsadex files in the current
  /// directory and those in each include path. An output newer than this counts as up to date, so
  /// rebuilding the tool also invalidates every output.
  /// </summary>
  private static DateTime TargetTimestamp
  {
    get
    {
      if (targetTimestamp == null)
      {
        targetTimestamp = new FileInfo(Assembly.GetEntryAssembly().Location).LastWriteTime;
        // DefaultIfEmpty yields DateTime.MinValue for a folder without sources, which never beats
        // the executable's time.
        var max = new DirectoryInfo(Environment.CurrentDirectory)
          .EnumerateFiles("*.valsadex").Select(f => f.LastWriteTime).DefaultIfEmpty().Max();
        if (max > targetTimestamp)
          targetTimestamp = max;
        foreach (var path in IncludePaths)
        {
          max = new DirectoryInfo(path)
            .EnumerateFiles("*.valsadex").Select(f => f.LastWriteTime).DefaultIfEmpty().Max();
          if (max > targetTimestamp)
            targetTimestamp = max;
        }
      }
      return targetTimestamp.Value;
    }
  }

  /// <summary>
  /// Checks the arguments of the command chosen by Kickoff and runs it. Invalid arguments throw
  /// ArgumentException with a message. A help request throws one with an empty message.
  /// </summary>
  public static void Dispatch()
  {
    // Help is recognized only as the single argument after the command, for example "deploy ?" or
    // "dot -h".
    if (Args.Length == 2 && new[] { "?", "help", "-h", "-?", "/h", "/?" }.Contains(Args[1].ToLowerInvariant()))
      throw new ArgumentException(string.Empty);

    switch (Command)
    {
      // Syntax: testsite <site> [options] <tests>; option parsing starts after the site name.
      case Commands.testsite:
      {
        if (Args.Length < 2)
          throw new ArgumentException($"No name of test site to branch and run tests from!");
        var stepThroughCommits = false;
        // Dump level rules: "-d" sets it to 0, "+d" to 1, and "+d3" to 3. Anything non-numeric
        // after "+d" makes uint.Parse throw FormatException.
        var dumpValueLevel = 1u;
        var tests = new List<string>();
        foreach (var arg in Args.Skip(2))
          if (arg == "-d")
            dumpValueLevel = 0;
          else if (arg.StartsWith("+d"))
            dumpValueLevel = arg.Length <= 2 ? 1 : uint.Parse(arg[2..]);
          else if (arg == "+s")
            stepThroughCommits = true;
          else
            tests.Add(arg.Contains('.') ? arg : arg + TestExtension);
        if (tests.Count < 1)
          throw new ArgumentException("No .valsadex-test files to parse!");
        TestSite(stepThroughCommits, dumpValueLevel, tests);
        break;
      }
  
      // Without explicit files, the site name itself becomes the data file: "shop" leads to
      // "shop.valsadex-data".
      case Commands.import:
      {
        if (Args.Length < 2)
          throw new ArgumentException($"No name of test site to import data into!");
        var dataFiles = Args.Length >= 3 ? Args.Skip(2) : new[] { Path.GetFileNameWithoutExtension(Args[1]) };
        // Only names without any '.' get the extension, so "a.csv" is used as given.
        TestImportData(dataFiles.Select(a => a.IndexOf('.') < 0 ? a + DataExtension : a));
        break;
      }
  
      case Commands.export:
      {
        if (Args.Length < 2)
          throw new ArgumentException($"No name of test site to export data from!");
        if (Args.Length > 3)
          throw new ArgumentException($"Unexpected argument(s) for {Command}: '{string.Join(" ", Args.Skip(3))}'.");
        // With a third argument, a name without '.' gets the data extension; without one, the file
        // is "<site>.valsadex-data".
        TestExportData(Args.Length > 2 ? Args[2].IndexOf('.') < 0 ? Args[2] + DataExtension : Args[2] : Path.GetFileNameWithoutExtension(Args[1]) + DataExtension);
        break;
      }
  
      case Commands.dot:
      {
        if (Args.Length < 2)
          throw new ArgumentException($"No name of DOT file!");
        var sources = new List<string>();
        // Links is on by default. "-l" adds NoLinks, which clears Links after the loop, and "+l"
        // adds nothing because it maps to zero.
        var flags = DiagramFlags.Links;
        List<Str> filters = null;
        // The -filter:, -force and -nolabel forms are checked before the generic '-' branch, which
        // only accepts two-character options. Several -filter: arguments accumulate, each split on
        // '+'.
        foreach (var arg in Args.Skip(2))
          if (arg.StartsWith(filter))
            (filters ??= new()).AddRange(new Str(arg, filter.Length).Split('+'));
          else if (arg == forceOption)
            allowSkip = false;
          else if (arg == noLabelOption)
            flags |= DiagramFlags.NoLabel;
          else if (arg[0] == '-')
            if (arg.Length != 2)
              throw new ArgumentException($"Unexpected option: '{arg}'");
            else
              flags |= arg[1] switch
              {
                'a' => DiagramFlags.NoAbstractAssociations,
                'b' => DiagramFlags.NoAbstractBaseLinks,
                'd' => DiagramFlags.NoDescription,
                'e' => DiagramFlags.NoAbstractEntities,
                'l' => DiagramFlags.NoLinks,
                'r' => DiagramFlags.NoReferences,
                's' => DiagramFlags.NoStereotypeBaseLinks,
                _ => throw new ArgumentException($"Unexpected option: '{arg}'"),
              };
          else if (arg[0] == '+')
            if (arg.Length != 2)
              throw new ArgumentException($"Unexpected option: '{arg}'");
            else
              flags |= arg[1] switch
              {
                'm' => DiagramFlags.Members,
                'i' => DiagramFlags.InheritedMembers,
                'd' => DiagramFlags.Description,
                'l' => default(DiagramFlags),
                'r' => DiagramFlags.Index,
                'f' => DiagramFlags.FullNames,
                'x' => DiagramFlags.Expand,
                _ => throw new ArgumentException($"Unexpected option: '{arg}'"),
              };
          else
            sources.Add(arg);
        // NoLinks wins over the default Links bit.
        if ((flags & DiagramFlags.NoLinks) != 0)
          flags &= ~DiagramFlags.Links;
        // Both bits set means both "-d" and "+d" were given.
        if ((flags & (DiagramFlags.Description | DiagramFlags.NoDescription)) ==
          (DiagramFlags.Description | DiagramFlags.NoDescription))
          throw new ArgumentException("Please do not specify both -d and +d.");
        if (!sources.Any())
          throw new ArgumentException("Please specify one or more .valsadex source files.");
        // Normalizes the output name: "model" and "model.valsadex" both become
        // "model.valsadex.dot", while "x.dot" (checked case-insensitively) is kept.
        var dotFile = Args[1];
        if (!dotFile.ToLowerInvariant().EndsWith(".dot"))
        {
          if (!dotFile.ToLowerInvariant().EndsWith(".valsadex"))
            dotFile += ".valsadex";
          dotFile += ".dot";
        }
        // Skips the diagram only if the file exists, is newer than every input and was generated
        // with the same arguments.
        if (allowSkip)
        {
          var fileInfo = new FileInfo(dotFile);
          if (fileInfo.Exists && fileInfo.LastWriteTime > TargetTimestamp && DiagramArgsMatch(fileInfo))
          {
            Console.WriteLine(skipMessage, fileInfo.Name);
            break;
          }
        }
        UsingCache(sources,
          Issue.Levels.Warning,
          cache => Diagram(dotFile, filters, flags, cache)
        );
        break;
      }

      // Syntax: spitcs [-namespace:<ns>] [-force] <sources>; here the sources start right after
      // the command.
      case Commands.spitcs:
      {
        Str? ns = null;
        var sources = new List<string>();
        foreach (var arg in Args.Skip(1))
          if (arg.StartsWith(@namespace))
            ns = new Str(arg, @namespace.Length);
          else if (arg == forceOption)
            allowSkip = false;
          else
            sources.Add(arg);
        if (sources.Count == 0)
          throw new ArgumentException("Please specify one or more .valsadex source files.");
        if (allowSkip)
        {
          // The up-to-date check only looks at the first source's output, "<first>.valsadex.cs".
          var fileInfo = new FileInfo(sources[0] + ".valsadex.cs");
          if (fileInfo.Exists && fileInfo.LastWriteTime > TargetTimestamp)
          {
            Console.WriteLine(skipMessage, fileInfo.Name);
            break;
          }
        }
        UsingCache(sources,
          Issue.Levels.Warning,
          cache => SpitCs(cache, sources, ns ?? "Valsadex")
        );
        break;
      }

      // Arguments before the comma are sources and arguments after it are tests. The comma may
      // stand alone or be attached, as in "lib,smoke", where the part before it is a source and
      // the part after it a test.
      case Commands.test:
      {
        var stepThroughCommits = false;
        var dumpValueLevel = 1u;
        var testFilesFound = false;
        var sources = new List<string>();
        var tests = new List<string>();
        foreach (var arg in Args.Skip(1))
          if (arg == "-d")
            dumpValueLevel = 0;
          else if (arg.StartsWith("+d"))
            dumpValueLevel = arg.Length <= 2 ? 1 : uint.Parse(arg[2..]);
          else if (arg == "+s")
            stepThroughCommits = true;
          else if (testFilesFound)
            tests.Add(arg.Contains('.') ? arg : arg + TestExtension);
          else if (arg.Contains(','))
            if (testFilesFound)
              throw new ArgumentException("Please only specify a single ',' (comma) to separate test from source files.");
            else
            {
              testFilesFound = true;
              var (source, test) = arg.Separate(',');
              if (!string.IsNullOrWhiteSpace(source))
                sources.Add(source.Trim());
              if (!string.IsNullOrWhiteSpace(test))
                tests.Add(test.Trim());
            }
          else
            sources.Add(arg);
        if (!sources.Any())
          throw new ArgumentException("Please specify one or more .valsadex source files.");
        if (!testFilesFound)
          throw new ArgumentException("Missing ',' (comma) to separate test files from source files.");
        if (tests.Count < 1)
          throw new ArgumentException("No .valsadex-test files to parse!");
        UsingCache(sources,
          Issue.Levels.Warning,
          cache => Test(cache, stepThroughCommits, dumpValueLevel, tests)
        );
        break;
      }
  
      // Only parses and validates the sources; the empty action leaves nothing to do once the
      // cache exists.
      case Commands.parse:
      {
        var sources = new List<string>();
        sources.AddRange(Args.Skip(1));
        if (sources.Count == 0)
          throw new ArgumentException("Please specify one or more .valsadex source files.");
        UsingCache(sources,
          Issue.Levels.Warning,
          _ => {}
        );
        break;
      }

      // Syntax: deploy <site> [-caption:<text>] [-skipvalidation] <sources>. A missing site is
      // created first, with the caption defaulting to the site's name.
      case Commands.deploy:
      {
        Moniker moniker = null;
        if (Args.Length < 2)
          throw new ArgumentException("No name of test site!");
        var sources = new List<string>();
        string caption = null;
        var skipValidation = false;
        foreach (var arg in Args.Skip(2))
          if (arg.StartsWith(Engine.caption))
            caption = arg[Engine.caption.Length..];
          else if (arg == skipvalidation)
            skipValidation = true;
          else
            sources.Add(arg);
        if (sources.Count == 0)
          throw new ArgumentException("Please specify one or more .valsadex source files.");
        InitializeSite(out moniker);
        if (!moniker.Exists())
        {
          if (caption == null)
            caption = moniker.Name;
          Console.WriteLine($"Creating test site '{caption}' at {moniker}.");
          moniker.Create(caption);
        }
        UsingCache(sources,
          Issue.Levels.Warning,
          cache => Deploy(moniker, cache, skipValidation)
        );
        break;
      }

      // Lists the folders under the local root whose names end in ".test", without that suffix:
      // "shop.test" prints as "shop". CreateDirectory returns the existing folder if there is one,
      // so enumeration also works on a first run.
      case Commands.sites:
      {
        if (Args.Length > 1)
          throw new ArgumentException($"Unexpected arguments");
        foreach (var dir in Directory.CreateDirectory(LocalFolder.Root)
          .EnumerateDirectories().Where(d => d.Name.EndsWith(".test")))
        {
          Console.Write("    ");
          Console.WriteLine(dir.Name[0..^".test".Length]);
        }
        break;
      }

      case Commands.validate:
      {
        if (Args.Length < 2)
          throw new ArgumentException("No name of test site!");
        ValidateTestSiteData();
        break;
      }

      // Asks for confirmation, then kills the site before deleting its folder with everything in
      // it. Ctrl+C ends the process before anything is deleted.
      case Commands.delete:
      {
        Moniker moniker = null;
        if (Args.Length < 2)
          throw new ArgumentException("No name of test site!");
        InitializeExistingSite(out moniker);
        Console.WriteLine($"Press Ctrl+C to cancel, or any other key to delete {moniker}.");
        Console.Read();
        Console.WriteLine($"deleting {moniker}");
        moniker.Kill();
        Directory.Delete(LocalFolder.GetFolderPath(moniker), recursive: true);
        break;
      }

      // Both commands take [-force] and sources. Publish writes a versioned site file plus a text
      // file; spitsite writes an unversioned site file only.
      case Commands.publish:
      case Commands.spitsite:
      {
        var sources = Args.Skip(1).Where(a => a != forceOption).ToList();
        if (Args.Contains(forceOption))
          allowSkip = false;
        if (!sources.Any())
          throw new ArgumentException("Please specify one or more .valsadex source files.");
        if (allowSkip)
        {
          // Publish compares against the newest "<first>.v*.valsadex-site.bin" by write time.
          // MaxBy gives null when there is none, which the property pattern below treats as "not
          // up to date".
          var fileInfo = Command == Commands.spitsite ? new FileInfo(sources[0] + ".valsadex-site.bin") : new DirectoryInfo(".").EnumerateFiles(sources[0] + ".v*.valsadex-site.bin").MaxBy(f => f.LastWriteTime);
          if (fileInfo is { Exists: true } && fileInfo.LastWriteTime > TargetTimestamp)
          {
            Console.WriteLine(skipMessage, fileInfo.Name);
            break;
          }
        }
        // Information is a stricter threshold than the other commands use, so warnings also fail
        // validation and, through FailOnWarning, parsing.
        UsingCache(sources,
          Issue.Levels.Information,
          Command == Commands.publish ? Publish : SpitSite,
          inTxAction: (Transaction tx) =>
          {
            var user = (BasicUser)tx.Connection.User;
            user.PasswordValidityDays = TimeSpan.MaxValue.Days;
          });
        break;
      }

      case Commands.spitdescs:
      {
        var sources = Args.Skip(1).ToList();
        if (!sources.Any())
          throw new ArgumentException("Please specify one or more .valsadex source files.");
        UsingCache(sources,
          Issue.Levels.Warning,
          SpitDescriptions
        );
        break;
      }

      // Encrypts globals.txt from the current directory into globals.bin; no arguments are read.
      case Commands.spitglobals:
      {
        File.WriteAllBytes("globals.bin", Connection.EncryptGlobals(File.ReadAllText("globals.txt")));
        break;
      }

      case Commands.transactions:
      {
        if (Args.Length < 2)
          throw new ArgumentException($"No name of test site to list transactions from!");
        ListTransactions();
        break;
      }
      // Needs exactly a site name and a transaction number. uint.Parse throws on text that is not
      // a non-negative number.
      case Commands.rollback:
      {
        if (Args.Length < 2)
          throw new ArgumentException($"No name of test site to roll back!");
        if (Args.Length < 3)
          throw new ArgumentException($"No transaction number to roll back to!");
        if (Args.Length > 3)
          throw new ArgumentException($"Unexpected argument(s) for {Command}: '{string.Join(" ", Args.Skip(3))}'.");
        RollbackToTransaction(uint.Parse(Args[2]));
        break;
      }

      case Commands.listoutput:
      case Commands.deleteoutput:
      {
        // deleteoutput takes a pattern and "-a" in either order; listoutput takes only a pattern.
        // Of several non "-a" arguments, the last becomes the pattern.
        if (Command == Commands.deleteoutput)
        {
          if (Args.Length > 3)
            throw new ArgumentException($"Unexpected argument(s) for {Command}: '{string.Join(" ", Args.Skip(3))}'.");
        }
        else if (Args.Length > 2)
          throw new ArgumentException($"Unexpected argument(s) for {Command}: '{string.Join(" ", Args.Skip(2))}'.");
        string pattern = null;
        var deleteall = false;
        for (int i = 1; i < Args.Length; i++)
          if (Args[i] == "-a")
            deleteall = true;
          else
            pattern = Args[i];
        var dir = new DirectoryInfo(Environment.CurrentDirectory);
        // Candidates are files anywhere under the current directory whose names contain
        // ".valsadex" and end in one of the output suffixes, for example "shop.valsadex.cs" or
        // "m.valsadex.dot". The query is lazy and runs again for Any and for the loop.
        var outputFileInfos = dir.EnumerateFiles("*.valsadex*", SearchOption.AllDirectories).Where(
            fi => fi.Name.EndsWith(".cs") ||
                  fi.Name.EndsWith(".dot") ||
                  fi.Name.EndsWith(".svg") ||
                  fi.Name.EndsWith(".valsadex-library.bin") ||
                  fi.Name.EndsWith(".valsadex-site.bin"));
        if (pattern != null)
        {
          // The pattern is applied through a second search of the file system, and the two results
          // are intersected by full path.
          var matchingPaths = new HashSet<string>(dir.EnumerateFiles(pattern, SearchOption.AllDirectories).Select(f => f.FullName));
          outputFileInfos = outputFileInfos.Where(o => matchingPaths.Contains(o.FullName));
        }
        if (!outputFileInfos.Any())
        {
          Console.Write("    no output files");
          if (pattern == null)
            Console.WriteLine();
          else
            Console.WriteLine($" matching {pattern}");
          break;
        }
        var deleted = 0;
        // Skips the current directory plus its separator to print relative paths: with "C:\w" (4
        // characters), "C:\w\a\x.valsadex.cs" prints as "a\x.valsadex.cs".
        var common = Environment.CurrentDirectory.Length + 1;
        foreach (var fileInfo in outputFileInfos)
        {
          Console.Write($"{fileInfo.LastWriteTime}   {fileInfo.FullName[common..]}");
          if (Command == Commands.deleteoutput)
          {
            if (!deleteall)
            {
              Console.Write(" - delete? Y(es), N(o), A(ll) or Q(uit): ");
              var key = Console.ReadKey();
              // A key pressed with Shift, Alt or Ctrl quits at once through return, which also
              // skips the summary of deleted files.
              if (key.Modifiers != 0)
              {
                Console.WriteLine();
                Console.WriteLine("    quit");
                return;
              }
              // Y falls through to the delete, N moves on to the next file, A deletes this file
              // and all remaining ones without asking, and any other key jumps to the summary.
              switch (key.Key)
              {
                case ConsoleKey.Y:
                  break;
                case ConsoleKey.N:
                  Console.WriteLine();
                  continue;
                case ConsoleKey.A:
                  deleteall = true;
                  break;
                default:
                  Console.WriteLine();
                  Console.WriteLine("    quit");
                  goto EnumerationFinished;
              }
            }
            deleted++;
            fileInfo.Delete();
          }
          Console.WriteLine();
        }
        EnumerationFinished:
        if (Command == Commands.deleteoutput)
          Console.WriteLine($"    deleted {deleted} file{(deleted == 1 ? "" : 's')}");
        break;
      }

      default:
        break;
    }
  }

  /// <summary>
  /// Rebuilds the per-process cache from scratch, parses the sources into it during its creation
  /// transaction and runs inTxAction in that same transaction. It then connects with the same fixed
  /// credentials and runs action. The finally block removes the cache whether parsing or the action
  /// succeeds or throws.
  /// </summary>
  private static void UsingCache(
    IList<string> sourceFiles,
    Issue.Levels acceptedLevel,
    Action<Connection> action,
    Action<Transaction> inTxAction = null)
  {
    // Kills the cache site first and then deletes its folder, if the folder exists.
    void KillCache()
    {
      Cache.Kill();
      var folder = LocalFolder.GetFolderPath(Cache);
      if (Directory.Exists(folder))
        Directory.Delete(folder, recursive: true);
    }

    KillCache();
    try
    {
      Cache.CreateAsync("Valsadex CLI Cache", default, false, (BasicUser.Credentials)"Valsadex", tx =>
      {
        Parse(sourceFiles, tx, acceptedLevel);
        inTxAction?.Invoke(tx);
        return Task.CompletedTask;
      }).Await();
      using var connection = Cache.Connect(default, (BasicUser.Credentials)"Valsadex");
      action.Invoke(connection);
    }
    finally
    {
      KillCache();
    }
  }

  /// <summary>
  /// Looks for the file as given, which is relative to the current directory for a relative path,
  /// then under each include path in settings order. The first existing file wins. If none exists,
  /// it throws or returns null, depending on throwIfNotFound.
  /// </summary>
  private static string FindSource(string source, bool throwIfNotFound = true)
  {
    if (System.IO.File.Exists(source))
      return source;

    foreach (var includePath in IncludePaths)
    {
      var path = Path.Combine(includePath, source);
      if (System.IO.File.Exists(path))
        return path;
    }

    if (throwIfNotFound)
      throw new FileNotFoundException("Error: Cannot find '" + source + "'");

    return null;
  }

  /// <summary>
  /// Resolves the source list and parses each file into tx in order, validating every model a file
  /// produces. A trailing "*" replaces the list with the files found by following references. Parse
  /// failures and validation failures above acceptedLevel throw, and later files are then not
  /// parsed.
  /// </summary>
  private static void Parse(IList<string> sourceList, Transaction tx, Issue.Levels acceptedLevel)
  {
    IList<string> sources = null;

    // A "*" as the only source starts the reference scan from Args[1]; otherwise it starts from
    // each listed file in turn.
    if (sourceList.Count > 0 && sourceList[sourceList.Count - 1] == "*")
    {
      Console.WriteLine("Scanning references:");
      var scannedFiles = new List<string>();

      // Depth-first scan that puts each newly found referenced file just before the file referring
      // to it. Scanning a, which refers to b, which refers to c, gives the order c, b, a, so
      // referenced files are parsed first.
      void scan(string @file, string before = null)
      {
        if (before == null)
          scannedFiles.Add(@file);
        else
          scannedFiles.Insert(scannedFiles.IndexOf(before), @file);
        Console.Write($"    {@file}: ");
        var references = ReferencesParser.Parse(@file, s => FindSource(s));
        bool first = true;
        foreach (var reference in references)
        {
          if (first)
            first = false;
          else
            Console.Write("; ");
          Console.Write(reference.Key.Name);
          if (reference.Value?.Any() == true)
          {
            Console.Write(" -> ");
            Console.Write(string.Join(",", reference.Value));
          }
        }
        Console.WriteLine();
        foreach (var refs in references)
          if (refs.Value != null)
            foreach (var reference in refs.Value)
            {
              // A reference may carry a file after ':'; when that part is present it is scanned
              // instead of the part before it.
              var (path, origin) = reference.Separate(':');
              // Files already in the list are not scanned again, which also stops reference
              // cycles.
              if (!scannedFiles.Any(f => f == (string.IsNullOrWhiteSpace(origin) ? path : origin)))
                scan(string.IsNullOrWhiteSpace(origin) ? path : origin, @file);
            }
      };

      if (sourceList.Count == 1)
        scan(Args[1]);
      else
        foreach (var file in sourceList.Take(sourceList.Count - 1).ToArray())
          scan(file);
      sources = scannedFiles.Distinct().ToList();

      Console.WriteLine($"    => sources: {sources.Join(' ')}");
    }
    else
      sources = sourceList;

    // Adds ".valsadex" only to names without any extension: "lib" becomes "lib.valsadex", while
    // "lib.v2" is kept.
    sources = sources.Select(f => Path.HasExtension(f) ? f : f + ".valsadex").ToList();
    // Replaces each name with the path FindSource finds, and opens and closes it so a missing or
    // unreadable file fails before parsing starts.
    for (int i = 0; i < sources.Count; i++)
      File.OpenText(sources[i] = FindSource(sources[i])).Close();

    // Warnings fail the parse only when the accepted level is below Warning, as with publish and
    // spitsite.
    var parser = Parser.Create(new ParserOptions { FailOnWarning = acceptedLevel < Issue.Levels.Warning });
    foreach (var sourceFile in sources)
    {
      Console.Write($"Parsing {sourceFile}:");
      var source = new BlockingCollection<string>();
      // The file is streamed line by line into the collection on a background task while
      // TryParseAsync consumes it.
      _ = Task.Factory.StartNew(async () =>
      {
        var reader = File.OpenText(sourceFile);
        while (!reader.EndOfStream)
          source.Add(await reader.ReadLineAsync().NoSync());
        source.CompleteAdding();
      });

      var (success, parserMessages, models) =
        parser.TryParseAsync(tx, sourceFile, source, mel => {
          if (mel is Model)
          {
            Console.WriteLine();
            Console.Write($"    {mel}");
          }
          else
            Console.Write('.');
        }).Await();
      Console.WriteLine();
      if (!success)
        throw new Exception(
          LinqExtensions.Chain($"Failed to parse {sourceFile}.", parserMessages.Select(i => i.ToString()))
            .Join(Environment.NewLine));

      foreach (var i in parserMessages)
        Console.WriteLine($"    {i}");

      // Collects the validation failures of all models from this file, so they are reported
      // together in one exception after the whole file has been checked.
      var sb = new StringBuilder();
      Console.WriteLine("validating");
      foreach (var model in models)
      {
        Console.Write("    ");
        Console.Write(model);

        // Gathers issues for the model and its descendants; complex models also add their
        // model-level issues.
        var issues = Issue.CollectIssuesRecursivelyAsync(model, async (issues, item) =>
        {
          if (item is IComplexModel complex)
            await complex.CollectModelIssuesAsync(issues).NoSync();
          Console.Write('.');
        }).Await();
        if (issues.Any(i => i.Level > acceptedLevel))
        {
          sb.AppendLine($"Failed to validate {model}.");
          foreach (var i in issues)
            sb.AppendLine(i.ToString());
          Console.WriteLine($"failed!");
        }
        else
        {
          Console.WriteLine("ok");
          // Reached only when no issue exceeds the accepted level, so every collected issue is
          // printed here.
          foreach (var i in issues.Where(i => i.Level <= acceptedLevel))
            Console.WriteLine("    " + i.ToString());
        }
      }
      Console.WriteLine();

      if (sb.Length > 0)
        throw new Exception(sb.ToString());
    }
  }

  /// <summary>
  /// Publishes the parsed site to "&lt;name&gt;.v&lt;version&gt;.valsadex-site.bin", prints its
  /// fingerprint and writes a matching PublishedSiteTxt built from the site model, the cache's
  /// creation time and the fingerprint. OnNotify prints progress only during this call and is
  /// always unsubscribed.
  /// </summary>
  private static void Publish(Connection cache)
  {
    NotificationHub.OnNotify += OnNotify;
    try
    {
      SiteModel siteModel = null;
      using var stream = cache.PublishSiteAsync(site =>
      {
        // Records the site model for PublishedSiteTxt. For example, site "shop" at version 3 is
        // written to "shop.v3.valsadex-site.bin".
        var path = $"{(siteModel = site).Name}.v{site.Version}.valsadex-site.bin";
        Console.WriteLine();
        Console.Write("Writing '" + path + "'");
        return File.Create(path);
      }).Await();
      // Reset to the start before the fingerprint is computed from the stream.
      stream.Position = 0;
      var fingerprint = stream.GetFingerprint();
      Console.WriteLine(" (Fingerprint:" + fingerprint + ")");

      var pubSiteTxt = new PublishedSiteTxt(siteModel, cache.Creation, fingerprint);
      Console.Write($"Writing '{pubSiteTxt.Filename}'");
      Console.Write('.');
      pubSiteTxt.SerializeToFile();
      Console.Write('.');
    }
    finally
    {
      NotificationHub.OnNotify -= OnNotify;
    }
  }

  /// <summary>
  /// Like Publish, but the file name has no version and no text file is written.
  /// </summary>
  private static void SpitSite(Connection cache)
  {
    NotificationHub.OnNotify += OnNotify;
    try
    {
      using var stream = cache.PublishSiteAsync(site =>
      {
        var path = site.Name + ".valsadex-site.bin";
        Console.WriteLine();
        Console.Write("Writing '" + path + "'");
        return File.Create(path);
      }).Await();
      stream.Position = 0;
      Console.Write(" (Fingerprint:" + stream.GetFingerprint() + ") ");
    }
    finally
    {
      NotificationHub.OnNotify -= OnNotify;
    }
  }

  /// <summary>
  /// Prints '!' for notifications above Informational and '.' for the rest; the message and sender
  /// are ignored.
  /// </summary>
  private static void OnNotify(NotificationLevels level, string __, object ___)
  {
    Console.Write(level > NotificationLevels.Informational ? '!' : '.');
  }

  /// <summary>
  /// Each non-blank line has the form "name:data". The name must match a settings member exactly,
  /// because Enum.Parse is case-sensitive here, or it throws and the static constructor fails. For
  /// includepaths, "lib; ../shared;" becomes "lib" and "../shared", and a later includepaths line
  /// replaces an earlier one.
  /// </summary>
  private static void ParseSettingsFile()
  {
    if (File.Exists(".valsadex-settings"))
    {
      var lines = File.ReadAllLines(".valsadex-settings");
      foreach (var line in lines)
      {
        if (!string.IsNullOrWhiteSpace(line))
        {
          var (name, data) = line.Separate(':');
          if (Enum.Parse(typeof(settings), name) is settings s)
            switch (s)
            {
              case Engine.settings.includepaths:
                IncludePaths = data.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                break;
            }
        }
      }
    }
  }

  /// <summary>
  /// Diagram options combined bitwise by the dot command; each "-x" or "+x" option sets one of
  /// these bits.
  /// </summary>
  [Flags]
  public enum DiagramFlags
  {
    NoAbstractBaseLinks     = 0x0001,
    NoAbstractAssociations  = 0x0002,
    NoAbstractEntities      = 0x0004,
    FullNames               = 0x0008,
    Members                 = 0x0010,
    /// <summary>
    /// Includes the Members bit 0x0010, so +i also turns on own members; checking for
    /// InheritedMembers needs both bits.
    /// </summary>
    InheritedMembers        = 0x0030,
    Description             = 0x0040,
    Links                   = 0x0080,
    NoDescription           = 0x0100,
    NoLinks                 = 0x0200,
    NoReferences            = 0x0400,
    Index                   = 0x0800,
    Expand                  = 0x1000,
    NoLabel                 = 0x2000,
    NoStereotypeBaseLinks   = 0x4000,
  }

  /// <summary>
  /// Collects names from the element up through its IModelElement parents, root first. A model m
  /// containing a with nested b gives m, a, b.
  /// </summary>
  internal static IReadOnlyList<string> NamePath(this IModelElement mel)
  {
    var names = new List<string>();
    for (var element = mel; element != null; element = ((IItem)element).Parent as IModelElement)
      names.Insert(0, element.Name);
    return names;
  }

  /// <summary>
  /// Drops the longest leading run of names shared with relativeTo. For path m.a.b: relative to
  /// m.a.c it gives "b", relative to m.x it gives "a.b", and with no relativeTo it gives "m.a.b".
  /// </summary>
  internal static string Qualify(this IModelElement mel, IModelElement relativeTo = null)
  {
    if (relativeTo == mel)
      return mel.Name;
    var names = mel.NamePath();
    var common = 0;
    if (relativeTo != null)
    {
      var relativeNames = relativeTo.NamePath();
      while (common < relativeNames.Count && common < names.Count && names[common] == relativeNames[common])
        common++;
    }
    return names.Skip(common).Join('.');
  }

  /// <summary>
  /// Writes one "&lt;model&gt;.valsadex.cs" per top-level model whose name equals one of the source
  /// arguments as typed, so "lib" matches model lib but "lib.valsadex" does not. Each file holds a
  /// partial class for the model with nested classes for its complex types and enumerations, plus a
  /// static constructor that registers the generated types. On any exception the file is deleted
  /// and the exception rethrown.
  /// </summary>
  private static void SpitCs(Connection cache, IList<string> sources, string @namespace)
  {
    Console.WriteLine("Spitting C#:");
    using var source = cache.CreateTx();
    var second = "    ";
    var third = Indentation.Indent(second);
    foreach (var model in source.Items.FindItems<Model>(".*", depth: 1).Where(m => sources.Contains(m.Name)))
    {
      var path = model.Name + ".valsadex.cs";
      try
      {
        // Complex types in the order they are visited, later used to build the type map in the
        // static constructor.
        List<IComplexModel> complexTypes = new List<IComplexModel>();
        var sb = new StringBuilder();
        // Together with visitMel and visitComplexModel, this forms a mutual recursion: a complex
        // type writes its members and then visits its children one indentation deeper.
        void visitComplex(string outer, IComplexModel complex)
        {
          foreach (var mel in complex.Children)
            visitMel(outer, mel, complex);
        }
        void visitMel(string outer, IModelElement mel, IModelElement parent)
        {
          void checkForCSharpSpitProblems()
          {
            // Refuses an element named like its parent, because the generated nested C# type could
            // not share its enclosing type's name.
            if (mel.Name == parent.Name)
              throw new NotSupportedException($"{mel} cannot be declared under {parent}, " +
                "because C# does not support nested types having the same name as their enclosing type.");
          }

          // Only complex and enumeration models produce C#; all other elements are skipped.
          if (mel is AnyModel) return;
          if (mel is IComplexModel complex)
          {
            checkForCSharpSpitProblems();
            Console.Write('.');
            visitComplexModel(outer, complex);
          }
          else if (mel is EnumerationModel enumeration)
          {
            checkForCSharpSpitProblems();
            Console.Write('.');
            visitEnumerationModel(outer, enumeration);
          }
        }
        void visitEnumerationModel(string outer, EnumerationModel enumeration)
        {
          // An enumeration becomes a static class of string constants equal to their own names,
          // for example "public const string red = nameof(red);".
          sb.Append(outer).Append("public static class ").Append(enumeration.Name).AppendLine(" {");
          var inner = Indentation.Indent(outer);
          foreach (var option in enumeration.Options)
            sb.Append(inner).Append("public const string ").Append(option).Append(" = nameof(").Append(option).AppendLine(");");
          sb.Append(outer).AppendLine("}");
        }
        void visitComplexModel(string outer, IComplexModel complex)
        {
          complexTypes.Add(complex);
          sb.Append(outer).Append("public ");
          var parentName = ((IModelElement)complex.Parent).Name;
          var enclosing = complex.FindAncestor<IComplexModel>();
          // Adds "new" when the enclosing type's base already has a nested type or member of this
          // name, so the generated type hides the inherited one.
          if (enclosing?.Base is IComplexModel b &&
            (b.GetAllNested().Any(n => n.Name == complex.Name) || b.AllMembers.Any(m => m.Name == complex.Name)))
            sb.Append("new ");
          if (complex.IsAbstract())
            sb.Append("abstract ");
          sb.Append("partial class ")
            .Append(complex.Name)
            .Append(" : ");
          // The runtime base class depends on the kind of model. The kinds are tried in this
          // order, with EntityModel last; an unknown kind throws.
          var basetype =
            complex is ClassModel ? typeof(Instance) :
            complex is AreaModel ? typeof(Area) :
            complex is ContainerModel ? typeof(ContainerEntity) :
            complex is AssociationModel ? typeof(Association) :
            complex is BlobModel ? typeof(BlobEntity) :
            complex is EntityModel ? typeof(Entity) :
            throw new NotImplementedException($"Cannot spit C# for {complex}");
          var @base = complex.Base;
          // Without a model base, the runtime class is used, prefixed with "Valsadex." when
          // generating into another namespace; otherwise the base model's name is qualified
          // relative to this type.
          if (@base == null)
          {
            if (@namespace != "Valsadex")
            sb.Append("Valsadex").Append('.');
            sb.Append(basetype.Name);
          }
          else
            sb.Append(@base.Qualify(complex));
          sb.AppendLine(" {");
          var inner = Indentation.Indent(outer);
          // Emits, for example, FullName = shop.FullName + "\\" + nameof(Order), which joins names
          // with one backslash. It gets "new" when there is a base, because the base class already
          // declares FullName.
          sb.Append(inner).Append("public ").Append(@base == null ? string.Empty : "new ").Append("const string FullName = ")
            .Append(parentName).Append(".FullName + \"\\\\\" + nameof(").Append(complex.Name).AppendLine(");");
          if (complex is EntityModel entity && entity.IsMultiple)
          {
            if (entity.CollectionName is string collectionName)
            {
              // CollectionName is emitted only when it differs from the base's, with "new" when
              // the base declares one.
              if (collectionName != (@base as EntityModel)?.CollectionName )
                sb.Append(inner).Append("public ").Append((@base as EntityModel)?.CollectionName == null ? string.Empty : "new ").Append("const string CollectionName = \"").Append(collectionName).AppendLine("\";");
            }
          }
          // Own fields plus every field of the mixed-in models become properties.
          foreach (var m in complex.Members.OfType<Field>().Chain(complex.MixInModels.SelectMany(mm => mm.AllFields)))
          {
            if (m.Fallback != null && m.Name == m.Fallback.Name) continue; // this is a fallback
            // Maps each field kind to its C# type. References to other entities or classes are
            // qualified relative to this type and made nullable.
            var typeName =
              m is TextField ? "string" :
              m is BooleanField ? "bool" :
              m is CharacterField ? "char" :
              m is IntegerField ? "int" :
              m is GuidField ? "Guid" :
              m is DecimalField ? "decimal" :
              m is RealField ? "double" :
              m is DateField ? "DateOnly" :
              m is DateTimeField ? "DateTimeOffset" :
              m is TimeField ? "TimeSpan" :
              m is EndField e ? e.Entity.Qualify(complex) + "?":
              m is LinkField l ? l.Entity.Qualify(complex) + "?":
              m is ClassField c ? c.Class.Qualify(complex) + "?":
              m is EnumField ? "string" :
              throw new UnreachableException();
            var propertyType = typeName;
            // Lists become IList<T> and maps IDictionary<K, T>, with string keys for enum-keyed
            // maps. Single value-type fields become nullable, so an integer field is typed "int?"
            // while a text field stays "string".
            if (m.IsList)
              propertyType = "IList<" + typeName + ">";
            else if (m.IsMap)
              propertyType = "IDictionary<" + (m.MapKeyEnum == null ? m.MapKeyName : "string") + ", " + typeName + ">";
            else if (m is not (TextField or LinkField or ClassField or EnumField))
              propertyType += "?";
            sb.Append(inner).AppendLine($"[DebuggerBrowsable(DebuggerBrowsableState.Never)]");
            sb.Append(inner).Append($"public ");
            // Uses reflection on the runtime base class; a member of the same name there, of any
            // visibility, static or instance, inherited or not, makes the property hide it with
            // "new".
            if (basetype.GetMember(m.Name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy).Length > 0)
              sb.Append("new ");
            // Each property is a typed wrapper around GetVal and SetVal.
            sb.Append(propertyType).Append(' ').Append(m.Name).AppendLine(" " +
              "{ get => (" + propertyType + ")GetVal(); set => SetVal(value); }");
          }
          visitComplex(inner, complex);
          sb.Append(outer).AppendLine("}");
        }
        sb.AppendLine("using System;");
        sb.AppendLine("using System.Diagnostics;").AppendLine("using Valsadex;");
        sb.Append("namespace ").Append(@namespace).AppendLine(";");
        sb.AppendLine(
          "#pragma warning disable CS8981 // The type name only contains lower-cased ascii characters. Such names may become reserved for the language.\r\n" +
          "#pragma warning disable IDE1006 // Naming Styles                    ");
        sb.Append("public partial class ").Append(model.Name).AppendLine(" {");
        // For example, origin "core" and model "shop" yield the value "core:shop".
        sb.Append(second).AppendLine($"public const string FullName = \"{model.Origin}:\" + nameof({model.Name});");
        Console.Write($"    {model}");
        var profiles = model.FindItems<Profile>(".*", depth: 1);
        if (profiles.Any())
        {
          sb.Append(second).AppendLine("// profiles");
          foreach (var profile in profiles)
            sb
              .Append(second).Append("public const string ").Append(profile.Name).Append(" = nameof(")
              .Append(profile.Name).AppendLine(");");
        }
        foreach (var item in model.FindItemsAsync(".*", depth: 1).Await().OfType<IModelElement>())
          visitMel(second, item, model);
        // The static constructor is emitted only when the model has complex types. It first calls
        // Init on each referenced model, so their registrations run, and then maps each complex
        // model's FullName to its generated type.
        if (complexTypes.Any())
        {
          var fourth = Indentation.Indent(third);
          sb.Append(second).Append("static ").Append(model.Name).AppendLine("() {");
          foreach (var reference in model.References)
            sb.Append(third).Append(reference.ResolvedTarget.Qualify(model)).AppendLine(".Init();");
          sb.Append(third).AppendLine("DataExtensions.RegisterComplexTypeMap(complex => complex switch {");
          foreach (var complexType in complexTypes)
          {
            sb.Append(fourth);
            var name = complexType.Qualify();
            // Drops the model name and its dot from the qualified name, so "shop.Order.Line"
            // becomes "Order.Line" inside the model's class.
            name = name[(model.Name.Length + 1)..];
            sb.Append(complexType is EntityModel ? "EntityModel" : complexType is ClassModel ? "ClassModel" : throw new UnreachableException())
              .Append(" c when c.FullName == ").Append(name).Append(".FullName => typeof(").Append(name).AppendLine("),");
          }
          sb.Append(fourth).AppendLine("_ => null });");
          sb.Append(second).AppendLine("}");
          // Calling this static method forces the class's static constructor, which holds the
          // registration, to run first; the method itself only logs a debug message.
          sb.Append(second).Append("public static void Init() => NotificationHub.Debug(\"{0}.Init() for {1}\".With(typeof(").Append(model.Name).AppendLine(").FullName, FullName));");
        }
        sb.AppendLine("}")
          .AppendLine(
            "#pragma warning restore IDE1006 // Naming Styles\r\n" +
            "#pragma warning restore CS8981 // The type name only contains lower-cased ascii characters. Such names may become reserved for the language.                    ");
        Console.WriteLine($"writing {path} ...");
        System.IO.File.WriteAllText(path, sb.ToString());
      }
      catch (Exception)
      {
        File.Delete(path);
        throw;
      }
    }
  }

  /// <summary>
  /// Writes the description of every model element at any depth that declares one to
  /// "&lt;name&gt;.description", joining its lines with line breaks and no final one. A failed
  /// write deletes that file and rethrows.
  /// </summary>
  private static void SpitDescriptions(Connection cache)
  {
    Console.WriteLine("Spitting Descriptions:");
    using var source = cache.CreateTx();
    var items = source.Items.FindItems(".*", uint.MaxValue);
    foreach (var e in items.OfType<IModelElement>().Where(e => e.Declares(Keywords.properties.description)))
    {
      var path = e.Name + ".description";
      try
      {
        Console.WriteLine("writing " + path + " ...");
        var sb = new StringBuilder();
        var first = true;
        foreach (var line in e.Description)
        {
          if (first)
            first = false;
          else
            sb.AppendLine();
          sb.Append(line.ToString());
        }
        System.IO.File.WriteAllText(path, sb.ToString());
      }
      catch (Exception)
      {
        File.Delete(path);
        throw;
      }
    }
  }

  /// <summary>
  /// Creates a fresh test site and fills it with every site model deployed on the existing site
  /// named by Args[1], then runs the tests against that copy.
  /// </summary>
  private static void TestSite(bool stepThroughCommits, uint dumpValueLevel, IEnumerable<string> testFiles)
  {
    InitializeExistingSite(out var site);
    TestRun(
      stepThroughCommits,
      dumpValueLevel,
      testFiles,
      testTx =>
      {
        using var destination = site.Connect();
        using (var siteTx = destination.CreateTx())
          foreach (var deployed in siteTx.Items.FindItems<Deployment>(".*", 1))
            DeployWithReferencedModels(deployed.SiteModel);
        // Depth-first: a model's referenced models are deployed before the model itself.
        void DeployWithReferencedModels(Model model)
        {
          foreach (var referencedModel in model.ReferencedModels)
            DeployWithReferencedModels(referencedModel);
          Deploy(testTx, model);
        }
      }
    );
  }

  /// <summary>
  /// Deploys a library or site model synchronously and prints its full name, plus the version when
  /// it is not the default one. Other kinds are only printed.
  /// </summary>
  private static void Deploy(Transaction destination, Model model)
  {
    Console.Write($"    {model} (");
    if (model is Library library)
      destination.Deploy(library, Issue.Levels.Warning);
    else if (model is SiteModel site)
      destination.Deploy(site, Issue.Levels.Warning);
    Console.Write(model.FullName);
    if (model.Version != Model.DefaultVersion)
      Console.Write($" v{model.Version}");
    Console.WriteLine(")");
  }

  /// <summary>
  /// Fills the test site with every top-level model from the parsed cache before running the tests.
  /// </summary>
  private static void Test(
    Connection source,
    bool stepThroughCommits,
    uint dumpValueLevel,
    IEnumerable<string> testFiles)
  {
    TestRun(
      stepThroughCommits,
      dumpValueLevel,
      testFiles,
      (testTx) =>
      {
        using var sourceTx = source.CreateTx();
        foreach (var deployed in sourceTx.Items.FindItems<Model>(".*", 1))
          Deploy(testTx, deployed);
      }
    );
  }

  /// <summary>
  /// Opens each test file first so a missing one fails early. It then creates a test site named
  /// after the first test file up to its first '.', so "smoke.valsadex-test" gives "smoke".
  /// Deployment runs in its own transaction, committed only if dirty, and each test file then runs
  /// in a new transaction of its own. If all pass, the test site is deleted; if any fails, the
  /// messages are thrown and the site is kept.
  /// </summary>
  private static void TestRun(
    bool stepThroughCommits,
    uint dumpValueLevel,
    IEnumerable<string> testFiles,
    Action<Transaction> deploy)
  {
    foreach (var testFile in testFiles)
      File.OpenText(testFile).Close();
    var site = Valsadex.TestSite.Create(testFiles.First().Separate('.').Item1);
    var successfully = true;
    var messages = new List<Issue>();
    {
      // The block scope disposes the connection before the site is killed and deleted below.
      using var destination = site.Connect();
      {
        using var deployTx = destination.CreateTx();
        deploy.Invoke(deployTx);
        if (deployTx.IsDirty)
          deployTx.Commit();
      }

      var runner = Runner.CreateTestRunner(
        stepThroughCommits: stepThroughCommits,
        dumpValueLevel: dumpValueLevel);
      foreach (var testFile in testFiles)
      {
        var test = new BlockingCollection<string>();
        _ = Task.Factory.StartNew(async () =>
        {
          var reader = File.OpenText(testFile);
          while (!reader.EndOfStream)
            test.Add(await reader.ReadLineAsync().NoSync());
          test.CompleteAdding();
        });

        var (success, testMessages) = runner.TryRunAsync(destination.CreateTx(), testFile, test).Await();
        // Every test file runs even after a failure; the overall result is the AND of all of them.
        successfully &= success;
        messages.AddRange(testMessages);
      }
    }
    var lines = messages.Select(i => i.ToString()).ToArray();
    if (successfully)
    {
      foreach (var line in lines)
        Console.WriteLine(line);
      // With +s, the run pauses before deleting the test site so it can still be inspected.
      if (stepThroughCommits)
      {
        Console.WriteLine("The test passed :-)");
        Console.WriteLine($"About to delete test site {site}");
        Console.WriteLine("  press Ctrl+C to cancel, or any other key to continue.");
        Console.ReadKey();
      }
      Console.WriteLine($"deleting test site {site}");
      site.Kill();
      Directory.Delete(LocalFolder.GetFolderPath(site), recursive: true);
    }
    else
      throw new Exception(lines.Join(Environment.NewLine));
  }

  /// <summary>
  /// Prints every transaction from 1 up to the most recent one with its time in sortable format and
  /// its counts of creates, updates and deletes.
  /// </summary>
  private static void ListTransactions()
  {
    InitializeExistingSite(out var site);
    using var connection = site.Connect();
    var current = connection.GetMostRecentAsync().Await();
    using var tx = connection.CreateTx();
    for (uint tid = 1; tid <= current.TxId; tid++)
    {
      var (timestamp, user, creates, updates, deletes) = tx.GetTxHeaderAsync(tid).Await();
      // Custom numeric formats with a literal prefix: 3 creates print as "+3", 0 updates as "*0",
      // 2 deletes as "-2".
      var plus = creates.ToString("+0");
      var star = updates.ToString("*0");
      var minus = deletes.ToString("-0");
      Console.WriteLine($"{tid} {timestamp:s} {plus} {star} {minus}");
    }
  }

  /// <summary>
  /// Rolls the existing site named by Args[1] back to the given transaction number.
  /// </summary>
  private static void RollbackToTransaction(uint txId)
  {
    InitializeExistingSite(out var site);
    using var connection = site.Connect();
    Console.WriteLine($"Rolling back {site} to tx#:{txId}");
    connection.CreateTx().RollbackToTxAsync(txId).Await();
  }

  /// <summary>
  /// Echoes the rejected arguments if there are any, then lists the public commands in enum order.
  /// </summary>
  public static void WriteUsage(string[] args)
  {
    if (args != null && args.Any())
      Console.WriteLine($"Invalid arguments: {string.Join(" ", args)}");
    Console.WriteLine("Usage:");
    Console.WriteLine("valsadex <command> <parameters and options>");
    Console.WriteLine(" - where <command> is one of:");
    Console.WriteLine("   " + string.Join(", ", Enum.GetValues<Commands>().Except(internalCommands)));
    Console.WriteLine(" - use 'valsadex <command> ?' for command specific info on <parameters and options>");
  }

  private const string OptionPrefix = "-";
  private const string OptionWithDataSuffix = ":";

  private const string noprompt = OptionPrefix + "noprompt";
  /// <summary>
  /// Prefix of a value-carrying option: an argument starting with "-caption:" carries its value
  /// after the colon.
  /// </summary>
  private const string caption = OptionPrefix + "caption" + OptionWithDataSuffix;
  private const string skipvalidation = OptionPrefix + "skipvalidation";
  private const string @namespace = OptionPrefix + "namespace" + OptionWithDataSuffix;
  private const string filter = OptionPrefix + "filter" + OptionWithDataSuffix;

  private const string Sources = "<sourcefile>[.valsadex] [<sourcefile2>[.valsadex] ...] [*]";
  private const string DataSources = "<datafile>[.valsadex-data] [<datafile2>[.valsadex-data] ...]";
  private const string TestSources = "<testfile>[.valsadex-test] [<testfile2>[.valsadex-test] ...]";

  private static readonly string OutputFiles = " files output by Valsadex CLI in the current folder and below" + Environment.NewLine +
    "   <pattern>: only include output files that match <pattern>";

  private static readonly string testOptions = Environment.NewLine +
    "   +s: steps through the test execution pausing before each commit" + Environment.NewLine +
    "   +d: dumps observed values after a failing assert (default)" + Environment.NewLine +
    "   -d: does not dump observed values after a failing assert" + Environment.NewLine +
    "   +d<n>: same as +d but observes values at an expression nesting of depth <n>";

  private static readonly string wildcard = Environment.NewLine +
    "   *: autodiscovers reference source files when file names match library/site names";

  private static readonly string force = Environment.NewLine +
    "   " + forceOption + ": do not skip a target output, even if it is up-to-date";

  private static readonly string nolabel = Environment.NewLine +
    "   " + noLabelOption + ": do not render a diagram label at the bottom";

  /// <summary>
  /// Returns the argument syntax and the description for the current command. Every Commands member
  /// has a case, so the default branch is reached only by a value outside the enum, such as a
  /// number accepted by Kickoff.
  /// </summary>
  private static (string options, string cmdText) CommandUsage()
  {
    string options;
    string cmdText;
    switch (Command)
    {
      case Commands.parse:
        (options, cmdText) =
          (Sources, "parses model sources and validates resulting models." + wildcard);
        break;
      case Commands.deploy:
        (options, cmdText) =
          ("<sitename> [-caption:<sitecaption>] [-skipvalidation] *|(<sourcefile>[.valsadex] [<sourcefile2>[.valsadex] ...] [*])",
           "parses and deploys to a local test site. Patches any existing models and data." + Environment.NewLine +
          "   Validates existing data unless -skipvalidation is specified" + wildcard);
        break;
      case Commands.import:
        (options, cmdText) =
        ("<sitename> [<datafile>[.valsadex-data] [<datafile2>[.valsadex-data] ...]]",
        "imports dataset(s) into a local test site." + Environment.NewLine +
        "If the data files are omitted, <sitename>.valsadex-data is used.");
        break;
      case Commands.validate:
        (options, cmdText) =
        ("<sitename>",
        "validates all data of a local test site.");
        break;
      case Commands.export:
        (options, cmdText) =
        ("<sitename> [<filename>[.valsadex-data]]",
        "exports all data of a local test site to the specified file." + Environment.NewLine +
        "If the data file is omitted, <sitename>.valsadex-data is used.");
        break;
      case Commands.test:
        (options, cmdText) =
          ("<sourcefile>[.valsadex] [<sourcefile2>[.valsadex] ...] [*] , [+s] [(+|-)d[<n>]] <testfile>[.valsadex-test] [<testfile2>[.valsadex-test] ...]",
          "parses sources and runs tests with these options:" + testOptions +
          Environment.NewLine + "Note the comma ',' separating model from test sources." + wildcard);
        break;
      case Commands.testsite:
        (options, cmdText) = ("<sitename> [+s] [(+|-)d[<n>]] <testfile>[.valsadex-test] [<testfile2>[.valsadex-test] ...]", "branches a local test site and runs tests against the branch with this option" + testOptions);
        break;
      case Commands.delete:
        (options, cmdText) = ("<sitename>", "deletes a local test site.");
        break;
      case Commands.sites:
        (options, cmdText) = ("", "lists the local test sites");
        break;
      case Commands.publish:
        (options, cmdText) = ("[-force] <sourcefile>[.valsadex] [<sourcefile2>[.valsadex] ...] [*]",
          "parses and publishes a site to a <site-name>.v<version>.valsadex-site.bin file, and" + Environment.NewLine +
          "a <site-name>.v<version>.txt file with these options:" + force + wildcard);
        break;
      case Commands.transactions:
        (options, cmdText) = ("<sitename>", "lists the transactions of a local test site.");
        break;
      case Commands.rollback:
        (options, cmdText) = ("<sitename> <tx#>", "rolls back a local test site to a certain transaction.");
        break;
      case Commands.dot:
        (options, cmdText) = ("<dotfile> [-a] [-b] [(+|-)d] [-e] [+f] [+i] [(+|-)l] [+m] [(+|-)r] [-s] [+x] [-filter:<expr>] [-force] [-nolabel] *|(<sourcefile>[.valsadex] [<sourcefile2>[.valsadex] ...] [*])",
          "parses sources and renders a Graphviz DOT diagram of the parsed models with these options:" +

          Environment.NewLine + "   -a: exclude abstract associations" +
          Environment.NewLine + "   -b: exclude links to abstract bases" +
          Environment.NewLine + "   +d: include description (even without +m or +i)" +
          Environment.NewLine + "   -d: exclude description (even with +m or +i)" +
          Environment.NewLine + "   -e: exclude abstract entities" +
          Environment.NewLine + "   +f: render full names rather than numbers for graph clusters" +
          Environment.NewLine + "   +i: include inherited and own members" +
          Environment.NewLine + "   +l: include links even without +m or +i" +
          Environment.NewLine + "   -l: exclude links" +
          Environment.NewLine + "   +m: include own members" +
          Environment.NewLine + "   +r: include classifiers in references overview" +
          Environment.NewLine + "   -r: exclude references overview" +
          Environment.NewLine + "   -s: exclude links to stereotype bases" +
          Environment.NewLine + "   +x: expand multiline properties" +
          Environment.NewLine + "   -filter:<expr>: filters classifiers to include only a subset of the model, where" +
          Environment.NewLine + "       expr      ::= <segment>(+<segment>)*" +
          Environment.NewLine + "       segment   ::= [!]<namepart>[$][-[b][d][s][t][a]]" +
          Environment.NewLine + "       <namepart> is any part of the <fullname> of a classifier," +
          Environment.NewLine + "       ! excludes matches," +
          Environment.NewLine + "       $ matches the end of the <fullname>," +
          Environment.NewLine + "       b means bases of," +
          Environment.NewLine + "       d means derived from," +
          Environment.NewLine + "       s means self," +
          Environment.NewLine + "       t means those with stereotype=<namepart>," +
          Environment.NewLine + "       a means associates (via association or link), and" +
          Environment.NewLine + "       fullname  ::= <origin>:<model-name>(\\<owning-classifier-name>)*\\<classifier-name>" +
          force + nolabel + wildcard);
        break;
      case Commands.listoutput:
        (options, cmdText) = ("[<pattern>]",
          "list" + OutputFiles);
        break;
      case Commands.deleteoutput:
        (options, cmdText) = ("[<pattern>] [-a]",
          "prompt and delete" + OutputFiles + Environment.NewLine +
          "   -a: delete output files without prompting - same as if user hits [A] at the first prompt");
        break;
      case Commands.spitcs:
        (options, cmdText) = ("[-namespace:<c#-namespace>] [-force] <sourcefile>[.valsadex] [<sourcefile2>[.valsadex] ...] [*]",
          "parses and spits C# (partial) classes in one .cs file per model with these options:" + Environment.NewLine +
          "   -namespace:<c#-namespace>: spits the classes in the <c#-namespace> (defaults to Valsadex)" + force + wildcard);
        break;
      case Commands.spitsite:
      (options, cmdText) = ("[-force] <sourcefile>[.valsadex] [<sourcefile2>[.valsadex] ...] [*]",
        "parses and spits a site to a <site-name>.valsadex-site.bin file"
        + " with these options:"
        + force + wildcard);
        break;
      case Commands.spitdescs:
        (options, cmdText) = (Sources, "parses and spits <element-name>.description files with these options:" + wildcard);
        break;
      case Commands.spitglobals:
        (options, cmdText) = ("", "parses globals.txt and spits globals.bin");
        break;
      default:
        throw new UnreachableException();
    }
    return (options, cmdText);
  }

  /// <summary>
  /// Prints the usage of the command set by Kickoff, with its argument syntax on the first line.
  /// </summary>
  public static void WriteCommandUsage()
  {
    var (options, cmdText) = CommandUsage();
    Console.WriteLine($"valsadex {Command} {options}");
    Console.WriteLine(" - " + cmdText);
  }

  /// <summary>
  /// Member names are the command words, matched case-insensitively by Kickoff; their order is the
  /// order WriteUsage lists them in.
  /// </summary>
  private enum Commands
  {
    parse,
    deploy,
    delete,
    testsite,
    import,
    validate,
    export,
    sites,
    publish,
    spitsite,
    test,
    dot,
    spitcs,
    spitdescs,
    spitglobals,
    transactions,
    rollback,
    listoutput,
    deleteoutput,
  }

  /// <summary>
  /// Keys allowed before the ':' in .valsadex-settings lines, matched case-sensitively.
  /// </summary>
  private enum settings
  {
    includepaths,
  }
}
