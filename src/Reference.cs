/*
 * A model's dependency on another model, identified by an optional origin, a name and a compatible
 * version range, and written as origin:name[range]. Parse normalizes user text into that identity
 * form, and IdentityDeserialize splits it into fields. ReferencesModel decides whether a model
 * satisfies the reference, and TryResolve picks the highest matching version. Resolve also
 * requires the target to sit under the same parent as this reference's owner, and it caches the
 * target in ResolvedTarget, which OnAddedAsync clears on clones.
 */
namespace Valsadex;

public sealed class Reference : Item
{
    [Serializer.Exclude] public string? Origin;

    [Serializer.Exclude] public string? Name;

    [Serializer.Exclude] public SemanticVersion MinCompatibleVersion;

    [Serializer.Exclude] public SemanticVersion? MaxCompatibleVersion;

    public override string ToString() => nameof(Reference).ToLowerInvariant() + ' ' + Name;

    public string UnversionedName => $"{Origin}:{Name}";

    public override string Identity => $"{Origin}:{Name}[{CompatibleVersions}]";

    /// <summary>
    /// For min 1.0.0 and max 2.0.0 this is 1.0.0..2.0.0. With no max it is the minimum alone, or
    /// empty when the minimum equals Model.DefaultVersion, giving an identity such as
    /// origin:Core[].
    /// </summary>
    public string CompatibleVersions
    {
        get 
        {
            if (MaxCompatibleVersion.HasValue)
                return $"{MinCompatibleVersion}..{MaxCompatibleVersion}";
            else if (MinCompatibleVersion == Model.DefaultVersion) return string.Empty;
            else return MinCompatibleVersion.ToString();
        }
    }

    protected internal override void IdentityDeserialize(string identity)
    {
        // Splitting origin:Core[1.0.0..2.0.0] yields origin, Core, 1.0.0, 2.0.0 and an empty tail
        // after the closing bracket. Splitting origin:Core[] yields origin, Core and two empty
        // entries. Fewer than three pieces is rejected.
        var split = identity.Split(new[] { ":", "[", "..", "]" }, 
            StringSplitOptions.TrimEntries);
        if (split.Length < 3) throw new ArgumentException(identity + " is not a valid " + nameof(Reference).ToLowerInvariant() + ".");
        Origin = split[0];
        // An empty origin becomes null, which ReferencesModel treats as matching any origin.
        if (string.IsNullOrEmpty(Origin)) Origin = null;
        Name = split[1];
        // An empty minimum means Model.DefaultVersion; a missing or empty maximum leaves the range
        // open.
        MinCompatibleVersion = string.IsNullOrEmpty(split[2]) ? Model.DefaultVersion : SemanticVersion.Parse(split[2]);
        if (split.Length > 3 && !string.IsNullOrEmpty(split[3])) MaxCompatibleVersion = SemanticVersion.Parse(split[3]);
        else MaxCompatibleVersion = null;
    }

    /// <summary>Parses a reference as written in <c>references:</c> or produced by <see cref="Model.FullName"/>:
    /// <c>[origin:]name[[min[..max]]]</c>, e.g. <c>valsadex.test/demo:Core</c> or <c>valsadex.test/demo:Core[1.0.0..2.0.0]</c>.</summary>
    /// <exception cref="ArgumentException"><paramref name="text"/> is not a valid reference.</exception>
    public static Reference Parse(string text)
    {
        var identity = text?.Trim() ?? throw new ArgumentNullException(nameof(text));
        // Text such as Core first becomes Core[] and then :Core[], so it parses as a null origin
        // with the default minimum. A colon counts as the origin separator only when it comes
        // before the bracket.
        if (!identity.Contains('['))
            identity += "[]";
        if (identity.IndexOf(':') is var colon && (colon < 0 || colon > identity.IndexOf('[')))
            identity = ":" + identity;
        var reference = new Reference();
        reference.IdentityDeserialize(identity);
        // The name must be an identifier and any origin a valid web folder, so an origin carrying
        // a scheme such as https: is rejected.
        if (!reference.Name.IsValidIdentifier() || reference.Origin is not null && !reference.Origin.IsValidWebFolder())
            throw new ArgumentException($"'{text}' is not a valid {nameof(Reference).ToLowerInvariant()}.");
        return reference;
    }

    [Serializer.Exclude] public Model? ResolvedTarget { get; private set; }

    internal Model Resolve(IEnumerable<Model> candidates)
    {
        var target = TryResolve(candidates) 
            ?? throw new InvalidOperationException($"Cannot resolve {this} among {string.Join(", ", candidates)}.");
        // Parent!.Parent is the parent of the item holding this reference. A match found under a
        // different parent is rejected even though TryResolve accepted it.
        if (target.Parent != Parent!.Parent)
            throw new InvalidOperationException($"Best match, {target}, for {this} among {string.Join(", ", candidates)} " +
                $"does not share parent with {Parent}.");
        return ResolvedTarget = target;
    }
   
    /// <summary>
    /// Among the candidates that ReferencesModel accepts, the highest by semantic-version
    /// precedence wins; null means none matched.
    /// </summary>
    internal Model? TryResolve(IEnumerable<Model> candidates) => candidates
        .Where(ReferencesModel)
        .OrderByDescending(m => m.Version, SemanticVersionPrecedenceComparer.Instance)
        .FirstOrDefault();

    protected internal override Task OnAddedAsync(Item? clonedFrom)
    {
        if (clonedFrom != null) ResolvedTarget = null; //don't copy, mustn't refer to transaction clone
        return base.OnAddedAsync(clonedFrom);
    }

    internal bool ReferencesModel(Model targetModel)
    {
        // An unset origin matches any origin. Beyond the name and minimum checks, an explicit
        // maximum is inclusive. Without one, the target must share the minimum's major version
        // unless that major is 0. With minimum 1.2.0, version 1.9.0 matches and 2.0.0 does not;
        // with minimum 0.3.0, 4.0.0 also matches.
        if (Origin == null || Origin == targetModel.Origin)
            if (Name == targetModel.Name && targetModel.Version >= MinCompatibleVersion)
                if (MaxCompatibleVersion != null) return targetModel.Version <= MaxCompatibleVersion;
                else return MinCompatibleVersion.Major == 0 || targetModel.Version.Major == MinCompatibleVersion.Major;
        return false;
    }
}
