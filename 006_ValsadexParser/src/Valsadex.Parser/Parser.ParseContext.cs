namespace Valsadex;

public partial class Parser
{
	private sealed partial class ParseContext
	{
		internal Task ProcessLineAsync(String line)
			=> throw new NotImplementedException("Parser.ParseContext.ProcessLineAsync: the line interpreter of .valsadex models");
	}
}
