namespace Allalin.UI;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;

/// <summary>
/// The real <see cref="WorkspacePrompts"/>: Manage names no workspace and so renames any;
/// Edit names its one.
/// </summary>
/// <remarks>
/// Each screen loads its listing when it opens, not when the prompt is called: the
/// listing reads the vault, and a caller awaiting that would sit on an open window the
/// person reads as stuck.
/// </remarks>
public sealed class DialogWorkspacePrompts : WorkspacePrompts
{
    /// <summary>
    /// Both the Manage and Edit screens share this one management service; the prompts object
    /// passes itself to each screen so nested asks come back through here.
    /// </summary>
    private readonly IWorkspaceManagement _management;
    private readonly ILogger<WorkspacesViewModel> _screenLogger;
    private readonly ILogger<DialogWorkspacePrompts> _logger;
    /// <summary>
    /// Optional: without it the screen is told no workspace is active.
    /// </summary>
    private readonly ActiveContext? _activeContext;
    /// <summary>
    /// Optional: without it Share refuses to open and reports no change.
    /// </summary>
    private readonly WorkspaceSharingService? _sharing;

    public DialogWorkspacePrompts(
        IWorkspaceManagement management,
        ILogger<WorkspacesViewModel> screenLogger,
        ILogger<DialogWorkspacePrompts> logger,
        ActiveContext? activeContext = null,
        WorkspaceSharingService? sharing = null)
    {
        ArgumentNullException.ThrowIfNull(management);
        ArgumentNullException.ThrowIfNull(screenLogger);
        ArgumentNullException.ThrowIfNull(logger);
        _management = management;
        _screenLogger = screenLogger;
        _logger = logger;
        _activeContext = activeContext;
        _sharing = sharing;
    }

    public override Task<bool> ManageWorkspacesAsync(CancellationToken cancellationToken = default) =>
        ShowScreenAsync(renaming: null, cancellationToken);

    public override Task<bool> EditWorkspaceAsync(Guid workspaceId, CancellationToken cancellationToken = default) =>
        ShowScreenAsync(workspaceId, cancellationToken);

    /// <summary>
    /// A null renaming opens the full listing; a workspace id opens it already editing that one.
    /// The result is whether anything changed, false when nothing could be shown.
    /// </summary>
    private async Task<bool> ShowScreenAsync(Guid? renaming, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var owner = OwnerWindow();
        if (owner is null)
        {
            _logger.LogWarning("The Workspaces screen was not shown because there is no window to show it in");
            return false;
        }

        // The active workspace, once one is open; before that there is none.
        var viewModel = new WorkspacesViewModel(
            _management, this, _screenLogger, renaming, () => _activeContext?.ActiveWorkspace?.WorkspaceId);
        var dialog = WorkspacesDialog.For(viewModel);

        // Loading waits for Opened so the window appears first and the listing fills in
        // afterwards.
        dialog.Opened += async (_, _) =>
        {
            await viewModel.LoadAsync();
            if (renaming is not null)
            {
                // Editing one puts the keyboard where editing begins. A standalone window
                // focuses none of its own - it is shown, not activated - so the screen asks.
                dialog.FocusTheNameBeingRenamed();
            }
        };

        await DialogKeyboard.ShowModalAsync(dialog, owner);
        // Read after the modal closes, so it covers every change made while the screen was open.
        return viewModel.HasChanges;
    }

    public override async Task<bool> ShareWorkspaceAsync(Guid workspaceId, string workspaceName, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var owner = OwnerWindow();
        if (owner is null || _sharing is null)
        {
            _logger.LogWarning("The Share workspace window was refused because there is no window or sharing service to show it with");
            return false;
        }

        // Removing a recipient asks first, in a confirmation owned by the sharing window itself.
        WorkspaceSharingDialog? dialog = null;
        var viewModel = new WorkspaceSharingViewModel(
            workspaceId, workspaceName, _sharing,
            device => dialog is null
                ? Task.FromResult(false)
                : DialogKeyboard.ShowModalAsync<bool>(ConfirmationDialog.ForWorkspaceRecipientRemoval(workspaceName, device), dialog),
            _screenLogger);
        // Assigned after construction, which closes the loop the callback above depends on.
        dialog = WorkspaceSharingDialog.For(viewModel);

        await DialogKeyboard.ShowModalAsync<bool>(dialog, owner);
        return viewModel.HasChangedSharing;
    }

    public override async Task<bool> ConfirmDeleteAsync(string workspaceName, int connectionCount, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var owner = OwnerWindow();
        if (owner is null)
        {
            // The one consent the whole confirmation exists for: without a window to ask
            // in, a workspace holding Connections is never deleted.
            _logger.LogWarning("A workspace was not deleted because there is no window to confirm it in");
            return false;
        }

        var confirmation = ConfirmationDialog.ForWorkspaceDeletion(workspaceName, connectionCount);
        // Closing the confirmation without choosing reads as false, so deletion needs an explicit
        // yes.
        return await DialogKeyboard.ShowModalAsync<bool>(confirmation, owner);
    }

    private static Window? OwnerWindow()
    {
        // Modality needs an owner that is itself showing: a modal over a hidden owner is
        // blocked from keyboard and mouse yet stays invisible, and these dialogs outlive
        // whatever their caller did with its own window while they were open.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
        {
            return null;
        }

        // The active window is preferred so the modal sits over what the person is looking at; the
        // main window is the fallback when none is active, provided it is showing.
        return lifetime.Windows.FirstOrDefault(window => window.IsActive)
            ?? (lifetime.MainWindow is { IsVisible: true } main ? main : null);
    }
}
