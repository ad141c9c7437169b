namespace Allalin.Security;

/// <summary>
/// Names which of the two vault key slots a given key unlocks.
/// </summary>
internal enum VaultKeySlot : byte
{
    /// <summary>
    /// Values start at one so that zero never names a valid slot.
    /// </summary>
    Primary = 0x01,
    Recovery = 0x02,
}

/// <summary>Which key-derivation function protects a given vault.</summary>
public enum VaultKdfAlgorithm : ushort
{
    /// <summary>No KDF.</summary>
    None = 0,
    /// <summary>
    /// The numeric values are part of the persisted vault format, so they must never be renumbered
    /// or reused.
    /// </summary>
    Pbkdf2HmacSha512 = 1,
    Argon2id = 2,
}

/// <summary>
/// Why an attempt to unlock a vault failed.
/// </summary>
public enum VaultUnlockFailure
{
    /// <summary>No reason was recorded.</summary>
    Unknown = 0,

    /// <summary>The prompt was dismissed, or nothing was typed.</summary>
    NothingEntered,

    /// <summary>The typed master password did not match.</summary>
    WrongMasterPassword,

    /// <summary>The typed recovery key did not match.</summary>
    WrongRecoveryKey,

    /// <summary>The typed recovery key was the wrong length or contained a disallowed character.</summary>
    MalformedRecoveryKey,

    /// <summary>No recovery key has been set on this vault.</summary>
    NoRecoveryKey,

    /// <summary>The file isn't recognised as a vault file.</summary>
    NotAVaultFile,

    /// <summary>The vault file is damaged.</summary>
    DamagedVaultFile,

    /// <summary>The vault file uses an unsupported format.</summary>
    UnsupportedVaultFile,

    /// <summary>The vault file does not exist.</summary>
    VaultFileMissing,

    /// <summary>The vault file could not be read.</summary>
    VaultFileUnreadable,
}

/// <summary>
/// Which method successfully unlocked a vault.
/// </summary>
public enum VaultUnlockMethod
{
    /// <summary>
    /// Starts at one, so a default zero value never names a method and means no unlock has
    /// happened.
    /// </summary>
    MasterPassword = 1,
    RecoveryKey = 2,
}
