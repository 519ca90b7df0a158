namespace Valsadex;

/// <summary>
/// The severity of an <see cref="Issue"/> reported about a value: the <see cref="Issue.Levels"/> it is reported at.
/// </summary>
public enum Severity { Information, Warning, Error }
