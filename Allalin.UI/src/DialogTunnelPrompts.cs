using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.Logging;
using Allalin.UI.Views;

namespace Allalin.UI;

/// <summary>
/// The <see cref="TunnelPrompts"/> an Avalonia application asks with -- the
/// <see cref="DialogSettingsPrompts"/> convention, one dialog over the window
/// the user is in: the active window, else the main window; refused with
/// <c>false</c> when there is none.
/// </summary>
public sealed class DialogTunnelPrompts : TunnelPrompts
{
    private readonly ILogger<DialogTunnelPrompts> _logger;

    public DialogTunnelPrompts(ILogger<DialogTunnelPrompts> logger)
    {
        // The logger is not null-checked here, unlike in the other prompt classes, so a null
        // logger fails only when there is no window to ask in.
        _logger = logger;
    }

    /// <inheritdoc/>
    public override async Task<bool> ConfirmTunnelDeleteAsync(string tunnelName, bool isRunning, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked once, before the owner lookup; the open dialog does not observe
        // it.
        cancellationToken.ThrowIfCancellationRequested();

        var owner = OwnerWindow();
        if (owner is null)
        {
            _logger.LogWarning("A tunnel delete was refused because there is no window to ask in");
            // False is the safe answer: with no window to ask in, the tunnel is kept.
            return false;
        }

        return await DialogKeyboard.ShowModalAsync<bool>(
            ConfirmationDialog.ForTunnelDelete(tunnelName, isRunning),
            owner);
    }

    /// <summary>The active window, else the main window, or <c>null</c> when
    /// there is no desktop lifetime.</summary>
    private static Window OwnerWindow()
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
            return null;
        return lifetime.Windows.FirstOrDefault(window => window.IsActive) ?? lifetime.MainWindow;
    }
}
