namespace Allalin.Core;

/// <summary>
/// The range of lifetimes a share link is allowed to have, and whether a given lifetime falls inside it. The minimum exists only so a link
/// is not accidentally created already expired; the maximum bounds how long a link can remain
/// open even if its creator forgets about it.
/// </summary>
public static class ShareLinkLifetime
{
    /// <summary>
    /// The shortest lifetime a share link may have, so one is not created already expired.
    /// </summary>
    public static readonly TimeSpan Minimum = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The longest lifetime a share link may have, bounding how long it remains usable.
    /// </summary>
    public static readonly TimeSpan Maximum = TimeSpan.FromDays(7);

    /// <summary>
    /// Whether <paramref name="lifetime"/> falls within the allowed range, inclusive.
    /// </summary>
    public static bool IsAllowed(TimeSpan lifetime) => lifetime >= Minimum && lifetime <= Maximum;

    /// <summary>
    /// Rejects a lifetime outside the allowed range, so an out-of-range link is not silently
    /// clamped to a boundary some other way.
    /// </summary>
    public static void ThrowIfNotAllowed(TimeSpan lifetime, string parameterName = "lifetime")
    {
        // Both bounds are inclusive, so exactly 1 minute and exactly 7 days are accepted.
        if (!IsAllowed(lifetime))
        {
            throw new ArgumentOutOfRangeException(
                parameterName,
                lifetime,
                $"A share link must last between {Minimum.TotalMinutes:0} minute and {Maximum.TotalDays:0} days.");
        }
    }
}
