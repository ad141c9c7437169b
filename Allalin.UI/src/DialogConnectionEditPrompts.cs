using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;

namespace Allalin.UI;

/// <summary>
/// The production <see cref="ConnectionEditPrompts"/> (ADR-0046): hosts <see cref="EditConnectionViewModel"/> in
/// <see cref="EditConnectionDialog"/> and reports its outcome as a boolean. The credentials, sharing and removal
/// screens open the same way, as modals of the window the user is working in. This type is the only place
/// allowed to know the edit-connection window pairs with its view model (ADR-0009/0010).
/// </summary>
public sealed class DialogConnectionEditPrompts : ConnectionEditPrompts
{
    /// <summary>
    /// Required; the constructor throws if it is null.
    /// </summary>
    private readonly IConnectionEditing _editing;
    private readonly ILogger<EditConnectionViewModel> _screenLogger;
    private readonly ILogger<DialogConnectionEditPrompts> _logger;
    /// <summary>
    /// The remaining dependencies are optional; each one that is missing turns off only the screens
    /// that need it, and those screens then return null or false instead of throwing.
    /// </summary>
    private readonly LocalFilePicker? _filePicker;
    private readonly BuiltInOAuthClients? _builtInClients;
    private readonly ConnectionCredentialManager? _credentials;
    private readonly ILogger<ChangeCredentialsViewModel>? _credentialsLogger;
    private readonly ConnectionSharingService? _sharing;

    /// <summary>
    /// Edits a connection through the given mapping service. <paramref name="filePicker"/> is the window's
    /// local-file dialog (ADR-0048) — left unset, a credential's Browse button reports back that it has no
    /// window to show its dialog in.
    /// </summary>
    public DialogConnectionEditPrompts(IConnectionEditing editing, ILogger<EditConnectionViewModel> screenLogger, ILogger<DialogConnectionEditPrompts> logger, LocalFilePicker? filePicker = null, BuiltInOAuthClients? builtInClients = null, ConnectionCredentialManager? credentials = null, ILogger<ChangeCredentialsViewModel>? credentialsLogger = null, ConnectionSharingService? sharing = null)
    {
        ArgumentNullException.ThrowIfNull(editing);
        ArgumentNullException.ThrowIfNull(screenLogger);
        ArgumentNullException.ThrowIfNull(logger);
        _editing = editing;
        _screenLogger = screenLogger;
        _logger = logger;
        _filePicker = filePicker;
        _builtInClients = builtInClients;
        _credentials = credentials;
        _credentialsLogger = credentialsLogger;
        _sharing = sharing;
    }

    /// <inheritdoc />
    public override async Task<bool> EditConnectionAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        // Cancellation is honoured only before anything is shown; once the modal is open the token
        // is not watched, so a cancelled caller still waits for the user to close the window.
        cancellationToken.ThrowIfCancellationRequested();
        var owner = OwnerWindow();
        // With no desktop lifetime or no window at all, the edit is reported as not done rather
        // than thrown, so callers treat "no window" like the user backing out.
        if (owner is null)
        {
            _logger.LogWarning("The Edit Connection screen was refused because there is no window to show it in");
            return false;
        }

        // A fresh view model per call, so no half-typed state from an earlier edit carries over
        // into this one.
        var viewModel = EditScreenFor(connectionId);
        var screen = EditConnectionDialog.For(viewModel);
        // Loading starts only once the window is open, so any failure or progress lands on a
        // visible screen; the default token means closing the window does not stop a load in
        // flight.
        screen.Opened += (_, _) => viewModel.LoadAsync(default);
        // The boolean is whatever the dialog closes with; closing it without a result is expected
        // to come back false.
        return await DialogKeyboard.ShowModalAsync<bool>(screen, owner);
    }

    /// <inheritdoc />
    public override EditConnectionViewModel EditScreenFor(Guid connectionId)
        => new(connectionId, _editing, _screenLogger, _filePicker, _builtInClients);

    /// <inheritdoc />
    public override ChangeCredentialsViewModel? CredentialsScreenFor(Guid connectionId)
        => _credentials is null ? null : new ChangeCredentialsViewModel(connectionId, _credentials, _credentialsLogger ?? NullLogger<ChangeCredentialsViewModel>.Instance, _editing, _filePicker);

    /// <inheritdoc />
    public override ShareConnectionViewModel? ShareScreenFor(Guid connectionId, string connectionLabel)
        => _sharing is null ? null : new ShareConnectionViewModel(connectionId, connectionLabel, _sharing, _logger);

    /// <inheritdoc />
    public override ManageConnectionSharingViewModel? ManageSharingScreenFor(Guid connectionId, string connectionLabel)
        => _sharing is null
            ? null
            : new ManageConnectionSharingViewModel(
                connectionId, connectionLabel, _sharing,
                device =>
                {
                    // The screen is handed its own asker, so stopping sharing — its one destructive act —
                    // asks first, on the window the user is working in.
                    var parent = OwnerWindow();
                    // With no window to ask on, stopping sharing is refused (false) rather than
                    // done without asking.
                    return parent is null
                        ? Task.FromResult(false)
                        : DialogKeyboard.ShowModalAsync<bool>(ConfirmationDialog.ForStopSharing(connectionLabel, device), parent);
                },
                _logger);

    /// <inheritdoc />
    public override async Task<bool> ChangeCredentialsAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Checked before the owner window because without a credential manager there is nothing to
        // show, whatever window is open.
        var viewModel = CredentialsScreenFor(connectionId);
        if (viewModel is null)
        {
            _logger.LogWarning("The Change Credentials screen was refused because no credential manager was registered");
            return false;
        }

        var owner = OwnerWindow();
        if (owner is null)
        {
            _logger.LogWarning("The Change Credentials screen was refused because there is no window to show it in");
            return false;
        }

        var screen = ChangeCredentialsDialog.For(viewModel);
        // As with the edit screen, loading waits for the window to open and is not tied to the
        // caller's token.
        screen.Opened += (_, _) => viewModel.LoadAsync(default);
        return await DialogKeyboard.ShowModalAsync<bool>(screen, owner);
    }

    /// <inheritdoc />
    public override async Task<bool> ShareConnectionAsync(Guid connectionId, string connectionLabel, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var owner = OwnerWindow();
        // Either gap refuses the share, and both cases log the same warning.
        if (_sharing is null || owner is null)
        {
            _logger.LogWarning("The Share connection window was refused because there is no window or sharing service to show it with");
            return false;
        }

        var viewModel = new ShareConnectionViewModel(connectionId, connectionLabel, _sharing, _logger);
        // The dialog's own result is dropped; only the view model knows whether a share actually
        // happened, since the user may share and then close the window any way they like.
        await DialogKeyboard.ShowModalAsync<bool>(ShareConnectionDialog.For(viewModel), owner);

        // Whether the connection was shared is read from the view model once the window has closed.
        return viewModel.HasShared;
    }

    /// <inheritdoc />
    public override async Task<bool> ManageSharingAsync(Guid connectionId, string connectionLabel, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var owner = OwnerWindow();
        if (_sharing is null || owner is null)
        {
            _logger.LogWarning("The Manage sharing window was refused because there is no window or sharing service to show it with");
            return false;
        }

        // The screen asks before stopping — the one destructive act it offers — through its asker,
        // which pops that question as a modal of this window. The window is captured, since the asker
        // runs later, while this window is open.
        ManageConnectionSharingDialog? screen = null;
        var viewModel = new ManageConnectionSharingViewModel(
            connectionId, connectionLabel, _sharing,
            device => screen is null
                ? Task.FromResult(false)
                : DialogKeyboard.ShowModalAsync<bool>(ConfirmationDialog.ForStopSharing(connectionLabel, device), screen),
            _logger);
        // Assigned only after the view model exists, because the dialog is built from it; this
        // order is why the asker needs the null check above.
        screen = ManageConnectionSharingDialog.For(viewModel);
        // The confirmation opens over this sharing window rather than the owner, so it stacks
        // above the screen the user is clicking in.
        await DialogKeyboard.ShowModalAsync<bool>(screen, owner);

        // Whether the sharing list changed, not whether the window was kept.
        return viewModel.HasChangedSharing;
    }

    /// <inheritdoc />
    public override async Task<bool> ConfirmRemovalAsync(string connectionName, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var owner = OwnerWindow();
        if (owner is null)
        {
            _logger.LogWarning("A connection was not removed because there is no window to confirm it in");
            return false;
        }

        // The removal goes ahead only on an explicit true from the confirmation; with no window it
        // is refused.
        return await DialogKeyboard.ShowModalAsync<bool>(ConfirmationDialog.ForConnectionRemoval(connectionName), owner);
    }

    /// <summary>
    /// The window the host's own page lives in — the active one, with the main window as the fallback — so the
    /// confirmation appears where the user is working.
    /// </summary>
    private static Window? OwnerWindow()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
        {
            return null;
        }

        // The active window is tried first; if none has focus, for example while the app is in the
        // background, the main window is used, and that can still be null.
        return lifetime.Windows.FirstOrDefault(window => window.IsActive) ?? lifetime.MainWindow;
    }
}
