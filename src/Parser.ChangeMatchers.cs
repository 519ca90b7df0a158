/*
 * Compiled patterns for change lines: a one-line 'token: before -> after' form, and a bare
 * 'property:' header that opens a multi-line change.
 */
using System.Text.RegularExpressions;

namespace Valsadex;

public partial class Parser : ParserBase
{
	private static readonly Regex singleLineChangeMatcher = GetSingleLineChangeMatcherRegex();

	/// <summary>
	/// The before group is greedy, so 'a -&gt; b -&gt; c' yields before 'a -&gt; b' and after 'c'.
	/// </summary>
	[GeneratedRegex(@"\s*(?<token>[_a-zA-Z][_0-9a-zA-Z]*)\s*:\s*(?<before>.*)\s*->\s*(?<after>[^#]*)((?<comment>#.*\z)|\s*\z)")]
	private static partial Regex GetSingleLineChangeMatcherRegex();

	private static readonly Regex multiLineChangeMatcher = GetMultiLineChangeMatcherRegex();

	[GeneratedRegex(@"\s*(?<property>[_a-zA-Z][_0-9a-zA-Z]*)\s*:\s*((?<comment>#.*\z)|\s*\z)")]
	private static partial Regex GetMultiLineChangeMatcherRegex();
}
