namespace Allalin.Security;

using System.Security.Cryptography;

/// <summary>
/// An <see cref="ICredentialStore"/> that keeps every connection's credentials in one encrypted file
/// it owns. The file opens either with a key held on this machine or, once a master password is set,
/// with a key derived from that password or with the Recovery Key.
/// </summary>
/// <remarks>
/// <para>
/// Reads and writes hold the store's mutex and a cross-process claim on the file, and every write
/// reseals the whole file under the key the store holds.
/// </para>
/// <para>
/// A store protected by a master password can be locked, which wipes the keys it holds in memory, and
/// unlocked again with the master password or the Recovery Key. Key derivations run on the thread pool.
/// </para>
/// </remarks>
public sealed class EncryptedFileCredentialStore : ICredentialStore, IDisposable
{
    /// <summary>Told when the vault file is not found. No user-visible message names the file's path.</summary>
    public const string NoVaultFileMessage = "Allalin keeps credentials in its own encrypted file on this computer, and that file is not where it was left. Check that it has not been moved or deleted before adding these credentials again.";
    /// <summary>Told when the vault file exists but cannot be read.</summary>
    public const string VaultFileUnreadableMessage = "Allalin could not read its credential vault file. Check that you still have permission to read it.";
    /// <summary>Told when the vault file cannot be created or written.</summary>
    public const string VaultFileUnwritableMessage = "Allalin could not set up its credential vault file. Check that it can write to its application data folder.";
    /// <summary>Told to anything refused while the store holds no key.</summary>
    public const string LockedMessage = "Allalin's credentials are locked with a master password. Unlock them in Settings, under Security, to use your connections.";
    /// <summary>Told when a master password is set on a store that holds no key.</summary>
    public const string NotUnlockedForChangeMessage = "Unlock Allalin's credentials before giving them a master password.";
    /// <summary>Told when a master password is set on credentials that already have one.</summary>
    public const string AlreadyProtectedMessage = "These credentials already have a master password. Change it rather than setting a new one.";
    /// <summary>Told when an action needs a master password the file does not have.</summary>
    public const string NoMasterPasswordMessage = "These credentials do not have a master password yet.";
    /// <summary>Told when the current master password is empty.</summary>
    public const string NoCurrentPasswordMessage = "Enter your current master password.";
    /// <summary>Told when the new master password is empty.</summary>
    public const string NoNewPasswordMessage = "Enter a new master password.";
    /// <summary>Told when locking is asked of credentials that have no master password.</summary>
    public const string NotProtectedForLockMessage = "These credentials have no master password, so there is nothing to lock them with.";
    /// <summary>Told when the store was built without a place for the device key.</summary>
    public const string NoDeviceKeyPathMessage = "Allalin does not know where to keep its own key on this computer, so the master password cannot be removed here.";
    /// <summary>Told when a new Recovery Key was not saved.</summary>
    public const string RecoveryKeyNotKeptMessage = "The new Recovery Key was not saved, so nothing was changed.";
    /// <summary>Told when a pending change was prepared by another store, or was already committed or discarded.</summary>
    public const string SupersededMessage = "This new master password was prepared for a different state of the credentials, so it was not saved. Start again.";

    private readonly string _path;
    // The device key's location, or null when the store has none. Removing the master password
    // writes a new device key there.
    private readonly string? _deviceKeyFilePath;
    // The cross-process claim held between EnterAsync and Exit.
    private VaultFileLock? _fileLock;
    // Both are null while locked, and at most one holds a value.
    private byte[]? _key;
    private RecoveryKey? _recoveryKey;
    // Read through Volatile by IsProtectedByMasterPassword, without the store's mutex.
    private bool _passwordProtected;
    private bool _disposed;
    private const int KeySize = 32;
    private readonly System.Threading.SemaphoreSlim _mutex = new(1, 1);

    private EncryptedFileCredentialStore(string vaultFilePath, string? deviceKeyFilePath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(vaultFilePath);
        _path = vaultFilePath;
        // A store built locked starts out marked as password protected, so LockAsync and the
        // unlock paths treat it as lockable before any key is held.
        _passwordProtected = true;
        _deviceKeyFilePath = deviceKeyFilePath;
    }

    /// <summary>A store holding the key the file is sealed with on this machine.</summary>
    public EncryptedFileCredentialStore(string vaultFilePath, ReadOnlySpan<byte> key, string? deviceKeyFilePath = null)
        : this(vaultFilePath, key, passwordProtected: false, deviceKeyFilePath) { }

    private EncryptedFileCredentialStore(string vaultFilePath, ReadOnlySpan<byte> key, bool passwordProtected, string? deviceKeyFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(vaultFilePath);
        if (key.Length != KeySize)
        {
            throw new ArgumentException($"A credential vault key is {KeySize} bytes, not {key.Length}.", nameof(key));
        }
        _path = vaultFilePath;
        // The store keeps a copy of the key, so the caller's buffer can be wiped without affecting
        // it.
        _key = key.ToArray();
        _passwordProtected = passwordProtected;
        _deviceKeyFilePath = deviceKeyFilePath;
    }

    /// <summary>A store holding a copy of the Recovery Key, for a file protected by a master password.</summary>
    public EncryptedFileCredentialStore(string vaultFilePath, RecoveryKey recoveryKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(vaultFilePath);
        ArgumentNullException.ThrowIfNull(recoveryKey);
        _path = vaultFilePath;
        // The store copies the Recovery Key, so the caller may dispose its own instance without
        // locking this store.
        _recoveryKey = RecoveryKey.FromBytes(recoveryKey.Key);
        _passwordProtected = true;
    }

    /// <summary>Raised after the lock state changes, on the thread that changed it. Whoever listens must look at the store again rather than trust the event.</summary>
    public event EventHandler? StateChanged;

    /// <summary>The file this store reads and writes.</summary>
    public string VaultFilePath => _path;

    /// <summary>Which key is here to open the file with — see <see cref="VaultUnlockMethod"/> for which of these there can be.</summary>
    public VaultUnlockMethod UnlockedWith => _key is null ? VaultUnlockMethod.RecoveryKey : VaultUnlockMethod.MasterPassword;

    /// <summary>Whether the store holds no key, so nothing can be read or written until it is unlocked.</summary>
    public bool IsLocked => Volatile.Read(in _key) is null && Volatile.Read(in _recoveryKey) is null;

    /// <summary>Whether the file is protected by a master password rather than by this machine's own key.</summary>
    public bool IsProtectedByMasterPassword => Volatile.Read(in _passwordProtected);

    /// <summary>
    /// A locked store over the file at <paramref name="vaultFilePath"/>, to be unlocked with the master
    /// password or the Recovery Key.
    /// </summary>
    public static EncryptedFileCredentialStore Locked(string vaultFilePath, string? deviceKeyFilePath = null)
        => new(vaultFilePath, deviceKeyFilePath);

    /// <summary>Whether <see cref="RemoveMasterPasswordAsync"/> can move the vault back to this machine's own key.</summary>
    public bool CanRemoveMasterPassword => _deviceKeyFilePath is not null;

    /// <summary>
    /// Opens the store over the file at <paramref name="vaultFilePath"/>, creating it &#8212; empty
    /// &#8212; when there is nothing there yet, after checking it can be opened before trusting it.
    /// </summary>
    /// <remarks>
    /// Checking is what keeps the file from silently losing every credential: opening it with the wrong
    /// key fails closed and leaves it untouched.
    /// </remarks>
    public static EncryptedFileCredentialStore OpenOrCreate(string vaultFilePath, ReadOnlySpan<byte> key, string? deviceKeyFilePath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(vaultFilePath);
        // Held across the existence check and the create, so no other process
        // creates or rewrites the file in between.
        using VaultFileLock fileLock = VaultFileLock.Acquire(vaultFilePath);
        // The caller's lock is disposed by the using declaration once the store is returned or an
        // exception leaves.
        return OpenOrCreateWhileLocked(vaultFilePath, key, deviceKeyFilePath);
    }

    /// <remarks>
    /// Treats the caller's arguments as already validated and the caller as
    /// already holding the file's lock.
    /// </remarks>
    internal static EncryptedFileCredentialStore OpenOrCreateWhileLocked(
        string vaultFilePath, ReadOnlySpan<byte> key, string? deviceKeyFilePath)
    {
        // Clears what interrupted writes left behind beside the file.
        EncryptedVaultFile.SweepAbandonedWrites(vaultFilePath, AbandonedWriteAge);

        if (!File.Exists(vaultFilePath))
        {
            // Sealed before the write, so a failing Protect leaves no file behind at all.
            byte[] created = EncryptedVaultFile.Protect(EmptyVault, key);
            try
            {
                EncryptedVaultFile.Write(vaultFilePath, created);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Only file-system failures become the unwritable-vault message. Anything else
                // propagates as it is.
                throw new CredentialVaultUnavailableException(VaultFileUnwritableMessage, exception);
            }
            return new EncryptedFileCredentialStore(vaultFilePath, key, deviceKeyFilePath);
        }
        // The result is discarded. The call exists so that a file the given key cannot open throws
        // here, before a store is built over it or anything writes to it.
        EncryptedVaultFile.Unprotect(Read(vaultFilePath), key);  // Throws before the file can be trusted with the wrong key.
        return new EncryptedFileCredentialStore(vaultFilePath, key, deviceKeyFilePath);
    }

    /// <summary>Whether the file on disk is protected by a master password.</summary>
    public static bool IsPasswordProtectedFile(string vaultFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(vaultFilePath);
        // A missing file counts as not password protected. An unreadable one throws
        // CredentialVaultUnavailableException from Read.
        return File.Exists(vaultFilePath) && EncryptedVaultFile.IsProtectedByMasterPassword(Read(vaultFilePath));
    }

    /// <summary>
    /// Opens the file at <paramref name="vaultFilePath"/> with a key derived from its master password,
    /// after checking that the key opens it.
    /// </summary>
    public static async Task<EncryptedFileCredentialStore> UnlockAsync(string vaultFilePath, string masterPassword, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(vaultFilePath);
        ArgumentNullException.ThrowIfNull(masterPassword);
        // This static path reads without the file claim, because no store exists yet.
        byte[] file = await ReadAsync(vaultFilePath, cancellationToken).ConfigureAwait(false);
        // The file carries the derivation's parameters.
        VaultKdfParameters keyDerivation = EncryptedVaultFile.ReadKeyDerivation(file);
        byte[] lockKey = await Task.Run(
            () => VaultKeyDerivation.DeriveKey(masterPassword, keyDerivation),
            cancellationToken).ConfigureAwait(false);
        try
        {
            // A wrong password surfaces here as an EncryptedVaultFileException, before any store
            // exists to hold the key.
            EncryptedVaultFile.Unprotect(file, lockKey);  // Throws before the store can hold a wrong key and act on it.
            return new EncryptedFileCredentialStore(vaultFilePath, lockKey, passwordProtected: true, deviceKeyFilePath: null);
        }
        finally
        {
            // The constructor keeps its own copy of the key, so this local array can be wiped even
            // on success.
            CryptographicOperations.ZeroMemory(lockKey);
        }
    }

    /// <summary>
    /// Opens the file at <paramref name="vaultFilePath"/> with the Recovery Key &#8212; the way past a
    /// master password that has been lost.
    /// </summary>
    public static async Task<EncryptedFileCredentialStore> UnlockAsync(string vaultFilePath, RecoveryKey recoveryKey, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(vaultFilePath);
        ArgumentNullException.ThrowIfNull(recoveryKey);
        EncryptedVaultFile.Unprotect(await ReadAsync(vaultFilePath, cancellationToken).ConfigureAwait(false), recoveryKey);
        // The store copies the Recovery Key, so the caller keeps ownership of its own instance.
        return new EncryptedFileCredentialStore(vaultFilePath, recoveryKey);
    }

    /// <inheritdoc />
    public async Task SaveAsync(Guid connectionId, IReadOnlyDictionary<string, string> values, CancellationToken cancellationToken = default)
    {
        RequireUsable(connectionId);
        // Copied before waiting for the mutex, so changes the caller makes to its dictionary
        // afterwards never reach the file.
        Dictionary<string, string> copy = CredentialValues.Copy(values, nameof(values));
        await EnterAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked only after EnterAsync, because LockAsync can drop the keys while this call
            // waits for the mutex.
            RequireUnlocked();
            byte[] file = await ReadAsync(_path, cancellationToken).ConfigureAwait(false);
            Dictionary<Guid, IReadOnlyDictionary<string, string>> credentials = Open(file);
            credentials[connectionId] = copy;
            await WriteAsync(file, credentials, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            Exit();
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyDictionary<string, string>?> GetAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        RequireUsable(connectionId);
        // The whole read is what the master-password paths can replace
        // mid-decrypt, so the mutex covers it.
        await EnterAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            RequireUnlocked();
            byte[] file = await ReadAsync(_path, cancellationToken).ConfigureAwait(false);
            // A fresh ordinal dictionary is returned, so callers cannot reach the dictionaries
            // used to seal the file.
            return Open(file).TryGetValue(connectionId, out IReadOnlyDictionary<string, string>? stored)
                ? new Dictionary<string, string>(stored, StringComparer.Ordinal)
                : null;
        }
        finally
        {
            Exit();
        }
    }

    /// <inheritdoc />
    public async Task<bool> DeleteAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        RequireUsable(connectionId);
        await EnterAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            RequireUnlocked();
            byte[] file = await ReadAsync(_path, cancellationToken).ConfigureAwait(false);
            Dictionary<Guid, IReadOnlyDictionary<string, string>> credentials = Open(file);
            // A missing id returns false without rewriting the file.
            if (!credentials.Remove(connectionId))
            {
                return false;
            }
            await WriteAsync(file, credentials, cancellationToken).ConfigureAwait(false);
            return true;
        }
        finally
        {
            Exit();
        }
    }

    /// <summary>Unlocks the store with the holder's master password, or names what kept it shut: an empty password, a file that cannot be read, or a password that does not open the file.</summary>
    public async Task<VaultUnlockResult> UnlockWithMasterPasswordAsync(string masterPassword, CancellationToken cancellationToken = default)
    {
        // A null master password is a programming error.
        ArgumentNullException.ThrowIfNull(masterPassword);
        // Checked after the null check, so a disposed store still throws for a null password.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (masterPassword.Length == 0)
        {
            // Answered before a read and a queued mutex entry for something that will be refused.
            return VaultUnlockResult.Refused(
                VaultUnlockMethod.MasterPassword,
                VaultUnlockFailure.NothingEntered,
                "Enter the master password for this credential vault, or use your Recovery Key if you have lost it.");
        }
        await EnterAsync(cancellationToken).ConfigureAwait(false);
        VaultUnlockResult unlocked;
        try
        {
            byte[] file;
            try
            {
                // Read through this class's own read path, which turns a missing file into a
                // refusal.
                file = await ReadAsync(_path, cancellationToken).ConfigureAwait(false);
            }
            catch (CredentialVaultUnavailableException exception)
            {
                return VaultUnlockResult.Refused(VaultUnlockMethod.MasterPassword, VaultUnlockFailure.VaultFileUnreadable, exception.Message);
            }
            byte[]? lockKey = null;
            try
            {
                lockKey = await DeriveForFileAsync(file, masterPassword, cancellationToken).ConfigureAwait(false);
                // The key is adopted only once it has opened the file.
                IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> credentials = EncryptedVaultFile.Unprotect(file, lockKey);
                // Adopting the key drops any held Recovery Key, so the store holds at most one
                // key.
                AdoptKey(lockKey);
                unlocked = VaultUnlockResult.Unlocked(VaultUnlockMethod.MasterPassword, credentials);
            }
            catch (EncryptedVaultFileException exception)
            {
                // A Tampered failure means the password did not open the file. Other failures map
                // through VaultUnlock.
                return VaultUnlock.Refuse(VaultUnlockMethod.MasterPassword, exception);
            }
            catch (PlatformNotSupportedException exception)
            {
                return VaultUnlock.Unsupported(VaultUnlockMethod.MasterPassword, exception);
            }
            finally
            {
                if (lockKey is not null)
                {
                    CryptographicOperations.ZeroMemory(lockKey);
                }
            }
        }
        finally
        {
            Exit();
        }
        // Raised after Exit, so a listener that calls back into the store does not wait on a mutex
        // this call still holds. SemaphoreSlim is not reentrant.
        RaiseStateChanged();
        return unlocked;
    }

    /// <summary>
    /// Unlocks the store with the Recovery Key &#8212; the way past a master password that has been
    /// lost &#8212; or names what kept it shut.
    /// </summary>
    public async Task<VaultUnlockResult> UnlockWithRecoveryKeyAsync(string typedRecoveryKey, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(typedRecoveryKey);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (string.IsNullOrWhiteSpace(typedRecoveryKey))
        {
            return VaultUnlockResult.Refused(VaultUnlockMethod.RecoveryKey, VaultUnlockFailure.NothingEntered, "Enter the Recovery Key you saved when this credential vault was created.");
        }
        // Checked before EnterAsync, so text that is not a Recovery Key never waits behind the lock
        // or reads the file at all.
        if (!RecoveryKey.TryParse(typedRecoveryKey, out RecoveryKey? recoveryKey))
        {
            return VaultUnlockResult.Refused(VaultUnlockMethod.RecoveryKey, VaultUnlockFailure.MalformedRecoveryKey, "That is not a Allalin Recovery Key. A Recovery Key is 52 letters and digits, usually written in groups of four separated by dashes.");
        }
        VaultUnlockResult unlocked;
        // The store keeps its own copy; the parsed key is disposed here.
        using (recoveryKey!)
        {
            await EnterAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                byte[] file;
                try
                {
                    file = await ReadAsync(_path, cancellationToken).ConfigureAwait(false);
                }
                catch (CredentialVaultUnavailableException exception)
                {
                    return VaultUnlockResult.Refused(VaultUnlockMethod.RecoveryKey, VaultUnlockFailure.VaultFileUnreadable, exception.Message);
                }
                try
                {
                    IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> credentials = EncryptedVaultFile.Unprotect(file, recoveryKey);
                    // Adopting the Recovery Key wipes any held derived key, keeping at most one
                    // key held.
                    AdoptRecoveryKey(recoveryKey);
                    unlocked = VaultUnlockResult.Unlocked(VaultUnlockMethod.RecoveryKey, credentials);
                }
                catch (EncryptedVaultFileException exception)
                {
                    return VaultUnlock.Refuse(VaultUnlockMethod.RecoveryKey, exception);
                }
                catch (PlatformNotSupportedException exception)
                {
                    return VaultUnlock.Unsupported(VaultUnlockMethod.RecoveryKey, exception);
                }
            }
            finally
            {
                Exit();
            }
        }
        // Raised only on success. The early returns inside the using block skip this line.
        RaiseStateChanged();
        return unlocked;
    }

    /// <summary>Confirms a master password opens the current vault — required before changing to a new one or before removing the current one — without reading any secret or changing the file or the lock state.</summary>
    public async Task<MasterPasswordResult> VerifyMasterPasswordAsync(string masterPassword, CancellationToken cancellationToken = default)
    {
        // Exceptions for programming errors, results for what a user can cause.
        ArgumentNullException.ThrowIfNull(masterPassword);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (masterPassword.Length == 0)
        {
            return MasterPasswordResult.Refused(MasterPasswordOutcome.NothingEntered, NoCurrentPasswordMessage);
        }
        byte[] file;
        // This path takes neither the mutex nor the file claim, and it leaves the store's state
        // untouched.
        try { file = await ReadAsync(_path, cancellationToken).ConfigureAwait(false); }
        catch (CredentialVaultUnavailableException exception) { return MasterPasswordResult.Refused(MasterPasswordOutcome.Unavailable, exception.Message); }
        byte[]? key = null;
        try
        {
            // Refused before any key is derived when the file has no master password.
            if (!EncryptedVaultFile.IsProtectedByMasterPassword(file))
            {
                return MasterPasswordResult.Refused(MasterPasswordOutcome.NoMasterPassword, NoMasterPasswordMessage);
            }
            // The derivation is described by the file, like every other password path in this store.
            key = await DeriveForFileAsync(file, masterPassword, cancellationToken).ConfigureAwait(false);
            EncryptedVaultFile.Unprotect(file, key);  // Verifying, not reading: the file and the lock state stay exactly as they are.
            return MasterPasswordResult.Done;
        }
        catch (EncryptedVaultFileException exception)
        {
            return Refuse(exception, MasterPasswordOutcome.WrongMasterPassword);
        }
        finally
        {
            if (key is not null) { CryptographicOperations.ZeroMemory(key); }
        }
    }

    /// <summary>
    /// Derives a new master password's key and the file it would produce — with its own salt — without
    /// changing this store or its file. Empty is refused before the work, so a vault is never rebuilt
    /// under an empty password. Apply the result with
    /// <see cref="CommitMasterPasswordAsync(PendingMasterPassword, CancellationToken)"/>.
    /// </summary>
    public Task<PendingMasterPassword> PrepareMasterPasswordAsync(string newPassword, CancellationToken cancellationToken = default)
        => PrepareMasterPasswordAsync(newPassword, VaultKdfParameters.CreateForNewVault(), cancellationToken);

    /// <remarks>
    /// Internal so callers in this assembly can choose the derivation's parameters.
    /// </remarks>
    internal async Task<PendingMasterPassword> PrepareMasterPasswordAsync(
        string newPassword,
        VaultKdfParameters keyDerivation,
        CancellationToken cancellationToken = default)
    {
        // Exceptions for programming errors, results for what a user can cause.
        ArgumentNullException.ThrowIfNull(newPassword);
        ArgumentNullException.ThrowIfNull(keyDerivation);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // An empty new password is thrown rather than returned as a result, unlike the change
        // paths.
        if (newPassword.Length == 0)
            throw new ArgumentException(NoNewPasswordMessage, nameof(newPassword));
        await EnterAsync(cancellationToken).ConfigureAwait(false);
        Dictionary<Guid, IReadOnlyDictionary<string, string>> credentials;
        byte[] newKey;
        try
        {
            RequireUnprotectedAndUnlocked();
            byte[] file = await ReadAsync(_path, cancellationToken).ConfigureAwait(false);
            // Only the read runs under the mutex. The key derivation below runs after Exit, so
            // other reads and writes are not held up behind it. That is also why commit reads the
            // credentials again.
            credentials = Open(file);
        }
        finally
        {
            Exit();
        }
        // The slow part — the derived key and the sealed file that carries it —
        // never holds the mutex.
        newKey = await Task.Run(() => VaultKeyDerivation.DeriveKey(newPassword, keyDerivation), cancellationToken).ConfigureAwait(false);
        try
        {
            NewVault created = EncryptedVaultFile.CreateUnderDerivedKey(credentials, newKey, keyDerivation);
            return new PendingMasterPassword(this, created, newKey);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(newKey);
            throw;
        }
    }

    /// <summary>
    /// Commits a master password prepared from this store's unprotected and unlocked state: reseals the
    /// current credentials into the prepared file, writes it, then swaps the held key.
    /// </summary>
    public async Task CommitMasterPasswordAsync(PendingMasterPassword pending, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pending);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A preparation commits to the store it was prepared from and at most once.
        if (!ReferenceEquals(pending.Owner, this) || pending.IsCommitted || pending.IsDisposed)
        {
            throw new InvalidOperationException(SupersededMessage);
        }
        await EnterAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again under the mutex, because the store may have gained a master password
            // or been locked since preparation.
            RequireUnprotectedAndUnlocked();
            byte[] current = await ReadAsync(_path, cancellationToken).ConfigureAwait(false);
            Dictionary<Guid, IReadOnlyDictionary<string, string>> credentials = Open(current);
            // Resealed from the credentials read under the mutex now, so saves and deletes made
            // since PrepareMasterPasswordAsync are not lost when the prepared file replaces the
            // current one.
            byte[] committed = EncryptedVaultFile.Reseal(pending.File.Span, pending.Key, credentials);
            await EncryptedVaultFile.WriteAsync(_path, committed, cancellationToken).ConfigureAwait(false);
            // Only now does the held key change: the old key could open the file
            // until the write above.
            AdoptKey(pending.Key);
            Volatile.Write(ref _passwordProtected, true);
            // Marking the preparation committed makes any second commit of it throw
            // SupersededMessage.
            pending.MarkCommitted();
            // The device key no longer opens the file, so its copy on disk goes.
            ForgetDeviceKey();
        }
        finally
        {
            Exit();
        }
        RaiseStateChanged();
    }

    /// <summary>
    /// Replaces the master password, given the current one. The file is rewrapped under a key derived
    /// from the new password.
    /// </summary>
    public async Task<MasterPasswordResult> ChangeMasterPasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken = default)
    {
        // Exceptions for programming errors, results for what a user can cause.
        ArgumentNullException.ThrowIfNull(currentPassword);
        ArgumentNullException.ThrowIfNull(newPassword);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (currentPassword.Length == 0)
        {
            return MasterPasswordResult.Refused(MasterPasswordOutcome.NothingEntered, NoCurrentPasswordMessage);
        }
        // Deriving the current key runs on the thread pool, like every other derivation here,
        // while ChangeAsync holds the mutex.
        return await ChangeAsync(newPassword, (file, newKey) => Task.Run(() =>
        {
            // Runs while ChangeAsync holds the mutex, so `file` is exactly the one
            // being replaced.
            byte[] currentKey = EncryptedVaultFile.DerivePrimaryKey(file, currentPassword);
            try
            {
                // A current password that does not open the file throws
                // EncryptedVaultFileException, which ChangeAsync maps to WrongMasterPassword.
                return EncryptedVaultFile.RewrapPrimary(file, currentKey, newKey);  // Throws before anything is rewrapped.
            }
            finally
            {
                CryptographicOperations.ZeroMemory(currentKey);
            }
        }, cancellationToken), MasterPasswordOutcome.WrongMasterPassword, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces the master password using the Recovery Key kept when it was set &#8212; the other way back
    /// in, for someone who has lost the old password, which is what the key was kept for.
    /// </summary>
    public async Task<MasterPasswordResult> ChangeMasterPasswordWithRecoveryKeyAsync(
        string typedRecoveryKey, string newPassword, CancellationToken cancellationToken = default)
    {
        // Exceptions for programming errors, results for what a user can cause.
        ArgumentNullException.ThrowIfNull(typedRecoveryKey);
        ArgumentNullException.ThrowIfNull(newPassword);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (string.IsNullOrWhiteSpace(typedRecoveryKey))
        {
            return MasterPasswordResult.Refused(MasterPasswordOutcome.NothingEntered, "Enter the Recovery Key you saved when this credential vault was created.");
        }
        // Checked before anything is read or unlocked.
        if (!RecoveryKey.TryParse(typedRecoveryKey, out RecoveryKey? typed))
        {
            return MasterPasswordResult.Refused(MasterPasswordOutcome.MalformedRecoveryKey, "That is not a Allalin Recovery Key. A Recovery Key is 52 letters and digits, usually written in groups of four separated by dashes.");
        }
        using (typed!)
        {
            return await ChangeAsync(newPassword, (file, newKey) =>
                Task.FromResult(EncryptedVaultFile.RewrapPrimary(file, typed, newKey)),  // Throws before anything is rewrapped, on a key that does not open the file.
                MasterPasswordOutcome.WrongRecoveryKey, cancellationToken).ConfigureAwait(false);
        }
    }

    // One place for the read-derive-rewrap-write-swap skeleton both changes share.
    /// <summary>Rewraps the file under a key derived from the new password, writes it and holds the new key. Refuses when the new password is empty, the file cannot be read or written, the file has no master password, or the given secret does not open it.</summary>
    private async Task<MasterPasswordResult> ChangeAsync(
        string newPassword,
        Func<byte[] /* file */, byte[] /* new key */, Task<byte[]>> rewrap,
        MasterPasswordOutcome whenRefused,
        CancellationToken cancellationToken)
    {
        // Refused before the mutex and before the file is read.
        if (newPassword.Length == 0)
        {
            return MasterPasswordResult.Refused(MasterPasswordOutcome.NothingEntered, NoNewPasswordMessage);
        }
        await EnterAsync(cancellationToken).ConfigureAwait(false);
        byte[]? newKey = null;
        try
        {
            byte[] file;
            try
            {
                // Through this class's read path, which turns a missing or unreadable file into a
                // refusal rather than a raw System.IO exception.
                file = await ReadAsync(_path, cancellationToken).ConfigureAwait(false);
            }
            catch (CredentialVaultUnavailableException exception)
            {
                return MasterPasswordResult.Refused(MasterPasswordOutcome.Unavailable, exception.Message);
            }
            try
            {
                // Asks the file itself, so a vault without a master password is refused before any
                // derivation.
                if (!EncryptedVaultFile.IsProtectedByMasterPassword(file))
                {
                    return MasterPasswordResult.Refused(MasterPasswordOutcome.NoMasterPassword, NoMasterPasswordMessage);
                }
                // The new password is derived under the parameters the current file declares,
                // because RewrapPrimary keeps that file's derivation description.
                newKey = await DeriveForFileAsync(file, newPassword, cancellationToken).ConfigureAwait(false);
                byte[] rewrapped = await rewrap(file, newKey).ConfigureAwait(false);
                await EncryptedVaultFile.WriteAsync(_path, rewrapped, cancellationToken).ConfigureAwait(false);
                // AdoptKey copies the key, so wiping newKey in the finally block does not touch
                // the key the store now holds.
                AdoptKey(newKey);
                Volatile.Write(ref _passwordProtected, true);
            }
            catch (EncryptedVaultFileException exception)
            {
                return Refuse(exception, whenRefused);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A failed write becomes a refusal, and the key held before this call stays held.
                return MasterPasswordResult.Refused(MasterPasswordOutcome.Unavailable, VaultFileUnwritableMessage);
            }
        }
        finally
        {
            // The key is wiped on every path, refused or done. A refusal leaves the key held
            // before this call in place.
            if (newKey is not null)
            {
                CryptographicOperations.ZeroMemory(newKey);
            }
            Exit();
        }
        RaiseStateChanged();
        return MasterPasswordResult.Done;
    }

    /// <inheritdoc />
    public async Task<bool> LockAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Read without the mutex. A store without a master password returns false before waiting
        // for anything.
        if (!IsProtectedByMasterPassword)
        {
            // A store without a master password has nothing to lock with.
            return false;
        }
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked under the mutex, so two concurrent locks raise StateChanged only once.
            if (IsLocked)
            {
                return false;  // Already locked — no event.
            }
            // No file read or write: locking only drops the keys held in memory.
            byte[]? removed = Interlocked.Exchange(ref _key, null);
            RecoveryKey? removedRecovery = Interlocked.Exchange(ref _recoveryKey, null);
            if (removed is not null)
            {
                CryptographicOperations.ZeroMemory(removed);
            }
            // Disposing the removed Recovery Key wipes what it held.
            removedRecovery?.Dispose();
        }
        finally
        {
            _mutex.Release();
        }
        RaiseStateChanged();
        return true;
    }

    /// <summary>
    /// Prepares a new Recovery Key: checks the current master password, derives a new key from it under
    /// fresh parameters and builds the vault under it, without changing the file or the store's keys.
    /// The rotation is applied by <see cref="CommitRecoveryKeyRotationAsync"/> or discarded by disposing
    /// the pending rotation.
    /// </summary>
    public Task<RecoveryKeyRotationResult> PrepareRecoveryKeyRotationAsync(string currentPassword, CancellationToken cancellationToken = default)
        => PrepareRecoveryKeyRotationAsync(currentPassword, VaultKdfParameters.CreateForNewVault(), cancellationToken);

    /// <remarks>
    /// Internal for the same reason as
    /// <see cref="PrepareMasterPasswordAsync(string, VaultKdfParameters,
    /// CancellationToken)"/>.
    /// </remarks>
    internal async Task<RecoveryKeyRotationResult> PrepareRecoveryKeyRotationAsync(
        string currentPassword,
        VaultKdfParameters keyDerivation,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(currentPassword);
        ArgumentNullException.ThrowIfNull(keyDerivation);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (currentPassword.Length == 0)
        {
            return RecoveryKeyRotationResult.Refused(MasterPasswordOutcome.NothingEntered, NoCurrentPasswordMessage);
        }
        byte[] file;
        try { file = await ReadAsync(_path, cancellationToken).ConfigureAwait(false); }
        catch (CredentialVaultUnavailableException exception) { return RecoveryKeyRotationResult.Refused(MasterPasswordOutcome.Unavailable, exception.Message); }
        byte[]? currentKey = null;
        byte[]? newKey = null;
        try
        {
            // Judged from the file, not from _passwordProtected.
            if (!EncryptedVaultFile.IsProtectedByMasterPassword(file))
            {
                return RecoveryKeyRotationResult.Refused(MasterPasswordOutcome.NoMasterPassword, NoMasterPasswordMessage);
            }
            currentKey = await DeriveForFileAsync(file, currentPassword, cancellationToken).ConfigureAwait(false);
            // Refuses a wrong password before anything new is built.
            IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> credentials =
                EncryptedVaultFile.Unprotect(file, currentKey);
            // The same password, under the fresh derivation parameters.
            newKey = await Task.Run(() => VaultKeyDerivation.DeriveKey(currentPassword, keyDerivation), cancellationToken).ConfigureAwait(false);
            NewVault created = EncryptedVaultFile.CreateUnderDerivedKey(credentials, newKey, keyDerivation);
            // Proves the new Recovery Key opens the prepared vault.
            EncryptedVaultFile.Unprotect(created.File.Span, created.RecoveryKey);
            // Ownership of both keys passes to the pending rotation here. Nulling the locals stops
            // the finally block from wiping keys the pending rotation still needs to commit.
            var pending = new PendingRecoveryKeyRotation(this, created, newKey, currentKey);
            newKey = null;
            currentKey = null;
            return RecoveryKeyRotationResult.Prepared(pending);
        }
        catch (EncryptedVaultFileException exception)
        {
            // A file the current password does not open is a wrong master password.
            return RecoveryKeyRotationResult.Refused(
                exception.Failure == EncryptedVaultFileFailure.Tampered ? MasterPasswordOutcome.WrongMasterPassword : MasterPasswordOutcome.Unavailable,
                exception.Message);
        }
        finally
        {
            if (currentKey is not null)
            {
                CryptographicOperations.ZeroMemory(currentKey);
            }
            if (newKey is not null)
            {
                CryptographicOperations.ZeroMemory(newKey);
            }
        }
    }

    /// <summary>
    /// Commits a prepared Recovery Key rotation: replaces the file with the prepared one, resealed with
    /// the current credentials, then swaps the held key.
    /// </summary>
    public async Task CommitRecoveryKeyRotationAsync(PendingRecoveryKeyRotation pending, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pending);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A preparation commits to the store it was prepared from and at most once.
        if (!ReferenceEquals(pending.Owner, this) || pending.IsCommitted || pending.IsDisposed)
        {
            throw new InvalidOperationException(SupersededMessage);
        }
        await EnterAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            byte[] current = await ReadAsync(_path, cancellationToken).ConfigureAwait(false);
            // The file must still open with the key the rotation was prepared from; when it
            // changed since, the commit is refused and the file is left as it is.
            IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> credentials;
            byte[] committed;
            try
            {
                // A file that no longer opens under the key the rotation was prepared from has
                // changed since preparation. Committing then would overwrite that change, so the
                // commit throws and the file is left untouched.
                credentials = EncryptedVaultFile.Unprotect(current, pending.CurrentKey);
            }
            catch (EncryptedVaultFileException exception)
            {
                throw new InvalidOperationException(SupersededMessage, exception);
            }
            // Resealing with the credentials read now, rather than the ones captured at
            // preparation, keeps any save or delete made between prepare and commit.
            committed = EncryptedVaultFile.Reseal(pending.File.Span, pending.Key, credentials);
            // It must open under the prepared key before it replaces the file.
            EncryptedVaultFile.Unprotect(committed, pending.Key);
            await EncryptedVaultFile.WriteAsync(_path, committed, cancellationToken).ConfigureAwait(false);
            // Only now does the held state change.
            AdoptKey(pending.Key);
            // The file stays protected by the master password.
            Volatile.Write(ref _passwordProtected, true);
            pending.MarkCommitted();
        }
        finally
        {
            Exit();
        }
        RaiseStateChanged();
    }

    /// <summary>
    /// Removes the master password: the file is resealed under a new key kept on this machine, after the
    /// current password has been checked.
    /// </summary>
    public async Task<MasterPasswordResult> RemoveMasterPasswordAsync(string currentPassword, CancellationToken cancellationToken = default)
    {
        // Exceptions for programming errors, results for what a user can cause.
        ArgumentNullException.ThrowIfNull(currentPassword);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (currentPassword.Length == 0)
        {
            return MasterPasswordResult.Refused(MasterPasswordOutcome.NothingEntered, NoCurrentPasswordMessage);
        }
        // Checked before the mutex, so a store without a device key path never reads or derives
        // anything.
        if (_deviceKeyFilePath is null)
        {
            return MasterPasswordResult.Refused(MasterPasswordOutcome.Unavailable, NoDeviceKeyPathMessage);
        }
        await EnterAsync(cancellationToken).ConfigureAwait(false);
        byte[]? currentKey = null;
        byte[]? deviceKey = null;
        bool deviceKeyWritten = false;
        try
        {
            byte[] file;
            try
            {
                // Through this class's read path, which turns a missing or unreadable file into a
                // refusal rather than a raw System.IO exception.
                file = await ReadAsync(_path, cancellationToken).ConfigureAwait(false);
            }
            catch (CredentialVaultUnavailableException exception)
            {
                return MasterPasswordResult.Refused(MasterPasswordOutcome.Unavailable, exception.Message);
            }
            try
            {
                if (!EncryptedVaultFile.IsProtectedByMasterPassword(file))
                {
                    return MasterPasswordResult.Refused(MasterPasswordOutcome.NoMasterPassword, NoMasterPasswordMessage);
                }
                currentKey = await DeriveForFileAsync(file, currentPassword, cancellationToken).ConfigureAwait(false);
                // A wrong password throws here, before a device key is made or any file is
                // touched.
                IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> credentials = EncryptedVaultFile.Unprotect(file, currentKey);  // Throws before anything changes.
                // The new file is proven to open under the new key before the key file is written.
                deviceKey = RandomNumberGenerator.GetBytes(KeySize);
                byte[] unprotected = EncryptedVaultFile.Protect(credentials, deviceKey);
                // Round-trips the new file before anything is written. A file that opens with a
                // different number of connections than the password-protected one would drop
                // credentials, so it is treated as an unwritable vault, and both the key file and
                // the vault are left as they were.
                if (EncryptedVaultFile.Unprotect(unprotected, deviceKey).Count != credentials.Count)
                {
                    throw new CredentialVaultUnavailableException(VaultFileUnwritableMessage);
                }
                // The key file is replaced before the vault is rewritten under it.
                DeviceVaultKey.Replace(_deviceKeyFilePath, deviceKey);
                deviceKeyWritten = true;
                await EncryptedVaultFile.WriteAsync(_path, unprotected, cancellationToken).ConfigureAwait(false);
                AdoptKey(deviceKey);
                // From here on LockAsync returns false, since nothing but the device key protects
                // the file.
                Volatile.Write(ref _passwordProtected, false);  // The file no longer depends on the master password.
                deviceKeyWritten = false;
            }
            catch (EncryptedVaultFileException exception)
            {
                // Reached only before the key file is replaced, so the finally block has nothing
                // to undo.
                return Refuse(exception, MasterPasswordOutcome.WrongMasterPassword);
            }
            catch (CredentialVaultUnavailableException exception)
            {
                return MasterPasswordResult.Refused(MasterPasswordOutcome.Unavailable, exception.Message);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return MasterPasswordResult.Refused(MasterPasswordOutcome.Unavailable, VaultFileUnwritableMessage);
            }
        }
        finally
        {
            // A device key written for a vault that was never rewritten is removed again.
            if (deviceKeyWritten)
            {
                ForgetDeviceKey();
            }
            if (currentKey is not null)
            {
                CryptographicOperations.ZeroMemory(currentKey);
            }
            if (deviceKey is not null)
            {
                CryptographicOperations.ZeroMemory(deviceKey);
            }
            Exit();
        }
        RaiseStateChanged();
        return MasterPasswordResult.Done;
    }

    /// <summary>A file that did not open is the given outcome; any other failure means the file is unavailable.</summary>
    private static MasterPasswordResult Refuse(EncryptedVaultFileException exception, MasterPasswordOutcome whenTampered) =>
        MasterPasswordResult.Refused(
            exception.Failure == EncryptedVaultFileFailure.Tampered ? whenTampered : MasterPasswordOutcome.Unavailable,
            exception.Message);

    /// <summary>The vault key a master password yields for this file, at the cost the file itself declares, derived on the thread pool.</summary>
    private static Task<byte[]> DeriveForFileAsync(byte[] file, string password, CancellationToken cancellationToken) =>
        Task.Run(() => EncryptedVaultFile.DerivePrimaryKey(file, password), cancellationToken);

    /// <summary>
    /// Holds a copy of the key and wipes whatever key was held before.
    /// </summary>
    private void AdoptKey(ReadOnlySpan<byte> key)
    {
        byte[] adopted = key.ToArray();
        byte[]? replaced = Interlocked.Exchange(ref _key, adopted);
        RecoveryKey? removed = Interlocked.Exchange(ref _recoveryKey, null);
        if (replaced is not null)
        {
            CryptographicOperations.ZeroMemory(replaced);
        }
        removed?.Dispose();
    }

    /// <summary>Holds a copy of the Recovery Key and wipes whatever key was held before.</summary>
    private void AdoptRecoveryKey(RecoveryKey recoveryKey)
    {
        // A copy is kept because the caller disposes the parsed key when its using block ends.
        RecoveryKey adopted = RecoveryKey.FromBytes(recoveryKey.Key);
        RecoveryKey? replaced = Interlocked.Exchange(ref _recoveryKey, adopted);
        byte[]? removed = Interlocked.Exchange(ref _key, null);
        if (removed is not null)
        {
            CryptographicOperations.ZeroMemory(removed);
        }
        replaced?.Dispose();
    }

    /// <summary>The shared gate for setting a master password: the file must not already have one, and a store without a key has nothing to seal a file with.</summary>
    private void RequireUnprotectedAndUnlocked()
    {
        // Checked first, so a locked store that already has a master password reports
        // AlreadyProtected rather than asking to be unlocked.
        if (IsProtectedByMasterPassword)
        {
            throw new InvalidOperationException(AlreadyProtectedMessage);
        }
        if (IsLocked)
        {
            throw new CredentialVaultUnavailableException(NotUnlockedForChangeMessage);
        }
    }

    /// <summary>Best-effort removal of the device key file.</summary>
    private void ForgetDeviceKey()
    {
        if (_deviceKeyFilePath is null) { return; }
        // Failures are swallowed, so a key file that cannot be deleted never fails an operation
        // that already succeeded.
        try { File.Delete(_deviceKeyFilePath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    // A listener's own fault must not turn a state change that already
    // happened into a failure.
    private void RaiseStateChanged()
    {
        // Any listener exception is swallowed.
        try { StateChanged?.Invoke(this, EventArgs.Empty); }
        catch (Exception) { /* see above */ }
    }

    /// <summary>Wipes the keys held in memory and releases the mutex.</summary>
    public void Dispose()
    {
        // A second Dispose returns without touching the mutex it already disposed.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        if (_key is not null)
        {
            // Wiped in place, because the field is not cleared.
            CryptographicOperations.ZeroMemory(_key);
        }
        _recoveryKey?.Dispose();
        _mutex.Dispose();
    }

    /// <summary>
    /// Shared and never written to, so OpenOrCreateWhileLocked can seal it into each new file.
    /// </summary>
    private static readonly IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> EmptyVault = new Dictionary<Guid, IReadOnlyDictionary<string, string>>();

    private static byte[] Read(string path)
    {
        try
        {
            return File.ReadAllBytes(path);
        }
        catch (FileNotFoundException exception)
        {
            throw new CredentialVaultUnavailableException(NoVaultFileMessage, exception);
        }
        catch (DirectoryNotFoundException exception)
        {
            throw new CredentialVaultUnavailableException(NoVaultFileMessage, exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new CredentialVaultUnavailableException(VaultFileUnreadableMessage, exception);
        }
        catch (IOException exception)
        {
            throw new CredentialVaultUnavailableException(VaultFileUnreadableMessage, exception);
        }
    }

    /// <summary>Reads the file, turning a missing file or an unreadable one into a message that refers to the vault rather than to its path.</summary>
    private static async Task<byte[]> ReadAsync(string path, CancellationToken cancellationToken)
    {
        // A token cancelled before the call throws here, before any file handle is opened.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            return await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (FileNotFoundException exception)
        {
            throw new CredentialVaultUnavailableException(NoVaultFileMessage, exception);
        }
        catch (DirectoryNotFoundException exception)
        {
            throw new CredentialVaultUnavailableException(NoVaultFileMessage, exception);
        }
        catch (UnauthorizedAccessException exception)
        {
            throw new CredentialVaultUnavailableException(VaultFileUnreadableMessage, exception);
        }
        catch (IOException exception)
        {
            throw new CredentialVaultUnavailableException(VaultFileUnreadableMessage, exception);
        }
    }

    /// <summary>
    /// The copy is mutable, so SaveAsync and DeleteAsync can change it without touching what
    /// Unprotect returned.
    /// </summary>
    private Dictionary<Guid, IReadOnlyDictionary<string, string>> Open(ReadOnlySpan<byte> file)
    {
        // Whichever key the store holds opens the file.
        IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> credentials = _key is not null
            ? EncryptedVaultFile.Unprotect(file, _key)
            : EncryptedVaultFile.Unprotect(file, _recoveryKey!);
        return new Dictionary<Guid, IReadOnlyDictionary<string, string>>(credentials);
    }

    /// <summary>
    /// Re-seals every credential under the held key and writes the file.
    /// </summary>
    private Task WriteAsync(
        ReadOnlySpan<byte> file,
        IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> credentials,
        CancellationToken cancellationToken)
    {
        // Resealed under whichever key the store holds, so a store unlocked with the Recovery Key
        // keeps the file openable by it.
        byte[] sealed_ = _key is not null
            ? EncryptedVaultFile.Reseal(file, _key, credentials)
            : EncryptedVaultFile.Reseal(file, _recoveryKey!, credentials);
        return EncryptedVaultFile.WriteAsync(_path, sealed_, cancellationToken);
    }

    /// <summary>Takes the process lock first and the cross-process claim second.</summary>
    private async Task EnterAsync(CancellationToken cancellationToken)
    {
        await _mutex.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The claim is stored in a field so that Exit, which takes no arguments, can release
            // it.
            _fileLock = await VaultFileLock.AcquireAsync(_path, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A cancelled or failed claim gives the process lock back.
            _mutex.Release();
            throw;
        }
    }

    /// <summary>Releases the cross-process claim and the process lock, in that order.</summary>
    private void Exit()
    {
        // Exchange takes the claim out of the field before disposing it, so a claim is disposed at
        // most once and the field never keeps pointing at a disposed claim.
        VaultFileLock? claim = Interlocked.Exchange(ref _fileLock, null);
        claim?.Dispose();
        // Released last, so no other call in this process can enter while the claim is still held.
        _mutex.Release();
    }

    private void RequireUnlocked()
    {
        if (IsLocked)
        {
            throw new CredentialVaultUnavailableException(LockedMessage);
        }
    }

    private void RequireUsable(Guid connectionId)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Guid.Empty is refused as an id before the mutex is taken.
        if (connectionId == Guid.Empty)
        {
            throw new ArgumentException("Connection id must not be empty.", nameof(connectionId));
        }
    }
    
    /// <summary>
    /// The age at which a leftover from an interrupted write counts as abandoned and is swept.
    /// Anything younger may still belong to a write in progress.
    /// </summary>
    internal static readonly TimeSpan AbandonedWriteAge = TimeSpan.FromMinutes(10);
}
