namespace Allalin.Security;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The two ways to open a credential vault file, as typed operations that never leak a secret: the
/// <b>master password</b> and the <b>Recovery Key</b>. Each works on a vault file's bytes and, over a path,
/// with the read kept cancellable and off the caller's thread.
/// </summary>
public static class VaultUnlock
{
    /// <summary>
    /// What the unlock prompt writes for opening a vault with no master password typed.
    /// </summary>
    public const string NoMasterPasswordEnteredMessage =
        "Enter the master password for this credential vault, or use your Recovery Key if you have lost it.";

    /// <summary>
    /// What the unlock prompt writes for opening a vault with no Recovery Key typed.
    /// </summary>
    public const string NoRecoveryKeyEnteredMessage =
        "Enter the Recovery Key you saved when this credential vault was created.";

    /// <summary>What the unlock prompt writes when the vault file is not there.</summary>
    public const string VaultFileMissingMessage = "There is no credential vault file to unlock yet.";

    /// <summary>
    /// What the unlock prompt writes when the vault file could not be read at all, rather than read and found
    /// wanting.
    /// </summary>
    public const string VaultFileUnreadableMessage =
        "Allalin could not read its credential vault file. Check that the file is still there and that you have " +
        "permission to read it.";

    /// <summary><b>Unlocks</b> a credential vault file with its master password.</summary>
    /// <param name="file">The file holding the payload.</param>
    /// <param name="masterPassword">What was typed, exactly as typed; nothing is trimmed.</param>
    /// <returns>
    /// <b>Unlocked</b>, carrying the key. Otherwise a <b>refusal</b> - empty, wrong, damaged or
    /// unsupported - whose message carries nothing secret.
    /// Never throws for such a file.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="masterPassword"/> is <see langword="null"/>.</exception>
    public static VaultUnlockResult WithMasterPassword(ReadOnlySpan<byte> file, string masterPassword)
    {
        ArgumentNullException.ThrowIfNull(masterPassword);

        // Only the empty string counts as nothing entered. A whitespace password is tried as
        // typed, unlike the Recovery Key check below.
        if (masterPassword.Length == 0)
        {
            return VaultUnlockResult.Refused(
                VaultUnlockMethod.MasterPassword, VaultUnlockFailure.NothingEntered,
                NoMasterPasswordEnteredMessage);
        }

        try
        {
            // The decryption itself is left to EncryptedVaultFile. Only its own exception types
            // become refusals; anything else propagates.
            return VaultUnlockResult.Unlocked(
                VaultUnlockMethod.MasterPassword, EncryptedVaultFile.Unprotect(file, masterPassword));
        }
        catch (EncryptedVaultFileException exception)
        {
            // The refusal carries the exception's own message.
            return Refuse(VaultUnlockMethod.MasterPassword, exception);
        }
        catch (PlatformNotSupportedException exception)
        {
            // A platform that cannot run the file's derivation: an unsupported file, not a wrong password.
            return Unsupported(VaultUnlockMethod.MasterPassword, exception);
        }
    }

    /// <summary>
    /// <b>Unlocks</b> a credential vault file with the Allalin Recovery Key.
    /// </summary>
    /// <param name="file">The file holding the payload.</param>
    /// <param name="typedRecoveryKey">
    /// What was typed or pasted, exactly as it was, parsed with <see cref="RecoveryKey.TryParse"/>.
    /// </param>
    /// <returns>
    /// <b>Unlocked</b> (carrying the key) or a <b>refusal</b>, exactly as <see cref="WithMasterPassword"/>.
    /// Never throws for a file.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="typedRecoveryKey"/> is <see langword="null"/>.</exception>
    public static VaultUnlockResult WithRecoveryKey(ReadOnlySpan<byte> file, string typedRecoveryKey)
    {
        ArgumentNullException.ThrowIfNull(typedRecoveryKey);

        // Nothing typed is not a malformed key: the message says there is nothing to try.
        if (string.IsNullOrWhiteSpace(typedRecoveryKey))
        {
            return VaultUnlockResult.Refused(
                VaultUnlockMethod.RecoveryKey, VaultUnlockFailure.NothingEntered,
                NoRecoveryKeyEnteredMessage);
        }

        // A malformed key is refused before any decryption is attempted.
        if (!RecoveryKey.TryParse(typedRecoveryKey, out var recoveryKey))
        {
            return VaultUnlockResult.Refused(
                VaultUnlockMethod.RecoveryKey, VaultUnlockFailure.MalformedRecoveryKey,
                "That is not a Allalin Recovery Key. A Recovery Key is 52 letters and digits, usually written in " +
                "groups of four separated by dashes.");
        }

        // The parsed key is disposed however Unprotect ends, whether it returns or throws.
        using (recoveryKey)
        {
            try
            {
                return VaultUnlockResult.Unlocked(
                    VaultUnlockMethod.RecoveryKey, EncryptedVaultFile.Unprotect(file, recoveryKey));
            }
            catch (EncryptedVaultFileException exception)
            {
                return Refuse(VaultUnlockMethod.RecoveryKey, exception);
            }
            catch (PlatformNotSupportedException exception)
            {
                // See WithMasterPassword.
                return Unsupported(VaultUnlockMethod.RecoveryKey, exception);
            }
        }
    }

    /// <summary>
    /// <b>Unlocks</b> the credential vault file at <paramref name="path"/> with its master password.
    /// </summary>
    /// <remarks>
    /// The read is kept off the caller's thread and cancellable. A <b>missing</b> file and an <b>unreadable</b>
    /// one are each named (<see cref="VaultFileMissingMessage"/>, <see cref="VaultFileUnreadableMessage"/>) -
    /// neither is "the password was wrong".
    /// </remarks>
    /// <exception cref="ArgumentException"><paramref name="path"/> is <see langword="null"/>, empty or whitespace.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="masterPassword"/> is <see langword="null"/>.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled while reading.</exception>
    public static async Task<VaultUnlockResult> FromFileWithMasterPasswordAsync(
        string path, string masterPassword, CancellationToken cancellationToken = default)
    {
        // Checked before the read, so a null password throws even when the file is missing.
        ArgumentNullException.ThrowIfNull(masterPassword);

        var (file, refusal) = await ReadAsync(path, VaultUnlockMethod.MasterPassword, cancellationToken)
            .ConfigureAwait(false);
        // Exactly one of the pair is set, so refusal is non-null whenever file is null.
        return file is null ? refusal! : WithMasterPassword(file, masterPassword);
    }

    /// <summary>
    /// <b>Unlocks</b> the credential vault file at <paramref name="path"/> with the Allalin Recovery Key, with
    /// the read kept off the caller's thread and cancellable, and the same missing/unreadable distinction as
    /// <see cref="FromFileWithMasterPasswordAsync"/>.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="path"/> is <see langword="null"/>, empty or whitespace.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="typedRecoveryKey"/> is <see langword="null"/>.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled while reading.</exception>
    public static async Task<VaultUnlockResult> FromFileWithRecoveryKeyAsync(
        string path, string typedRecoveryKey, CancellationToken cancellationToken = default)
    {
        // Checked before the read, so a null key throws even when the file is missing.
        ArgumentNullException.ThrowIfNull(typedRecoveryKey);

        var (file, refusal) = await ReadAsync(path, VaultUnlockMethod.RecoveryKey, cancellationToken)
            .ConfigureAwait(false);
        // Exactly one of the pair is set, so refusal is non-null whenever file is null.
        return file is null ? refusal! : WithRecoveryKey(file, typedRecoveryKey);
    }

    /// <summary>
    /// Reads a vault file whole, or <b>refuses</b> with the missing/unreadable distinction - the one read every
    /// file-taking method above shares.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="path"/> is <see langword="null"/>, empty or whitespace.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled while reading.</exception>
    private static async Task<(byte[]? File, VaultUnlockResult? Refusal)> ReadAsync(
        string path, VaultUnlockMethod method, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // A token that is already cancelled throws here instead of turning into a refusal.
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // One complete read, off the caller's thread and with its cancellation honoured.
            return (await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false), null);
        }
        catch (FileNotFoundException)
        {
            // A missing file and a missing directory are both reported as "no vault yet".
            return (null, VaultUnlockResult.Refused(
                method, VaultUnlockFailure.VaultFileMissing, VaultFileMissingMessage));
        }
        catch (DirectoryNotFoundException)
        {
            // A missing directory gets the same answer as a missing file.
            return (null, VaultUnlockResult.Refused(
                method, VaultUnlockFailure.VaultFileMissing, VaultFileMissingMessage));
        }
        catch (UnauthorizedAccessException)
        {
            // Permission problems count as unreadable, not missing. This catch comes before
            // IOException.
            return (null, VaultUnlockResult.Refused(
                method, VaultUnlockFailure.VaultFileUnreadable, VaultFileUnreadableMessage));
        }
        catch (IOException)
        {
            // Locked by another process and other transient read failures share this answer: the file exists but
            // could not be read just now.
            return (null, VaultUnlockResult.Refused(
                method, VaultUnlockFailure.VaultFileUnreadable, VaultFileUnreadableMessage));
        }
    }

    /// <summary>
    /// One file-decryption failure, classified for the prompt, with the exception's own secret-free message.
    /// An unrecognised failure is refused as unknown rather than as a bad key.
    /// </summary>
    internal static VaultUnlockResult Refuse(
        VaultUnlockMethod method, EncryptedVaultFileException exception) =>
        VaultUnlockResult.Refused(method, Classify(method, exception.Failure), exception.Message);

    /// <summary>
    /// The refusal for <see cref="PlatformNotSupportedException"/>: a platform or runtime that cannot run a
    /// vault file's derivation, reported as an unsupported vault file.
    /// </summary>
    internal static VaultUnlockResult Unsupported(
        VaultUnlockMethod method, PlatformNotSupportedException exception) =>
        VaultUnlockResult.Refused(method, VaultUnlockFailure.UnsupportedVaultFile, exception.Message);

    /// <summary>
    /// Any failure value not listed here becomes Unknown, never a wrong password or an unrecognised
    /// key.
    /// </summary>
    private static VaultUnlockFailure Classify(VaultUnlockMethod method, EncryptedVaultFileFailure failure) => failure switch
    {
        // A wrong key and a tampered file cannot be told apart; which is reported depends on what was typed.
        EncryptedVaultFileFailure.Tampered =>
            method == VaultUnlockMethod.RecoveryKey
                ? VaultUnlockFailure.WrongRecoveryKey
                : VaultUnlockFailure.WrongMasterPassword,
        EncryptedVaultFileFailure.NoRecoveryKey => VaultUnlockFailure.NoRecoveryKey,
        EncryptedVaultFileFailure.NotAAllalinVaultFile => VaultUnlockFailure.NotAVaultFile,
        EncryptedVaultFileFailure.Truncated => VaultUnlockFailure.DamagedVaultFile,
        EncryptedVaultFileFailure.UnreadableContents => VaultUnlockFailure.DamagedVaultFile,
        EncryptedVaultFileFailure.UnsupportedFormatVersion => VaultUnlockFailure.UnsupportedVaultFile,
        EncryptedVaultFileFailure.UnsupportedKeyDerivation => VaultUnlockFailure.UnsupportedVaultFile,
        _ => VaultUnlockFailure.Unknown,
    };
}
