/*
 * Reads an element's diagram hints, treating a missing array as empty, and passes each one except
 * xlabel and nobaselink to a callback; LINQ Except also drops duplicate hints.
 */
namespace Valsadex;

internal static class DiagramHints
{
  				public const string	ClusterPrefix		= "cluster:",
																					XLabel		= "xlabel",
																					NoBaseLink	= "nobaselink";

		private		static readonly string[]
												InterpretedHints = [XLabel, NoBaseLink];

		public static string[] Hints(this IModelElement mel)
													 => mel.DiagramHint ?? [];

  public static void VisitHints(this IModelElement mel, Action<string> visit)
																									{	foreach (var hint in mel.Hints().Except(InterpretedHints))
																											visit(hint);
																									}
	}
