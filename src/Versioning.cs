/*
 * Parses, validates, orders and formats version strings of the form major.minor.patch with
 * optional dot-separated pre-release and build parts, as in 1.2.3-beta.2+exp.7. SemanticVersion
 * registers its own string serializer in the static constructor, which Init triggers simply by
 * touching the type. Equality, hashing and all operators go through CompareTo, while
 * SemanticVersionPrecedenceComparer compares copies with the build part stripped.
 * VersionExtensions turn an assembly's Version into a SemanticVersion, taking Build as the patch
 * number and dropping Revision.
 */
using System.Diagnostics;
using System.Reflection;
using static System.Globalization.CultureInfo;

namespace Valsadex;

public readonly partial struct SemanticVersion: ICloneable, IComparable, IComparable<SemanticVersion>, IEquatable<SemanticVersion>
{
    /// <summary>Initializes this helper type.</summary>
    /// <remarks><para>The call of this method ensures that the semantic version serializer is registered.</para></remarks>
    public static void Init() => NotificationHub.Debug("{0}.Init()".With(typeof(SemanticVersion).FullName));

    static SemanticVersion() =>
        Serializer.Register(typeof(SemanticVersion),
                            v => ((SemanticVersion) v).ToString(),
                            s => Parse(s));

    public readonly uint Major, Minor, Patch;
    /// <summary>
    /// Null means the part is absent, which ranks differently from any present part in CompareTo.
    /// </summary>
    private readonly string[] preReleaseIdentifiers, buildIdentifiers;

    public string? PreRelease => preReleaseIdentifiers?.Join(".");
    public string? Build => buildIdentifiers?.Join(".");

    /// <summary>
    /// A copy without build identifiers, or this value itself when it has none.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public SemanticVersion Precedence => HasBuild? new(this, true): this;
    public bool HasBuild => buildIdentifiers != null;

    public override string ToString() => $"{Major}.{Minor}.{Patch}{PreRelease?.Prefix("-") ?? ""}{Build?.Prefix("+") ?? ""}";

    /// <summary>
    /// When the text before the hyphen already contains '+', the hyphen belongs to the build part.
    /// For example, in 1.0.0+b-1 the string is split at '+' instead, and b-1 becomes the build.
    /// Non-numeric major, minor or patch make uint.Parse throw. A dot count other than two zeroes
    /// the fields and then throws ArgumentException.
    /// </summary>
    public SemanticVersion(string version)
    {
        var (mmpTail, prTail) = version.Separate('-');
        string? pr, build;
        if (prTail == null || mmpTail.Contains('+'))
        {
            pr = null;
            (mmpTail, build) = version.Separate('+');
        }
        else
        {
            (pr, build) = prTail.Separate('+');
        }

        string[] mmp = mmpTail.Split('.');
        if (mmp.Length == 3)
        {
            Major = uint.Parse(mmp[0]);
            Minor = uint.Parse(mmp[1]);
            Patch = uint.Parse(mmp[2]);
        }
        else
        {
            Major = Minor = Patch = 0;
        }

        if (mmp.Length != 3 || !getAppendix(pr, out preReleaseIdentifiers) || !getAppendix(build, out buildIdentifiers))
        {
            throw new ArgumentException("Not a valid semantic version: " + version);
        }
    }
    /// <summary>
    /// Joins the given arrays and revalidates them through getAppendix, so a null array means that
    /// part is absent.
    /// </summary>
    public SemanticVersion(uint major, uint minor, uint patch, string[] preRelease, string[] build)
    {
        (Major, Minor, Patch) = (major, minor, patch);
        if (!getAppendix(preRelease?.Join("."), out preReleaseIdentifiers) || !getAppendix(build?.Join("."), out buildIdentifiers))
            throw new ArgumentException($"Not a valid semantic version: {major}.{minor}.{patch}");
    }
    /// <summary>
    /// Any failure, including a format error from uint.Parse, yields false and the default value.
    /// </summary>
    public static bool TryParse(string version, out SemanticVersion semanticVersion)
    {
        try
        {
            semanticVersion = new(version);
            return true;
        }
        catch(Exception)
        {
            semanticVersion = default;
            return false;
        }
    }

        public static SemanticVersion Parse(string version) => new(version);

    /// <summary>
    /// A null object ranks below this value; any other non-SemanticVersion object makes the cast
    /// throw.
    /// </summary>
    public int CompareTo(object? obj) => obj is null? 1 : CompareTo((SemanticVersion) obj);
    /// <summary>
    /// Major, minor and patch compare numerically, then pre-release identifiers, and only when
    /// those tie, build identifiers.
    /// </summary>
    public int CompareTo(SemanticVersion other)
    {
        if (Major != other.Major)
        {
            return Major <= other.Major? -1: 1;
        }

        if (Minor != other.Minor)
        {
            return Minor <= other.Minor? -1: 1;
        }

        if (Patch != other.Patch)
        {
            return Patch <= other.Patch? -1: 1;
        }

        // An absent part ranks above a present one, so 1.0.0 is greater than 1.0.0-rc, and by the
        // same rule greater than 1.0.0+5. Identifiers compare pairwise. Two numeric ones compare
        // by value, so alpha.2 comes before alpha.10. A numeric one comes before an alphanumeric
        // one, and others follow ordinal order. When one list is a prefix of the other, the
        // shorter ranks lower, so alpha comes before alpha.1.
        int compareAppendices(string[] identifiers, string[] otherIdentifiers)
        {
            if (identifiers is null)
            {
                return otherIdentifiers is not null? 1: 0;
            }

            if (otherIdentifiers is null)
            {
                return -1;
            }

            for (int i = 0; ; i++)
            {
                if (i >= identifiers.Length)
                {
                    return i >= otherIdentifiers.Length? 0: -1;
                }
                if (i >= otherIdentifiers.Length)
                {
                    return 1;
                }

                bool isNumber = uint.TryParse(identifiers[i], InvariantCulture, out var number);
                bool isOtherNumber = uint.TryParse(otherIdentifiers[i], InvariantCulture, out var otherNumber);
                if (isNumber && isOtherNumber)
                {
                    if (number != otherNumber)
                    {
                        return number <= otherNumber? -1: 1;
                    }

                    continue;
                }

                if (isNumber)
                {
                    return -1;
                }

                if (isOtherNumber)
                {
                    return 1;
                }

                int diff = StringComparer.Ordinal.Compare(identifiers[i], otherIdentifiers[i]);
                if (diff != 0)
                {
                    return diff;
                }
            }
        }

        int diff = compareAppendices(preReleaseIdentifiers, other.preReleaseIdentifiers);
        return diff != 0? diff: compareAppendices(buildIdentifiers, other.buildIdentifiers);
    }
    public bool Equals(SemanticVersion other) => CompareTo(other) == 0;
    
    /// <summary>
    /// The copy reuses the original's identifier arrays rather than duplicating them.
    /// </summary>
    private SemanticVersion(SemanticVersion originalVersion, bool stripBuild)
    {
        Major = originalVersion.Major;
        Minor = originalVersion.Minor;
        Patch = originalVersion.Patch;
        preReleaseIdentifiers = originalVersion.preReleaseIdentifiers;
        buildIdentifiers = stripBuild? null: originalVersion.buildIdentifiers;
    }

    public override bool Equals(object? obj) => obj is SemanticVersion sv && Equals(sv);
    /// <summary>
    /// Built from the joined strings, so versions that compare equal, having equal identifier
    /// texts, hash equally.
    /// </summary>
    public override int GetHashCode() =>
        (int) (Major << 24 ^ Minor << 16 ^ Patch << 8) ^
        (PreRelease?.GetHashCode() ?? 0) ^ (Build?.GetHashCode() ?? 0);

    public object Clone() => new SemanticVersion(this, false);

    public static bool operator ==(SemanticVersion v1, SemanticVersion v2) => v1.CompareTo(v2) == 0;
    public static bool operator !=(SemanticVersion v1, SemanticVersion v2) => v1.CompareTo(v2) != 0;
    public static bool operator < (SemanticVersion v1, SemanticVersion v2) => v1.CompareTo(v2) <  0;
    public static bool operator > (SemanticVersion v1, SemanticVersion v2) => v1.CompareTo(v2) >  0;
    public static bool operator <=(SemanticVersion v1, SemanticVersion v2) => v1.CompareTo(v2) <= 0;
    public static bool operator >=(SemanticVersion v1, SemanticVersion v2) => v1.CompareTo(v2) >= 0;

    /// <summary>
    /// A null appendix is valid and leaves identifiers null; otherwise every dot-separated piece
    /// must pass getIdentifier, so an empty piece as in alpha..1 fails.
    /// </summary>
    internal static bool getAppendix(string? appendix, out string[] identifiers)
    {
        if (appendix is null)
        {
            identifiers = null;
            return true;
        }

        identifiers = appendix.Split('.');
        return identifiers.Length > 0 && identifiers.All(getIdentifier);
    }

    /// <summary>
    /// Accepts only ASCII letters, digits and '-', requires a non-empty identifier, and rejects
    /// numeric identifiers with a leading zero: 01 fails, while 0 and 0a pass.
    /// </summary>
    internal static bool getIdentifier(string? identifier)
    {
        if (identifier is null)
        {
            return true;
        }

        foreach (var c in identifier)
        {
            if (('a' > c || c > 'z') &&
                ('A' > c || c > 'Z') &&
                ('0' > c || c > '9') &&
                c != '-')
            {
                return false;
            }
        }

        return identifier.Length > 0 && !(identifier.Length > 1 && identifier[0] == '0' && uint.TryParse(identifier, InvariantCulture, out _));
    }
}

/// <summary>Compares semantic versions by their precedence, i.e., without their build identifiers.</summary>
public sealed class SemanticVersionPrecedenceComparer: IComparer<SemanticVersion>, IEqualityComparer<SemanticVersion>
{
    /// <summary>
    /// Private, so Instance is the only instance.
    /// </summary>
    private SemanticVersionPrecedenceComparer() { }

    public int Compare(SemanticVersion x, SemanticVersion y) => x.Precedence.CompareTo(y.Precedence);
    public bool Equals(SemanticVersion x, SemanticVersion y) => x.Precedence.Equals(y.Precedence);
    public int GetHashCode(SemanticVersion obj) => obj.Precedence.GetHashCode();

    public static readonly SemanticVersionPrecedenceComparer Instance = new();
}

/// <summary>Version helpers.</summary>
public static class VersionExtensions
{
    /// <summary>Retrieves the version label of the assembly.</summary>
    /// <param name="assembly">The assembly for which the version is returned.</param>
    public static string GetVersionLabel(this Assembly assembly) => assembly.GetSemanticVersion().ToString();

    public static SemanticVersion GetSemanticVersion(this Assembly assembly) => assembly.GetName().GetSemanticVersion();

    public static SemanticVersion GetSemanticVersion(this AssemblyName name) => name.Version.AsSemanticVersion();

    public static SemanticVersion AsSemanticVersion(this Version version) =>
        new((uint) version.Major, (uint) version.Minor, (uint) version.Build, null, null);
}
