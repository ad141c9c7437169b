namespace Allalin.UI;

using System.Threading;
using System.Threading.Tasks;

using Allalin.Security;

/// <summary>
/// The prompts the credential vault shows the operator.
/// </summary>
/// <remarks>
/// <para>
/// Nothing here resolves a token; these are interactions with the operator only.
/// </para>
/// </remarks>
public abstract class CredentialVaultPrompts
{
    /// <summary>
    /// Shows a recovery key a single time. Returns whether the operator
    /// confirmed having saved it.
    /// </summary>
    public abstract Task<bool> ShowRecoveryKeyOnceAsync(RecoveryKey recoveryKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks for a way to unlock - the master password or the recovery key - and
    /// reports the outcome of the attempts made through <paramref name="attempts"/>.
    /// </summary>
    public abstract Task<VaultUnlockResult> UnlockVaultAsync(Allalin.UI.ViewModels.IVaultUnlockAttempts attempts, CancellationToken cancellationToken = default);

    /// <summary>
    /// Confirms taking the master password off. <see langword="false"/> leaves
    /// everything as it was.
    /// </summary>
    public virtual Task<bool> ConfirmRemoveMasterPasswordAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(false);
}
