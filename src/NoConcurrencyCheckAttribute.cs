namespace Valsadex;

/// <summary>An attribute that causes the concurrency check to be disabled for items of marked type.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
internal sealed class NoConcurrencyCheckAttribute: System.Attribute { }
