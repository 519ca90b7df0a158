namespace Valsadex;

/// <summary>Specifies options to a <see cref="Runner"/></summary>
/// <param name="FailOnWarning"><see langword="true"/> to fail on warnings during parsing the source files.</param>
/// <param name="IsTestRunner"><see langword="true"/> if parsing models for tests, with no data off the data sources.</param>
/// <param name="StepThroughCommits"><see langword="true"/> if checking out commits in data sources one by one during tests.</param>
/// <param name="DumpValueLevel">Specifies the level of verbosity in value striping, e.g. for use in tests. 0, the default, creates a minimalist display, and higher numbers produce more decoration.</param>
public readonly record struct RunnerOptions(
	bool	FailOnWarning		= false,
	bool	IsTestRunner		= false,
	bool	StepThroughCommits	= false,
	uint	DumpValueLevel		= 0)  {
	/// <summary><see langword="true"/> if this is not <see cref="IsTestRunner"/></summary>
	public bool IsDataImporter => !IsTestRunner;
}
