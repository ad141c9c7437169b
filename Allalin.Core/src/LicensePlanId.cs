namespace Allalin.Core;

/// <summary>Which edition a <see cref="LicensePlan"/> is; <see cref="LicensePlans"/> lists the editions that exist.</summary>
public enum LicensePlanId
{
    /// <summary>
    /// None is the zero default and names no edition.
    /// </summary>
    None,
    Free,
    Unlimited,
}
