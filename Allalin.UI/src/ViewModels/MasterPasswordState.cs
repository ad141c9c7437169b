namespace Allalin.UI.ViewModels;

/// <summary>
///     Where the master-password setup screen stands. <see cref="NotApplicable" /> is the upgrade-path user — their
///     vault already has a password, so onboarding's offer doesn't apply. It isn't <see cref="Unavailable" />, which
///     means something's actually wrong; and it isn't <see cref="NotSet" />, which means the offer applies and nothing's
///     been done about it yet.
/// </summary>
public enum MasterPasswordState
{
    Unknown = 0,

    /// <summary>The user already has, or has declined, a master password on this device — the offer doesn't apply.</summary>
    NotApplicable,

    /// <summary>The vault is off entirely.</summary>
    Unavailable,

    /// <summary>The offer applies and nothing's been done about it yet.</summary>
    NotSet,
    /// <summary>
    /// Set and Locked both mean a master password exists; Locked adds that the vault is not open.
    /// </summary>
    Set,
    Locked,
}
