namespace Allalin.Core;

/// <summary>
/// An <see cref="IFeatureGate"/>'s answer for one <see cref="Feature"/>: allowed, or refused with the reason a person is shown.
/// </summary>
public sealed record FeatureAccess
{
    private FeatureAccess(Feature feature, bool isAllowed, string? reason)
    {
        Feature = feature;
        IsAllowed = isAllowed;
        Reason = reason;
    }

    public Feature Feature { get; }

    public bool IsAllowed { get; }

    /// <summary>Why the feature is refused; <see langword="null"/> when it is allowed.</summary>
    public string? Reason { get; }

    public static FeatureAccess Allowed(Feature feature) => new(feature, true, null);

    /// <summary>The active plan does not include <paramref name="feature"/>.</summary>
    public static FeatureAccess NotEntitled(Feature feature, string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return new(feature, false, reason);
    }
}
