/*
 * Reads a source file and maps each library or site model declared in it to the reference strings
 * listed under its references property. Parse adds the default extension when the name has none,
 * resolves the path through findSource, then feeds lines to the local HandleLine. HandleLine
 * shares lineCount, currentModel and inModelDeclaration with Parse, and can consume indented
 * continuation lines itself, so the outer loop resumes after them. A model without a references
 * property keeps a null list.
 */
namespace Valsadex;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>Extracts external references from a .valsadex file.</summary>
public class ReferencesParser: Parser {

	public static IReadOnlyDictionary<Model, List<string>> Parse(string sourceName, Func<string, string> findSource) {
		if(!Path.HasExtension(sourceName)) sourceName += ".valsadex";
		sourceName = findSource(sourceName);
		var source = File.ReadAllLines(sourceName);
		var modelsWithReferences = new Dictionary<Model, List<string>>();

		int lineCount = 0;
		string Message(string message) => $"{sourceName} line {lineCount+1}: {message}";
		Model? currentModel = null;
		bool inModelDeclaration = false;

		void HandleLine(string line) {
			var match = lineMatcher.Match(line);
			// Incrementing before the match check makes lineCount index the following line, which
			// ReadReferencesLine reads as the first continuation line.
			++lineCount;
			if(!match.Success) return;
			var indent = match.Groups["indent"].Value;
			var token = match.Groups["token"].Value;
			var rhs = match.Groups["rhs"].Value.Trim();
			var declarationType = match.Groups["declaration"].Value.ParseDeclaration(rhs);

			void ReadReferencesLine(Predicate<string> take) {
				var takeUntil = 0;

				// if there is a reference on the first line of the references block
				if(!string.IsNullOrWhiteSpace(rhs)) {
					if(!take(rhs)) throw new ArgumentException(Message($"{rhs} is not a valid references expression"));
					// the column where the first RHS token begins
					takeUntil = match.Groups["rhs"].Index;
				}

				// handle following lines with more than one RHS item
				while(lineCount<source.Length && source[lineCount].StartsWith("".PadRight(indent.Length+1))) {
					// Advancing lineCount here means the outer loop never sees consumed
					// continuation lines as declarations.
					line = source[lineCount++];
					if(takeUntil==0) takeUntil = line.Length-line.TrimStart().Length;	// the indent size is determined by the first valid line; to use a different indent code would have to change
					// Strips up to takeUntil leading spaces but never more than the line has: with
					// takeUntil 12 and a line indented by 8, only 8 are cut.
					var result = line[Math.Min(takeUntil, line.TakeWhile(s => s==' ').Count()) ..].TrimEnd();
					var commentPosition = result.IndexOf('#');
					if(commentPosition>=0) result = result[..commentPosition].TrimEnd();
					// Blank lines and lines holding only a # comment are skipped rather than
					// passed to take.
					if(!string.IsNullOrEmpty(result.Trim()) && !take(result)) throw new ArgumentException(Message(line.Trim()+" is not a valid references line"));
				}
			}

			switch(declarationType) {
			case Declarations.Element:
				Model? newModel = token switch {
					"library"	=> new Library(),
					"site"		=> new SiteModel(),
					_			=> null
				};
				// Non-model elements clear inModelDeclaration, so later origin or references lines
				// are not attached to the previous model.
				if(inModelDeclaration = (newModel is not null)) {
					(currentModel = newModel!).Name = rhs;
					// A null placeholder records the model even if no references property follows.
					modelsWithReferences.Add(newModel!, null!);
				}
			break;
			case Declarations.PropertyValue:
				if(Enum.TryParse<Keywords.properties>(token, out var property)) {
					switch(property) {
					case Keywords.properties.origin:
						if(inModelDeclaration) {
							if(!rhs.IsValidWebFolder()) throw new ArgumentException(Message(@$"'{rhs}' is not a valid origin"));
							currentModel!.Origin = rhs;
							return;
						}
						break;
					case Keywords.properties.references:
						if(inModelDeclaration) {
							var references = new List<string>();
							ReadReferencesLine(word => {references.Add(word); return true;});
							modelsWithReferences[currentModel!] = references;
							return;
						}
						break;
					}
					// Other properties, and origin or references outside a model, still consume
					// their continuation lines with an accept-all predicate.
					ReadReferencesLine(word => true);
				}
			break;
			}
		};

		try {
			while(lineCount<source.Length) HandleLine(source[lineCount]);	// parse the file
		} catch(Exception exception) {
			// Here lineCount counts the lines consumed so far, including continuation lines.
			throw new Exception($"{sourceName} line {lineCount}: {exception.Message}", exception);
		}
		return modelsWithReferences;
	}
}
