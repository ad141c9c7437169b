using System.IO;
using System.Security.Cryptography;

namespace Allalin.Security;

/// <summary>Loads, creates and replaces the key to the credential file.</summary>
/// <remarks>
/// Every access happens under the vault file lock, so concurrent callers see one key.
/// </remarks>
public static class DeviceVaultKey
{
    /// <summary>A device vault key is 32 bytes.</summary>
    public const int KeySizeBytes = 32;

    /// <summary>Worded for the card rather than the exception, so it holds in both surfaces.</summary>
    public const string UnreadableMessage =
        "Allalin could not read the key to its own credential file. Check that you still have permission to read it.";

    /// <summary>Worded for the card rather than the exception, so it holds in both surfaces.</summary>
    public const string UnwritableMessage =
        "Allalin could not set up the key to its own credential file. Check that it can write to its application data folder.";

    /// <summary>Reads the per-user key, creating it only when no file exists at all.</summary>
    /// <remarks>
    /// A key file that is there but the wrong size throws rather than being replaced, because it is
    /// not a key Allalin wrote and guessing at it only deepens the loss. Several threads calling at
    /// once get one key, since the lock is taken here.
    /// </remarks>
    public static byte[] LoadOrCreate(string keyFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyFilePath);
        using var gate = VaultFileLock.Acquire(keyFilePath);
        return LoadOrCreateWhileLocked(keyFilePath);
    }

    /// <summary>Reads the key without creating one, leaving an absent key absent.</summary>
    /// <remarks>
    /// For a caller that only reads and must not bind the vault to a new key. A key of the wrong
    /// size throws.
    /// </remarks>
    internal static byte[]? LoadIfPresentWhileLocked(string keyFilePath)
    {
        // The caller must already hold the vault file lock, as the method name says; this method
        // takes no lock itself.
        var key = TryRead(keyFilePath);
        if (key is not null && key.Length != KeySizeBytes)
        {
            // The wrong-size bytes are never returned, so they are wiped before throwing.
            CryptographicOperations.ZeroMemory(key);
            throw new CredentialVaultUnavailableException(DescribeWrongSize(key.Length));
        }

        return key;
    }

    internal static byte[] LoadOrCreateWhileLocked(string keyFilePath)
    {
        // An existing key of the right size wins. A new key is created only when TryRead found no
        // file at all.
        if (LoadIfPresentWhileLocked(keyFilePath) is { } key)
        {
            return key;
        }

        // No file at all means nothing has been stored yet, or the key was lost along with every file
        // that depended on it, and either way there is nothing for a new one to reconcile against.
        var created = RandomNumberGenerator.GetBytes(KeySizeBytes);
        try
        {
            Write(keyFilePath, created);
        }
        catch
        {
            // The key was never persisted, so it is wiped rather than left in memory for a caller
            // that will never receive it.
            CryptographicOperations.ZeroMemory(created);
            throw;
        }
        return created;
    }

    internal static void Replace(string keyFilePath, ReadOnlySpan<byte> key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyFilePath);
        // The size is validated before taking the lock, so a malformed key never blocks other
        // callers or reaches the file.
        if (key.Length != KeySizeBytes)
        {
            throw new ArgumentException($"A device vault key is {KeySizeBytes} bytes, not {key.Length}.", nameof(key));
        }

        using var gate = VaultFileLock.Acquire(keyFilePath);
        Write(keyFilePath, key);
    }

    /// <summary>Worded for the card rather than the exception, and naming what to move away.</summary>
    public static string DescribeWrongSize(int length) =>
        $"The key to Allalin's credential file is {length} bytes rather than {KeySizeBytes}, so it is not a key Allalin wrote. " +
        "Move it aside only if you also move the credential file beside it, because neither is any use without the other.";

    // A missing file is the normal first run rather than a fault, and the vault directory may not be
    // there yet either, so both are the same answer.
    private static byte[]? TryRead(string path)
    {
        try
        {
            // FileNotFoundException is still caught because the file can vanish between the Exists
            // check and the read.
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        catch (UnauthorizedAccessException failure)
        {
            throw new CredentialVaultUnavailableException(UnreadableMessage, failure);
        }
        catch (IOException failure)
        {
            throw new CredentialVaultUnavailableException(UnreadableMessage, failure);
        }
    }

    private static void Write(string path, ReadOnlySpan<byte> key)
    {
        try
        {
            EncryptedVaultFile.Write(path, key);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            throw new CredentialVaultUnavailableException(UnwritableMessage, failure);
        }
    }
}
