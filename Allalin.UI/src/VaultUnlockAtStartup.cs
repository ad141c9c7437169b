namespace Allalin.UI;

using Allalin.Security;
using Microsoft.Extensions.Logging;

/// <summary>
/// Asks for the master password or the Recovery Key when the credential vault is locked:
/// once the main window is up, and again after the idle lock.
/// </summary>
public sealed class VaultUnlockAtStartup
{
    private readonly CredentialVault _vault;
    private readonly CredentialVaultPrompts _prompts;
    private readonly ILogger<VaultUnlockAtStartup> _logger;

    public VaultUnlockAtStartup(CredentialVault vault, CredentialVaultPrompts prompts, ILogger<VaultUnlockAtStartup> logger)
    {
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentNullException.ThrowIfNull(prompts);
        ArgumentNullException.ThrowIfNull(logger);

        _vault = vault;
        _prompts = prompts;
        _logger = logger;
    }

    /// <summary>Whether the vault is an encrypted file that is locked right now.</summary>
    public bool IsLocked => _vault.EncryptedFileStore is { IsLocked: true };

    /// <summary>
    /// Shows the unlock prompt when the vault is locked; true when the vault is open afterwards.
    /// </summary>
    /// <remarks>Dismissing the prompt leaves the vault locked until Settings › Security unlocks it.</remarks>
    public async Task<bool> PromptIfLockedAsync(CancellationToken cancellationToken = default)
    {
        if (_vault.EncryptedFileStore is not { IsLocked: true } store)
        {
            return true;
        }

        try
        {
            var result = await _prompts.UnlockVaultAsync(new StoreVaultUnlockAttempts(store), cancellationToken);
            if (result is null || !result.IsUnlocked)
            {
                _logger.LogInformation("The credentials stay locked until they are unlocked in Settings");
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "The credentials could not be unlocked");
        }

        return !store.IsLocked;
    }
}
