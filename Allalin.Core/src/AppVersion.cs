using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace Allalin.Core;

/// <summary>
/// An immutable application version, compared so an updater can tell whether a candidate release is a newer one.
/// </summary>
/// <remarks>
/// <para>
/// Version identity is injected rather than invented: a build stamps an authoritative
/// <see cref="AssemblyInformationalVersionAttribute"/>, and <see cref="OfAssembly" /> reads it, falling back to the
/// three-part <see cref="Assembly.GetName" /> version. Both are optional, so <see cref="OfAssembly" /> can be
/// <see langword="null"/> and a host then supplies the version explicitly — neither path is assumed in code.
/// </para>
/// </remarks>
public readonly partial record struct AppVersion : IComparable<AppVersion>
{
    /// <summary>Largest number of characters a version may be, so its identifiers cannot be unbounded in memory.</summary>
    public const int MaximumLength = 64;

    /// <summary>
    /// Creates a version from its numeric parts.
    /// </summary>
    /// <param name="major">The milestone or broken-contract number.</param>
    /// <param name="minor">The release that adds compatible functionality.</param>
    /// <param name="patch">The release that adds compatible fixes.</param>
    /// <param name="revision">An optional build refinement, <c>0</c> when unused.</param>
    /// <param name="preRelease">
    /// An optional pre-release label such as <c>beta.2</c>. A pre-release version is <i>older</i> than the release it
    /// leads up to, so an updater does not prompt a user onto their own in-flight build.
    /// </param>
    /// <exception cref="ArgumentOutOfRangeException">A part is negative or the pre-release label is not shaped like one.</exception>
    public static AppVersion Create(int major, int minor, int patch, int revision = 0, string? preRelease = null)
    {
        // Negative parts are refused here so every stored version compares by plain integer order.
        ArgumentOutOfRangeException.ThrowIfNegative(major);
        ArgumentOutOfRangeException.ThrowIfNegative(minor);
        ArgumentOutOfRangeException.ThrowIfNegative(patch);
        ArgumentOutOfRangeException.ThrowIfNegative(revision);

        // A null label means an ordinary release; an empty or malformed one is refused rather than
        // treated as absent.
        if (preRelease is not null && !IsPreReleaseShaped(preRelease))
        {
            throw new ArgumentException("A pre-release label must be one or more dot separated identifiers of letters, digits and hyphens.", nameof(preRelease));
        }

        return new AppVersion(major, minor, patch, revision, preRelease);
    }

    private AppVersion(int major, int minor, int patch, int revision, string? preRelease)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        Revision = revision;
        PreRelease = preRelease;
    }

    /// <summary>The milestone or broken-contract number.</summary>
    public int Major { get; }

    /// <summary>The release that adds compatible functionality.</summary>
    public int Minor { get; }

    /// <summary>The release that adds compatible fixes.</summary>
    public int Patch { get; }

    /// <summary>An optional build refinement; <c>0</c> when unused, and not normally shown.</summary>
    public int Revision { get; }

    /// <summary>
    /// The optional pre-release label, such as <c>beta.2</c>; absent for an ordinary release. A pre-release
    /// version is older than the matching release, so an updater never prompts a user onto their own in-flight
    /// build.
    /// </summary>
    public string? PreRelease { get; }

    /// <summary><see langword="true"/> for a version published ahead of its matching release.</summary>
    public bool IsPreRelease => PreRelease is not null;

    /// <summary>
    /// Reads the version this process's host stamped on itself.
    /// </summary>
    /// <param name="assembly">The assembly whose stamp to read.</param>
    /// <returns>
    /// The stamped version, or <see langword="null"/> when the host published none. A host with no stamp is a
    /// valid Allalin host and the caller is expected to either supply a version explicitly or leave update checks
    /// disabled.
    /// </returns>
    public static AppVersion? OfAssembly(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        try
        {
            // The informational stamp may carry a pre-release label or build text; anything that
            // does not parse falls through to the numeric assembly version.
            if (TryParse(assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion, out var stamped))
            {
                return stamped;
            }

            // Only three parts are taken, so the assembly revision never reaches the comparison,
            // and a missing version yields null.
            return assembly.GetName().Version is { } version && TryParse(version.ToString(3), out var numeric)
                ? numeric
                : null;
        }
        catch (Exception)
        {
            // Any failure reading attributes or parsing is reported as no stamp, since a host
            // without one is still valid.
            return null;
        }
    }

    /// <summary>
    /// Reads a version written as <c>Major.Minor.Patch</c>, optionally with a fourth revision part and a
    /// <c>-label</c> pre-release; build text after a <c>+</c> is ignored, as it plays no part in ordering.
    /// </summary>
    /// <returns><see langword="false"/> for null, over-long or malformed text.</returns>
    public static bool TryParse([NotNullWhen(true)] string? text, out AppVersion version)
    {
        version = default;
        if (string.IsNullOrEmpty(text) || text.Length > MaximumLength)
        {
            return false;
        }

        var plus = text.IndexOf('+');
        var withoutBuild = plus >= 0 ? text[..plus] : text;
        var dash = withoutBuild.IndexOf('-');
        var numbers = dash >= 0 ? withoutBuild[..dash] : withoutBuild;
        var preRelease = dash >= 0 ? withoutBuild[(dash + 1)..] : null;
        if (preRelease is not null && !IsPreReleaseShaped(preRelease))
        {
            return false;
        }

        var parts = numbers.Split('.');
        if (parts.Length is < 3 or > 4)
        {
            return false;
        }

        var values = new int[4];
        for (var index = 0; index < parts.Length; index++)
        {
            // Digits only: no sign, no spaces, and nothing that overflows an int.
            if (!IsNumeric(parts[index]) ||
                !int.TryParse(parts[index], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out values[index]))
            {
                return false;
            }
        }

        version = new AppVersion(values[0], values[1], values[2], values[3], preRelease);
        return true;
    }

    /// <summary>
    /// Compares this version to another by numeric parts, so <c>1.10.0</c> is newer than <c>1.9.0</c>.
    /// </summary>
    public int CompareTo(AppVersion other)
    {
        var comparison = Major.CompareTo(other.Major);

        if (comparison != 0)
        {
            return comparison;
        }

        comparison = Minor.CompareTo(other.Minor);

        if (comparison != 0)
        {
            return comparison;
        }

        comparison = Patch.CompareTo(other.Patch);

        if (comparison != 0)
        {
            return comparison;
        }

        comparison = Revision.CompareTo(other.Revision);

        // The label decides only when all four numbers tie, so 1.2.4-beta outranks 1.2.3 whatever
        // its label.
        return comparison == 0 ? ComparePreRelease(PreRelease, other.PreRelease) : comparison;
    }

    /// <summary>
    /// Returns <see langword="true"/> when this version was released after <paramref name="other"/>, so an updater
    /// only prompts when there is genuinely something newer to move to.
    /// </summary>
    public bool IsNewerThan(AppVersion other) => CompareTo(other) > 0;

    public static bool operator <(AppVersion left, AppVersion right) => left.CompareTo(right) < 0;

    public static bool operator >(AppVersion left, AppVersion right) => left.CompareTo(right) > 0;

    public static bool operator <=(AppVersion left, AppVersion right) => left.CompareTo(right) <= 0;

    public static bool operator >=(AppVersion left, AppVersion right) => left.CompareTo(right) >= 0;

    /// <summary>
    /// The version as <c>Major.Minor.Patch</c>, with the revision and pre-release label appended only when present.
    /// </summary>
    public override string ToString()
    {
        var core = Revision == 0 ? $"{Major}.{Minor}.{Patch}" : $"{Major}.{Minor}.{Patch}.{Revision}";

        return PreRelease is null ? core : $"{core}-{PreRelease}";
    }

    /// <summary>
    /// A version without a pre-release label outranks one with; between two labels, dot separated identifiers are
    /// compared numerically when both are numbers (so <c>beta.10</c> outranks <c>beta.9</c>), otherwise by ordinal,
    /// and a longer run of identifiers outranks a shorter one with the same prefix.
    /// </summary>
    private static int ComparePreRelease(string? left, string? right)
    {
        if (left is null && right is null)
        {
            return 0;
        }

        // Null outranks a label: 2.0.0 is newer than 2.0.0-rc.1.
        if (left is null)
        {
            return 1;
        }

        if (right is null)
        {
            return -1;
        }

        var leftParts = left.Split('.');
        var rightParts = right.Split('.');

        for (var index = 0; index < Math.Max(leftParts.Length, rightParts.Length); index++)
        {
            // Left ran out first with an equal prefix, so it is older: beta is older than beta.1.
            if (index >= leftParts.Length)
            {
                return -1;
            }

            if (index >= rightParts.Length)
            {
                return 1;
            }

            var comparison = CompareIdentifier(leftParts[index], rightParts[index]);

            if (comparison != 0)
            {
                return comparison;
            }
        }

        return 0;
    }

    /// <summary>
    /// Numeric identifiers compare as numbers — by length first so identifiers that do not fit a 32 bit integer
    /// still order correctly — and rank below alphanumeric ones, per the pre-release ordering rules.
    /// </summary>
    private static int CompareIdentifier(string left, string right)
    {
        var leftNumeric = IsNumeric(left);
        var rightNumeric = IsNumeric(right);

        if (leftNumeric && rightNumeric)
        {
            // Leading zeros are ignored and the shorter digit run is smaller, so 10 outranks 9
            // without parsing and 99999999999 still orders above 9.
            var byLength = left.TrimStart('0').Length.CompareTo(right.TrimStart('0').Length);

            return byLength == 0 ? string.CompareOrdinal(left.TrimStart('0'), right.TrimStart('0')) : byLength;
        }

        if (leftNumeric)
        {
            // A numeric identifier is older than an alphanumeric one: 1 ranks below alpha.
            return -1;
        }

        // Signed to -1, 0 or 1 so callers see the same range as the numeric branches.
        return rightNumeric ? 1 : Math.Sign(string.CompareOrdinal(left, right));
    }

    private static bool IsNumeric(string candidate)
    {
        // An empty identifier is not numeric; shaped labels never contain one, but Split can still
        // yield it.
        if (candidate.Length == 0)
        {
            return false;
        }

        foreach (var character in candidate)
        {
            if (!char.IsAsciiDigit(character))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>A pre-release label is dot separated identifiers of letters, digits and hyphens, none of them empty.</summary>
    private static bool IsPreReleaseShaped([NotNullWhen(true)] string? candidate)
    {
        if (string.IsNullOrEmpty(candidate))
        {
            return false;
        }

        foreach (var identifier in candidate.Split('.'))
        {
            // Rejects leading, trailing or doubled dots, as in .beta, beta. or beta..1.
            if (identifier.Length == 0)
            {
                return false;
            }

            foreach (var character in identifier)
            {
                if (!char.IsAsciiLetterOrDigit(character) && character != '-')
                {
                    return false;
                }
            }
        }

        return true;
    }
}
