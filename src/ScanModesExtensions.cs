/*
 * Turns a ScanModes flag combination into one boolean query per option, so callers can write
 * mode.BalanceQuotes() instead of masking; each query ANDs the mode with that option's value and
 * returns true when any of its bits is set.
 */
namespace Valsadex
{ internal static class ScanModesExtensions

	{
		/**********************************************************/
		public static bool FindWhiteSpace(this ScanModes mode) => (mode & ScanModes.FindWhiteSpace) != 0;

		public static bool BalanceParentheses(this ScanModes mode) => (mode & ScanModes.BalanceParentheses) != 0;
		public static bool BalanceBrackets(this ScanModes mode) => (mode & ScanModes.BalanceBrackets) != 0;
		public static bool BalanceBraces(this ScanModes mode) => (mode & ScanModes.BalanceBraces) != 0;
		public static bool BalanceQuotes(this ScanModes mode) => (mode & ScanModes.BalanceQuotes) != 0;

		public static bool SkipDelimiters(this ScanModes mode) => (mode & ScanModes.SkipDelimiters) != 0;

		public static bool IncludeEmptySplits(this ScanModes mode) => (mode & ScanModes.IncludeEmptySplits) != 0;

	} // ScanModesExtensions
	
} // Valsadex
