namespace Allalin.UI;

using System;
using System.Threading;
using System.Threading.Tasks;
using Allalin.Security;
using Allalin.UI.ViewModels;

/// <summary>
/// Wraps <see cref="Allalin.Security.VaultUnlock"/> for UI callers: one unlock path over
/// one vault file, run off the calling thread.
/// </summary>
public sealed class EncryptedFileVaultUnlockAttempts : IVaultUnlockAttempts
{
    private readonly string _vaultFilePath;

    public EncryptedFileVaultUnlockAttempts(string vaultFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(vaultFilePath);
        _vaultFilePath = vaultFilePath;
    }

    /// <summary>The .vault file these attempts open.</summary>
    public string VaultFilePath => _vaultFilePath;

    /// <summary>Opens the vault with its master passphrase.</summary>
    public Task<VaultUnlockResult> WithMasterPasswordAsync(string masterPassword, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(masterPassword);
        // Task.Run keeps key derivation and file reading off the UI thread; the token also stops
        // the work if it is cancelled before it starts.
        return Task.Run(() => VaultUnlock.FromFileWithMasterPasswordAsync(_vaultFilePath, masterPassword, cancellationToken), cancellationToken);
    }

    /// <summary>Opens the vault with the typed recovery key.</summary>
    public Task<VaultUnlockResult> WithRecoveryKeyAsync(string typedRecoveryKey, CancellationToken cancellationToken = default)
    {
        // Null is refused here, on the caller's thread, rather than surfacing inside the
        // background task.
        ArgumentNullException.ThrowIfNull(typedRecoveryKey);
        return Task.Run(() => VaultUnlock.FromFileWithRecoveryKeyAsync(_vaultFilePath, typedRecoveryKey, cancellationToken), cancellationToken);
    }
}
