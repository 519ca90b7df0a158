namespace Valsadex;

public static partial class Engine
{
  private static void Diagram(string dotFile, List<Str> filters, DiagramFlags flags, Connection cache)
    => throw new NotImplementedException("Engine.Diagram: rendering the parsed models as a DOT diagram");
}
