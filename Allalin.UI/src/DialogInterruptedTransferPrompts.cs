using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Allalin.UI.Views;

namespace Allalin.UI;

public sealed class DialogInterruptedTransferPrompts : InterruptedTransferPrompts
{
    private readonly ILogger<DialogInterruptedTransferPrompts> _logger;

    public DialogInterruptedTransferPrompts(ILogger<DialogInterruptedTransferPrompts> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);

        _logger = logger;
    }

    /// <summary>
    /// May be called from any thread. The dialog has to be shown on the user interface thread, so a
    /// call from elsewhere is moved there first; a call that already is just carries on.
    /// </summary>
    public override async Task<InterruptedTransfersDecision> AskWhetherToResumeAsync(
        InterruptedTransfers interrupted,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(interrupted);
        cancellationToken.ThrowIfCancellationRequested();

        // Re-entering through the dispatcher means the rest of this method only ever runs on the
        // user interface thread.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            return await Dispatcher.UIThread.InvokeAsync(
                () => AskWhetherToResumeAsync(interrupted, cancellationToken));
        }

        // Only the main window is used here, not the active one, since this is asked at start-up.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime
            && lifetime.MainWindow is not null)
        {
            return await DialogKeyboard.ShowModalAsync<InterruptedTransfersDecision>(
                InterruptedTransfersDialog.For(interrupted),
                lifetime.MainWindow);
        }

        // Not refused and not decided: the transfers are offered again at the next launch.
        _logger.LogWarning(
            "Interrupted Transfers were not asked about because there is no window to ask in; they are offered again at the next launch");

        return InterruptedTransfersDecision.Undecided;
    }
}
