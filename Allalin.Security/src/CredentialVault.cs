namespace Allalin.Security;

/// <summary>
/// The credential store Allalin picks on this machine, and why, recorded so it is stated rather
/// than quietly downgraded.
/// </summary>
/// <remarks>
/// <see cref="IsUsingFallback"/> is the headline truth of the security model: Allalin holds the
/// password in the operating system's keyring only when that store can actually be used.
/// Everywhere else the password goes to the <see cref="EncryptedFileCredentialStore"/> fallback
/// and <see cref="FallbackReason"/> says why.
/// </remarks>
public sealed class CredentialVault : IDisposable
{
    /// <summary>
    /// Makes Dispose idempotent. A second call does not dispose the store again.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// The reason no OS-native vault is in use on a platform Allalin has no binding for, stated
    /// to the person rather than dressed up as a choice.
    /// </summary>
    public const string UnsupportedPlatformReason =
        "Allalin has no OS-native credential vault binding for this platform yet.";

    private CredentialVault(CredentialVaultKind kind, ICredentialStore store, string? fallbackReason,
                            CredentialMigrationResult? migration = null)
    {
        Kind = kind;
        Store = store;
        FallbackReason = fallbackReason;
        Migration = migration;
    }

    /// <summary>What was done with credentials an earlier encrypted-file-backed Allalin had
    /// remembered, when one was found: moved into the OS-native store, left where they were
    /// because a master password protects that file, or found unreadable.</summary>
    public CredentialMigrationResult? Migration { get; }

    /// <summary>Whether the credential store is the OS-native vault or the encrypted file fallback.</summary>
    public CredentialVaultKind Kind { get; }

    /// <summary>The store chosen for this machine. Never <see langword="null"/>.</summary>
    public ICredentialStore Store { get; }

    /// <summary>
    /// Why the encrypted file is in use instead of the OS-native vault; <see langword="null"/> when
    /// <see cref="CredentialVaultKind.OsNative"/> is in use.
    /// </summary>
    public string? FallbackReason { get; }

    /// <summary>
    /// Whether Allalin is using the encrypted file instead of the OS-native vault. This is the
    /// truth the security model is built on.
    /// </summary>
    public bool IsUsingFallback => Kind != CredentialVaultKind.OsNative;

    /// <summary>
    /// The encrypted file store when the fallback is in use and it is that store, otherwise
    /// <see langword="null"/>.
    /// </summary>
    public EncryptedFileCredentialStore? EncryptedFileStore => Store as EncryptedFileCredentialStore;

    /// <summary>
    /// Use the encrypted file as the vault for a reason the caller already decided, rather than
    /// by probing.
    /// </summary>
    public static CredentialVault UsingEncryptedFile(ICredentialStore store, string reason)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        // No probe and no migration: the file is used exactly as given.
        return new CredentialVault(CredentialVaultKind.EncryptedFile, store, reason);
    }

    /// <summary>
    /// Choose the credential store for this machine: the OS-native vault when
    /// <see cref="CredentialVaultProbe.Probe"/> finds one that works, the encrypted file otherwise.
    /// </summary>
    /// <remarks>
    /// The fallback is not an error: an unreachable OS vault leaves the password somewhere weaker
    /// than the keyring, it does not delete it, and an application that could not record the
    /// credential would be the worse outcome. Because it is a weaker choice, it is not made
    /// quietly — <see cref="FallbackReason"/> is stated to the person.
    /// </remarks>
    public static CredentialVault Open()
        => Open(CredentialVaultProbe.Probe());

    /// <summary>
    /// The OS-native vault when <paramref name="availability"/> says one is reachable and it
    /// opens, otherwise a pending encrypted-file store with the reason.
    /// </summary>
    public static CredentialVault Open(CredentialVaultAvailability availability)
        => Open(availability, OpenOsNativeStore, null);

    /// <summary>
    /// Choose in two places at once: pick the OS-native store or the encrypted file (see
    /// <see cref="Open(CredentialVaultAvailability)"/>), and — when the OS-native store is the
    /// choice — migrate every credential the encrypted file remembers into it and retire that
    /// file (see <see cref="CredentialMigration"/>).
    /// </summary>
    /// <remarks>
    /// Migration runs only when the OS-native store is the choice, because it writes into that
    /// store and deletes the file's contents: on the encrypted-file fallback there is no
    /// OS-native store to write into, so the file is left exactly as it is. It is retried on the
    /// next open until the file is gone.
    /// </remarks>
    public static CredentialVault Open(string vaultFilePath, string vaultKeyFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(vaultFilePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(vaultKeyFilePath);

        // The only public Open that migrates. The other overloads never touch an existing vault
        // file.
        return Open(CredentialVaultProbe.Probe(), OpenOsNativeStore, vaultFilePath, vaultKeyFilePath);
    }

    /// <inheritdoc cref="Open(CredentialVaultAvailability, System.Func{ICredentialStore}, string, string, System.Action?)"/>
    internal static CredentialVault Open(CredentialVaultAvailability availability,
                                         string vaultFilePath, string vaultKeyFilePath)
        => Open(availability, OpenOsNativeStore, vaultFilePath, vaultKeyFilePath);

    /// <summary>
    /// <see cref="Open(string, string)"/> with the migration's test seams passed the same way as
    /// the store's own: the OS-native store's constructor and the call just before the file is
    /// changed.
    /// </summary>
    internal static CredentialVault Open(CredentialVaultAvailability availability, Func<ICredentialStore> openOsNativeStore,
                                         string vaultFilePath, string vaultKeyFilePath,
                                         Action? beforeTheFileIsChanged = null)
    {
        ArgumentNullException.ThrowIfNull(availability);
        ArgumentNullException.ThrowIfNull(openOsNativeStore);
        ArgumentException.ThrowIfNullOrWhiteSpace(vaultFilePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(vaultKeyFilePath);

        Func<ICredentialStore> openEncryptedFileStore =
            () => OpenEncryptedFileStore(vaultFilePath, vaultKeyFilePath);

        // When no OS store is reachable, none is opened and the file is not migrated or changed.
        if (!availability.IsAvailable)
            return FallBackTo(availability.UnavailableReason ?? UnsupportedPlatformReason, openEncryptedFileStore);

        ICredentialStore native;
        // Opened before the migration because the migration writes into this same instance, and
        // that instance becomes the vault's store.
        try { native = openOsNativeStore(); }
        catch (Exception exception) when (IsOsNativeFailure(exception))
        {
            // An OS store that fails to open leads to the fallback without any migration attempt.
            return FallBackTo(exception.Message, openEncryptedFileStore);
        }

        // Running the async move on the thread pool keeps its continuations off any
        // synchronization context the caller holds, so blocking on the result here cannot wait on
        // itself.
        var migration = Task.Run(() => CredentialMigration.MoveAsync(
            vaultFilePath, vaultKeyFilePath, native, beforeTheFileIsChanged))
            .GetAwaiter().GetResult();
        // Moved, NothingToMove and Failed all keep the OS store. Only an unreadable or
        // master-password file falls back.
        if (!migration.KeepUsingFile)
            return new CredentialVault(CredentialVaultKind.OsNative, native, null, migration);

        // The encrypted file keeps serving, so the OS store opened for the migration is released.
        (native as IDisposable)?.Dispose();

        var fallback = FallBackTo(migration.Problem ?? UnsupportedPlatformReason, openEncryptedFileStore);
        // Rebuilt so the fallback's store and reason also carry the migration result.
        return new CredentialVault(fallback.Kind, fallback.Store, fallback.FallbackReason, migration);
    }

    /// <summary>
    /// The OS-native vault when the probe found one and it opens, otherwise a pending
    /// encrypted-file store.
    /// </summary>
    internal static CredentialVault Open(CredentialVaultAvailability availability, Func<ICredentialStore> openOsNativeStore)
        => Open(availability, openOsNativeStore, null);

    /// <param name="openEncryptedFileStore">
    /// Where the OS-native store cannot be used, what to open instead; when absent, a pending
    /// encrypted-file store.
    /// </param>
    internal static CredentialVault Open(CredentialVaultAvailability availability,
                                         Func<ICredentialStore> openOsNativeStore, Func<ICredentialStore>? openEncryptedFileStore)
    {
        ArgumentNullException.ThrowIfNull(availability);
        ArgumentNullException.ThrowIfNull(openOsNativeStore);

        if (!availability.IsAvailable)
            return FallBackTo(availability.UnavailableReason ?? UnsupportedPlatformReason, openEncryptedFileStore);

        try
        {
            // The store is opened inside the try, so a failure while opening falls back instead of
            // escaping.
            return new CredentialVault(CredentialVaultKind.OsNative, openOsNativeStore(), null);
        }
        catch (Exception exception) when (IsOsNativeFailure(exception))
        {
            return FallBackTo(exception.Message, openEncryptedFileStore);
        }
    }

    /// <summary>
    /// Failures that are the platform declining an OS-native vault - a session without a
    /// reachable keyring (<see cref="SecretServiceException"/>), a platform the store has no
    /// binding for (<see cref="PlatformNotSupportedException"/>), an OS store that failed
    /// mid-read or mid-write (<see cref="NativeSecretStoreException"/>), or a vault that could not
    /// be used (<see cref="CredentialVaultUnavailableException"/>) - and therefore the cases where
    /// a password stored somewhere weaker is the right outcome rather than an error. Anything
    /// else is not fallen back from.
    /// </summary>
    private static bool IsOsNativeFailure(Exception exception)
        => exception is SecretServiceException or PlatformNotSupportedException
            or NativeSecretStoreException or CredentialVaultUnavailableException;

    /// <summary>
    /// Opens the encrypted-file credential store, holding the vault lock across both the
    /// password-protected check and the store's read of the vault file, so a concurrent rekey
    /// cannot replace the file in between.
    /// </summary>
    internal static ICredentialStore OpenEncryptedFileStore(string vaultFilePath, string vaultKeyFilePath)
    {
        // Held until the method returns, covering both the check and OpenOrCreateWhileLocked.
        using var mutation = VaultFileLock.Acquire(vaultFilePath);
        // A master-password file is opened locked without loading the device key, so no key file
        // is created for it.
        if (EncryptedFileCredentialStore.IsPasswordProtectedFile(vaultFilePath))
            return EncryptedFileCredentialStore.Locked(vaultFilePath, vaultKeyFilePath);

        // May create the key file when none exists yet.
        var key = DeviceVaultKey.LoadOrCreate(vaultKeyFilePath);
        // The key array is zeroed once the open returns or throws.
        try { return EncryptedFileCredentialStore.OpenOrCreateWhileLocked(vaultFilePath, key, vaultKeyFilePath); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// The OS-native store for this platform: the Windows Credential Manager, the macOS
    /// keychain, or the Linux Secret Service.
    /// </summary>
    private static ICredentialStore OpenOsNativeStore()
    {
        // The checks run in the order Windows, macOS, Linux. Any other platform throws, and
        // IsOsNativeFailure turns that into the fallback.
        if (OperatingSystem.IsWindows()) return NativeCredentialStore.ForWindowsCredentialManager();
        if (OperatingSystem.IsMacOS()) return NativeCredentialStore.ForMacOsKeychain();
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException(UnsupportedPlatformReason);

        return new LinuxSecretServiceCredentialStore("com.allalin.Connection", null);
    }

    /// <summary>Releases the store when it holds a handle; the encrypted file fallback may hold
    /// nothing.</summary>
    public void Dispose()
    {
        // Only the first call disposes the store.
        if (_disposed) return;
        _disposed = true;

        (Store as IDisposable)?.Dispose();
    }

    private static CredentialVault FallBackTo(string reason, Func<ICredentialStore>? openEncryptedFileStore)
    {
        // Without an opener nothing on disk is read or created. A pending store stands in.
        if (openEncryptedFileStore is null)
            return new CredentialVault(CredentialVaultKind.EncryptedFile,
                                       new PendingEncryptedFileCredentialStore(), reason);

        try
        {
            return new CredentialVault(CredentialVaultKind.EncryptedFile,
                                       openEncryptedFileStore(), reason);
        }
        catch (Exception exception)
            when (exception is CredentialVaultUnavailableException or EncryptedVaultFileException)
        {
            // The reasons are joined with a space. For example, "No keyring." and "File locked."
            // give "No keyring. File locked."
            return new CredentialVault(CredentialVaultKind.EncryptedFile,
                                       new PendingEncryptedFileCredentialStore(exception.Message),
                                       reason + " " + exception.Message);
        }
    }

    /// <summary>
    /// The startup log line's payload. For the fallback it names why; for the OS-native vault it
    /// names which one.
    /// </summary>
    public override string ToString() => Kind == CredentialVaultKind.OsNative
        ? "Credential vault: the OS-native keyring" +
          (Store is NativeCredentialStore native ? $" ({native.StoreName})" : string.Empty) + "."
        : "Credential vault: the encrypted file fallback, because " + FallbackReason;
}
