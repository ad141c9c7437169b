using System.Security.Cryptography;

namespace Allalin.Security;

/// <summary>
/// Moves every remembered credential set out of an existing Allalin credential file into the
/// OS-native store, leaves one the OS store already holds differently where it is, and reseals
/// the file with only those left in it.
/// </summary>
/// <remarks>
/// <para>
/// A file that is protected by a master password, whose key is missing, or that cannot be
/// opened leaves the credentials where they are instead of being written somewhere they cannot
/// be read back out of.
/// </para>
/// <para>
/// A credential is deleted from the file only once the OS store has given it back exactly as it
/// was saved: a failed round trip must not cost the only remembered copy. When some credential
/// could not be moved, this run's writes are undone and the file is left as it was read.
/// </para>
/// </remarks>
internal static class CredentialMigration
{
    /// <summary>
    /// Returned as the Problem of KeptPasswordProtectedFile. CredentialVault then passes it on as
    /// the fallback reason shown to the person.
    /// </summary>
    internal const string PasswordProtectedReason =
        "your credentials are protected by a master password in Allalin's own encrypted file, " +
        "so Allalin keeps using that file.";

    internal const string KeyMissingProblem =
        "the key to Allalin's credential file is missing, so the credentials in it cannot be moved.";

    internal const string DidNotReadBackProblem =
        "the OS-native store did not give a credential back exactly as it was saved, so nothing was moved.";

    internal const string UnexpectedProblem =
        "the OS-native store refused the credentials, so nothing was moved.";

    internal static async Task<CredentialMigrationResult> MoveAsync(
        string vaultFilePath, string vaultKeyFilePath, ICredentialStore native,
        Action? beforeTheFileIsChanged = null)
    {
        // Arguments are checked before the file is looked at, so a blank path throws even when
        // there is nothing to move.
        ArgumentException.ThrowIfNullOrWhiteSpace(vaultFilePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(vaultKeyFilePath);
        ArgumentNullException.ThrowIfNull(native);

        // With no file there is nothing to lock or read, so this returns without taking the lock.
        if (!File.Exists(vaultFilePath)) return CredentialMigrationResult.NothingToMove;

        try
        {
            // Hold the vault file's lock across the read, the native-store writes and the
            // reseal: a concurrent rekey or remember then cannot rewrite the file in between.
            using var locked = await VaultFileLock.AcquireAsync(vaultFilePath).ConfigureAwait(false);
            // The lock declared above is released only when this method returns. That is after
            // every await inside the move, including the reseal or the deletes.
            return await MoveWhileLockedAsync(vaultFilePath, vaultKeyFilePath, native,
                                              beforeTheFileIsChanged).ConfigureAwait(false);
        }
        catch (CredentialVaultUnavailableException exception)
        {
            // The lock could not be taken: nothing has been moved, the file is left as it was.
            return new CredentialMigrationResult(CredentialMigrationOutcome.Failed, problem: exception.Message);
        }
    }

    private static async Task<CredentialMigrationResult> MoveWhileLockedAsync(
        string vaultFilePath, string vaultKeyFilePath, ICredentialStore native,
        Action? beforeTheFileIsChanged)
    {
        // Re-check under the lock: a concurrent run may have finished and deleted the file
        // between the unlocked check and acquiring the lock.
        if (!File.Exists(vaultFilePath)) return CredentialMigrationResult.NothingToMove;

        byte[] file;
        IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> contents;
        // The bytes are read once, under the lock. The same bytes are passed to Reseal later, so
        // the file is rewritten from what was read here.
        try { file = File.ReadAllBytes(vaultFilePath); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new CredentialMigrationResult(CredentialMigrationOutcome.FileUnreadable, problem:
                "Allalin could not read its credential vault file. Check that you still have permission to read it.");
        }

        // Starts null so the catch below zeroes a key only when one was actually loaded.
        byte[]? key = null;
        try
        {
            // A master-password file cannot be opened without its password, so it stays in use.
            if (EncryptedVaultFile.IsProtectedByMasterPassword(file))
                return new CredentialMigrationResult(CredentialMigrationOutcome.KeptPasswordProtectedFile,
                    problem: PasswordProtectedReason);

            // The key file is read under its own lock, so a concurrent rekey cannot replace it
            // mid-read.
            using (VaultFileLock.Acquire(vaultKeyFilePath))
                key = DeviceVaultKey.LoadIfPresentWhileLocked(vaultKeyFilePath);
            // A missing key gives FileUnreadable. That sets KeepUsingFile, so the caller falls
            // back to the file instead of retiring it.
            if (key == null)
                return new CredentialMigrationResult(CredentialMigrationOutcome.FileUnreadable, problem: KeyMissingProblem);

            contents = EncryptedVaultFile.Unprotect(file, key);
        }
        catch (EncryptedVaultFileException exception)
        {
            // Unprotect failed after the key loaded. The success path zeroes it in the finally
            // further down instead.
            if (key != null) CryptographicOperations.ZeroMemory(key);
            return new CredentialMigrationResult(CredentialMigrationOutcome.FileUnreadable, problem: exception.Message);
        }
        catch (CredentialVaultUnavailableException exception)
        {
            // The key file's lock could not be taken. This is reported as unreadable, not as
            // Failed, so the file stays in use.
            return new CredentialMigrationResult(CredentialMigrationOutcome.FileUnreadable, problem: exception.Message);
        }

        // The key is zeroed whether the move returns or throws.
        try { return await MoveContentsAsync(vaultFilePath, vaultKeyFilePath, native, file, key, contents, beforeTheFileIsChanged).ConfigureAwait(false); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    private static async Task<CredentialMigrationResult> MoveContentsAsync(
        string vaultFilePath, string vaultKeyFilePath, ICredentialStore native, byte[] file,
        byte[] key, IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> contents,
        Action? beforeTheFileIsChanged)
    {
        // Ordered by connection id: two runs over the same file then write the same OS
        // credentials in the same order and leave the same remainder.
        var remaining = new Dictionary<Guid, IReadOnlyDictionary<string, string>>();
        // Holds only ids this run saved, or was about to save. Rollback deletes these and nothing
        // that was already in the OS store.
        var writtenThisRun = new List<Guid>();
        // Counts entries already in the OS store with identical values. These are not written and
        // not kept, so they leave the file at reseal.
        var alreadyThere = 0;

        try
        {
            foreach (var (connectionId, values) in contents.OrderBy(entry => entry.Key))
            {
                // A null result means the OS store holds nothing under this id.
                var existing = await native.GetAsync(connectionId).ConfigureAwait(false);
                if (existing != null)
                {
                    // Already in the OS store: counted when it matches, kept in the file when
                    // it differs.
                    if (Same(existing, values)) alreadyThere++;
                    else remaining[connectionId] = values;
                    // A differing OS entry is never overwritten. Its file copy survives in
                    // remaining, so both versions stay remembered.
                    continue;
                }

                // Absent here: recorded before the write so an interruption after the call
                // still rolls back what may have been saved.
                writtenThisRun.Add(connectionId);
                await native.SaveAsync(connectionId, values).ConfigureAwait(false);
                // A second read, not the save's own success, decides whether the entry may leave
                // the file.
                var readBack = await native.GetAsync(connectionId).ConfigureAwait(false);
                // Same compares values ordinally. For example, "Secret" read back as "secret"
                // counts as a mismatch and aborts the whole run.
                if (readBack == null || !Same(readBack, values))
                {
                    // Entries already saved earlier in this run are undone too. Nothing is partly
                    // moved.
                    await RollBackAsync(native, writtenThisRun).ConfigureAwait(false);
                    return new CredentialMigrationResult(CredentialMigrationOutcome.Failed, problem: DidNotReadBackProblem);
                }
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The OS store failed. This run's writes are undone, and the file still holds
            // every credential.
            await RollBackAsync(native, writtenThisRun).ConfigureAwait(false);
            // Failed does not set KeepUsingFile, so the caller still chooses the OS store. The
            // unchanged file is tried again on the next open.
            return new CredentialMigrationResult(CredentialMigrationOutcome.Failed,
                problem: exception is CredentialVaultUnavailableException ? exception.Message : UnexpectedProblem);
        }

        // Last call before the file is touched.
        beforeTheFileIsChanged?.Invoke();

        // Counted before the file changes, so the result reports the moves even if the file update
        // below throws.
        var moved = writtenThisRun.Count;
        var keptInFile = remaining.Count;
        try
        {
            // This branch is also taken for a file that decrypted to no entries: it is deleted
            // together with its key.
            if (remaining.Count == 0)
            {
                // Every remembered credential is in the OS store: the file goes first, then
                // its key.
                File.Delete(vaultFilePath);
                // The key file is deleted under its own lock, the same one its reader takes.
                using (VaultFileLock.Acquire(vaultKeyFilePath))
                    File.Delete(vaultKeyFilePath);
            }
            else if (moved + alreadyThere > 0)
            {
                // Something stays remembered, so the file keeps only that. When nothing was
                // moved or already there, the file is left as read.
                EncryptedVaultFile.Write(vaultFilePath, EncryptedVaultFile.Reseal(file, key, remaining));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CredentialVaultUnavailableException)
        {
            // The moves were read back, so the result stands even when the vault file or its
            // key file could not be updated.
        }

        // All three are zero only when the file held no entries. That case reports NothingToMove
        // even though the file was deleted.
        return moved + alreadyThere + keptInFile == 0
            ? CredentialMigrationResult.NothingToMove
            : new CredentialMigrationResult(CredentialMigrationOutcome.Moved, moved, alreadyThere, keptInFile);
    }

    /// <summary>Undoes this run's writes when the run does not finish, including a write the
    /// run recorded before attempting it. Best effort: a delete that fails is left behind.</summary>
    private static async Task RollBackAsync(ICredentialStore native, List<Guid> writtenThisRun)
    {
        // Ids are deleted in the order they were written, one delete per id.
        foreach (var connectionId in writtenThisRun)
        {
            // A failed delete does not stop the loop, so every remaining id still gets its delete
            // attempted.
            try { await native.DeleteAsync(connectionId).ConfigureAwait(false); }
            catch (Exception exception) when (exception is not OutOfMemoryException) { /* left behind */ }
        }
    }

    /// <summary>
    /// Equal counts plus every left key found in right means both hold the same names. Key lookup
    /// uses right's own comparer, and values must match exactly, case included.
    /// </summary>
    internal static bool Same(IReadOnlyDictionary<string, string> left, IReadOnlyDictionary<string, string> right)
    {
        if (left.Count != right.Count) return false;
        foreach (var (name, value) in left)
        {
            if (!right.TryGetValue(name, out var other) || !string.Equals(value, other, StringComparison.Ordinal))
                return false;
        }
        return true;
    }
}
