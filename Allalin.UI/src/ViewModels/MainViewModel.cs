using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.Data;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// The main window: the sidebar, the tab strip of open connections and terminals with the two
/// panes of each connection, the dashboard shown while no tab is, the transfer drawer, the
/// notification center and the update banner. It remembers the window's proportions and the
/// open tabs between runs, and walks a first run through onboarding.
/// </summary>
public sealed partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>How many closed tabs can be opened again, newest first.</summary>
    internal const int MostClosedTabsRemembered = 20;

    private readonly ActiveContext _activeContext;
    private readonly Func<ContentViewModel> _newPane;
    private readonly LocalBrowsing _localBrowsing;
    private readonly ShellSessionStore _sessions;
    private readonly FirstRunOnboarding _onboarding;
    private readonly SettingsPrompts _settings;
    private readonly TerminalSessions _terminals;
    private readonly SshTerminalSessions _sshTerminals;
    private readonly TerminalPreferences _terminalPreferences;
    private readonly TerminalSessionStore _terminalSessions;
    private readonly ActivityPrompts _activity;
    private readonly WorkspacePrompts _workspaces;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger<MainViewModel> _logger;
    private readonly Stack<RememberedTab> _closedTabs = new();
    private ShellLayout _layout = ShellLayout.None;
    private bool _restoring;
    // Each save waits for the one before it, so the store ends with the latest session.
    private Task _sessionWrites = Task.CompletedTask;

    public MainViewModel(
        SidebarViewModel sidebar,
        TransferQueueViewModel transferQueue,
        NotificationCenterViewModel notificationCenter,
        UpdateBannerViewModel updateBanner,
        ActiveContext activeContext,
        ConnectionRepository connections,
        StoredDashboardWidgets dashboardWidgets,
        Func<ContentViewModel> newPane,
        LocalBrowsing localBrowsing,
        FileShortcuts shortcuts,
        ShellSessionStore sessions,
        FirstRunOnboarding onboarding,
        SettingsPrompts settings,
        TerminalSessions terminals,
        SshTerminalSessions sshTerminals,
        TerminalPreferences terminalPreferences,
        TerminalSessionStore terminalSessions,
        SnippetRunner snippets,
        PortForwardingViewModel portForwarding,
        ApplicationLogsViewModel logs,
        ActivityPrompts activity,
        WorkspacePrompts workspaces,
        IUiDispatcher dispatcher,
        ILogger<MainViewModel> logger)
    {
        Sidebar = sidebar;
        TransferQueue = transferQueue;
        // The Transfers of a Connection in no Workspace of the sidebar's, one shared with this device, are the window's.
        TransferQueue.IsInAnyWorkspace = id => Sidebar.AllConnections.Any(connection => connection.Id == id);
        // The drawer follows the queue from the window's first moment; its history comes once the window is up.
        TransferQueue.Attach();
        NotificationCenter = notificationCenter;
        UpdateBanner = updateBanner;
        _activeContext = activeContext;
        _newPane = newPane;
        _localBrowsing = localBrowsing;
        Shortcuts = shortcuts;
        _sessions = sessions;
        _onboarding = onboarding;
        _settings = settings;
        _terminals = terminals;
        _sshTerminals = sshTerminals;
        _terminalPreferences = terminalPreferences;
        _terminalSessions = terminalSessions;
        _activity = activity;
        _workspaces = workspaces;
        _dispatcher = dispatcher;
        _logger = logger;
        // The dashboard's recommendations follow what the active workspace holds.
        Dashboard = new DashboardViewModel(new WorkspaceStorageDetector(activeContext, connections, logger), dashboardWidgets);
        Hosts = new HostsViewModel(sidebar, AddConnectionCommand, new AsyncRelayCommand(ManageWorkspacesAsync));
        Snippets = new SnippetsViewModel(snippets, dispatcher, logger, SnippetTargets, OnSnippetDelivered);
        PortForwarding = portForwarding;
        // A tunnel's host picker adds a host through the same wizard as the sidebar.
        PortForwarding.AddHostCommand = AddConnectionCommand;
        Logs = logs;
        TerminalSnippets = new TerminalSnippetsViewModel(snippets, dispatcher, logger, () => ShowPage(Snippets));

        Sidebar.ConnectionOpenRequested += OnConnectionOpenRequested;
        Sidebar.TerminalRequested += OnTerminalRequested;
        // Connections imported through Settings, or saved by the first-run onboarding, appear in the tree straight away.
        _settings.ConnectionsChanged += OnConnectionsChanged;

        RedrawWhenTheLanguageChanges();
    }

    public SidebarViewModel Sidebar { get; }

    public TransferQueueViewModel TransferQueue { get; }

    public NotificationCenterViewModel NotificationCenter { get; }

    public UpdateBannerViewModel UpdateBanner { get; }

    public DashboardViewModel Dashboard { get; }

    public HostsViewModel Hosts { get; }

    public SnippetsViewModel Snippets { get; }

    public PortForwardingViewModel PortForwarding { get; }

    public ApplicationLogsViewModel Logs { get; }

    /// <summary>The snippets panel beside the terminal on screen.</summary>
    public TerminalSnippetsViewModel TerminalSnippets { get; }

    /// <summary>The keys of the window's commands on this platform.</summary>
    public FileShortcuts Shortcuts { get; }

    /// <summary>The open connections and terminals, in the order of the tab strip.</summary>
    public ObservableCollection<ShellTabViewModel> Tabs { get; } = new();

    /// <summary>The tab on screen, or null while the dashboard or a page is.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedConnectionTab), nameof(ShowsTerminal), nameof(ShowsDashboard),
        nameof(ShowsConnection), nameof(ActiveFileList))]
    public partial ShellTabViewModel? SelectedTab { get; set; }

    /// <summary>The page on screen in place of the dashboard (hosts, snippets, port forwarding or logs), or null.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsDashboard), nameof(ShowsPage))]
    public partial ViewModelBase? CurrentPage { get; private set; }

    public bool ShowsPage => CurrentPage is not null;

    public ConnectionTabViewModel? SelectedConnectionTab => SelectedTab as ConnectionTabViewModel;

    public bool ShowsConnection => SelectedTab is ConnectionTabViewModel;

    public bool ShowsTerminal => SelectedTab is TerminalTabViewModel;

    public bool ShowsDashboard => SelectedTab is null && CurrentPage is null;

    /// <summary>This window keeps its connections and terminals in tabs, so the tab shortcuts are its own,
    /// including opening a tab while none is open.</summary>
    public bool UsesTabs => true;

    /// <summary>The file list of the selected connection's active pane, which the search box filters.</summary>
    public FileListViewModel? ActiveFileList => SelectedConnectionTab switch
    {
        { Secondary.IsActivePane: true } tab when tab.IsSplit => tab.Secondary.FileList,
        { } tab => tab.Primary.FileList,
        null => null,
    };

    /// <summary>Whether the selected connection shows its folder on this computer beside it.</summary>
    [ObservableProperty]
    public partial bool IsSplitView { get; set; }

    [ObservableProperty]
    public partial bool IsTransferQueueExpanded { get; set; } = true;

    /// <summary>The window's proportions as last restored; the window adopts them when this changes.</summary>
    public ShellLayout Layout => _layout;

    public bool CanReopenClosedTab => _closedTabs.Count > 0;

    /// <summary>What is typed in the connection picker's search field.</summary>
    [ObservableProperty]
    public partial string? ConnectionPickerQuery { get; set; }

    /// <summary>The saved connections the picker lists, matching <see cref="ConnectionPickerQuery"/>.</summary>
    public IReadOnlyList<ConnectionPickerEntry> ConnectionPickerEntries { get; private set; } = [];

    /// <summary>The connection Enter in the picker's search field opens; none until something is typed.</summary>
    public ConnectionPickerEntry? FirstConnectionPickerMatch => string.IsNullOrWhiteSpace(ConnectionPickerQuery)
        ? null
        : ConnectionPickerEntries.FirstOrDefault(entry => entry.ConnectionId is not null);

    /// <summary>The picker's heading: the active workspace.</summary>
    public string WorkspaceHeader => Sidebar.ActiveWorkspaceName;

    public static string DashboardText => DashboardViewModel.TitleText;

    public static string NewTerminalText => Localized.Of("New terminal");

    public static string SettingsText => Localized.Of("Settings");

    public static string HostsText => Localized.Of("Hosts");

    public static string SnippetsText => Localized.Of("Snippets");

    public static string PortForwardingText => PortForwardingViewModel.PageTitle;

    public static string LogsText => ApplicationLogsViewModel.PageTitle;

    public static string ActivityText => Localized.Of("Activity");

    public static string SplitViewText => Localized.Of("Show this computer beside it");

    public static string PropertiesText => Localized.Of("Properties");

    public static string TransfersText => Localized.Of("Transfers");

    public static string SearchText => Localized.Of("Filter this folder");

    public static string ConnectionPickerText => Localized.Of("Connections");

    public static string ConnectionPickerSearchText => Localized.Of("Find a connection");

    /// <summary>The sidebar's Add connection command, so the shortcut and the sidebar open the same wizard.</summary>
    public IAsyncRelayCommand AddConnectionCommand => Sidebar.AddConnectionCommand;

    public static string AddConnectionText => SidebarViewModel.AddConnectionText;

    /// <summary>
    /// Restores the window's proportions, reads the sidebar, runs a first launch through
    /// onboarding, and opens again the tabs and SSH terminals the last run left open when the
    /// terminal preference says so.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        var session = await LoadSessionAsync(cancellationToken);
        if (session is not null)
        {
            AdoptLayout(session.Layout);
        }

        await Sidebar.LoadAsync(cancellationToken);

        try
        {
            var onboarding = await _onboarding.RunIfRequiredAsync(cancellationToken);
            if (onboarding.WasShown)
            {
                await Sidebar.LoadAsync(cancellationToken);
                if (onboarding.ConnectionId is { } connectionId)
                {
                    Sidebar.SelectConnection(connectionId);
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The first-run onboarding could not be shown");
        }

        if (_terminalPreferences.Current.RestoresSessions)
        {
            if (session is not null)
            {
                await ReopenAsync(session);
            }

            await ReopenSshTerminalsAsync(cancellationToken);
        }

        try
        {
            await Snippets.LoadAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "The snippet library could not be read");
        }

        await Dashboard.RestoreWidgetsAsync(cancellationToken);
    }

    /// <summary>Keeps the proportions the window reports, with the drawer's state, for the next launch.</summary>
    public void RememberLayout(ShellLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        _layout = layout.Clamped() with { TransferQueueExpanded = IsTransferQueueExpanded };
        SaveSession();
    }

    /// <summary>Reads the picker's list again from the sidebar, marking the connections open in a tab.</summary>
    public void RefreshConnectionPicker()
    {
        var current = SelectedConnectionTab?.ConnectionId;
        var open = Tabs.OfType<ConnectionTabViewModel>().Select(tab => tab.ConnectionId).ToHashSet();
        ConnectionPickerEntries =
        [
            .. Sidebar.Workspaces.SelectMany(workspace => workspace.Connections.Select(node => ConnectionPickerEntry.ForConnection(
                    node.DisplayName, node.Id, open.Contains(node.Id), OpenConnectionCommand,
                    node.Name, workspace.Name, node.ProviderType, node.ProviderLabel, node.Id == current)))
                .Where(entry => entry.Matches(ConnectionPickerQuery)),
        ];
        OnPropertyChanged(nameof(ConnectionPickerEntries));
        OnPropertyChanged(nameof(FirstConnectionPickerMatch));
        OnPropertyChanged(nameof(WorkspaceHeader));
    }

    /// <summary>Moves the selection along the tab strip, wrapping at either end; false with nothing to move to.</summary>
    public bool SelectAdjacentTab(int step)
    {
        if (Tabs.Count == 0 || (Tabs.Count == 1 && SelectedTab is not null))
        {
            return false;
        }

        var index = SelectedTab is null ? (step > 0 ? -1 : 0) : Tabs.IndexOf(SelectedTab);
        SelectedTab = Tabs[((index + step) % Tabs.Count + Tabs.Count) % Tabs.Count];
        return true;
    }

    public bool CloseSelectedTab()
    {
        if (SelectedTab is not { } tab)
        {
            return false;
        }

        CloseTab(tab);
        return true;
    }

    public bool CloseAllTabs()
    {
        if (Tabs.Count == 0)
        {
            return false;
        }

        foreach (var tab in Tabs.ToList())
        {
            CloseTab(tab);
        }

        return true;
    }

    /// <summary>Opens the tab closed most recently once more.</summary>
    public async Task ReopenClosedTabAsync()
    {
        if (!_closedTabs.TryPop(out var closed))
        {
            return;
        }

        OnPropertyChanged(nameof(CanReopenClosedTab));
        await ReopenAsync(closed, select: true);
    }

    [RelayCommand]
    private void ShowDashboard()
    {
        SelectedTab = null;
        CurrentPage = null;
    }

    /// <summary>Shows one of the window's pages in place of the tab or the dashboard.</summary>
    [RelayCommand]
    private void ShowPage(ViewModelBase page)
    {
        SelectedTab = null;
        CurrentPage = page;
    }

    [RelayCommand]
    private async Task ShowActivityAsync()
    {
        try
        {
            await _activity.ShowActivityAsync();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "The activity history could not be shown");
        }
    }

    /// <summary>Opens the workspace manager, then reads the tree again when something changed.</summary>
    private async Task ManageWorkspacesAsync()
    {
        if (await _workspaces.ManageWorkspacesAsync())
        {
            await Sidebar.LoadAsync();
        }
    }

    [RelayCommand]
    private void ToggleTransferQueue() => IsTransferQueueExpanded = !IsTransferQueueExpanded;

    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        try
        {
            await _settings.ShowSettingsAsync();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Settings could not be shown");
        }
    }

    /// <summary>Opens a local shell in a new tab.</summary>
    [RelayCommand]
    private Task NewTerminalAsync() => OpenTerminal(connection: null).StartAsync();

    /// <summary>Opens a saved connection, as the picker's rows and its Enter key do.</summary>
    [RelayCommand]
    private void OpenConnection(Guid? connectionId)
    {
        if (connectionId is { } id
            && Sidebar.AllConnections.FirstOrDefault(connection => connection.Id == id) is { } node)
        {
            Sidebar.OpenConnection(node);
        }
    }

    private void OnConnectionOpenRequested(object? sender, ActiveConnection connection) =>
        _ = OpenConnectionTabAsync(connection, remotePath: null, localPath: null, split: false, localPaneActive: false, select: true);

    private void OnTerminalRequested(object? sender, ActiveConnection connection) =>
        _ = OpenTerminal(connection).StartAsync();

    private void OnConnectionsChanged(object? sender, EventArgs args) =>
        _dispatcher.Post(() => _ = Sidebar.LoadAsync());

    /// <summary>
    /// Shows a connection in a tab of its own: its storage in the first pane and its folder on this
    /// computer in the second. A connection already open is brought to the front instead.
    /// </summary>
    private async Task OpenConnectionTabAsync(
        ActiveConnection connection, string? remotePath, string? localPath, bool split, bool localPaneActive, bool select)
    {
        if (Tabs.OfType<ConnectionTabViewModel>().FirstOrDefault(tab => tab.ConnectionId == connection.ConnectionId) is { } open)
        {
            if (select)
            {
                SelectedTab = open;
            }

            return;
        }

        var tab = new ConnectionTabViewModel(connection, _newPane(), _newPane(), SelectTab, CloseTab, MoveTab)
        {
            IsSplit = split,
        };
        tab.Primary.ActivationRequested += (_, _) => ActivatePane(tab, tab.Primary);
        tab.Secondary.ActivationRequested += (_, _) => ActivatePane(tab, tab.Secondary);
        AddTab(tab, select);

        try
        {
            var browsing = tab.Primary.FileList.ShowAsync(connection, remotePath);
            var local = await _localBrowsing.OpenAsync(connection, remotePath);
            if (local.Connection is { } localSide)
            {
                await tab.Secondary.FileList.ShowAsync(localSide, localPath ?? local.FolderPath);
                if (localPaneActive && split)
                {
                    ActivatePane(tab, tab.Secondary);
                }
            }

            await browsing;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Connection {ConnectionId} could not be shown in its tab", connection.ConnectionId);
        }
    }

    /// <summary>Puts a shell in a tab of its own, on this computer or on an SSH connection; the caller starts it.</summary>
    private TerminalTabViewModel OpenTerminal(ActiveConnection? connection)
    {
        var settings = _terminalPreferences.Current;
        TerminalTabViewModel tab;
        if (connection is null)
        {
            var launch = _terminals.LaunchForANewTab();
            tab = new TerminalTabViewModel(
                launch.ShellName,
                launch.ShellName,
                (columns, rows, cancellationToken) => _terminals.StartAsync(launch, columns, rows, cancellationToken),
                remoteConnectionId: null,
                settings.Scrollback,
                _dispatcher,
                SelectTab,
                CloseTab,
                MoveTab,
                _terminalPreferences);
        }
        else
        {
            var connectionId = connection.ConnectionId;
            tab = new TerminalTabViewModel(
                connection.DisplayName,
                "SSH",
                (columns, rows, cancellationToken) => _sshTerminals.StartAsync(connectionId, columns, rows, cancellationToken),
                connectionId,
                settings.Scrollback,
                _dispatcher,
                SelectTab,
                CloseTab,
                MoveTab,
                _terminalPreferences);
        }

        AddTab(tab, select: true);
        return tab;
    }

    /// <summary>The open terminals a snippet can go to, then the SSH connections it can open a terminal on.</summary>
    private IReadOnlyList<SnippetTarget> SnippetTargets() =>
    [
        .. Tabs.OfType<TerminalTabViewModel>().Select(tab => new SnippetTarget(tab.Title, tab.IsLive, false, _ => Task.FromResult(tab))
        {
            Tab = tab,
            IsOnScreen = ReferenceEquals(tab, SelectedTab),
            ConnectionName = tab.IsRemote ? tab.Title : null,
        }),
        .. Sidebar.AllConnections.Where(node => node.OffersTerminal).Select(node => new SnippetTarget(node.DisplayName, true, true, async _ =>
        {
            var tab = OpenTerminal(node.ToActiveConnection());
            await tab.StartAsync();
            return tab;
        })
        {
            ConnectionName = node.DisplayName,
        }),
    ];

    /// <summary>Says on the terminal's snippets panel what a snippet did there, bringing that terminal forward when asked.</summary>
    private void OnSnippetDelivered(TerminalTabViewModel tab, SnippetActionOutcome outcome, bool focus)
    {
        if (focus)
        {
            SelectedTab = tab;
        }

        if (ReferenceEquals(TerminalSnippets.Target, tab))
        {
            TerminalSnippets.Show(outcome);
        }
    }

    private void AddTab(ShellTabViewModel tab, bool select)
    {
        Tabs.Add(tab);
        Renumber();
        if (select)
        {
            SelectedTab = tab;
        }

        SaveSession();
    }

    private void SelectTab(ShellTabViewModel tab) => SelectedTab = tab;

    private void CloseTab(ShellTabViewModel tab)
    {
        var index = Tabs.IndexOf(tab);
        if (index < 0)
        {
            return;
        }

        if (RememberedTabOf(tab) is { } remembered)
        {
            _closedTabs.Push(remembered);
            // The stack is trimmed from its oldest end.
            if (_closedTabs.Count > MostClosedTabsRemembered)
            {
                var kept = _closedTabs.Take(MostClosedTabsRemembered).Reverse().ToList();
                _closedTabs.Clear();
                kept.ForEach(_closedTabs.Push);
            }

            OnPropertyChanged(nameof(CanReopenClosedTab));
        }

        // Asked before the removal: the tab strip, bound both ways, clears the selection as the tab leaves it.
        var wasSelected = ReferenceEquals(SelectedTab, tab);
        Tabs.RemoveAt(index);
        if (wasSelected)
        {
            // The neighbour that took the closed tab's place is shown, or the dashboard once none is left.
            SelectedTab = Tabs.Count == 0 ? null : Tabs[Math.Min(index, Tabs.Count - 1)];
        }

        tab.Dispose();
        Renumber();
        SaveSession();
    }

    private void MoveTab(ShellTabViewModel tab, int step)
    {
        var index = Tabs.IndexOf(tab);
        var target = index + step;
        if (index < 0 || target < 0 || target >= Tabs.Count)
        {
            return;
        }

        // The tab strip, bound both ways, drops its selection while a tab moves; the tab on screen stays so.
        var selected = SelectedTab;
        Tabs.Move(index, target);
        SelectedTab = selected;
        Renumber();
        SaveSession();
    }

    private void Renumber()
    {
        for (var index = 0; index < Tabs.Count; index++)
        {
            Tabs[index].Number = index + 1;
        }
    }

    private void ActivatePane(ConnectionTabViewModel tab, ContentViewModel pane)
    {
        tab.Primary.IsActivePane = ReferenceEquals(pane, tab.Primary);
        tab.Secondary.IsActivePane = ReferenceEquals(pane, tab.Secondary);
        if (ReferenceEquals(tab, SelectedTab))
        {
            OnPropertyChanged(nameof(ActiveFileList));
        }

        SaveSession();
    }

    partial void OnSelectedTabChanged(ShellTabViewModel? value)
    {
        foreach (var tab in Tabs)
        {
            tab.IsSelected = ReferenceEquals(tab, value);
        }

        // A tab shown leaves the page, and the snippets panel follows the terminal on screen.
        if (value is not null)
        {
            CurrentPage = null;
        }

        TerminalSnippets.Follow(value as TerminalTabViewModel);

        if (value is ConnectionTabViewModel connectionTab)
        {
            IsSplitView = connectionTab.IsSplit;
            // The sidebar follows the tab on screen, which publishes its connection as the active one.
            Sidebar.SelectConnection(connectionTab.ConnectionId);
        }

        SaveSession();
    }

    partial void OnConnectionPickerQueryChanged(string? value) => RefreshConnectionPicker();

    /// <summary>Only the page on screen acts in place of the sidebar, samples its tunnels or reads the log.</summary>
    partial void OnCurrentPageChanged(ViewModelBase? value)
    {
        Hosts.IsOnScreen = ReferenceEquals(value, Hosts);
        PortForwarding.IsOnScreen = ReferenceEquals(value, PortForwarding);
        Logs.IsOnScreen = ReferenceEquals(value, Logs);
    }

    partial void OnIsSplitViewChanged(bool value)
    {
        if (SelectedConnectionTab is { } tab && tab.IsSplit != value)
        {
            tab.IsSplit = value;
            if (!value)
            {
                ActivatePane(tab, tab.Primary);
            }

            SaveSession();
        }
    }

    partial void OnIsTransferQueueExpandedChanged(bool value)
    {
        _layout = _layout with { TransferQueueExpanded = value };
        SaveSession();
    }

    private void AdoptLayout(ShellLayout layout)
    {
        _layout = layout;
        if (layout.TransferQueueExpanded is { } expanded)
        {
            // Adopting the saved drawer saves nothing: the tabs the session holds are not open yet.
            _restoring = true;
            IsTransferQueueExpanded = expanded;
            _restoring = false;
        }

        OnPropertyChanged(nameof(Layout));
    }

    private async Task<ShellSession?> LoadSessionAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await _sessions.LoadAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The last session's tabs and proportions could not be read, so the window opens with its own");
            return null;
        }
    }

    /// <summary>Opens the remembered tabs again, then selects the one that was selected.</summary>
    private async Task ReopenAsync(ShellSession session)
    {
        _restoring = true;
        try
        {
            foreach (var tab in session.Tabs)
            {
                await ReopenAsync(tab, select: false);
            }

            // Selecting the remembered tab is part of the restore: it saves nothing before the SSH terminals are read.
            if (session.Selected is { } selected && selected < Tabs.Count)
            {
                SelectedTab = Tabs[selected];
            }
        }
        finally
        {
            _restoring = false;
        }
    }

    private async Task ReopenAsync(RememberedTab tab, bool select)
    {
        if (tab.IsTerminal)
        {
            await OpenTerminal(connection: null).StartAsync();
            return;
        }

        // A connection removed since the tab was open is not reopened.
        if (Sidebar.AllConnections.FirstOrDefault(connection => connection.Id == tab.ConnectionId) is not { } node)
        {
            return;
        }

        await OpenConnectionTabAsync(node.ToActiveConnection(), tab.RemotePath, tab.LocalPath, tab.Split, tab.LocalPaneActive, select);
    }

    /// <summary>Opens again the SSH terminals the last run left open, on the connections that are still there.</summary>
    private async Task ReopenSshTerminalsAsync(CancellationToken cancellationToken)
    {
        TerminalSession? session;
        try
        {
            session = await _terminalSessions.LoadAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogWarning(exception, "The last session's SSH terminals could not be read");
            return;
        }

        if (session is null)
        {
            return;
        }

        // The tab shown stays shown, unless the last run had one of these terminals on screen.
        var shown = SelectedTab;
        _restoring = true;
        for (var index = 0; index < session.Terminals.Count; index++)
        {
            // Local shells come back with the other tabs; each SSH shell connects in its own time.
            if (Sidebar.AllConnections.FirstOrDefault(connection => connection.Id == session.Terminals[index].ConnectionId) is { } node)
            {
                var tab = OpenTerminal(node.ToActiveConnection());
                _ = tab.StartAsync();
                shown = index == session.Selected ? tab : shown;
            }
        }

        _restoring = false;
        SelectedTab = shown;
    }

    /// <summary>What a tab reopens as: a connection at the folders it shows, or a local terminal.
    /// An SSH terminal is not kept.</summary>
    private static RememberedTab? RememberedTabOf(ShellTabViewModel tab) => tab switch
    {
        ConnectionTabViewModel connection => new RememberedTab(
            connection.ConnectionId,
            connection.Primary.FileList.CurrentPath,
            connection.Secondary.FileList.CurrentPath,
            connection.IsSplit,
            connection.Secondary.IsActivePane),
        TerminalTabViewModel { IsRemote: false } => RememberedTab.Terminal,
        _ => null,
    };

    private void SaveSession()
    {
        if (_restoring)
        {
            return;
        }

        var remembered = Tabs.Select(tab => (Tab: tab, Remembered: RememberedTabOf(tab)))
            .Where(pair => pair.Remembered is not null)
            .ToList();
        var selected = remembered.FindIndex(pair => ReferenceEquals(pair.Tab, SelectedTab));
        var session = new ShellSession(
            [.. remembered.Select(pair => pair.Remembered!)],
            selected >= 0 ? selected : null,
            _layout);
        var terminals = Tabs.OfType<TerminalTabViewModel>().ToList();
        var selectedTerminal = terminals.FindIndex(tab => ReferenceEquals(tab, SelectedTab));
        var terminalSession = new TerminalSession(
            [.. terminals.Select(tab => new RememberedTerminal(tab.RemoteConnectionId))],
            selectedTerminal >= 0 ? selectedTerminal : null);
        _sessionWrites = SaveSessionAfterAsync(_sessionWrites, session, terminalSession);
    }

    private async Task SaveSessionAfterAsync(Task previousWrite, ShellSession session, TerminalSession terminalSession)
    {
        // The previous save never faults: its failure is logged below.
        await previousWrite;
        try
        {
            await _sessions.SaveAsync(session);
            await _terminalSessions.SaveAsync(terminalSession);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The open tabs and the window's proportions could not be remembered");
        }
    }

    public void Dispose()
    {
        Sidebar.ConnectionOpenRequested -= OnConnectionOpenRequested;
        Sidebar.TerminalRequested -= OnTerminalRequested;
        _settings.ConnectionsChanged -= OnConnectionsChanged;
        foreach (var tab in Tabs)
        {
            tab.Dispose();
        }

        TransferQueue.Dispose();
        Dashboard.Dispose();
        Snippets.Dispose();
        TerminalSnippets.Dispose();
        PortForwarding.Dispose();
        Logs.Dispose();
        StopRedrawingWhenTheLanguageChanges();
    }
}
