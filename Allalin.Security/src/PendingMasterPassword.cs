using System.Security.Cryptography;

namespace Allalin.Security;

/// <summary>
/// A master password that has been derived but not handed to the store yet.
/// </summary>
/// <remarks>
/// The Recovery Key is presented while this is pending, and only when the user has
/// confirmed it is kept safe is the file written. Cancelling - or any failure in between -
/// disposes this instead, which wipes the key, and nothing was ever written.
/// </remarks>
public sealed class PendingMasterPassword : IDisposable
{
    private readonly NewVault _vault;
    private readonly byte[] _key;
    private bool _disposed;

    /// <summary>
    /// The key array is taken over without copying and wiped on Dispose, so the caller must not
    /// keep using it.
    /// </summary>
    internal PendingMasterPassword(EncryptedFileCredentialStore owner, NewVault vault, byte[] key)
    {
        Owner = owner;
        _vault = vault;
        _key = key;
    }

    /// <summary>The Recovery Key to show once, before committing.</summary>
    public NewVault Vault => _vault;

    /// <summary>Whether the file has actually been written.</summary>
    public bool IsCommitted { get; private set; }

    internal EncryptedFileCredentialStore Owner { get; }

    internal ReadOnlyMemory<byte> File => _vault.File;

    /// <summary>
    /// Reading the key after disposal throws instead of returning wiped zeros.
    /// </summary>
    internal ReadOnlySpan<byte> Key
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _key;
        }
    }

    internal bool IsDisposed => _disposed;

    internal void MarkCommitted() => IsCommitted = true;

    /// <summary>
    /// Wipes the derived key and drops the Recovery Key's text.
    /// </summary>
    /// <remarks>
    /// Safe to call at any point, and repeatedly.
    /// </remarks>
    public void Dispose()
    {
        // Disposal also runs after a commit, so committing must finish using the key before this
        // is called.
        if (_disposed) return;
        _disposed = true;

        CryptographicOperations.ZeroMemory(_key);
        _vault.RecoveryKey.Dispose();
    }

    public override string ToString() => "A master password waiting for its Recovery Key to be saved.";
}
