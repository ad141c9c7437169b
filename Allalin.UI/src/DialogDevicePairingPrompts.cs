using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Allalin.Security;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;

namespace Allalin.UI;

/// <summary>
/// The real <see cref="DevicePairingPrompts"/> (ADR-0064): asks whether a newly announced device may be trusted,
/// through <see cref="DevicePairingDialog"/> on the active window — the same modal the connection prompts use.
/// </summary>
public sealed class DialogDevicePairingPrompts : DevicePairingPrompts
{
    private readonly ILogger<DialogDevicePairingPrompts> _logger;

    /// <summary>Creates the prompt with its own logger.</summary>
    public DialogDevicePairingPrompts(ILogger<DialogDevicePairingPrompts> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);

        _logger = logger;
    }

    /// <summary>Shows the prompt on the window's own thread and waits for the user's answer.</summary>
    public override Task<bool> ApproveAsync(DevicePairingRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The request may arrive on a background thread; a modal needs the window's thread.
        return Dispatcher.UIThread.InvokeAsync(() => AskAsync(request, cancellationToken));
    }

    private async Task<bool> AskAsync(DevicePairingRequest request, CancellationToken cancellationToken)
    {
        // A request that was cancelled before it reached the UI thread is declined without showing
        // anything.
        if (cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        var owner = OwnerWindow();
        if (owner is null)
        {
            _logger.LogWarning("A device pairing request was declined because there is no window to ask about it in");
            return false;
        }

        var viewModel = new DevicePairingViewModel(request);
        var dialog = DevicePairingDialog.For(viewModel);

        // Cancelling closes the question, so nobody is left waiting on an unanswered prompt.
        using var registration = cancellationToken.Register(() => Dispatcher.UIThread.Post(dialog.Close));

        await DialogKeyboard.ShowModalAsync(dialog, owner);
        // A cancellation that raced the user's approval still declines, so approval counts only
        // while the request is live.
        return viewModel.IsApproved && !cancellationToken.IsCancellationRequested;
    }

    private static Window? OwnerWindow()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
        {
            return null;
        }

        return lifetime.Windows.FirstOrDefault(window => window.IsActive) ?? lifetime.MainWindow;
    }
}
