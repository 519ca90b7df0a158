/*
 * Defines issue records, each with a severity level, a message and optional item and member
 * references, and the code that collects them from items and turns them into text. Collection runs
 * on an Item: it first synthesizes the item's children, then lets the item add issues to one
 * shared list. The recursive variant walks the whole tree depth-first. It records any failure of
 * one item as an Error issue and goes on to that item's children. The extension methods add issues
 * to any collection and find the highest level among them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Valsadex
{
	public partial struct Issue
	{
		/// <summary>
		/// None is -1 and the others count up from 0, so comparing levels ranks Error above
		/// Warning, and Warning above Information.
		/// </summary>
		public enum Levels { None = -1, Information, Warning, Error }
		public Levels Level;
		public string Message;
		public object Item;
		public object OtherItem;
		public string Member;
		public string OtherMember;
		public object Detail;

		/// <summary>
		/// Only Message and Level are set here; every item and member field stays null. Any
		/// Severity other than Information or Warning maps to Error.
		/// </summary>
		public Issue(string message, Severity severity)
		{
			Message = message;
			Level = severity switch { Severity.Information => Levels.Information, Severity.Warning => Levels.Warning, _ => Levels.Error };
		}

		public static Issue Report(Levels level, string message, object item = null, string member = null, object otherItem = null, string otherMember = null, object detail = null)
			=> new() { Level = level, Message = message, Item = item, Member = member, OtherItem = otherItem, OtherMember = otherMember, Detail = detail };
		public static Issue Information(string message, object item = null, string member = null, object otherItem = null, string otherMember = null, object detail = null)
			=> new() { Level = Levels.Information, Message = message, Item = item, Member = member, OtherItem = otherItem, OtherMember = otherMember, Detail = detail };
		public static Issue Warning(string message, object item = null, string member = null, object otherItem = null, string otherMember = null, object detail = null)
			=> new() { Level = Levels.Warning, Message = message, Item = item, Member = member, OtherItem = otherItem, OtherMember = otherMember, Detail = detail };
		public static Issue Error(string message, object item = null, string member = null, object otherItem = null, string otherMember = null, object detail = null)
			=> new() { Level = Levels.Error, Message = message, Item = item, Member = member, OtherItem = otherItem, OtherMember = otherMember, Detail = detail };

		/// <summary>
		/// Works on a single item only. Children are synthesized before the item reports, and any
		/// exception passes straight to the caller.
		/// </summary>
		public static async Task<ICollection<Issue>> CollectIssuesAsync(Item item)
		{
			var issues = new List<Issue>();
			await item.SynthesizeChildrenLazilyAsync().NoSync();
			await item.OnCollectIssuesAsync(issues).NoSync();
			return issues;
		}

		/// <summary>
		/// Blocks until the asynchronous walk has finished. No visitor is used.
		/// </summary>
		public static ICollection<Issue> CollectIssuesRecursively(Item root)
			=> CollectIssuesRecursivelyAsync(root).Await();

		/// <summary>
		/// The optional visitor runs for each item after that item has reported. It gets the same
		/// shared list, so it can add its own issues.
		/// </summary>
		public static async Task<ICollection<Issue>> CollectIssuesRecursivelyAsync(Item root, Func<ICollection<Issue>, Item, Task> asyncVisitor = null)
		{
			var issues = new List<Issue>();
			// Visits in pre-order: the item itself first, then each child found by FindItemsAsync,
			// one after another.
			async Task visitAsync(Item item)
			{
				try
				{
					await item.SynthesizeChildrenLazilyAsync().NoSync();
					await item.OnCollectIssuesAsync(issues).NoSync();
					if (asyncVisitor != null)
						await asyncVisitor(issues, item).NoSync();
				}
				catch (Exception exc)
				{
					// The failed item is still walked into, so one broken item does not hide
					// issues further down. Exceptions from FindItemsAsync are not caught here.
					issues.Add(Issue.Error(exc.Message, item: item));
				}

				var items = await item.FindItemsAsync().NoSync();
				foreach (var child in items)
					await visitAsync(child).NoSync();
			}
			await visitAsync(root).NoSync();
			return issues;
		}

		public readonly override string ToString() => Format();

		/// <summary>
		/// Example: Level Warning, Item A, Member x, OtherItem B, OtherMember y gives "Warning: A.x
		/// x B.y: msg". With OtherItem null and OtherMember y, it gives "Warning: A.x.y: msg"
		/// instead.
		/// </summary>
		public readonly string Format(object context = null, bool showLevel = true)
		{
			// A null member gives just the item text. A null item with a member gives ".member".
			string ItemDotMember(object i, string m) => $"{i}{(m == null ? null : "." + m)}";
			// With no Item, the Member and Other fields are ignored entirely.
			if (this.Item == null)
				return showLevel ? $"{this.Level}: {this.Message}" : this.Message;
			// When the caller passes the issue's own Item as context, only the member is shown,
			// because the item is already clear from the context.
			var source = ReferenceEquals(context, this.Item) ? this.Member : ItemDotMember(this.Item, this.Member);
			var target = ItemDotMember(this.OtherItem, this.OtherMember);
			return this.OtherItem != null ? (showLevel ? $"{this.Level}: {source} x {target}: {this.Message}" : $"{source} x {target}: {this.Message}") :
				this.OtherMember != null ? (showLevel ? $"{this.Level}: {source}{target}: {this.Message}" : source + target + ": " + this.Message) :
				showLevel ? $"{this.Level}: {source}: {this.Message}" : source + ": " + this.Message;
		}
	}

	public static partial class IssueExtensions
	{
		public static void Report(this ICollection<Issue> issues, Issue.Levels level, string message, object item = null, string member = null, object otherItem = null, string otherMember = null, object detail = null)
		{
			issues.Add(Issue.Report(level, message, item, member, otherItem, otherMember, detail));
		}
		public static void Inform(this ICollection<Issue> issues, string message, object item = null, string member = null, object otherItem = null, string otherMember = null, object detail = null)
		{
			issues.Add(Issue.Information(message, item, member, otherItem, otherMember, detail));
		}
		public static void Warn(this ICollection<Issue> issues, string message, object item = null, string member = null, object otherItem = null, string otherMember = null, object detail = null)
		{
			issues.Add(Issue.Warning(message, item, member, otherItem, otherMember, detail));
		}
		public static void Err(this ICollection<Issue> issues, string message, object item = null, string member = null, object otherItem = null, string otherMember = null, object detail = null)
		{
			issues.Add(Issue.Error(message, item, member, otherItem, otherMember, detail));
		}

		/// <summary>
		/// Returns null for a null or empty sequence. Example: [Information, Warning] gives
		/// Warning. A sequence holding only None gives None, not null.
		/// </summary>
		public static Issue.Levels? GetMaxLevel(this IEnumerable<Issue> issues)
		{
			Issue.Levels? max = null;
			if (issues != null)
				foreach (var issue in issues)
				{
					if (!max.HasValue || max < issue.Level)
						max = issue.Level;
				}
			return max;
		}
	}
}
