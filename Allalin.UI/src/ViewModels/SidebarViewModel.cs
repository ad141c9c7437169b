using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// Drives the left panel: a collapsible tree of every Workspace and the
/// Connections inside each of them.
///
/// This is the one place in the UI that reads the workspace tables for
/// navigation. Every other surface works on the Active Workspace; the review
/// driving this model has asked for exactly that exception. Which Workspace is
/// *selected* here is navigation state and is never what Connection Commands
/// read — only selecting a Workspace publishes the Active Workspace.
///
/// Connections belong to one Workspace. The tree only offers that, because the
/// one-Connection-in-several-Workspaces experiment that needed it came up
/// empty. Anything that wants to group, label or share a Connection widens
/// <c>Connection</c> first (ADR 0003).
///
/// The old flat list was the whole surface: it selected a Connection and left
/// everything else "idle". That mode never went away — selecting a Connection
/// in the tree publishes a context exactly as the list's single selection did.
/// Selecting a Workspace publishes a <see cref="ActiveWorkspace"/> instead and
/// is what the File browser scopes itself to.
/// </summary>
public partial class SidebarViewModel : ViewModelBase, IConnectionNodeActions, IWorkspaceNodeActions
{
    internal const string ExpansionKeyPrefix = "sidebar.workspace.expanded.";
    internal const string ActiveWorkspaceKey = "sidebar.workspace.active";
    internal const string SharedSectionKeyPrefix = "sidebar.shared.expanded.";
    internal const string SharedWithMeExpandedKey = "sidebar.shared.expanded.withMe";
    internal const string SharedByMeExpandedKey = "sidebar.shared.expanded.byMe";

    private bool _sharedSectionsRestored;
    private bool _restoringSharedSections;

    private readonly IDbContextFactory<AppDbContext> _contextFactory;
    private readonly UiStateStore _uiState;
    private readonly ActiveContext _activeContext;
    private readonly IConnectionEditing _editing;
    private readonly ConnectionEditPrompts _prompts;
    private readonly AddConnectionPrompts? _addConnection;
    private readonly SyncGestures? _sync;
    private readonly WorkspacePrompts? _workspacePrompts;
    private readonly IWorkspaceManagement? _workspaceManagement;
    private readonly SharingGrantRepository? _sharingGrants;
    private readonly ILogger<SidebarViewModel> _logger;

    /// <summary>
    /// Why this exists: "Allalin could not change that connection. The details
    /// are in the log." when an edit or removal fails for a reason nothing
    /// expected (a read of the local database, say). Low-friction per the review.
    /// </summary>
    public static string ActionFailureText => Localized.Of("Allalin could not change that connection. The details are in the log.");

    /// <summary>
    /// Why this exists: "No workspaces yet." The empty state the review asks for,
    /// shown once the tree has loaded and holds no Workspace at all.
    /// </summary>
    public static string NoWorkspacesText => Localized.Of("No workspaces yet. Add a connection and Allalin will make a workspace to keep it in.");

    /// <summary>
    /// Why this exists: the headline the AC calls for — adding a Connection is
    /// the workflow this sidebar is for -- and the line shown if the wizard
    /// itself cannot open.
    /// </summary>
    public static string AddConnectionFailureText =>
        Localized.Of("Allalin could not open the Add connection wizard. The details are in the log.");

    /// <summary>
    /// Why this exists: the always-visible affordance the review asks for — the one
    /// a user looking for how to add a connection sees, unlike an empty button. The
    /// tooltip (<see cref="AddConnectionHint"/>) is what tells a keyboard or
    /// screen reader the single prominent action is active, which the short label
    /// alone does not.
    /// </summary>
    public static string AddConnectionText => Localized.Of("Add connection");

    /// <summary>
    /// Why this exists: states what the label alone implies -- the review's
    /// explicit read that "the button takes too much space relative to the
    /// information it gives".
    /// </summary>
    public static string AddConnectionHint => Localized.Of("Add a connection to a provider");

    /// <summary>
    /// Why this exists: "Loading workspaces..." is the first-launch line the
    /// review asks for exactly, wherever the read happens to wait.
    /// </summary>
    public static string LoadingText => Localized.Of("Loading workspaces...");

    /// <summary>
    /// Why this exists: the button that retries the workspace read once nothing
    /// is in flight. Naming it "Retry" leaves no doubt that the sidebar already
    /// gave up on its own.
    /// </summary>
    public static string RetryText => Localized.Of("Retry");

    /// <summary>
    /// Why this exists: the button that puts a warning back to sleep once a
    /// person has decided it can wait. Naming it "Dismiss" leaves no doubt that
    /// the warning, not the action it reports, is what it puts away.
    /// </summary>
    public static string DismissText => Localized.Of("Dismiss");

    /// <summary>
    /// Why this exists: the navigation tree read as a whole -- "Workspaces" plus
    /// the configured Connections indented under the Workspace that owns them,
    /// or "No workspaces yet." when the local database holds none. It is what a
    /// screen reader is told once, rather than having a Workspace and each of
    /// its Connections announced as separate list entries; the actions the tree
    /// offers live on <see cref="IConnectionNodeActions"/>, whose buttons keep
    /// naming what they act on.
    /// </summary>
    public static string TreeName => Localized.Of("Workspaces and connections");

    /// <summary>
    /// Why this exists: the sidebar's title, named "Workspaces" because that is
    /// what the section holds. Also the heading shown while no Workspace is active.
    /// </summary>
    public static string SectionText => Localized.Of("Workspaces");

    // Every guarded write overlaps here, so each one waits for the others still
    // running: otherwise a late completion could queue the opposite value
    // behind the one that replaced it. The disk order then matches the order
    // collapses actually happened in, whatever order the writes resolve in.
    private readonly object _expansionWriteLock = new();
    private Task _expansionWrites = Task.CompletedTask;

    /// <summary>
    /// The saves of which Workspace is active, chained one after another,
    /// separately from the collapse/expand saves sharing
    /// <see cref="_expansionWrites"/>'s chain.
    /// </summary>
    private readonly object _activeWorkspaceWriteLock = new();
    private Task _activeWorkspaceWrites = Task.CompletedTask;

    /// <summary>
    /// Where each Workspace was last left, from this session — the Connection
    /// that was selected in it most recently. Re-selecting that Workspace opens
    /// it at that Connection rather than at the Workspace itself, so both panels
    /// carry on where they were rather than from the top. Deliberately not
    /// persisted: it is lost on restart.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _lastConnectionBrowsedIn = new();

    /// <summary>Every Workspace, in the order the tree shows them.</summary>
    public ObservableCollection<WorkspaceNodeViewModel> Workspaces { get; } = new();

    private readonly TaskCompletionSource _firstLoad = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public SidebarViewModel(
        IDbContextFactory<AppDbContext> contextFactory,
        UiStateStore uiState,
        ActiveContext activeContext,
        IConnectionEditing editing,
        ConnectionEditPrompts prompts,
        ILogger<SidebarViewModel> logger,
        AddConnectionPrompts? addConnection = null,
        SyncGestures? sync = null,
        WorkspacePrompts? workspacePrompts = null,
        IWorkspaceManagement? workspaceManagement = null,
        SharingGrantRepository? sharingGrants = null,
        SharedResourcesViewModel? sharedResources = null,
        SyncStatusViewModel? syncStatus = null)
    {
        ArgumentNullException.ThrowIfNull(contextFactory);
        ArgumentNullException.ThrowIfNull(uiState);
        ArgumentNullException.ThrowIfNull(activeContext);
        ArgumentNullException.ThrowIfNull(editing);
        ArgumentNullException.ThrowIfNull(prompts);
        ArgumentNullException.ThrowIfNull(logger);

        _contextFactory = contextFactory;
        _uiState = uiState;
        _activeContext = activeContext;
        _editing = editing;
        _prompts = prompts;
        _logger = logger;
        _addConnection = addConnection;
        _sync = sync;
        _workspacePrompts = workspacePrompts;
        _workspaceManagement = workspaceManagement;
        _sharingGrants = sharingGrants;
        SharedResources = sharedResources;
        SyncStatus = syncStatus;

        if (sharedResources is not null)
        {
            // The Shared resources rows reuse the sidebar's own sharing actions, so they pass
            // through the same busy-flag and on-screen checks.
            sharedResources.ManageConnection = ManageSharedConnectionAsync;
            sharedResources.ManageWorkspace = ManageSharedWorkspaceAsync;
            sharedResources.OpenConnection = connection => ConnectionOpenRequested?.Invoke(this, connection);
            sharedResources.PropertyChanged += OnSharedResourcesPropertyChanged;
        }

        // Registered last, once every field the redraw reads has been assigned.
        RedrawWhenTheLanguageChanges();
    }

    /// <summary>The Shared resources sections under the tree, or <c>null</c> when sharing is not offered.</summary>
    public SharedResourcesViewModel? SharedResources { get; }

    public bool ShowsSharedResources => SharedResources is not null;

    /// <summary>The Sync line under the tree: a sync running now, or how the last one ended.</summary>
    public SyncStatusViewModel? SyncStatus { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsEmptyState), nameof(EmptyStateText), nameof(EmptyStateIllustration))]
    public partial bool IsLoading { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsEmptyState), nameof(EmptyStateText), nameof(EmptyStateIllustration))]
    public partial string? LoadFailureMessage { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedConnection), nameof(CanChangeTheSelectedConnection))]
    [NotifyCanExecuteChangedFor(nameof(EditSelectedConnectionCommand), nameof(RemoveSelectedConnectionCommand), nameof(SyncSelectedConnectionCommand))]
    public partial SidebarNodeViewModel? SelectedNode { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CollapseToggleText))]
    public partial bool IsCollapsed { get; set; }

    /// <summary>
    /// The label of the button that collapses or expands the sidebar, naming
    /// what pressing it will do in the current language.
    /// </summary>
    public string CollapseToggleText => IsCollapsed
        ? Localized.Of("Expand the sidebar")
        : Localized.Of("Collapse the sidebar");

    [RelayCommand]
    private void ToggleCollapsed() => IsCollapsed = !IsCollapsed;

    /// <summary>The name of the Active Workspace, or the section title while none is active.</summary>
    public string ActiveWorkspaceName => Workspaces.FirstOrDefault(workspace => workspace.IsActive)?.Name ?? SectionText;

    [RelayCommand]
    private void SelectWorkspace(WorkspaceNodeViewModel? workspace)
    {
        if (workspace is not null)
        {
            SelectedNode = workspace;
        }
    }

    /// <summary>
    /// Puts the sidebar back on screen for a message nobody can see behind a
    /// collapse. Never collapses anything: a message raised while the sidebar is
    /// still open only needs putting out of sight once, when it is dismissed.
    /// </summary>
    private void ExpandToShow(string? failure)
    {
        if (!string.IsNullOrEmpty(failure))
        {
            IsCollapsed = false;
        }
    }

    [ObservableProperty]
    public partial string? ActionFailureMessage { get; set; }

    [ObservableProperty]
    public partial string? SyncMessage { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanChangeTheSelectedConnection))]
    [NotifyCanExecuteChangedFor(nameof(EditSelectedConnectionCommand), nameof(RemoveSelectedConnectionCommand), nameof(SyncSelectedConnectionCommand))]
    public partial bool IsChangingAConnection { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAddConnection))]
    [NotifyCanExecuteChangedFor(nameof(AddConnectionCommand))]
    public partial bool IsAddingAConnection { get; private set; }

    public ConnectionNodeViewModel? SelectedConnection => SelectedNode as ConnectionNodeViewModel;

    public bool CanChangeTheSelectedConnection => SelectedConnection is not null && !IsChangingAConnection;

    public bool CanSyncTheSelectedConnection => _sync is not null && SelectedConnection is not null && !IsChangingAConnection;

    public bool CanAddConnection => _addConnection is not null && !IsAddingAConnection;

    public bool ShowsEmptyState => EmptyStateText is not null;

    public EmptyStateKind EmptyStateIllustration => EmptyStateText is not null ? EmptyStateKind.NoWorkspaces : EmptyStateKind.None;

    public string? EmptyStateText =>
        !IsLoading && LoadFailureMessage is null && Workspaces.Count == 0 ? NoWorkspacesText : null;

    internal Task ExpansionWritesInFlight
    {
        get
        {
            lock (_expansionWriteLock) { return _expansionWrites; }
        }
    }

    internal Task ActiveWorkspaceWritesInFlight
    {
        get
        {
            lock (_activeWorkspaceWriteLock) { return _activeWorkspaceWrites; }
        }
    }

    internal Task FirstLoad => _firstLoad.Task;

    /// <summary>
    /// The "n" format gives 32 hex digits with no hyphens. Every expansion key, and the prune's
    /// live set, must be built here.
    /// </summary>
    internal static string ExpansionKeyFor(Guid workspaceId) => $"{ExpansionKeyPrefix}{workspaceId:n}";

    /// <summary>
    /// Reads the whole tree again and rebuilds it, keeping the selection and the
    /// Active Workspace where they were whenever they still exist.
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsLoading = true;
        LoadFailureMessage = null;
        try
        {
            // The database read runs on the thread pool so the UI thread is not blocked.
            // Everything after this await touches the observable collections.
            var rows = await Task.Run(() => ReadTreeAsync(cancellationToken), cancellationToken);
            var sharedWith = await ReadSharingAsync(cancellationToken);
            var expansion = await LoadExpansionStateAsync(cancellationToken);
            var storedWorkspaceId = await LoadActiveWorkspaceAsync(cancellationToken);
            // Captured before the tree is cleared, because the old node objects stop being found
            // once new ones replace them. The selection is restored by id, not by reference.
            var selectedNodeId = IdOf(SelectedNode);

            // Unhooked before Clear so nodes that were dropped no longer feed expansion saves
            // through this handler.
            foreach (var workspace in Workspaces)
            {
                workspace.PropertyChanged -= OnWorkspaceNodePropertyChanged;
            }

            Workspaces.Clear();

            foreach (var row in rows)
            {
                var workspace = new WorkspaceNodeViewModel(
                    row.Id,
                    row.Name,
                    row.Connections.Select(connection => new ConnectionNodeViewModel(
                        connection.Id,
                        connection.ProviderType,
                        connection.RootPath,
                        this,
                        connection.Name,
                        connection.LocalFolderPath,
                        ConnectionTags.Parse(connection.SerializedTags),
                        sharedWith.GetValueOrDefault(connection.Id))),
                    WasExpanded(expansion, row.Id),
                    _workspacePrompts is not null && _workspaceManagement is not null ? this : null);
                // Hooked only after the node is built with its stored IsExpanded, so restoring the
                // saved state never writes it back to the store.
                workspace.PropertyChanged += OnWorkspaceNodePropertyChanged;
                Workspaces.Add(workspace);
            }

            // The order matters. The Active Workspace is adopted first. RestoreSelection then sets
            // SelectedNode, which may publish a different Workspace. MarkTheActiveWorkspace runs
            // last, so the IsActive flags match whichever Workspace ended up active.
            AdoptAnActiveWorkspace(storedWorkspaceId);
            RestoreSelection(selectedNodeId);
            MarkTheActiveWorkspace();

            _logger.LogDebug(
                "Sidebar loaded {WorkspaceCount} workspaces and {ConnectionCount} connections, {ExpandedCount} expanded, scoped to {ActiveWorkspaceId}",
                Workspaces.Count,
                Workspaces.Sum(workspace => workspace.Connections.Count),
                Workspaces.Count(workspace => workspace.IsExpanded),
                _activeContext.ActiveWorkspace?.WorkspaceId);

            // Pruned after the tree is rebuilt, so the live key set is exactly the Workspaces now
            // shown. Any stored key under the prefix that is not in that set is dropped.
            await PruneExpansionStateAsync(cancellationToken);

            if (SharedResources is not null)
            {
                await RestoreSharedSectionsAsync(SharedResources, cancellationToken);
                SharedResources.LoadAsync(false, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Sidebar could not load the workspace tree");
            LoadFailureMessage = "Allalin could not read its local database, so the Workspace list is unavailable.";
        }
        finally
        {
            IsLoading = false;
            // TrySetResult, so the second and later loads complete without throwing. FirstLoad
            // completes after the first attempt whether it succeeded, failed or was cancelled.
            _firstLoad.TrySetResult();
        }
    }

    /// <summary>
    /// Every connection across every Workspace, as one list.
    /// </summary>
    public IReadOnlyCollection<ConnectionNodeViewModel> AllConnections =>
        [.. Workspaces.SelectMany(workspace => workspace.Connections)];

    /// <summary>
    /// The Workspace that holds <paramref name="node"/>, or <c>null</c> when no
    /// Workspace in the tree holds it.
    /// </summary>
    private WorkspaceNodeViewModel? WorkspaceOwning(ConnectionNodeViewModel node) =>
        Workspaces.FirstOrDefault(workspace => workspace.Connections.Contains(node));

    /// <summary>
    /// The Connection last selected in <paramref name="workspace"/> this session,
    /// if it is still in that Workspace.
    /// </summary>
    private ConnectionNodeViewModel? LastConnectionBrowsedIn(WorkspaceNodeViewModel workspace) =>
        _lastConnectionBrowsedIn.TryGetValue(workspace.Id, out var lastId)
            ? workspace.Connections.FirstOrDefault(connection => connection.Id == lastId)
            : null;

    /// <summary>
    /// The Workspace the Add Connection wizard (<see cref="AddConnectionAsync"/>)
    /// opens focused on, or <c>null</c> for "no specific pick yet". Preference
    /// order: a Workspace node currently selected (clicking a Workspace and then
    /// Add should file the new Connection there) > the selected Connection's own
    /// Workspace > the app-global Active Workspace > null. A pick that no longer
    /// names a Workspace in the tree is skipped.
    /// </summary>
    public Guid? WorkspaceForANewConnection
    {
        get
        {
            var picked = SelectedNode switch
            {
                WorkspaceNodeViewModel workspace => workspace,
                ConnectionNodeViewModel connection => WorkspaceOwning(connection),
                _ => null
            };

            // A selected node from a tree that has since reloaded no longer belongs to Workspaces
            // and is skipped, not returned.
            if (picked is not null && Workspaces.Contains(picked))
            {
                return picked.Id;
            }

            // The Active Workspace is used only while it is still in the tree, so the wizard never
            // opens on a Workspace that was deleted.
            return _activeContext.ActiveWorkspace?.WorkspaceId is { } id && Workspaces.Any(workspace => workspace.Id == id)
                ? id
                : null;
        }
    }

    public Func<ConnectionNodeViewModel, ConnectionAction, Task>? InPlaceActions { get; set; }

    public Task EditAsync(ConnectionNodeViewModel node) =>
        InPlace(node, ConnectionAction.Edit) ?? EditDirectlyAsync(node);

    public Task EditDirectlyAsync(ConnectionNodeViewModel node) =>
        ActOnAsync(node, () => _prompts.EditConnectionAsync(node.Id));

    public Task ChangeCredentialsAsync(ConnectionNodeViewModel node) =>
        InPlace(node, ConnectionAction.ChangeCredentials) ?? ChangeCredentialsDirectlyAsync(node);

    public Task ChangeCredentialsDirectlyAsync(ConnectionNodeViewModel node) =>
        ActOnAsync(node, () => _prompts.ChangeCredentialsAsync(node.Id));

    /// <summary>
    /// Hands <paramref name="action"/> to whoever shows it in place, or returns
    /// <c>null</c> so the caller falls back to its own prompt.
    /// </summary>
    private Task? InPlace(ConnectionNodeViewModel node, ConnectionAction action)
    {
        ArgumentNullException.ThrowIfNull(node);

        var inPlace = InPlaceActions;
        // Falls back to the direct prompt when no host shows actions in place, or when the node
        // has left the tree since it was drawn.
        return inPlace is null || !ContainsNode(node) ? null : inPlace(node, action);
    }

    public EditConnectionViewModel? EditScreenFor(ConnectionNodeViewModel node)
    {
        ArgumentNullException.ThrowIfNull(node);
        return ContainsNode(node) ? _prompts.EditScreenFor(node.Id) : null;
    }

    public ChangeCredentialsViewModel? CredentialsScreenFor(ConnectionNodeViewModel node)
    {
        ArgumentNullException.ThrowIfNull(node);
        return ContainsNode(node) ? _prompts.CredentialsScreenFor(node.Id) : null;
    }

    public async Task ReloadAfterAChangeInPlaceAsync()
    {
        ActionFailureMessage = null;
        try
        {
            await LoadAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "The sidebar could not reload after a connection was changed in place");
            ActionFailureMessage = ActionFailureText;
        }
    }

    public ShareConnectionViewModel? ShareScreenFor(ConnectionNodeViewModel node)
    {
        ArgumentNullException.ThrowIfNull(node);
        return ContainsNode(node) ? _prompts.ShareScreenFor(node.Id, node.DisplayName) : null;
    }

    public ManageConnectionSharingViewModel? ManageSharingScreenFor(ConnectionNodeViewModel node)
    {
        ArgumentNullException.ThrowIfNull(node);
        return ContainsNode(node) ? _prompts.ManageSharingScreenFor(node.Id, node.DisplayName) : null;
    }

    public Task ShareAsync(ConnectionNodeViewModel node) =>
        InPlace(node, ConnectionAction.Share) ?? ShareDirectlyAsync(node);

    public Task ShareDirectlyAsync(ConnectionNodeViewModel node) =>
        ActOnAsync(node, () => _prompts.ShareConnectionAsync(node.Id, node.DisplayName));

    public Task ManageSharingAsync(ConnectionNodeViewModel node) =>
        InPlace(node, ConnectionAction.ManageSharing) ?? ManageSharingDirectlyAsync(node);

    public Task ManageSharingDirectlyAsync(ConnectionNodeViewModel node) =>
        ActOnAsync(node, () => _prompts.ManageSharingAsync(node.Id, node.DisplayName));

    public Task RemoveAsync(ConnectionNodeViewModel node) =>
        InPlace(node, ConnectionAction.Remove) ?? RemoveDirectlyAsync(node);

    public Task RemoveDirectlyAsync(ConnectionNodeViewModel node) =>
        ActOnAsync(node, async () =>
        {
            if (!await _prompts.ConfirmRemovalAsync(node.DisplayName)) { return false; }

            var result = await _editing.RemoveAsync(node.Id);
            if (result.Succeeded) { return true; }

            ActionFailureMessage = result.Message;
            return false;
        });

    [RelayCommand(CanExecute = nameof(CanChangeTheSelectedConnection))]
    private Task EditSelectedConnection() =>
        SelectedConnection is { } connection ? EditAsync(connection) : Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanChangeTheSelectedConnection))]
    private Task RemoveSelectedConnection() =>
        SelectedConnection is { } connection ? RemoveAsync(connection) : Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanSyncTheSelectedConnection))]
    private Task SyncSelectedConnection(CancellationToken cancellationToken) =>
        SelectedConnection is { } connection ? SyncConnectionAsync(connection, cancellationToken) : Task.CompletedTask;

    public Task SyncAsync(ConnectionNodeViewModel node) =>
        InPlace(node, ConnectionAction.Sync) ?? SyncDirectlyAsync(node);

    public Task SyncDirectlyAsync(ConnectionNodeViewModel node) =>
        SyncConnectionAsync(node, CancellationToken.None);

    public event EventHandler<ActiveConnection>? ConnectionOpenRequested;

    public event EventHandler<ActiveConnection>? TerminalRequested;

    public Task OpenTerminalAsync(ConnectionNodeViewModel node)
    {
        ArgumentNullException.ThrowIfNull(node);

        // Connections that offer no terminal, or that have left the tree, raise nothing, and the
        // call completes quietly.
        if (node.OffersTerminal && ContainsNode(node))
        {
            TerminalRequested?.Invoke(this, node.ToActiveConnection());
        }

        return Task.CompletedTask;
    }

    public Task OpenAsync(ConnectionNodeViewModel node)
    {
        OpenConnection(node);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Selects <paramref name="node"/>, expanding its Workspace, and asks for it
    /// to be opened. Returns false when the node is no longer in the tree.
    /// </summary>
    public bool OpenConnection(ConnectionNodeViewModel node)
    {
        ArgumentNullException.ThrowIfNull(node);

        if (!ContainsNode(node)) { return false; }

        if (WorkspaceOwning(node) is { } workspace)
        {
            // Expanding the owner is saved like a manual expand, so the Workspace stays open on
            // the next launch.
            workspace.IsExpanded = true;
        }

        SelectedNode = node;
        // Raised after SelectedNode is set, so handlers see the Active Connection already
        // published.
        ConnectionOpenRequested?.Invoke(this, node.ToActiveConnection());
        return true;
    }

    private async Task SyncConnectionAsync(ConnectionNodeViewModel node, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(node);

        // Shares the same busy flag as edits and removals, so syncing and editing a Connection can
        // never overlap.
        if (_sync is null || IsChangingAConnection || !ContainsNode(node)) { return; }

        IsChangingAConnection = true;
        ActionFailureMessage = null;
        try
        {
            var run = await _sync.SyncNowAsync(node.Id, cancellationToken);
            SyncMessage = run.Message;
            // SyncMessage always carries the run's outcome. Only a refusal or a failure also
            // raises the failure line, which expands a collapsed sidebar.
            if (run.Outcome is SyncOutcome.Refused or SyncOutcome.Failed)
            {
                ActionFailureMessage = run.Message;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed back to the command. Unlike edits, a cancelled sync is not
            // silenced here.
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Connection {ConnectionId} could not be synced", node.Id);
            ActionFailureMessage = SyncRuns.UnexpectedFailureText;
        }
        finally
        {
            IsChangingAConnection = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanAddConnection))]
    private async Task AddConnectionAsync(CancellationToken cancellationToken)
    {
        // A second invocation while the wizard is open returns at once. The command's CanExecute
        // already reports this, but a direct call could still reach here.
        if (_addConnection is null || IsAddingAConnection) { return; }

        ActionFailureMessage = null;
        IsAddingAConnection = true;
        try
        {
            var workspaceId = WorkspaceForANewConnection;
            // The tree reloads only when the wizard reports a created Connection. Closing it
            // empty-handed leaves the tree as it is.
            if ((await _addConnection.AddConnectionForAsync(workspaceId, cancellationToken)).HasValue)
            {
                await LoadAsync(cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "The sidebar could not show the Add Connection wizard");
            ActionFailureMessage = AddConnectionFailureText;
        }
        finally
        {
            IsAddingAConnection = false;
        }
    }

    /// <summary>
    /// Why this exists: the failure line for the in-place gestures the sidebar now
    /// gives away -- a rename, a deletion or a share of a Workspace, each having
    /// failed for a reason nothing expected. A guess at what went wrong
    /// (Conventions: never present a guess as a certainty).
    /// </summary>
    public static string WorkspaceActionFailureText => Localized.Of("Allalin could not change that workspace. The details are in the log.");

    public Task EditWorkspaceAsync(WorkspaceNodeViewModel node)
        => ActOnWorkspaceAsync(node, async () =>
        {
            // Every save reported while the dialog is open starts a reload that nobody awaits.
            // ActOnWorkspaceAsync still reloads once more when the dialog reports a change.
            void OnWorkspaceChanged(object? sender, EventArgs args) => _ = LoadAsync();

            // The properties screen reports back the instant the Workspace's
            // settings are saved -- deliberately, and before anyone has asked
            // the question behind the settings -- so that the view behind the
            // screen catches up rather than waiting for the person to answer.
            _workspacePrompts!.WorkspacesChanged += OnWorkspaceChanged;
            try { return await _workspacePrompts.EditWorkspaceAsync(node.Id); }
            finally { _workspacePrompts.WorkspacesChanged -= OnWorkspaceChanged; }
        });

    public Task ShareWorkspaceAsync(WorkspaceNodeViewModel node)
        => ActOnWorkspaceAsync(node, () => _workspacePrompts!.ShareWorkspaceAsync(node.Id, node.Name));

    /// <summary>
    /// Shares a Connection reached from somewhere other than the sidebar tree --
    /// a Shared resources row -- by finding the owned row it is keeping a second
    /// reference to, so the sharing screen works on the same node either way.
    /// Does nothing if that row is no longer on screen, which a reload would have
    /// fixed by now anyway.
    /// </summary>
    private Task ManageSharedConnectionAsync(Guid connectionId)
    {
        var node = Workspaces.SelectMany(workspace => workspace.Connections)
                             .FirstOrDefault(connection => connection.Id == connectionId);
        return node is null ? Task.CompletedTask : ManageSharingDirectlyAsync(node);
    }

    /// <summary>The Workspace-sharing counterpart of <see cref="ManageSharedConnectionAsync"/>.</summary>
    private Task ManageSharedWorkspaceAsync(Guid workspaceId)
    {
        var node = Workspaces.FirstOrDefault(workspace => workspace.Id == workspaceId);
        return node is null || _workspacePrompts is null ? Task.CompletedTask : ShareWorkspaceAsync(node);
    }

    public Task RemoveWorkspaceAsync(WorkspaceNodeViewModel node)
        => ActOnWorkspaceAsync(node, async () =>
        {
            if (!await _workspacePrompts!.ConfirmDeleteAsync(node.Name, node.Connections.Count)) { return false; }

            var result = await _workspaceManagement!.DeleteAsync(node.Id);
            if (result.Succeeded) { return true; }

            ActionFailureMessage = result.Message;
            return false;
        });

    /// <summary>
    /// One act on one Workspace, against whatever the library holds now rather than
    /// against a snapshot of it -- exactly as <see cref="ActOnAsync"/> holds that
    /// for a Connection -- followed by the tree's reload, because a rename, a
    /// deletion and a share all change what the tree is showing.
    /// </summary>
    private async Task ActOnWorkspaceAsync(WorkspaceNodeViewModel node, Func<Task<bool>> act)
    {
        ArgumentNullException.ThrowIfNull(node);

        // One change in flight at a time, in either direction: a Connection
        // edit and a Workspace change can never both be running.
        if (_workspacePrompts is null || _workspaceManagement is null || IsChangingAConnection || !Workspaces.Contains(node)) { return; }

        ActionFailureMessage = null;
        IsChangingAConnection = true;
        try
        {
            // LoadAsync is called without a token, so a reload after a successful change cannot be
            // cancelled from here.
            if (await act()) { await LoadAsync(); }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Changing workspace {WorkspaceId} failed", node.Id);
            ActionFailureMessage = WorkspaceActionFailureText;
        }
        finally
        {
            IsChangingAConnection = false;
        }
    }

    /// <summary>
    /// Why this exists: clears the failure line once the sidebar has been read.
    /// Setting it to null again is what lets the same failure show a second
    /// time rather than leaving a stale line in place.
    /// </summary>
    [RelayCommand]
    private void DismissActionFailure() => ActionFailureMessage = null;

    /// <summary>
    /// Why this exists: edits, removes or shares <paramref name="node"/>'s
    /// Connection -- whichever the caller passes in -- against whatever the
    /// local database holds right now, not a snapshot of what it held when the
    /// sidebar was loaded, then reloads the tree so the change actually
    /// becomes visible.
    /// </summary>
    private async Task ActOnAsync(ConnectionNodeViewModel node, Func<Task<bool>> act)
    {
        ArgumentNullException.ThrowIfNull(node);

        // The single IsChangingAConnection flag serialises every Connection act, every Workspace
        // act and sync. A second request while one is running is dropped, not queued.
        if (IsChangingAConnection || !ContainsNode(node)) { return; }

        ActionFailureMessage = null;
        IsChangingAConnection = true;
        try
        {
            // The tree reloads only when the act reports a change. A cancelled confirmation or a
            // refused change leaves the tree as it is.
            if (await act()) { await LoadAsync(); }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // Only failures nobody predicted land here; the expected ones come
            // back as a ConnectionChangeResult with a user-facing Message instead.
            _logger.LogError(exception, "Changing connection {ConnectionId} failed", node.Id);
            ActionFailureMessage = ActionFailureText;
        }
        finally
        {
            IsChangingAConnection = false;
        }
    }

    /// <summary>
    /// Why this is a yes/no rather than an exception: the tree's own interest is
    /// "is this node still shown?", which is exactly this check's meaning
    /// whichever Workspace holds it. Shared by every per-Connection act this
    /// class offers -- the tree's own and a Shared resources row's alike -- so
    /// "is this still on screen" is answered one way rather than four.
    /// </summary>
    private bool ContainsNode(ConnectionNodeViewModel node) =>
        Workspaces.Any(workspace => workspace.Connections.Contains(node));

    /// <summary>
    /// Reads every saved expansion entry. A failed read leaves every Workspace
    /// collapsed rather than breaking the load.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, string>> LoadExpansionStateAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await _uiState.LoadAsync(ExpansionKeyPrefix, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Sidebar could not read persisted expansion state; every Workspace will render collapsed");
            // Ordinal, matching exact key text. WasExpanded then finds nothing, so every Workspace
            // starts collapsed.
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    private async Task<Guid?> LoadActiveWorkspaceAsync(CancellationToken cancellationToken)
    {
        try
        {
            var entries = await _uiState.LoadAsync(ActiveWorkspaceKey, cancellationToken);
            // An empty Guid or unparsable text counts as no stored choice, so
            // AdoptAnActiveWorkspace falls back to the first Workspace.
            return entries.TryGetValue(ActiveWorkspaceKey, out var stored)
                && Guid.TryParse(stored, out var id) && id != Guid.Empty
                ? id
                : null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Sidebar could not read which Workspace was last active; it will scope to the first one");
            return null;
        }
    }

    /// <summary>
    /// Why this exists and reads the parsed-back boolean rather than trusting the key
    /// name alone: the entry is only ever written on a deliberate collapse or expand
    /// (see <see cref="OnWorkspaceNodePropertyChanged"/>), so its absence means "never
    /// been toggled, or this id is new" — both of which resolve, deliberately, to
    /// "collapsed". An entry whose text isn't a boolean at all is treated the same way
    /// rather than thrown on, because UI state is never allowed to break the app.
    /// </summary>
    private static bool WasExpanded(IReadOnlyDictionary<string, string> expansion, Guid workspaceId) =>
        expansion.TryGetValue(ExpansionKeyFor(workspaceId), out var expanded) && bool.TryParse(expanded, out var value) && value;

    /// <summary>
    /// Why this exists: selects the Connection that just loaded (tutorial,
    /// sample or wizard) in both the sidebar and -- through the selection change
    /// <see cref="SelectedNode"/>'s setter publishes -- the Active Connection,
    /// expanding the Workspace that holds it on the way. Returns whether a node
    /// with <paramref name="connectionId"/> was actually found; false means the
    /// caller should not announce that this Connection is now active.
    /// </summary>
    public bool SelectConnection(Guid connectionId)
    {
        foreach (var workspace in Workspaces)
        {
            var connection = workspace.Connections
                .FirstOrDefault(connection => connection.Id == connectionId);
            // Expanding first means the newly selected node is visible. This toggle is saved like
            // a manual expand.
            if (connection is not null)
            {
                workspace.IsExpanded = true;
                SelectedNode = connection;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Why this exists: drops every trace of a Connection that is going away --
    /// the memory of it as the last Connection browsed in its Workspace (which
    /// would otherwise re-open it when that Workspace is selected again), the
    /// selection if it was selected, and the Active Connection if it was active.
    /// </summary>
    public void ForgetConnection(Guid connectionId)
    {
        // Copied to a list first, because removing from the dictionary while enumerating it would
        // throw.
        foreach (var pair in _lastConnectionBrowsedIn.Where(pair => pair.Value == connectionId).ToList())
        {
            _lastConnectionBrowsedIn.Remove(pair.Key);
        }

        if (SelectedConnection is { } selected && selected.Id == connectionId)
        {
            // A removed selection moves up to its Workspace. That publishes the Workspace as
            // active, unless the Workspace has another remembered Connection.
            SelectedNode = WorkspaceOwning(selected);
        }

        if (_activeContext.ActiveConnection?.ConnectionId == connectionId)
        {
            _activeContext.SetActiveConnection(null);
        }
    }

    /// <summary>
    /// Publishes <paramref name="workspace"/> as the Active Workspace and, when
    /// that changed anything, saves it for the next launch.
    /// </summary>
    private void RememberTheActiveWorkspace(WorkspaceNodeViewModel workspace)
    {
        // SetActiveWorkspace reports whether anything changed. Re-selecting the Workspace that is
        // already active therefore queues no write.
        if (!_activeContext.SetActiveWorkspace(workspace.ToActiveWorkspace())) { return; }

        var workspaceId = workspace.Id;
        lock (_activeWorkspaceWriteLock)
        {
            // Chained the same way as the expansion saves, but on a separate chain, so a slow
            // expansion write never holds up saving which Workspace is active.
            _activeWorkspaceWrites = SaveActiveWorkspaceAfterAsync(_activeWorkspaceWrites, workspaceId);
        }
    }

    private async Task SaveActiveWorkspaceAfterAsync(Task previousWrite, Guid workspaceId)
    {
        // Awaited outside the try. SaveActiveWorkspaceAfterAsync and SaveUiStateAfterAsync catch
        // every exception, so a previous link in either chain never faults and this await does not
        // throw.
        await previousWrite;
        try
        {
            await _uiState.SetAsync(ActiveWorkspaceKey, workspaceId.ToString("n"));
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Sidebar could not persist which Workspace is active; the next launch will scope to the first one");
        }
    }

    /// <summary>
    /// Keeps the Active Workspace on the one already active, else the stored one,
    /// else the first Workspace in the tree.
    /// </summary>
    private void AdoptAnActiveWorkspace(Guid? storedWorkspaceId)
    {
        // The Workspace already active in this session wins over the stored one. Only a cold start
        // falls back to the stored id. When that id has no node any more, the first Workspace is
        // used. An empty tree publishes null.
        var activeId = _activeContext.ActiveWorkspace?.WorkspaceId ?? storedWorkspaceId;
        var adopted = activeId is { } id
            ? Workspaces.FirstOrDefault(candidate => candidate.Id == id) ?? Workspaces.FirstOrDefault()
            : Workspaces.FirstOrDefault();

        // Published straight to the active context without saving it. The stored choice changes
        // only when the user selects something, through RememberTheActiveWorkspace.
        _activeContext.SetActiveWorkspace(adopted?.ToActiveWorkspace());
    }

    private void MarkTheActiveWorkspace()
    {
        var activeId = _activeContext.ActiveWorkspace?.WorkspaceId;
        foreach (var workspace in Workspaces) { workspace.IsActive = activeId is { } id && workspace.Id == id; }
        // EmptyStateText depends on Workspaces.Count, which has no change notification of its own.
        // These raises keep the empty state current after a reload.
        OnPropertyChanged(nameof(ShowsEmptyState));
        OnPropertyChanged(nameof(EmptyStateText));
        OnPropertyChanged(nameof(EmptyStateIllustration));
        OnPropertyChanged(nameof(ActiveWorkspaceName));
    }

    private static Guid? IdOf(SidebarNodeViewModel? node) => node switch
    {
        ConnectionNodeViewModel connection => connection.Id,
        WorkspaceNodeViewModel workspace => workspace.Id,
        _ => null
    };

    /// <summary>
    /// Re-selects the node that was selected before a reload, if it still exists,
    /// and clears the Active Connection when its Connection is gone.
    /// </summary>
    private void RestoreSelection(Guid? selectedNodeId)
    {
        var connections = Workspaces.SelectMany(workspace => workspace.Connections).ToList();
        // A Connection id is looked up before a Workspace id. A selection that is gone becomes
        // null, which the SelectedNode change handler ignores apart from re-marking the tree.
        SelectedNode = selectedNodeId is { } id
            ? connections.FirstOrDefault(connection => connection.Id == id)
                ?? (SidebarNodeViewModel?)Workspaces.FirstOrDefault(workspace => workspace.Id == id)
            : null;

        var activeConnectionId = _activeContext.ActiveConnection?.ConnectionId;
        // The Active Connection is cleared only when its Connection has left the tree. A live one
        // is kept even when it is not the restored selection.
        if (activeConnectionId is { } activeId && connections.All(connection => connection.Id != activeId))
        {
            _activeContext.SetActiveConnection(null);
        }
    }

    private void OnWorkspaceNodePropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName is not nameof(WorkspaceNodeViewModel.IsExpanded)
            || sender is not WorkspaceNodeViewModel workspace) { return; }

        var workspaceId = workspace.Id;

        // Every Workspace has its own key, so a burst of changes across several
        // Workspaces never overwrites one another's saved state.
        var expanded = workspace.IsExpanded;
        lock (_expansionWriteLock)
        {
            // Each save awaits the one queued before it, so saves reach the store in the order the
            // toggles happened even when an earlier write is slow. The lock only guards swapping
            // the chain's tail, so two toggles on different threads cannot both chain onto the
            // same predecessor.
            _expansionWrites = SaveExpansionAfterAsync(_expansionWrites, workspaceId, expanded);
        }
    }

    /// <summary>
    /// Restores, once, whether the Shared resources sections were left open.
    /// </summary>
    private async Task RestoreSharedSectionsAsync(SharedResourcesViewModel sections, CancellationToken cancellationToken)
    {
        // Runs on the first load that reaches it and never again, so each reload keeps whatever
        // the sections show now.
        if (_sharedSectionsRestored) { return; }

        // Set before the read, so a failed or cancelled read still counts as done, and the
        // sections stay as they are on every later load.
        _sharedSectionsRestored = true;
        try
        {
            var entries = await _uiState.LoadAsync(SharedSectionKeyPrefix, cancellationToken);
            // Set only after the read, so the two assignments below raise property changes that
            // OnSharedResourcesPropertyChanged ignores instead of writing the just-read values
            // straight back to the store.
            _restoringSharedSections = true;

            if (entries.TryGetValue(SharedWithMeExpandedKey, out var withMe) && bool.TryParse(withMe, out var withMeExpanded))
            {
                sections.IsSharedWithMeExpanded = withMeExpanded;
            }

            if (entries.TryGetValue(SharedByMeExpandedKey, out var byMe) && bool.TryParse(byMe, out var byMeExpanded))
            {
                sections.IsSharedByMeExpanded = byMeExpanded;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Sidebar could not read whether the shared sections were open; both stay folded");
        }
        finally
        {
            _restoringSharedSections = false;
        }
    }

    private void OnSharedResourcesPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (_restoringSharedSections || sender is not SharedResourcesViewModel sections) { return; }

        var (key, expanded) = args.PropertyName switch
        {
            nameof(SharedResourcesViewModel.IsSharedWithMeExpanded) => (SharedWithMeExpandedKey, sections.IsSharedWithMeExpanded),
            nameof(SharedResourcesViewModel.IsSharedByMeExpanded) => (SharedByMeExpandedKey, sections.IsSharedByMeExpanded),
            _ => (null, false)
        };

        if (key is null) { return; }

        // A toggle the user made before the restore has run marks the restore as done, so a later
        // load never overwrites that choice with the stored one.
        _sharedSectionsRestored = true;
        lock (_expansionWriteLock)
        {
            // The Shared resources folds share the Workspace expansion chain, so every collapse or
            // expand save in the sidebar reaches disk in one overall order.
            _expansionWrites = SaveUiStateAfterAsync(_expansionWrites, key, expanded);
        }
    }

    private async Task<IReadOnlyDictionary<Guid, int>> ReadSharingAsync(CancellationToken cancellationToken)
    {
        if (_sharingGrants is null) { return new Dictionary<Guid, int>(); }
        try
        {
            // The grant counts are read on the thread pool, like the tree. A failure leaves every
            // Connection marked as not shared and does not fail the load.
            return await Task.Run(() => _sharingGrants.CountRecipientsByConnectionAsync(cancellationToken), cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception,
                "Sidebar could not read which Connections are shared, so none is marked as shared");
            return new Dictionary<Guid, int>();
        }
    }

    /// <summary>
    /// Reads everything the tree is drawn from -- every Workspace with the
    /// Connections under it -- in one context and in one query, projected
    /// straight into rows rather than entities.
    /// </summary>
    private async Task<List<TreeRow>> ReadTreeAsync(CancellationToken cancellationToken)
    {
        // A context of its own per read. Nothing is tracked, so the context can be disposed as
        // soon as the rows are materialised.
        await using var context = _contextFactory.CreateDbContext();

        // Server-side shaping, in the display order, projected straight
        // into rows rather than loading whole entities: the receipt then carries
        // only what is drawn.
        return await context.Workspaces
            .AsNoTracking()
            .InDisplayOrder()
            .Select(workspace => new TreeRow(
                workspace.Id,
                workspace.Name,
                workspace.Connections
                    .OrderBy(connection => connection.ProviderType)
                    // Together with it, for a Workspace holding more than one
                    // Connection of a type (ADR 0003): without RootPath and then
                    // Id a tie would keep whatever order the database happened
                    // to hand the rows back in.
                    .ThenBy(connection => connection.RootPath)
                    .ThenBy(connection => connection.Id)
                    .Select(connection => new TreeConnectionRow(
                        connection.Id,
                        connection.ProviderType,
                        connection.RootPath,
                        connection.Name,
                        connection.LocalFolderPath,
                        connection.SerializedTags))
                    .ToList()))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Saves one Workspace's expansion state once every earlier write has finished.
    /// </summary>
    private Task SaveExpansionAfterAsync(Task previousWrite, Guid workspaceId, bool isExpanded)
        => SaveUiStateAfterAsync(previousWrite, ExpansionKeyFor(workspaceId), isExpanded);

    private async Task SaveUiStateAfterAsync(Task previousWrite, string key, bool isExpanded)
    {
        // Same chain rule as the active-Workspace save: wait for every earlier write, then log
        // this write's failure instead of throwing, so one failed write never breaks the writes
        // queued after it.
        await previousWrite;
        try
        {
            await _uiState.SetAsync(key, isExpanded ? "true" : "false");
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Sidebar could not persist the expansion state {StateKey}", key);
        }
    }

    /// <summary>
    /// Drops saved expansion entries whose Workspace no longer exists — a quiet
    /// directory-wide cleanup rather than per-write coupling to removals the
    /// sidebar never sees coming in the first place. Bounded to this one
    /// prefix: no other entry type's keys are ever touched here.
    /// </summary>
    private async Task PruneExpansionStateAsync(CancellationToken cancellationToken)
    {
        var liveKeys = Workspaces.Select(workspace => ExpansionKeyFor(workspace.Id)).ToList();
        try
        {
            // liveKeys is built on the calling thread before the await, so a reload racing this
            // pass cannot change the set in the middle of the pass.
            var removed = await _uiState.RemoveAllExceptAsync(ExpansionKeyPrefix, liveKeys, cancellationToken);
            if (removed > 0)
            {
                _logger.LogDebug("Sidebar discarded {Count} expansion entries belonging to workspaces that no longer exist", removed);
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled cleanup pass is simply left for a later one.
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Sidebar could not discard stale expansion state");
        }
    }

    // Every Workspace and Connection node rebuilds its own localized text, so the
    // whole tree reads in the new language.
    protected override void RedrawForLanguage()
    {
        base.RedrawForLanguage();

        // Existing nodes refresh their text in place. Nothing is rebuilt, so the selection and
        // expansion are kept.
        foreach (var workspace in Workspaces)
        {
            workspace.RefreshLocalizedText();
            foreach (var connection in workspace.Connections)
            {
                connection.RefreshLocalizedText();
            }
        }
    }

    /// <summary>
    /// Both failure lines reopen a collapsed sidebar. Clearing them (null) never collapses it
    /// again.
    /// </summary>
    partial void OnLoadFailureMessageChanged(string? value) => ExpandToShow(value);

    partial void OnSelectedNodeChanged(SidebarNodeViewModel? value)
    {
        switch (value)
        {
            case ConnectionNodeViewModel connection:
                if (WorkspaceOwning(connection) is { } owner)
                {
                    // Remembered only for a Connection whose Workspace is in the tree. An orphaned
                    // node still becomes the Active Connection.
                    _lastConnectionBrowsedIn[owner.Id] = connection.Id;
                    RememberTheActiveWorkspace(owner);
                }

                _activeContext.SetActiveConnection(connection.ToActiveConnection());
                break;

            case WorkspaceNodeViewModel workspace:
                if (LastConnectionBrowsedIn(workspace) is { } last)
                {
                    workspace.IsExpanded = true;
                    // Re-entrant: this assignment runs this same handler again with the
                    // Connection, which records it, publishes its Workspace as active and marks
                    // the tree. The return keeps the outer call from publishing the Workspace node
                    // itself afterwards and overwriting that.
                    SelectedNode = last;
                    return;
                }

                RememberTheActiveWorkspace(workspace);
                break;
        }

        // Runs after every selection change, including null. The IsActive flags and the
        // empty-state bindings are recomputed each time.
        MarkTheActiveWorkspace();
    }

    partial void OnActionFailureMessageChanged(string? value) => ExpandToShow(value);

    private sealed record TreeRow(Guid Id, string Name, List<TreeConnectionRow> Connections);

    private sealed record TreeConnectionRow(
        Guid Id,
        ProviderType ProviderType,
        string RootPath,
        string Name,
        string LocalFolderPath,
        string SerializedTags);
}
