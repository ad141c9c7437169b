using System.Security.Cryptography;

namespace Allalin.Security;

/// <summary>
/// A master password with a new Recovery Key to seal it under, which the store is still
/// using under the <em>old</em> seal for as long as the file has not been replaced.
/// </summary>
/// <remarks>
/// Both the key the new file is sealed under and the key of the current file are held here,
/// the new Recovery Key is shown, and replacing the file is the single act that invalidates
/// the old seal.
/// </remarks>
public sealed class PendingRecoveryKeyRotation : IDisposable
{
    private readonly NewVault _vault;
    private readonly byte[] _key;
    private readonly byte[] _currentKey;
    private bool _disposed;

    /// <summary>
    /// Both key arrays are taken over without copying and are wiped together on Dispose.
    /// </summary>
    internal PendingRecoveryKeyRotation(EncryptedFileCredentialStore owner, NewVault vault, byte[] key, byte[] currentKey)
    {
        Owner = owner;
        _vault = vault;
        _key = key;
        _currentKey = currentKey;
    }

    /// <summary>The new Recovery Key to show once, before committing.</summary>
    public NewVault Vault => _vault;

    /// <summary>Whether the replacement file has been written and the new seal is in use.</summary>
    public bool IsCommitted { get; private set; }

    internal EncryptedFileCredentialStore Owner { get; }

    internal ReadOnlyMemory<byte> File => _vault.File;

    /// <summary>The derived key the new file is sealed under.</summary>
    internal ReadOnlySpan<byte> Key
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _key;
        }
    }

    /// <summary>The derived key the <em>current</em> file is sealed under.</summary>
    internal ReadOnlySpan<byte> CurrentKey
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _currentKey;
        }
    }

    internal bool IsDisposed => _disposed;

    internal void MarkCommitted() => IsCommitted = true;

    /// <summary>Wipes both derived keys and drops the Recovery Key's text.</summary>
    public void Dispose()
    {
        // Both keys are wiped even when only one was used, and repeated calls do nothing.
        if (_disposed) return;
        _disposed = true;

        CryptographicOperations.ZeroMemory(_key);
        CryptographicOperations.ZeroMemory(_currentKey);
        _vault.RecoveryKey.Dispose();
    }

    public override string ToString() => "A new Recovery Key waiting to be saved.";
}
