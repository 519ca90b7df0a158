namespace Valsadex;

/// <summary>
/// As a struct, default(ParserOptions) leaves FailOnWarning false, so warnings never stop parsing.
/// </summary>
public struct ParserOptions
{
    /// <summary>
    /// Gets or sets a value indicating whether the parser should fail as soon 
    /// as a parsing <see cref="Validation.Problem"/> carrying message severity 
    /// <see cref="Validation.Severity.Warning"/> is returned. The parse 
    /// operation ignores this flag by default, appending all warnings to the 
    /// parse result list.
    /// </summary>
    public bool FailOnWarning;
}
