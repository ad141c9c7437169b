using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Allalin.Providers;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;

namespace Allalin.UI;

public sealed class DialogHostKeyPrompts : HostKeyPrompts
{
    private readonly ILogger<DialogHostKeyPrompts> _logger;

    public DialogHostKeyPrompts(ILogger<DialogHostKeyPrompts> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
    }

    /// <summary>
    /// Callers may be off the user interface thread, so the window is always shown through the
    /// dispatcher.
    /// </summary>
    public override Task<HostKeyDecision> DecideAsync(
        SshHostKeyCheck check,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(check);

        // Only an unknown or changed key is asked about in a window; any other status is refused
        // without one.
        if (check.Status is not (SshHostKeyStatus.New or SshHostKeyStatus.Changed))
        {
            return Task.FromResult(HostKeyDecision.Refuse);
        }

        return Dispatcher.UIThread
            .InvokeAsync(() => AskAsync(check))
            .WaitAsync(cancellationToken);
    }

    private async Task<HostKeyDecision> AskAsync(SshHostKeyCheck check)
    {
        var owner = OwnerWindow();
        if (owner is null)
        {
            _logger.LogWarning("The host key of {Host} was refused because there is no window to ask about it in", check.Presented.HostPattern);

            return HostKeyDecision.Refuse;
        }

        // The view model records the choice; the dialog's own return value is ignored.
        var view = new HostKeyViewModel(check);

        await DialogKeyboard.ShowModalAsync(HostKeyDialog.For(view), owner);

        // Closing the window counts as refusing: trusting a host is never something that should happen
        // just because a window went away.
        return view.IsDecided ? view.Decision : HostKeyDecision.Refuse;
    }

    /// <summary>
    /// Same owner rule as the file prompts: active window first, then the main window.
    /// </summary>
    private static Window? OwnerWindow() =>
        Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime
            ? lifetime.Windows.FirstOrDefault(window => window.IsActive) ?? lifetime.MainWindow
            : null;
}
