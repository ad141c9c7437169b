namespace Allalin.Security;

/// <summary>Why an encrypted credential vault file was refused.</summary>
public enum EncryptedVaultFileFailure
{
    /// <summary>Shorter than any vault file can be.</summary>
    Truncated = 1,

    /// <summary>Does not start with the vault's magic bytes.</summary>
    NotAAllalinVaultFile = 2,

    /// <summary>Written in a format version or with key slots this build does not understand.</summary>
    UnsupportedFormatVersion = 3,

    /// <summary>Records a key derivation this build will not perform.</summary>
    UnsupportedKeyDerivation = 4,

    /// <summary>An authentication tag did not verify: a wrong password or key, or an edited file.</summary>
    Tampered = 5,

    /// <summary>Opened, but its contents are not what Allalin writes.</summary>
    UnreadableContents = 6,

    /// <summary>A Recovery Key was offered to a vault created without one.</summary>
    NoRecoveryKey = 7,
}

/// <summary>
/// An encrypted credential vault file could not be opened or changed. The message can be shown to
/// a person; it never carries a secret.
/// </summary>
public sealed class EncryptedVaultFileException : Exception
{
    public EncryptedVaultFileException(EncryptedVaultFileFailure failure, string message, Exception? innerException)
        : base(message, innerException)
    {
        Failure = failure;
    }

    /// <summary>Which refusal this is.</summary>
    public EncryptedVaultFileFailure Failure { get; }
}
