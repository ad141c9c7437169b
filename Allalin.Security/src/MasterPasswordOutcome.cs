namespace Allalin.Security;

/// <summary>The outcome of a master password operation that does not return a value.</summary>
public enum MasterPasswordOutcome
{
    /// <summary>No result was recorded.</summary>
    Unknown = 0,

    /// <summary>The operation completed successfully.</summary>
    Done,

    /// <summary>The user cancelled the operation.</summary>
    NothingEntered,

    /// <summary>The master password did not match.</summary>
    WrongMasterPassword,

    /// <summary>The recovery key did not match.</summary>
    WrongRecoveryKey,

    /// <summary>The recovery key was the wrong length or contained a disallowed digit.</summary>
    MalformedRecoveryKey,

    /// <summary>No master password has been set yet.</summary>
    NoMasterPassword,

    /// <summary>A master password is already set, so a new one cannot be applied in its place.</summary>
    AlreadyHasMasterPassword,

    /// <summary>The vault is locked and the operation needed access to it.</summary>
    Locked,

    /// <summary>The backing store is unavailable or inaccessible.</summary>
    Unavailable,
}
