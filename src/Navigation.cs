namespace Valsadex;

/// <summary>
/// How a field's value is found when it has none: <see cref="Reflexive"/> takes the first value going up the reflexive relationship.
/// </summary>
public enum Navigation { None, Reflexive }
