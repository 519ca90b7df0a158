namespace Valsadex;

/// <summary>An attribute used to mark the <see cref="Storable"/> values with automatically generated identifiers.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public class IsAutoIdentifiedAttribute: Attribute { }
