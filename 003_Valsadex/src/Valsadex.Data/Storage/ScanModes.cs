using System;

namespace Valsadex
{ [Flags]
	internal enum ScanModes
	{	FindWhiteSpace			= 0b000_0001,
		BalanceParentheses	= 0b000_0010,
		BalanceBrackets			= 0b000_0100,
		BalanceBraces				= 0b000_1000,
		BalanceQuotes				= 0b001_0000,
		SkipDelimiters			= 0b010_0000,
		IncludeEmptySplits	= 0b100_0000,	
	}
}
