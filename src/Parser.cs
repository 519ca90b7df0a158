/*
 * Parses an indentation-based model text into model elements added under a transaction's item
 * root, reading it line by line from a blocking collection. TryParseAsync creates a ParseContext
 * holding the issue list, the line counter and a stack of (indent, item) pairs for open items.
 * LineContext works on one declaration line: it checks scope and adds named items, pushing each
 * with its indent. ExpressionReader gathers a declaration's indented continuation block, and the
 * permission, reference and change readers turn each block line into data, returning false on
 * lines they reject. At the end each open element is closed, and success depends on the issues
 * collected.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Valsadex;

public partial class Parser : ParserBase
{
	protected internal Parser() { }

	public static Parser Create(ParserOptions options = default)
		=> new Parser() { Options = options };

	/// <summary>
	/// Read when judging issues: FailOnWarning makes warnings block success.
	/// </summary>
	public ParserOptions Options { get; private set; }

	/// <summary>
	/// Succeeded is false if any issue blocks, but the issues and models are returned either way,
	/// so callers can still report partial results.
	/// </summary>
	public async Task<(bool Succeeded, IEnumerable<Issue>, IEnumerable<Model>)>
	TryParseAsync(Transaction tx, String sourceName, BlockingCollection<String> source, Action<IModelElement> visitor = null)
	{
		var context = new ParseContext
		{
			tx = tx,
			sourceName = sourceName,
			source = source,
			visitor = visitor,
			Owner = this,
			sourceItem = new IssueItem(sourceName),
			model = null,
			parsingIssues = new List<Issue>(),
			stack = new Stack<(Int32 Indent, Item Item)>(),
		};
		// Real indents are string lengths of 0 or more, so every declaration line is deeper than
		// the root at -1.
		context.stack.Push((-1, tx.Items));
		context.lineCount = 0;
		context.models = new List<Model>();

		// IsCompleted becomes true only after CompleteAdding has been called and every line has
		// been taken.
		while (!source.IsCompleted)
		{
			var line = await TakeSourceLineAsync(sourceName, source).NoSync();
			await context.ProcessLineAsync(line).NoSync();
		}

		// A stack holding only the root means no item is open at the end; this warning blocks
		// success only with FailOnWarning.
		if (context.stack.Count < 2)
			context.parsingIssues.Add(Issue.Warning("Nothing to parse", context.sourceItem));

		// Unwinds the whole stack, root included, so every open model element gets its end hook;
		// entries that are not model elements are just dropped.
		while (context.stack.Count > 0)
		{
			if (context.stack.Pop().Item is IModelElement mel)
				await context.EndElementParsingAsync(mel).NoSync();
		}

		return (!context.parsingIssues.Any(context.IsBlockingIssue), context.parsingIssues, context.models);
	}

	/// <summary>
	/// Stateless helpers reached through the shared Instance; none of them reads or writes fields.
	/// </summary>
	private sealed class ParserLambdas
	{
		public static readonly ParserLambdas Instance = new();

		internal bool IsNotSpace(char c) => c != ' ';

		internal bool IsSpace(char c) => c == ' ';

		internal String ClassifierKey(Keywords.classifiers c) => $"|<{c} Name>";

		internal String ClassifierKeyAlt(Keywords.classifiers c) => $"|<{c} Name>";

		internal String ToLowerInvariantText(String i) => i.ToLowerInvariant();

		internal String TrimText(String v) => v.Trim();

		internal bool IsValidIdentifierText(String s) => s.IsValidIdentifier();

		internal String TrimStrText(Str s) => s.Trim().ToString();
	}

	private sealed partial class ParseContext
	{
		/// <summary>
		/// State for one TryParseAsync call, shared by every LineContext of that parse.
		/// </summary>
		public List<Issue> parsingIssues;
		public IssueItem sourceItem;
		/// <summary>
		/// Issue positions use this counter, and the block readers advance it for each line they
		/// take themselves.
		/// </summary>
		public Int32 lineCount;
		public Stack<(Int32 Indent, Item Item)> stack;
		public Transaction tx;
		public String sourceName;
		public BlockingCollection<String> source;
		public List<Model> models;
		public Model model;
		public Action<IModelElement> visitor;
		public Parser Owner;

		/// <summary>
		/// A failing end hook becomes an error tagged with that element instead of stopping the
		/// unwind, so the remaining open elements are still closed.
		/// </summary>
		internal async Task EndElementParsingAsync(IModelElement mel)
		{
			try
			{
				await mel.OnEndParsingAsync().NoSync();
			}
			catch (Exception e)
			{
				parsingIssues.Err(e.Message, item: (mel as Item));
			}
		}

		internal void ReportError(String message, Int32 column)
			=> parsingIssues.Add(Issue.Error(message, sourceItem, member: $" line:{lineCount}; column:{column + 1}"));

		internal void ReportWarning(String message, Int32 column)
			=> parsingIssues.Add(Issue.Warning(message, sourceItem, member: $" line:{lineCount}; column:{column + 1}"));

		/// <summary>
		/// Errors always block, warnings only when FailOnWarning is set, and other levels never
		/// block.
		/// </summary>
		internal bool IsBlockingIssue(Issue i)
			=> i.Level == Issue.Levels.Error || (Owner.Options.FailOnWarning && i.Level == Issue.Levels.Warning);
	}

	private sealed class LineContext
	{
		public (Int32 Indent, Item Item) current;
		public String token;
		public String rhs;
		public Match match;
		public String indent;
		public String line;
		public ParseContext Context;

		internal bool IsValidScopeFor(Enum c)
		{
			// Libraries, sites and patches may only be declared at the root.
			if (c is Keywords.classifiers.library or Keywords.classifiers.site or Keywords.classifiers.patch)
				return current.Item == Context.tx.Items;
			// Other keywords are accepted if the current item allows them or, when that item is a
			// Modification, if its target does.
			return IsValidIn(current.Item)
				|| current.Item is Modification mod && IsValidIn((Item)mod.Target);

			// For example, filter fits only under an EntityModel and modification only under a
			// Patch; any other primitive fits under any model element, and any other keyword is
			// rejected.
			bool IsValidIn(Item item)
				=> c switch
				{
					Keywords.classifiers.entity
					or Keywords.classifiers.container
					or Keywords.classifiers.area
					or Keywords.classifiers.association
					or Keywords.classifiers.blob
					or Keywords.classifiers.@class
					or Keywords.classifiers.enumeration => item is (SiteModel or Library or EntityModel),
					Keywords.primitives.property => item is (SiteModel or Library or ComplexModel),
					Keywords.primitives.action
					or Keywords.primitives.function => item is (SiteModel or Library or ClassModel or EntityModel),
					Keywords.primitives.filter => item is EntityModel,
					Keywords.classifiers.modification => item is (Patch),
					_ => c is Keywords.primitives && item is IModelElement
				};
		}

		internal void ReportDeclarationFailure(Exception ex)
		{
			Context.ReportError($"Declaring '{token} {rhs}' failed:{Environment.NewLine}  {ex.Message}", match.Groups["token"].Index);
			// Consumes every following line indented deeper than this declaration, or blank, so
			// the failed declaration's body is not parsed on its own. Example: with a two-space
			// indent, lines starting with three spaces are skipped.
			var currentIndentPlus = "".PadRight(indent.Length + 1);
			while (!Context.source.IsCompleted && IsIndented(PeekSourceLine(Context.source)))
			{
				// Blocks on the async take because this method is synchronous.
				line = TakeSourceLineAsync(Context.sourceName, Context.source).Await();
				Context.lineCount++;
			}

			bool IsIndented(String text)
				=> text != null && (text.StartsWith(currentIndentPlus) || String.IsNullOrWhiteSpace(text));
		}

		/// <summary>
		/// A missing child gives null silently; any other lookup failure is reported and also gives
		/// null, so callers must check the result.
		/// </summary>
		internal T LookupChild<T>() where T : class, IModelElement
		{
			try
			{
				return new ShallowLink<T>() { Identity = token }.Lookup(current.Item);
			}
			catch (KeyNotFoundException)
			{
				return default;
			}
			catch (Exception e)
			{
				Context.ReportError(e.Message, match.Groups["token"].Index + 1);
				return default;
			}
		}

		internal bool MatchesFieldName(Field f) => f.Name == rhs;

		internal bool MatchesFilterName(FilterModel f) => f.Name == rhs;

		internal bool MatchesPropertyToken(Property p) => p.Name == token;

		internal async Task<I> AddNamedItemAsync<I>(I item, String name) where I : Item
		{
			// A blank name is an error at the indent column, and nothing is added or pushed.
			if (String.IsNullOrWhiteSpace(name))
			{
				Context.ReportError($"{token} must have a name", indent.Length);
				return default;
			}

			try
			{
				((IModelElement)item).Name = name;
				// The push happens only after the add succeeds, so an item its parent rejects
				// never becomes an open scope.
				await current.Item.AddAsync(item, false).NoSync();
				Context.stack.Push((indent.Length, item));
				// If the visitor throws, an error is reported and null returned even though the
				// item stays added and pushed.
				Context.visitor?.Invoke((IModelElement)item);
				return item;
			}
			catch (Exception e)
			{
				Context.ReportError($"Cannot add {item} under {DescribeCurrentItem()}. {e.Message}", indent.Length);
				return default;
			}
		}

		internal String DescribeCurrentItem()
			=> current.Item != Context.tx.Items ? current.Item.ToString() : "<root>";
	}

	/// <summary>
	/// Reads a property's value: the rest of the declaration line plus any deeper-indented lines
	/// beneath it.
	/// </summary>
	private sealed class ExpressionReader
	{
		public Keywords.properties property;
		public LineContext Line;

		/// <summary>
		/// Warns about an empty expression only when previouslyNonEmpty is false; otherwise a '~'
		/// in the body is an error. A '~' in the instruction is always reported, and columns point
		/// to the end of the last line read.
		/// </summary>
		internal async Task<ExprI> ReadInstructionAsync(bool previouslyNonEmpty)
		{
			var lines = await ReadLinesAsync(false);
			var expr = new ExprI(lines);
			if (!expr && !previouslyNonEmpty)
			{
				Line.Context.ReportWarning("Empty expression", Line.line.Length);
			}
			else
			{
				if (expr.Body.IndexOf('~') >= 0)
					Line.Context.ReportError("Invalid expression", Line.line.Length);
			}
			if (expr.Instruction.IndexOf('~') >= 0)
				Line.Context.ReportError("Invalid instruction", Line.line.Length);
			// A fresh ExprI is built from the same lines rather than returning the checked
			// instance.
			return new ExprI(lines);
		}

		internal async Task<Expr> ReadExpressionAsync(bool previouslyNonEmpty)
		{
			var lines = await ReadLinesAsync(false);
			var expr = new Expr(lines);
			if (!expr && !previouslyNonEmpty)
			{
				Line.Context.ReportWarning("Empty expression", Line.line.Length);
			}
			else
			{
				if (expr.Body.IndexOf('~') >= 0)
					Line.Context.ReportError("Invalid expression", Line.line.Length);
			}
			return new Expr(lines);
		}

		internal async Task<Str[]> ReadLinesAsync(bool includeEmptiesAndComments = false)
		{
			var lines = new List<Str>();
			await ReadBlockAsync(part =>
			{
				lines.Add(part);
				return true;
			}, includeEmptiesAndComments).NoSync();
			// An empty block gives null, not an empty array.
			return lines.Count > 0 ? lines.ToArray() : null;
		}

		/// <summary>
		/// take receives the inline value, then each continuation line; a false return records an
		/// error for that line, and reading goes on.
		/// </summary>
		internal async Task ReadBlockAsync(Predicate<String> take, Boolean includeEmptiesAndComments = false)
		{
			var start = 0;
			if (!String.IsNullOrWhiteSpace(Line.rhs))
			{
				if (!take(Line.rhs))
				{
					Line.Context.ReportError($"{Line.rhs} is not a valid {property} expression", Line.match.Groups["rhs"].Index + 1);
				}
				// The inline value's start becomes the alignment column, so continuation lines can
				// line up under it.
				start = Line.match.Groups["rhs"].Index;
			}

			// Continuation lines must be at least one space deeper than the declaration, or blank;
			// the first other line ends the block and stays in the source.
			var currentIndentPlus = "".PadRight(Line.indent.Length + 1);
			while (!Line.Context.source.IsCompleted && IsIndented(PeekSourceLine(Line.Context.source)))
			{
				Line.line = await TakeSourceLineAsync(Line.Context.sourceName, Line.Context.source).NoSync();
				Line.Context.lineCount++;
				// With no inline value, the first continuation line's leading whitespace sets the
				// column.
				if (start == 0)
					start = Line.line.Length - Line.line.TrimStart().Length;
				var part = Line.line;
				// Strips at most the alignment column and never more than the line's leading
				// spaces, so relative indentation survives. Example: with column 4, '      x'
				// gives '  x' and '  y' gives 'y'.
				var column = Math.Min(start, Line.line.TakeWhile(c => c == ' ').Count());
				part = part[column..].TrimEnd();
				// Unless includeEmptiesAndComments is set, everything from the first '#' is
				// dropped and blank results are skipped.
				var commentPosition = includeEmptiesAndComments ? -1 : part.IndexOf('#');
				if (commentPosition >= 0)
					part = part[..commentPosition].TrimEnd();
				if (includeEmptiesAndComments || !String.IsNullOrWhiteSpace(part))
				{
					if (!take(part))
					{
						Line.Context.ReportError($"{Line.line.Trim()} is not a valid {property} line", Line.line.Length - Line.line.TrimStart().Length);
					}
				}
			}

			bool IsIndented(String text)
				=> text != null && (text.StartsWith(currentIndentPlus) || String.IsNullOrWhiteSpace(text));
		}
	}

	private sealed class PermissionReader
	{
		public Modification modification;
		public ContainerModel container;
		public ExpressionReader Expressions;

		/// <summary>
		/// On a failed parse the list is unchanged and false lets the caller report the line.
		/// </summary>
		internal bool TryAddPermission(String part)
		{
			PermissionExpression permission = default;
			if (KeywordsExtensions.TryParse(part, out permission))
			{
				container.Permissions.Add(permission);
				return true;
			}
			return false;
		}
	}

	private sealed class ReferenceReader
	{
		public List<Reference> references;

		internal bool TryAddReference(String part)
		{
			try
			{
				// Any parse exception becomes false, leaving the caller to report the line.
				references.Add(Reference.Parse(part));
				return true;
			}
			catch
			{
				return false;
			}
		}
	}

	/// <summary>
	/// Unindented lines are change headers; indented lines extend the last multi-line change, first
	/// as before values and, after the arrow line, as after values.
	/// </summary>
	private sealed class ChangeReader
	{
		public Modification.Change change;
		/// <summary>
		/// Set by a multi-line header and cleared by its arrow line.
		/// </summary>
		public bool isMultiLineBeforeArrow;
		public PermissionReader ModificationScope;

		internal bool TryReadChangeLine(String line)
		{
			if (!line.StartsWith(' '))
			{
				var match = singleLineChangeMatcher.Match(line);
				if (match.Success)
				{
					var token = match.Groups["token"].Value.Trim();
					var lookLeft = match.Groups["before"].Value.Trim();
					var lookRight = match.Groups["after"].Value.Trim();
					// Modifiers are tried before properties; the enum parse is case-sensitive, and
					// the token must start with a lowercase letter.
					if (Char.IsLower(token[0]) && Enum.TryParse<Keywords.modifiers>(token, out var modifier))
					{
						// A modifier accepts only an on/off swap in either direction; any other
						// pair rejects the line.
						if (lookLeft == Modification.Change.on && lookRight == Modification.Change.off)
							ModificationScope.modification.Changes.Add(new Modification.Change(modifier, true, null));
						else if (lookLeft == Modification.Change.off && lookRight == Modification.Change.on)
							ModificationScope.modification.Changes.Add(new Modification.Change(modifier, null, true));
						else
							return false;
						return true;
					}
					if (Char.IsLower(token[0]) && Enum.TryParse<Keywords.properties>(token, out var property))
					{
						ModificationScope.modification.Changes.Add(Modification.CreatePropertyChange(property, lookLeft, lookRight));
						return true;
					}
				}
				else
				{
					// When the one-line form fails, try a bare 'property:' header whose values
					// follow on indented lines.
					var multiMatch = multiLineChangeMatcher.Match(line);
					if (multiMatch.Success && Char.IsLower(ModificationScope.Expressions.Line.token[0]) && Enum.TryParse<Keywords.properties>(multiMatch.Groups["property"].Value, out var property))
					{
						change = new Modification.Change()
						{
							Property = property,
							Before = null,
							After = null,
						};
						ModificationScope.modification.Changes.Add(change);
						isMultiLineBeforeArrow = true;
						return true;
					}
				}
			}
			else
			{
				// Value lines are trimmed, so indentation inside a value is not kept.
				line = line.Trim();
				if (isMultiLineBeforeArrow)
				{
					// The arrow line only switches to after values and is not stored.
					if (line == Modification.Change.Arrow)
					{
						isMultiLineBeforeArrow = false;
						return true;
					}

					change.Before ??= new List<String>();
					((ICollection<String>)change.Before).Add(line);
					ModificationScope.modification.Changes[ModificationScope.modification.Changes.Count - 1] = change; // a Change is a struct: store the copy that holds the list
					return true;
				}

				change.After ??= new List<String>();
				((ICollection<String>)change.After).Add(line);
				ModificationScope.modification.Changes[ModificationScope.modification.Changes.Count - 1] = change; // a Change is a struct: store the copy that holds the list
				return true;
			}
			// Unknown tokens and unmatched headers end here, so the caller can report the line.
			return false;
		}
	}
}
