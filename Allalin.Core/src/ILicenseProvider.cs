namespace Allalin.Core;

/// <summary>Where the active <see cref="LicensePlan"/> comes from.</summary>
public interface ILicenseProvider
{
    /// <summary>The plan in force now; read on every check.</summary>
    LicensePlan Plan { get; }
}
