namespace Valsadex;

/// <summary>This class provides hooks to affect the loading of models.</summary>
public static class ModelContext
{
	/// <summary>Gets whether <see cref="SetTooling"/> has been called.</summary>
	public static bool IsTooling { get; private set; }

	/// <summary>Indicates that the tooling is being used to operate on a contextless entity model.</summary>
	public static void SetTooling() => IsTooling = true;
}
