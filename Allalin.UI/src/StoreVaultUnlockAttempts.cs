using Allalin.Security;
using Allalin.UI.ViewModels;

namespace Allalin.UI;

/// <summary>
/// Tries to open the encrypted credential store with the master password or the recovery key someone typed.
/// </summary>
public sealed class StoreVaultUnlockAttempts : IVaultUnlockAttempts
{
    private readonly EncryptedFileCredentialStore _store;

    /// <summary>
    /// The concrete encrypted store is required because both unlock paths exist only on it.
    /// </summary>
    public StoreVaultUnlockAttempts(EncryptedFileCredentialStore store)
    {
        ArgumentNullException.ThrowIfNull(store);

        _store = store;
    }

    /// <summary>
    /// Result and failure handling belong to the store; nothing is checked or caught here.
    /// </summary>
    public Task<VaultUnlockResult> WithMasterPasswordAsync(string masterPassword, CancellationToken cancellationToken = default) =>
        _store.UnlockWithMasterPasswordAsync(masterPassword, cancellationToken);

    public Task<VaultUnlockResult> WithRecoveryKeyAsync(string typedRecoveryKey, CancellationToken cancellationToken = default) =>
        _store.UnlockWithRecoveryKeyAsync(typedRecoveryKey, cancellationToken);
}
