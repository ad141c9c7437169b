using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.Logging;
using Allalin.Security;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;

namespace Allalin.UI;

/// <summary>
/// The real <see cref="CredentialVaultPrompts"/> (ADR-0045): Recovery Key reveal, master-password removal
/// confirmation, and unlock prompt hosted in <see cref="RecoveryKeyDialog"/>, <see cref="ConfirmationDialog"/>,
/// and <see cref="VaultUnlockDialog"/> on the active window. This type is the only place allowed to know those
/// windows pair with their view models.
/// </summary>
public sealed class DialogCredentialVaultPrompts : CredentialVaultPrompts
{
    private readonly ILogger<DialogCredentialVaultPrompts> _logger;
    private readonly ILogger<VaultUnlockViewModel> _unlockLogger;

    /// <param name="logger">The prompt's own logger.</param>
    /// <param name="unlockLogger">The unlock view model's logger, shared with the window built per prompt.</param>
    public DialogCredentialVaultPrompts(ILogger<DialogCredentialVaultPrompts> logger, ILogger<VaultUnlockViewModel> unlockLogger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(unlockLogger);

        _logger = logger;
        _unlockLogger = unlockLogger;
    }

    /// <inheritdoc />
    public override async Task<bool> ShowRecoveryKeyOnceAsync(RecoveryKey recoveryKey, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(recoveryKey);
        cancellationToken.ThrowIfCancellationRequested();

        var owner = OwnerWindow();
        if (owner is null)
        {
            // The key is disposed here because the dialog that would have taken it is never built;
            // false then means the vault was not created.
            recoveryKey.Dispose();
            _logger.LogWarning("A credential vault was not created because there is no window to show its Recovery Key in");
            return false;
        }

        // The dialog is handed the key, and its result says whether the vault creation goes ahead.
        return await DialogKeyboard.ShowModalAsync<bool>(RecoveryKeyDialog.For(recoveryKey), owner);
    }

    /// <inheritdoc />
    public override async Task<bool> ConfirmRemoveMasterPasswordAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var owner = OwnerWindow();
        if (owner is null)
        {
            _logger.LogWarning("The master password was not removed because there is no window to confirm it in");
            return false;
        }

        return await DialogKeyboard.ShowModalAsync<bool>(ConfirmationDialog.ForMasterPasswordRemoval(), owner);
    }

    /// <inheritdoc />
    public override async Task<VaultUnlockResult?> UnlockVaultAsync(IVaultUnlockAttempts attempts, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(attempts);
        cancellationToken.ThrowIfCancellationRequested();

        var owner = OwnerWindow();
        if (owner is null)
        {
            _logger.LogWarning("The credential vault was not unlocked because there is no window to ask for its master password or its Recovery Key in");
            return null;
        }

        var screen = new VaultUnlockViewModel(attempts, _unlockLogger);
        var unlocked = await DialogKeyboard.ShowModalAsync<bool>(VaultUnlockDialog.For(screen), owner);
        // Dismissing the window, or failing to unlock, yields null, the same as having no window.
        if (!unlocked)
        {
            return null;
        }

        // The credentials are taken from the view model, not copied; both they and the unlock
        // method must be present, otherwise the result is null.
        var credentials = screen.TakeUnlockedCredentials();
        return credentials is not null && screen.UnlockedWith.HasValue
            ? VaultUnlockResult.Unlocked(screen.UnlockedWith.Value, credentials)
            : null;
    }

    /// <summary>
    /// The window the host's own page lives in — the active one, with the main window as the fallback — so the
    /// prompt appears where the user is working.
    /// </summary>
    private static Window? OwnerWindow()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
        {
            return null;
        }

        return lifetime.Windows.FirstOrDefault(window => window.IsActive) ?? lifetime.MainWindow;
    }
}
