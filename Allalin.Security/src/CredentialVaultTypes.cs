namespace Allalin.Security;

/// <summary>Which kind of store a <see cref="CredentialVault"/> keeps credentials in.</summary>
public enum CredentialVaultKind
{
    /// <summary>The operating system's own keyring: Credential Manager, Keychain or the Secret Service.</summary>
    OsNative = 1,

    /// <summary>Allalin's own encrypted file, the fallback.</summary>
    EncryptedFile = 2,
}

/// <summary>What moving the encrypted credential file into the OS-native store came to.</summary>
public enum CredentialMigrationOutcome
{
    /// <summary>There was no file, or nothing in it.</summary>
    NothingToMove = 1,

    /// <summary>The file's credentials were moved, or found already there.</summary>
    Moved = 2,

    /// <summary>A master password protects the file, so it stays in use.</summary>
    KeptPasswordProtectedFile = 3,

    /// <summary>The file or its key could not be read, so it stays in use.</summary>
    FileUnreadable = 4,

    /// <summary>The OS-native store refused the credentials; nothing was moved.</summary>
    Failed = 5,
}

/// <summary>
/// One secret store of the operating system that keeps a value per account name, up to a size it
/// states.
/// </summary>
internal interface INativeSecretBackend
{
    /// <summary>The store's name, as a person knows it.</summary>
    string StoreName { get; }

    /// <summary>The largest secret one entry holds.</summary>
    int MaximumSecretBytes { get; }

    /// <summary>The secret stored for <paramref name="account"/>, or <see langword="null"/> when there is none.</summary>
    byte[]? Read(string account);

    /// <summary>Stores <paramref name="secret"/> for <paramref name="account"/>, replacing what was there.</summary>
    void Write(string account, string label, ReadOnlySpan<byte> secret);

    /// <summary>Removes the entry; <see langword="false"/> when there was none.</summary>
    bool Delete(string account);
}
