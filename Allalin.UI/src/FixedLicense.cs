using Allalin.Core;

namespace Allalin.UI;

/// <summary>A licence that never changes: the plan it is made with stays in force for the life of the process.</summary>
public sealed class FixedLicense : ILicenseProvider
{
    /// <summary>The Free plan: one workspace and five connections across it.</summary>
    public static FixedLicense Free { get; } = new(LicensePlans.Free);

    private FixedLicense(LicensePlan plan)
    {
        Plan = plan;
    }

    public LicensePlan Plan { get; }
}
