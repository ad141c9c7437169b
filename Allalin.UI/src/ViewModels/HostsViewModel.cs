using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// The Hosts view: every connection the user can reach, brought forward.
///
/// It is built over the same workspaces the sidebar sits on. The sidebar stays the workspace
/// navigator, so this screen never asks "which group?" — it shows the group chosen there and lets
/// the filter search its connections. That keeps one answer to "what is my current group?"
/// instead of two.
///
/// Groups are listed only when the sidebar is collapsed, where it offers switching between them
/// (<see cref="OffersGroupNavigation"/>); otherwise they are already on screen beside this one.
/// </summary>
public sealed partial class HostsViewModel : ViewModelBase
{
    private readonly SidebarViewModel _sidebar;
    private WorkspaceNodeViewModel? _shownGroup;
    private Guid? _statusConnectionId;
    private Task _reload = Task.CompletedTask;

    public HostsViewModel(SidebarViewModel sidebar, ICommand addConnection, ICommand manageWorkspaces)
    {
        ArgumentNullException.ThrowIfNull(sidebar);
        ArgumentNullException.ThrowIfNull(addConnection);
        ArgumentNullException.ThrowIfNull(manageWorkspaces);

        _sidebar = sidebar;
        AddConnectionCommand = addConnection;
        ManageWorkspacesCommand = manageWorkspaces;

        _sidebar.PropertyChanged += OnSidebarPropertyChanged;
        _sidebar.Workspaces.CollectionChanged += OnWorkspacesChanged;

        IsDetailsOpen = true;

        // A language switch happens outside binding, so no property change tells the bindings to
        // look again — redraw the whole screen on that signal.
        RedrawWhenTheLanguageChanges();

        FollowTheSidebar();
    }

    // ---- Localized text --------------------------------------------------------------------
    //
    // Labels the XAML repeats on every row come from one place. A second spelling of the same
    // field, menu action or button is a chance for two parts of the app to word it differently.

    public string AddConnectionText => SidebarViewModel.AddConnectionText;
    public string AddConnectionHint => SidebarViewModel.AddConnectionHint;
    public string AddGroupText => Localized.Of("Add group");
    public string AddGroupHint => Localized.Of("Create, rename or remove the workspaces that group your connections");
    public string GroupsName => Localized.Of("Connection groups");
    public string ConnectionsName => Localized.Of("Connections in this group");
    public string FilterPlaceholder => Localized.Of("Filter connections...");
    public string CardsText => Localized.Of("Cards");
    public string ListText => Localized.Of("List");
    public string RootPathLabel => Localized.Of("Root path");
    public string LocalFolderLabel => Localized.Of("Local folder");
    public string ProviderLabel => Localized.Of("Provider");
    public string GroupLabel => Localized.Of("Group");
    public string ConnectionIdLabel => Localized.Of("Connection ID");
    public string CredentialsLabel => Localized.Of("Credentials");
    public string TagsLabel => Localized.Of("Tags");
    public string NoTagsText => Localized.Of("No tags yet. Use Edit connection to add some.");
    // What the "credentials" row says.
    public string CredentialsStoredText => Localized.Of("Kept in the credential vault");
    // The panel has a close button; these give it an accessible name and a tooltip.
    public string DetailsHeading => Localized.Of("Connection details");
    public string CloseDetailsName => Localized.Of("Close connection details");
    public string MoreActionsName => Localized.Of("More actions");
    public string NoSelectionText => Localized.Of("Choose a connection to see its details.");
    public string EmptyGroupText => Localized.Of("This workspace has no connections yet.");
    public string NoMatchText => Localized.Of("No connection matches that filter.");
    // The rail of groups is the sidebar's and says the same thing.
    public string NoGroupsText => SidebarViewModel.NoWorkspacesText;
    public string OpenText => ConnectionNodeViewModel.OpenMenuText;
    public string OpenTerminalText => ConnectionNodeViewModel.OpenTerminalMenuText;
    // The remaining commands on a connection's menu share their labels, so one label serves the
    // details page's button column and the row's menu identically.
    public string EditText => ConnectionNodeViewModel.EditMenuText;
    public string ChangeCredentialsText => ConnectionNodeViewModel.ChangeCredentialsMenuText;
    public string SyncText => ConnectionNodeViewModel.SyncMenuText;
    public string RemoveText => ConnectionNodeViewModel.RemoveMenuText;

    /// <summary>Accessible name for the button that takes a connection form back to its details.</summary>
    public string BackToDetailsName => Localized.Of("Back to connection details");

    /// <summary>The save labels shown on the inline connection forms.</summary>
    public string SaveChangesText => EditConnectionViewModel.SaveLabel;
    public string SaveCredentialsText => ChangeCredentialsViewModel.SaveLabel;
    public string SaveWithoutCheckingText => ChangeCredentialsViewModel.SaveWithoutCheckingLabel;
    public string CancelText => EditConnectionViewModel.CancelLabel;
    public string ShareSendText => SharingText.SendText;
    public string CloseFormText => SharingText.CloseText;

    /// <summary>
    /// What the sync button says while that connection syncs — words, not a colour. Sync runs
    /// without a form, so its in-flight state is on the button the user pressed.
    /// </summary>
    public string SyncingText => Localized.Of("Syncing this connection...");

    /// <summary>What the page says once a connection is saved here, shown with the message.</summary>
    public static string ChangesSavedText => Localized.Of("The connection's changes were saved.");
    public static string CredentialsSavedText => Localized.Of("The new credentials were saved.");

    public string EditGroupText => WorkspaceNodeViewModel.EditMenuText;
    public string RemoveGroupText => WorkspaceNodeViewModel.RemoveMenuText;

    public ICommand AddConnectionCommand { get; }
    public ICommand ManageWorkspacesCommand { get; }

    /// <summary>The connection groups, the same collection the sidebar navigates. Mutated in place.</summary>
    public ObservableCollection<WorkspaceNodeViewModel> Groups => _sidebar.Workspaces;

    /// <summary>Connections of the shown group that match the filter, in the group's own order.</summary>
    public ObservableCollection<ConnectionNodeViewModel> VisibleConnections { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCardLayout))]
    public partial bool IsListLayout { get; set; }

    public bool IsCardLayout => !IsListLayout;

    /// <summary>The filter over the shown group's connections.</summary>
    [ObservableProperty]
    public partial string? Filter { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsDetails))]
    public partial bool IsDetailsOpen { get; set; }

    /// <summary>
    /// The inline edit form for the connection being edited, shown instead of its details.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditingInPlace))]
    [NotifyPropertyChangedFor(nameof(IsShowingAForm))]
    [NotifyPropertyChangedFor(nameof(ShowsConnectionDetails))]
    [NotifyPropertyChangedFor(nameof(PanelHeading))]
    public partial EditConnectionViewModel? EditScreen { get; private set; }

    /// <summary>
    /// The credential form shown instead of a connection's details — the same inline replacement
    /// as <see cref="EditScreen"/>.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChangingCredentialsInPlace))]
    [NotifyPropertyChangedFor(nameof(IsShowingAForm))]
    [NotifyPropertyChangedFor(nameof(ShowsConnectionDetails))]
    [NotifyPropertyChangedFor(nameof(PanelHeading))]
    public partial ChangeCredentialsViewModel? CredentialsScreen { get; private set; }

    /// <summary>
    /// The share form shown instead of a connection's details — sending this connection to a
    /// teammate.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSharingInPlace))]
    [NotifyPropertyChangedFor(nameof(IsShowingAForm))]
    [NotifyPropertyChangedFor(nameof(ShowsConnectionDetails))]
    [NotifyPropertyChangedFor(nameof(PanelHeading))]
    public partial ShareConnectionViewModel? ShareScreen { get; private set; }

    /// <summary>
    /// Who a connection has been sent to, and revoking a share — the fourth inline form.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsManagingSharingInPlace))]
    [NotifyPropertyChangedFor(nameof(IsShowingAForm))]
    [NotifyPropertyChangedFor(nameof(ShowsConnectionDetails))]
    [NotifyPropertyChangedFor(nameof(PanelHeading))]
    public partial ManageConnectionSharingViewModel? ManageSharingScreen { get; private set; }

    /// <summary>
    /// Whether the sync action on the details page is running — its own flag, because sync never
    /// replaces the page the way a form does. While it runs the page's actions are disarmed.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSyncing { get; private set; }

    /// <summary>
    /// True while the page is on screen. Only then does the sidebar hand a row's actions to this
    /// page to open in place.
    /// </summary>
    public bool IsOnScreen
    {
        get;
        set
        {
            field = value;

            // Off screen, the sidebar carries out the actions itself.
            _sidebar.InPlaceActions = value ? ActInPlaceAsync : null;
        }
    }

    /// <summary>The page's notice line, attributed to one connection.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatus))]
    public partial string? StatusMessage { get; private set; }

    [ObservableProperty]
    public partial bool IsStatusAFailure { get; private set; }

    public bool HasStatus => StatusMessage is not null;

    public bool IsEditingInPlace => EditScreen is not null;

    public bool IsChangingCredentialsInPlace => CredentialsScreen is not null;

    public bool IsSharingInPlace => ShareScreen is not null;

    public bool IsManagingSharingInPlace => ManageSharingScreen is not null;

    public bool IsShowingAForm =>
        IsEditingInPlace || IsChangingCredentialsInPlace || IsSharingInPlace || IsManagingSharingInPlace;

    public bool ShowsConnectionDetails => !IsShowingAForm;

    public string PanelHeading =>
        EditScreen is not null ? EditConnectionViewModel.Title
        : CredentialsScreen is not null ? ChangeCredentialsViewModel.Title
        : ShareScreen is not null ? ShareConnectionViewModel.Title
        : ManageSharingScreen is not null ? ManageConnectionSharingViewModel.Title
        : DetailsHeading;

    /// <summary>
    /// All four must hold: the connection can act, the sidebar is not mid-change, no form is open,
    /// and no sync runs. Any change to these must go through RefreshTheActions.
    /// </summary>
    public bool CanActOnTheSelectedConnection =>
        SelectedConnection is { CanAct: true }
        && !_sidebar.IsChangingAConnection
        && !IsShowingAForm
        && !IsSyncing;

    internal Task ReloadInFlight => _reload;

    /// <summary>
    /// Workspace the user has been viewing.
    /// </summary>
    public WorkspaceNodeViewModel? SelectedGroup
    {
        get => _shownGroup;
        set
        {
            // Null, the group already shown, or a group no longer in the list is ignored. The
            // sidebar is only asked to select a workspace it actually holds.
            if (value is null || ReferenceEquals(value, _shownGroup) || !Groups.Contains(value))
            {
                return;
            }

            // The sidebar's SelectedNode is not set here; FollowTheSidebar picks up the change and
            // updates _shownGroup.
            _sidebar.SelectedNode = value;
        }
    }

    /// <summary>The connection whose panel is open.</summary>
    public ConnectionNodeViewModel? SelectedConnection
    {
        get => _sidebar.SelectedConnection;
        set
        {
            // Null is ignored, so the binding never clears the sidebar's selection; it can only
            // move it.
            if (value is null || ReferenceEquals(value, _sidebar.SelectedNode))
            {
                return;
            }

            _sidebar.SelectedNode = value;
        }
    }

    /// <summary>
    /// The name of the group the selected connection belongs to, whatever the list is currently
    /// filtered to show.
    /// </summary>
    public string? SelectedConnectionGroupName => OwnerOf(SelectedConnection)?.Name;

    public bool HasSelectedConnection => SelectedConnection is not null;

    public bool ShowsDetails => IsDetailsOpen && HasGroups;

    public bool HasGroups => Groups.Count > 0;

    /// <summary>
    /// No workspaces at all, and none on the way. A load still in flight is neither — the page
    /// keeps its empty layout for the moment rather than naming a state that may be replaced a
    /// moment later.
    /// </summary>
    public bool HasNoGroups => !HasGroups && !_sidebar.IsLoading;

    /// <summary>
    /// True when the sidebar is collapsed, which is when it offers group switching and this page
    /// has to offer it as well.
    /// </summary>
    public bool OffersGroupNavigation => _sidebar.IsCollapsed;

    public bool IsGroupEmpty
    {
        get
        {
            var group = _shownGroup;
            // A null group is not empty; it yields false, so the "no connections" text shows only
            // for a real group with zero connections.
            return group?.Connections is { } connections && connections.Count == 0;
        }
    }

    /// <summary>
    /// False while the group itself is empty, so "no match" and "empty group" never show together.
    /// </summary>
    public bool HasNoMatch => !IsGroupEmpty && _shownGroup is not null && VisibleConnections.Count == 0;

    public string? ConnectionCountText
    {
        get
        {
            var group = _shownGroup;
            return group is null ? null : Localized.Format("Connections: {0}", group.Connections.Count);
        }
    }

    /// <summary>
    /// Opens a connection's page — selecting it and switching to Hosts — for a caller that is not
    /// on this screen.
    /// </summary>
    public bool OpenConnection(ConnectionNodeViewModel connection) => _sidebar.OpenConnection(connection);

    [RelayCommand]
    private void ShowCards() => IsListLayout = false;

    [RelayCommand]
    private void ShowList() => IsListLayout = true;

    [RelayCommand]
    private void CloseDetails()
    {
        // A form belongs to the panel it replaced; closing the panel abandons it.
        CloseTheForms();
        IsDetailsOpen = false;
    }

    // The details page's action column runs the same routes as a menu row, acting on the
    // connection the page shows.

    [RelayCommand(CanExecute = nameof(CanActOnTheSelectedConnection))]
    private Task EditInPlace() =>
        SelectedConnection is { } connection ? EditAsync(connection) : Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanActOnTheSelectedConnection))]
    private Task ChangeCredentialsInPlace() =>
        SelectedConnection is { } connection ? ChangeCredentialsAsync(connection) : Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanActOnTheSelectedConnection))]
    private Task SyncInPlace() =>
        SelectedConnection is { } connection ? SyncAsync(connection) : Task.CompletedTask;

    /// <summary>
    /// Closes whatever form is open and goes back to the connection's details.
    /// </summary>
    [RelayCommand]
    private void DiscardChangeInPlace() => CloseTheForms();

    /// <summary>
    /// Shows what a row asks for in this page's panel. Nothing opens while the sidebar is
    /// already changing a connection.
    /// </summary>
    private Task ActInPlaceAsync(ConnectionNodeViewModel node, ConnectionAction action)
    {
        // The sidebar's in-progress change takes priority; opening a form now would let two
        // changes to a connection run at once.
        if (_sidebar.IsChangingAConnection)
        {
            return Task.CompletedTask;
        }

        // The form is checked against the selected connection in FollowTheChosenConnection, so the
        // row's node is selected first; otherwise the new form would be closed as soon as it
        // opened.
        if (!ReferenceEquals(_sidebar.SelectedNode, node))
        {
            _sidebar.SelectedNode = node;
        }

        // The panel may have been closed; the action has to be visible.
        IsDetailsOpen = true;

        // Only one form shows at a time. Any form left open is closed and detached before the new
        // one is attached, so its Saved handler cannot fire against the wrong screen.
        CloseTheForms();

        return action switch
        {
            ConnectionAction.Edit => EditAsync(node),
            ConnectionAction.ChangeCredentials => ChangeCredentialsAsync(node),
            ConnectionAction.Share => ShareAsync(node),
            ConnectionAction.ManageSharing => ManageSharingAsync(node),
            ConnectionAction.Sync => SyncAsync(node),
            ConnectionAction.Remove => _sidebar.RemoveDirectlyAsync(node),
            _ => Task.CompletedTask,
        };
    }

    private async Task EditAsync(ConnectionNodeViewModel node)
    {
        if (_sidebar.EditScreenFor(node) is not { } screen)
        {
            // No form to show in place; the sidebar edits the connection itself.
            await _sidebar.EditDirectlyAsync(node);
            return;
        }

        StatusMessage = null;
        // Subscribed before the screen is published and loaded, so a save can never finish
        // unheard. CloseTheForms removes this handler again.
        screen.Saved += OnEditScreenSaved;
        EditScreen = screen;

        await screen.LoadAsync();
    }

    private async Task ChangeCredentialsAsync(ConnectionNodeViewModel node)
    {
        if (_sidebar.CredentialsScreenFor(node) is not { } screen)
        {
            await _sidebar.ChangeCredentialsDirectlyAsync(node);
            return;
        }

        StatusMessage = null;
        screen.Saved += OnCredentialsScreenSaved;
        CredentialsScreen = screen;

        await screen.LoadAsync();
    }

    private async Task ShareAsync(ConnectionNodeViewModel node)
    {
        if (_sidebar.ShareScreenFor(node) is not { } screen)
        {
            await _sidebar.ShareDirectlyAsync(node);
            return;
        }

        StatusMessage = null;
        ShareScreen = screen;

        await screen.LoadAsync();
    }

    private async Task ManageSharingAsync(ConnectionNodeViewModel node)
    {
        if (_sidebar.ManageSharingScreenFor(node) is not { } screen)
        {
            await _sidebar.ManageSharingDirectlyAsync(node);
            return;
        }

        StatusMessage = null;
        ManageSharingScreen = screen;

        await screen.LoadAsync();
    }

    /// <summary>
    /// Syncs a connection from the details page, reporting the sidebar's sync or failure message
    /// in the page's notice.
    /// </summary>
    private async Task SyncAsync(ConnectionNodeViewModel node)
    {
        // Set before the watcher is attached and read only after the sync ends.
        var ranForThisConnection = false;
        StatusMessage = null;
        IsSyncing = true;

        void Watch(object? sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == nameof(SidebarViewModel.IsChangingAConnection)
                && _sidebar.IsChangingAConnection)
            {
                ranForThisConnection = true;
            }
        }

        // Sync reports nothing back directly, so the sidebar's IsChangingAConnection turning true
        // is the sign the sync really started for this call. If it never turns true, the sidebar's
        // messages are left over from something else and are not shown.
        _sidebar.PropertyChanged += Watch;
        try
        {
            await _sidebar.SyncDirectlyAsync(node);
        }
        catch (OperationCanceledException)
        {
            // A cancelled sync has nothing to report.
            return;
        }
        finally
        {
            // Unhooked in finally so the watcher never outlives this call, including when the sync
            // is cancelled or throws.
            _sidebar.PropertyChanged -= Watch;
            IsSyncing = false;
        }

        // The user may have opened another connection's page while this sync ran; its notice
        // belongs to this page only.
        if (ranForThisConnection && SelectedConnection?.Id == node.Id)
        {
            if (_sidebar.ActionFailureMessage is { } error)
            {
                Say(node.Id, error, failed: true);
            }
            else if (_sidebar.SyncMessage is { } message)
            {
                Say(node.Id, message, failed: false);
            }
        }
    }

    private void OnEditScreenSaved(object? sender, EventArgs args) =>
        FinishTheChangeInPlace(ChangesSavedText);

    private void OnCredentialsScreenSaved(object? sender, EventArgs args) =>
        FinishTheChangeInPlace(CredentialsSavedText);

    private void FinishTheChangeInPlace(string savedText)
    {
        // Read the connection id before CloseTheForms clears both screens; afterwards neither is
        // left to ask, and the notice could not be attributed.
        var connectionId = EditScreen?.ConnectionId ?? CredentialsScreen?.ConnectionId;
        CloseTheForms();

        // One line says it was saved; the reload shows the change itself.
        if (connectionId is { } saved)
        {
            Say(saved, savedText, failed: false);
        }

        // Kept in _reload so callers, such as ReloadInFlight, can await the reload that this save
        // started instead of racing it.
        _reload = _sidebar.ReloadAfterAChangeInPlaceAsync();
    }

    /// <summary>
    /// The page's notice line, attributed to a connection, so that it is not shown for whichever
    /// connection the page happens to show next.
    /// </summary>
    private void Say(Guid connectionId, string message, bool failed)
    {
        _statusConnectionId = connectionId;
        IsStatusAFailure = failed;
        StatusMessage = message;
    }

    /// <summary>
    /// Detaches and clears every open form, and reloads if sharing changed anything.
    /// </summary>
    private void CloseTheForms()
    {
        if (EditScreen is { } editScreen)
        {
            // Unsubscribing first means a Saved event raised while the form is being cancelled
            // cannot re-enter FinishTheChangeInPlace.
            editScreen.Saved -= OnEditScreenSaved;
            editScreen.CancelPendingWork();
            EditScreen = null;
        }

        if (CredentialsScreen is { } credentialsScreen)
        {
            credentialsScreen.Saved -= OnCredentialsScreenSaved;

            // A sign-in still in flight belongs to the form that is going away.
            credentialsScreen.SignInAgainCommand.Cancel();
            CredentialsScreen = null;
        }

        var shareChangedSomething = false;

        if (ShareScreen is { } shareScreen)
        {
            shareScreen.StopProbing();
            ShareScreen = null;
            // Read before the form is cleared so the reload decision survives; a share form closed
            // after sending still triggers a reload.
            shareChangedSomething = shareScreen.HasShared;
        }

        if (ManageSharingScreen is { } manageSharingScreen)
        {
            ManageSharingScreen = null;
            shareChangedSomething |= manageSharingScreen.HasChangedSharing;
        }

        if (shareChangedSomething)
        {
            _reload = _sidebar.ReloadAfterAChangeInPlaceAsync();
        }
    }

    /// <summary>
    /// A form belongs to the connection it opened, and so does its notice. Selecting a different
    /// connection settles both, so neither claims to be about one the user is no longer
    /// looking at.
    /// </summary>
    private void FollowTheChosenConnection()
    {
        var chosenId = SelectedConnection?.Id;

        // A form stays open only while its connection is the one selected, and any mismatch closes
        // them all. A null selection counts as a mismatch, so the forms close.
        if ((EditScreen is { } edit && edit.ConnectionId != chosenId)
            || (CredentialsScreen is { } credentials && credentials.ConnectionId != chosenId)
            || (ShareScreen is { } share && share.ConnectionId != chosenId)
            || (ManageSharingScreen is { } manageSharing && manageSharing.ConnectionId != chosenId))
        {
            CloseTheForms();
        }

        // A notice with no owner is kept; only one attributed to another connection is cleared.
        if (_statusConnectionId is { } owner && owner != chosenId)
        {
            // The notice belongs to the connection left behind.
            _statusConnectionId = null;
            StatusMessage = null;
        }
    }

    private void RefreshTheActions()
    {
        // CanActOnTheSelectedConnection is computed, so the binding and each command's CanExecute
        // are told to look again by hand.
        OnPropertyChanged(nameof(CanActOnTheSelectedConnection));
        EditInPlaceCommand.NotifyCanExecuteChanged();
        ChangeCredentialsInPlaceCommand.NotifyCanExecuteChanged();
        SyncInPlaceCommand.NotifyCanExecuteChanged();
    }

    partial void OnFilterChanged(string? value) => ShowTheMatchingConnections();

    partial void OnEditScreenChanged(EditConnectionViewModel? value) => RefreshTheActions();

    partial void OnCredentialsScreenChanged(ChangeCredentialsViewModel? value) => RefreshTheActions();

    partial void OnShareScreenChanged(ShareConnectionViewModel? value) => RefreshTheActions();

    partial void OnManageSharingScreenChanged(ManageConnectionSharingViewModel? value) => RefreshTheActions();

    partial void OnIsSyncingChanged(bool value) => RefreshTheActions();

    // ---- sync with the sidebar ---------------------------------------------------------

    private void OnSidebarPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(SidebarViewModel.SelectedNode))
        {
            // The panel reopens only for a connection; selecting a workspace leaves a closed panel
            // closed.
            if (SelectedConnection is not null)
            {
                // Opening a connection from anywhere shows it.
                IsDetailsOpen = true;
            }
            FollowTheSidebar();
            // While the sidebar reloads, its tree, bound both ways, clears the selection as the old nodes leave it; the
            // forms and the notice wait for the selection the reload puts back.
            if (!_sidebar.IsLoading)
            {
                FollowTheChosenConnection();
            }

            RefreshTheActions();
        }
        else if (args.PropertyName == nameof(SidebarViewModel.IsChangingAConnection))
        {
            RefreshTheActions();
        }
        else if (args.PropertyName == nameof(SidebarViewModel.IsLoading))
        {
            OnPropertyChanged(nameof(HasNoGroups));
            if (!_sidebar.IsLoading)
            {
                FollowTheChosenConnection();
            }
        }
        else if (args.PropertyName == nameof(SidebarViewModel.IsCollapsed))
        {
            // Opening the sidebar drops the duplicate switcher this page shows while it's closed.
            OnPropertyChanged(nameof(OffersGroupNavigation));
        }
    }

    private void OnWorkspacesChanged(object? sender, NotifyCollectionChangedEventArgs args) => FollowTheSidebar();

    private void OnShownGroupConnectionsChanged(object? sender, NotifyCollectionChangedEventArgs args) =>
        ShowTheMatchingConnections();

    private void FollowTheSidebar()
    {
        // The sidebar stays the source of truth: show its chosen group, or the one the open
        // connection belongs to; failing that keep the shown group, then the active one.
        var chosen = OwnerOf(_sidebar.SelectedNode)
            ?? (_shownGroup is not null && Groups.Contains(_shownGroup) ? _shownGroup : null)
            ?? Groups.FirstOrDefault(workspace => workspace.IsActive)
            ?? Groups.FirstOrDefault();

        // The handler moves with the shown group, so the list follows only the connections of the
        // group on screen and the old group's events stop reaching it.
        if (!ReferenceEquals(chosen, _shownGroup))
        {
            if (_shownGroup is not null)
            {
                _shownGroup.Connections.CollectionChanged -= OnShownGroupConnectionsChanged;
            }

            _shownGroup = chosen;

            if (_shownGroup is not null)
            {
                _shownGroup.Connections.CollectionChanged += OnShownGroupConnectionsChanged;
            }

            OnPropertyChanged(nameof(SelectedGroup));
            ShowTheMatchingConnections();
        }

        // These are raised even when the group is unchanged, because a new connection inside the
        // same group changes them too.
        OnPropertyChanged(nameof(SelectedConnection));
        OnPropertyChanged(nameof(SelectedConnectionGroupName));
        OnPropertyChanged(nameof(HasSelectedConnection));
        OnPropertyChanged(nameof(HasGroups));
        OnPropertyChanged(nameof(HasNoGroups));
        OnPropertyChanged(nameof(ShowsDetails));
    }

    private void ShowTheMatchingConnections()
    {
        // The filter is trimmed, so a filter of only spaces acts as none and shows every
        // connection.
        var term = Filter?.Trim();
        // Rebuilt from scratch each time, which keeps the group's own order without any extra
        // bookkeeping.
        VisibleConnections.Clear();

        foreach (var connection in _shownGroup?.Connections ?? [])
        {
            if (string.IsNullOrEmpty(term) || Matches(connection, term))
            {
                VisibleConnections.Add(connection);
            }
        }

        OnPropertyChanged(nameof(IsGroupEmpty));
        OnPropertyChanged(nameof(HasNoMatch));
        OnPropertyChanged(nameof(ConnectionCountText));
        // The list was rebuilt, so the selection is re-announced and a list control can show it
        // again.
        OnPropertyChanged(nameof(SelectedConnection));
    }

    /// <summary>
    /// The group holding a node, for following the sidebar's chosen connection. A connection
    /// belongs to exactly one workspace, so a plain scan of the groups' own collections is the
    /// truth.
    /// </summary>
    private WorkspaceNodeViewModel? OwnerOf(SidebarNodeViewModel? node) => node switch
    {
        WorkspaceNodeViewModel workspace => workspace,
        ConnectionNodeViewModel connection => Groups.FirstOrDefault(
            workspace => workspace.Connections.Contains(connection)),
        _ => null
    };

    /// <summary>
    /// Current-culture, case-insensitive substring match over the name, provider, root path and
    /// each tag. For example, "prod" matches a tag "Production".
    /// </summary>
    private static bool Matches(ConnectionNodeViewModel connection, string term) =>
        connection.DisplayName.Contains(term, StringComparison.CurrentCultureIgnoreCase)
        || connection.ProviderLabel.Contains(term, StringComparison.CurrentCultureIgnoreCase)
        || connection.RootPath.Contains(term, StringComparison.CurrentCultureIgnoreCase)
        || connection.Tags.Any(tag => tag.Contains(term, StringComparison.CurrentCultureIgnoreCase));
}
