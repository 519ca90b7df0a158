namespace Valsadex;

/// <summary>An attribute that causes the read isolation to be disabled for items of marked type.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
internal sealed class NoReadIsolationAttribute: System.Attribute { }
