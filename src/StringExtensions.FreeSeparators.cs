/*
 * Finds separator characters lying outside quoted text, and for commas also outside nested braces,
 * brackets and parentheses. FindFreeSeparator tracks only quotes and backslash escapes, while
 * FindFreeComma keeps a stack of open delimiters, throws on unbalanced input, and is what
 * SplitAtComma uses to split.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valsadex;
public static partial class StringExtensions {
	/// <summary>
	/// Returns the first separator index outside double quotes, or -1; a backslash skips the next
	/// character, so an escaped quote never toggles quoting.
	/// </summary>
	public static int FindFreeSeparator(this string value, char separator) {
		if ( separator == '"' || separator == '\\' ) throw new ArgumentException($"Illegal separator: '{separator}'");
		var prevCharIsEscape = false;
		var isInQuote = false;
		for ( var i = 0; i < value.Length; i++ ) {
			if ( prevCharIsEscape ) {
				prevCharIsEscape = false;
				continue;
			}
			var currentChar = value[i];
			switch ( currentChar ) {
				case '"':
					isInQuote = !isInQuote;
					break;
				case '\\':
					prevCharIsEscape = true;
					break;
				default:
					if ( !isInQuote && currentChar == separator ) return i;
					break;
			}
		}
		return -1;
	}
	
	/// <summary>
	/// Example: "a,(b,c),d" returns "a" with rest "(b,c),d"; without a free comma rest is null and
	/// the whole text comes back.
	/// </summary>
	public static string SplitAtComma(this string text, out string rest) {
		var pos = FindFreeComma(text);
		if ( pos == -1 ) {
			rest = null;
			return text;
		}

		rest = text[( pos + 1 )..];
		return text[..pos];
	}

	//The serializer needs this method. Has a lot of paranthesis tracking.
	public static int FindFreeComma(this string text) {
		var i = -1;
		var previousChar = ' ';
		var stack = new Stack<char>();
		while (( ++i ) < text.Length ) {
			var currentChar = text[i];

			//Free comma, i.e. comma not inside any quotes, brackets or parentheses
			if ( currentChar == ',' && !stack.Any() ) return i;

			//Quote tracking
			if ( currentChar == '"' && previousChar != '\\' ) {
				// While quoted, the stack top is a quote, so the next unescaped quote pops it.
				if ( stack.Any() && stack.Peek() == '"' ) stack.Pop();
				else stack.Push('"');
			}

			// Delimiters inside a quoted string are ignored, so text like "(" leaves the stack
			// unchanged.
			if ( !stack.Any() || stack.Peek() != '"' ) {
				//Brace tracking
				if ( currentChar == '{' && previousChar != '\\' ) {
					stack.Push('{');
				} else if ( currentChar == '}' && previousChar != '\\' ) {
					if ( stack.Any() && stack.Peek() == '{' ) stack.Pop();
					else throw new ArgumentException($"Unbalanced closing brace '}}' at position {i} of '{text}'");
				}
				//Square bracket tracking
				if ( currentChar == '[' && previousChar != '\\' ) {
					stack.Push('[');
				} else if ( currentChar == ']' && previousChar != '\\' ) {
					// A closer must match the innermost opener: in "(]" the top is '(', so this
					// throws.
					if ( stack.Any() && stack.Peek() == '[' ) stack.Pop();
					else throw new ArgumentException($"Unbalanced closing bracket ']' at position {i} of '{text}'");
				}
				//Parenthesis tracking
				if ( currentChar == '(' && previousChar != '\\' ) {
					stack.Push('(');
				} else if ( currentChar == ')' && previousChar != '\\' ) {
					if ( stack.Any() && stack.Peek() == '(' ) stack.Pop();
					else throw new ArgumentException($"Unbalanced closing parenthesis ')' at position {i} of '{text}'");
				}
			}

			// An escaped backslash resets previousChar, so in backslash, backslash, quote the
			// quote still toggles quoting.
			if ( currentChar == '\\' && previousChar == '\\' ) previousChar = ' ';
			else previousChar = currentChar;
		}
		// Anything still open at the end throws, so -1 means balanced text with no free comma.
		if (stack.Any()) throw new ArgumentException($"Unclosed quote, brace, bracket or parenthesis '{stack.Peek()}' in '{text}'");
		return -1;
	}
}
