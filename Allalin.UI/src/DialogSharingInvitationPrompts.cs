using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;

namespace Allalin.UI;

/// <summary>The Avalonia implementation of <see cref="SharingInvitationPrompts"/>:
/// a dialog over the window the user is in.</summary>
public sealed class DialogSharingInvitationPrompts : SharingInvitationPrompts
{
    private readonly SharedConnectionInbox _inbox;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger<DialogSharingInvitationPrompts> _logger;
    private SharingInvitationsDialog _open;

    public DialogSharingInvitationPrompts(SharedConnectionInbox inbox, IUiDispatcher dispatcher, ILogger<DialogSharingInvitationPrompts> logger)
    {
        ArgumentNullException.ThrowIfNull(inbox);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(logger);
        _inbox = inbox;
        _dispatcher = dispatcher;
        _logger = logger;
    }

    /// <inheritdoc/>
    public override async Task<bool> ShowInvitationsAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // When called from another thread, the whole call is re-run on the UI thread, so the check
        // and the update of _open below only ever happen on one thread.
        if (!Dispatcher.UIThread.CheckAccess())
            return await Dispatcher.UIThread.InvokeAsync(() => ShowInvitationsAsync(cancellationToken));
        // One window at a time: a second ask while it is open takes the open
        // window forward rather than the dialog cascading one over itself.
        if (_open is not null)
        {
            _open.Activate();
            // Bringing the existing window forward counts as "nothing accepted"; the caller of the
            // first ask still gets the real answer.
            return false;
        }

        var owner = OwnerWindow();
        if (owner is null)
        {
            _logger.LogWarning("The Sharing invitations window was not shown because there is no window to show it over");
            return false;
        }

        var viewModel = new SharingInvitationsViewModel(_inbox, _logger, _dispatcher);
        // _open is set before the await, so any ask that arrives while the dialog is showing sees
        // it and brings it forward.
        _open = SharingInvitationsDialog.For(viewModel);
        try
        {
            await DialogKeyboard.ShowModalAsync<bool>(_open, owner);
        }
        finally
        {
            // Clearing this in finally means a dialog that fails still lets the next ask open a
            // fresh window.
            _open = null;
        }
        // The answer comes from the view model, not from the dialog's result, which is ignored.
        return viewModel.HasAccepted;
    }

    /// <summary>The window the dialog should use as its parent: the active
    /// window, else the main window.</summary>
    private static Window OwnerWindow()
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
            return null;
        return lifetime.Windows.FirstOrDefault(window => window.IsActive) ?? lifetime.MainWindow;
    }
}
