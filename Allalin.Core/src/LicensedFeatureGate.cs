using System;

namespace Allalin.Core;

/// <summary>
/// The one place <see cref="Feature"/>s are checked: whether a feature is listed in the active
/// <see cref="LicensePlan"/> from the <see cref="ILicenseProvider"/> is the whole decision at this layer.
/// </summary>
public sealed class LicensedFeatureGate : IFeatureGate
{
    private readonly ILicenseProvider _license;

    public LicensedFeatureGate(ILicenseProvider license)
    {
        ArgumentNullException.ThrowIfNull(license);
        _license = license;
    }

    /// <summary>
    /// Returns Allowed or NotEntitled; it never throws for an unknown feature.
    /// </summary>
    public FeatureAccess Check(Feature feature)
    {
        // Unknown and values the enum does not define are not gated.
        if (feature == Feature.Unknown || !Enum.IsDefined(feature))
        {
            return FeatureAccess.Allowed(feature);
        }

        // Read on every check, so a plan change through the provider takes effect on the next
        // call.
        var plan = _license.Plan;

        if (!plan.Includes(feature))
        {
            // The message uses the plan's display name, such as "Free".
            return FeatureAccess.NotEntitled(feature, $"The {plan.Name} plan does not include this feature.");
        }

        return FeatureAccess.Allowed(feature);
    }
}
