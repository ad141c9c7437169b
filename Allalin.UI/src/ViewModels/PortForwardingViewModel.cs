using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>The <b>Port Forwarding</b> screen: every saved SSH tunnel of every workspace, with controls to start, stop, add, edit, duplicate and delete them, a live traffic readout, status and a per-tunnel event log.</summary>
/// <remarks>
///     The editor and the event log share one side panel, so the tunnel list stays in place while a tunnel is being worked on.
/// </remarks>
public sealed partial class PortForwardingViewModel : ViewModelBase, IDisposable, IAsyncDisposable, ITunnelCardActions
{
    /// <summary>How often the running tunnels' current transfer rates are read off their forwards and shown.</summary>
    public static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(1);

    private readonly SshTunnelManager _manager;
    private readonly SshConnectionService? _connections;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger<PortForwardingViewModel> _logger;
    private readonly TunnelPrompts? _prompts;
    private readonly TimeProvider _clock;
    private readonly Dictionary<Guid, TunnelCardViewModel> _cards = [];
    private readonly Dictionary<Guid, string> _hostLabels = [];
    private ITimer? _sampler;
    private bool _disposed;

    /// <summary>Nothing is read from the database until <see cref="LoadAsync"/> runs, so opening the screen is instant.</summary>
    /// <param name="connections">The SSH connection service whose state changes refresh the editor's host list, or null when none is known.</param>
    /// <param name="clock">The clock the traffic sampling runs on, or null for the system clock.</param>
    public PortForwardingViewModel(SshTunnelManager manager, IUiDispatcher dispatcher, ILogger<PortForwardingViewModel> logger, TunnelPrompts? prompts = null, SshConnectionService? connections = null, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(manager);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(logger);
        _manager = manager;
        _dispatcher = dispatcher;
        _logger = logger;
        _prompts = prompts;
        _connections = connections;
        _clock = clock ?? TimeProvider.System;
        // These handlers are removed again in Dispose. They may be raised on any thread, so each
        // one posts to the dispatcher.
        _manager.TunnelsChanged += OnTunnelsChanged;
        _manager.TunnelChanged += OnTunnelChanged;
        if (_connections is not null)
        {
            _connections.StateChanged += OnConnectionStateChanged;
        }

        RedrawWhenTheLanguageChanges();
    }

    // ----- Header -----

    public static string PageTitle => Localized.Of("Port Forwarding");
    public static string PageSubtitle => Localized.Of("Route local or remote network traffic through secure SSH tunnels.");
    public static string NewTunnelText => Localized.Of("New Tunnel");
    public static string NewTunnelHint => Localized.Of("Add a local, remote or dynamic SSH tunnel");
    public ICommand AddHostCommand { get; set; } = null!;

    // ----- Filters and summary -----

    public static string SearchPlaceholder => Localized.Of("Search tunnels");
    public static string FiltersName => Localized.Of("Tunnel types");
    public static string TunnelListName => Localized.Of("Saved tunnels");
    public static string ActiveSessionsLabel => Localized.Of("Active sessions");
    public static string ThroughputLabel => Localized.Of("Forwarded throughput");

    /// <summary>The kind chosen in the filter row, or <c>null</c> for all of them.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsShowingAll), nameof(IsShowingLocal), nameof(IsShowingRemote), nameof(IsShowingDynamic))]
    public partial SshTunnelKind? KindFilter { get; set; }

    partial void OnKindFilterChanged(SshTunnelKind? value) => ApplyFilter();

    public bool IsShowingAll => KindFilter is null;
    public bool IsShowingLocal => KindFilter == SshTunnelKind.Local;
    public bool IsShowingRemote => KindFilter == SshTunnelKind.Remote;
    public bool IsShowingDynamic => KindFilter == SshTunnelKind.Dynamic;

    [RelayCommand]
    private void ShowKind(string kind) => KindFilter = Enum.TryParse(kind, ignoreCase: true, out SshTunnelKind chosen) ? chosen : null;

    /// <summary>The search text.</summary>
    [ObservableProperty]
    public partial string SearchText { get; set; } = string.Empty;

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    /// <summary>
    /// The tab counts always cover every saved tunnel, whatever the search or kind filter currently
    /// hides.
    /// </summary>
    public string AllText => Localized.Format("All ({0})", _cards.Count);
    public string LocalText => Localized.Format("Local ({0})", CountOf(SshTunnelKind.Local));
    public string RemoteText => Localized.Format("Remote ({0})", CountOf(SshTunnelKind.Remote));
    public string DynamicText => Localized.Format("Dynamic ({0})", CountOf(SshTunnelKind.Dynamic));

    /// <summary>How the list is ordered.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SortText))]
    public partial TunnelSort Sort { get; set; } = TunnelSort.Status;

    partial void OnSortChanged(TunnelSort value) => ApplyFilter();

    /// <summary>The label of the sort button, which toggles between the two orderings.</summary>
    public string SortText => Sort == TunnelSort.Name ? Localized.Of("Sort: Name") : Localized.Of("Sort: Status");

    [RelayCommand]
    private void ToggleSort() => Sort = Sort == TunnelSort.Name ? TunnelSort.Status : TunnelSort.Name;

    /// <summary>How many tunnels are carrying traffic right now.</summary>
    public int RunningCount => _cards.Values.Count(static card => card.IsActive);

    /// <summary>"1 running".</summary>
    public string RunningText => Localized.Format("{0} running", RunningCount);

    /// <summary>The combined forwarded throughput across the running tunnels, refreshed about once a second.</summary>
    public string ThroughputText => TunnelCardViewModel.RateText(_cards.Values.Where(static card => card.IsActive).Sum(static card => card.BytesPerSecond));

    /// <summary>The saved tunnels to show, in the order chosen.</summary>
    /// <remarks>Observable so a tunnel starting, stopping or being edited lands in its place without rebuilding the list.</remarks>
    public ObservableCollection<TunnelCardViewModel> Cards { get; } = [];

    // ----- Notices and other screen states -----

    /// <summary>A failure that could not be tied to one tunnel, shown as a banner above the list and still here if the tunnels cannot be read at all.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotice))]
    public partial string? Notice { get; set; }

    /// <summary>True while the saved tunnels are being read, shown as the busy state the screen waits out before the list appears.</summary>
    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    public bool HasNotice => Notice is not null;
    public bool HasTunnels => _cards.Count > 0;
    public bool IsEmpty => !IsLoading && _cards.Count == 0;
    /// <summary>
    /// This tells a filter that hides everything apart from having no tunnels at all, which IsEmpty
    /// covers.
    /// </summary>
    public bool HasNoMatch => _cards.Count > 0 && Cards.Count == 0;
    public static string EmptyTitle => Localized.Of("No tunnels yet");
    public static string EmptyText => Localized.Of("Forward a port through one of your SSH connections to reach a private service, expose a local one, or browse through a SOCKS5 proxy.");
    public static string NoMatchText => Localized.Of("No tunnel matches these filters.");

    /// <summary>Says where the tunnel definitions are kept and that sign-in details never are.</summary>
    public static string VaultNoticeText => Localized.Of("Tunnel definitions are kept in this computer's Allalin database. Sign-in details stay in your credential vault and are never stored with a tunnel.");

    public static string DismissText => Localized.Of("Dismiss");

    [RelayCommand]
    private void DismissNotice() => Notice = null;

    /// <summary>True while the screen is shown; showing it starts the traffic sampling and reloads the tunnels, hiding it stops the sampling.</summary>
    public bool IsOnScreen
    {
        get => _sampler is not null;
        set
        {
            // Setting the same value twice does nothing, and once disposed the screen never starts
            // sampling again.
            if (value == IsOnScreen || _disposed)
            {
                return;
            }

            if (value)
            {
                // The timer fires off the UI thread, so each tick only posts SampleTraffic to the
                // dispatcher. Due time and period are both SampleInterval, so the first reading
                // comes one second after the screen is shown, not at once.
                _sampler = _clock.CreateTimer(_ => _dispatcher.Post(SampleTraffic), null, SampleInterval, SampleInterval);
                // Not awaited. LoadAsync catches every failure itself and reports it through
                // Notice, so nothing escapes unobserved.
                _ = LoadAsync();
            }
            else
            {
                _sampler?.Dispose();
                _sampler = null;
            }
        }
    }

    // ----- Side panel: editor and event log -----

    /// <summary>The editor open in the side panel for a new tunnel, one being edited or a copy being made, or null when none is.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditorOpen), nameof(IsSidePanelOpen))]
    public partial TunnelEditorViewModel? Editor { get; set; }

    /// <summary>The tunnel whose event log is open in the side panel, or null when none is.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLogOpen), nameof(IsSidePanelOpen), nameof(LogSubtitle))]
    public partial TunnelCardViewModel? LogTunnel { get; set; }

    public bool IsEditorOpen => Editor is not null;
    public bool IsLogOpen => LogTunnel is not null;

    /// <summary>True while the editor or the event log is shown in the side panel.</summary>
    public bool IsSidePanelOpen => IsEditorOpen || IsLogOpen;

    [RelayCommand]
    private void NewTunnel() => OpenEditor(tunnel: null, isDuplicate: false);

    [RelayCommand]
    private void CloseSidePanel()
    {
        Editor = null;
        LogTunnel = null;
    }

    // ----- The event log -----

    /// <summary>The open tunnel's recorded events, newest first, for the list to show.</summary>
    public ObservableCollection<TunnelLogRow> LogEntries { get; } = [];

    public bool HasLogEntries => LogEntries.Count > 0;

    public static string LogTitle => Localized.Of("Tunnel log");
    public static string CloseLogText => Localized.Of("Close log");
    public static string ClearLogText => Localized.Of("Clear log");
    public static string EmptyLogText => Localized.Of("Nothing has happened on this tunnel yet.");

    /// <summary>The tunnel name and its current state, shown under the log's title.</summary>
    public string LogSubtitle
    {
        get
        {
            TunnelCardViewModel? card = LogTunnel;
            return card is null ? string.Empty : Localized.Format("{0} · {1}", card.Name, card.StatusText);
        }
    }

    [RelayCommand]
    private void CloseLog() => LogTunnel = null;

    [RelayCommand]
    private void ClearLog()
    {
        if (LogTunnel is { } card)
        {
            // Only the manager's log is cleared here. The rows shown are expected to refresh
            // through the TunnelChanged event.
            _manager.ClearLog(card.Id);
        }
    }

    // ----- Loading -----

    /// <summary>Reads the saved tunnels and the hosts the editor can choose, then rebuilds the list.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IsLoading = true;
        // A notice from an earlier load is cleared so it cannot outlive a successful reload.
        Notice = null;
        try
        {
            await _manager.LoadAsync(cancellationToken);
            await RefreshHostsAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Loading was cancelled; nothing is left to show.
        }
        catch (ObjectDisposedException)
        {
            // The database was closed, which only happens while the application is shutting down.
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Loading the saved SSH tunnels failed");
            Notice = Localized.Of("Allalin could not read the saved tunnels. The reason is in the log.");
        }
        finally
        {
            // The finally block clears the busy state and rebuilds even after a failure or
            // cancellation, so the list always shows whatever the manager currently holds.
            IsLoading = false;
            Rebuild();
        }
    }

    // ----- Card actions -----

    public Task StartAsync(TunnelCardViewModel card) => RunGuardedAsync(() => _manager.StartAsync(card.Id), "start");

    public Task StopAsync(TunnelCardViewModel card) => RunGuardedAsync(() => _manager.StopAsync(card.Id), "stop");

    public void Edit(TunnelCardViewModel card) => OpenEditor(card.Tunnel, isDuplicate: false);

    public void Duplicate(TunnelCardViewModel card) => OpenEditor(card.Tunnel, isDuplicate: true);

    public void ShowLog(TunnelCardViewModel card)
    {
        // The editor and the log share one side panel, so opening the log closes the editor.
        Editor = null;
        LogTunnel = card;
        RefreshLog();
    }

    public async Task DeleteAsync(TunnelCardViewModel card)
    {
        // Without prompts, deletion never happens, because it is only done after a confirmation.
        if (_prompts is null || !await _prompts.ConfirmTunnelDeleteAsync(card.Name, card.Status.IsRunning))
        {
            return;
        }

        await RunGuardedAsync(() => _manager.DeleteAsync(card.Id), "delete");

        // A tunnel deleted while its own panel was open leaves that panel showing something that no longer exists.
        if (LogTunnel?.Id == card.Id)
        {
            LogTunnel = null;
        }

        if (Editor?.Editing?.Id == card.Id)
        {
            Editor = null;
        }
    }

    // ----- Disposal -----

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before anything is torn down, so callbacks that were already posted to
        // the dispatcher see it and return without acting.
        _disposed = true;
        _sampler?.Dispose();
        _sampler = null;
        _manager.TunnelsChanged -= OnTunnelsChanged;
        _manager.TunnelChanged -= OnTunnelChanged;
        if (_connections is not null)
        {
            _connections.StateChanged -= OnConnectionStateChanged;
        }

        StopRedrawingWhenTheLanguageChanges();
    }

    public ValueTask DisposeAsync()
    {
        // Disposal has no asynchronous work, so the async form simply runs the synchronous one.
        Dispose();
        return ValueTask.CompletedTask;
    }

    // ----- Language -----

    /// <summary>Refreshes each card's wording as well when the language changes.</summary>
    protected override void RedrawForLanguage()
    {
        base.RedrawForLanguage();
        foreach (TunnelCardViewModel card in _cards.Values)
        {
            card.RefreshLocalizedText();
        }
    }

    // ----- The editor -----

    private void OpenEditor(SshTunnel? tunnel, bool isDuplicate)
    {
        // Opening the editor closes any log, for the same reason.
        LogTunnel = null;
        Editor = new TunnelEditorViewModel(
            tunnel,
            SaveAsync,
            () => Editor = null,
            draft => _manager.ConflictFor(draft, isDuplicate ? null : tunnel?.Id),
            SshTunnelManager.IsLocalPortFree,
            AddHostCommand is null ? null : AddHostAsync,
            isDuplicate);
        // Not awaited, so the editor opens at once and its host picker fills in when the hosts
        // have been read. FillHostsAsync logs its own failures.
        _ = FillHostsAsync(Editor);
    }

    private async Task FillHostsAsync(TunnelEditorViewModel editor)
    {
        try
        {
            editor.SetHosts(await HostChoicesAsync());
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Listing the SSH hosts for the tunnel editor failed");
        }
    }

    /// <summary>Runs the add-host command, then refills the open editor's host picker with the grown list.</summary>
    private async Task AddHostAsync()
    {
        // An async command is awaited so the refill below sees the newly added host. A plain
        // command is assumed to finish inside Execute.
        if (AddHostCommand is IAsyncRelayCommand asyncCommand)
        {
            await asyncCommand.ExecuteAsync(null);
        }
        else
        {
            AddHostCommand?.Execute(null);
        }

        if (Editor is { } editor)
        {
            await FillHostsAsync(editor);
        }
    }

    /// <summary>Saves the editor's tunnel and, when asked, starts it; returns null on success or the failure text for the editor to show.</summary>
    private async Task<string?> SaveAsync(TunnelEditorViewModel editor, SshTunnelDraft draft, bool start)
    {
        try
        {
            SshTunnel? saved = editor.Editing is { } editing
                ? await _manager.UpdateAsync(editing.Id, draft)
                : await _manager.AddAsync(draft);
            if (saved is null)
            {
                return editor.Editing is null
                    ? Localized.Of("The SSH host of this tunnel no longer exists. Choose another host.")
                    : Localized.Of("This tunnel no longer exists, or its SSH host was removed.");
            }

            // Another editor may have been opened while the save was awaited, so only the editor
            // that saved is closed.
            if (ReferenceEquals(Editor, editor))
            {
                Editor = null;
            }

            // The status is read after the save, so a tunnel that cannot start in its new form is
            // saved without being started.
            if (start && _manager.GetStatus(saved.Id).CanStart)
            {
                // No await: starting never holds up closing the panel.
                _ = _manager.StartAsync(saved.Id);
            }

            return null;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Saving an SSH tunnel failed");
            return Localized.Of("The tunnel could not be saved. The reason is in the log.");
        }
    }

    /// <summary>Runs one card action, keeping a failure between tunnels from crashing the shell.</summary>
    private async Task RunGuardedAsync(Func<Task> work, string what)
    {
        try
        {
            await work();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "The tunnel {What} failed", what);
            Notice = Localized.Of("That did not work because of an unexpected problem. The reason is in the log.");
        }
    }

    // ----- The list -----

    /// <summary>Reads the hosts, keeping their labels for the cards.</summary>
    private async Task RefreshHostsAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<SshTunnelHost> hosts = await _manager.ListHostsAsync(cancellationToken);
        _hostLabels.Clear();
        foreach (SshTunnelHost host in hosts)
        {
            // The indexer is used rather than Add, so a duplicate connection id keeps the last
            // label instead of throwing.
            _hostLabels[host.ConnectionId] = host.Label;
        }

        // The editor may be open while the hosts are read, so its picker gets the new list too.
        Editor?.SetHosts(ToChoices(hosts));
    }

    private async Task<IReadOnlyList<TunnelHostChoice>> HostChoicesAsync() => ToChoices(await _manager.ListHostsAsync());

    private static IReadOnlyList<TunnelHostChoice> ToChoices(IReadOnlyList<SshTunnelHost> hosts) => hosts
        .Select(host => new TunnelHostChoice(host.ConnectionId, host.Label, host.WorkspaceName, host.Status.IsConnected, host.Status.Server))
        .ToList();

    /// <summary>
    /// A tunnel whose host was not among the listed hosts gets a generic label rather than failing.
    /// </summary>
    private string HostLabelFor(Guid connectionId) => _hostLabels.TryGetValue(connectionId, out string? label) ? label : Localized.Of("SSH host");

    /// <summary>Makes one card for every saved tunnel and removes the cards of those deleted elsewhere, then filters and sorts.</summary>
    private void Rebuild()
    {
        IReadOnlyList<SshTunnel> tunnels = _manager.Tunnels;
        HashSet<Guid> kept = tunnels.Select(static tunnel => tunnel.Id).ToHashSet();
        // ToList takes a copy of the keys first, because removing from the dictionary while
        // enumerating its keys would throw.
        foreach (Guid missing in _cards.Keys.Where(id => !kept.Contains(id)).ToList())
        {
            _cards.Remove(missing);
        }

        foreach (SshTunnel tunnel in tunnels)
        {
            SshTunnelStatus status = _manager.GetStatus(tunnel.Id);
            if (_cards.TryGetValue(tunnel.Id, out TunnelCardViewModel? card))
            {
                card.Update(tunnel, HostLabelFor(tunnel.ConnectionId), status);
            }
            else
            {
                _cards[tunnel.Id] = new TunnelCardViewModel(tunnel, HostLabelFor(tunnel.ConnectionId), status, this, _clock);
            }
        }

        // A panel open over a tunnel that no longer exists has nothing left to show.
        if (LogTunnel is { } open && !_cards.ContainsKey(open.Id))
        {
            LogTunnel = null;
        }

        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // The search is trimmed, so text made only of spaces shows every tunnel.
        string search = SearchText.Trim();
        IEnumerable<TunnelCardViewModel> shown = _cards.Values;
        if (KindFilter is { } kind)
        {
            shown = shown.Where(card => card.Kind == kind);
        }

        if (search.Length > 0)
        {
            // Names and host labels compare case-insensitively in the current culture, while
            // listening and destination texts (addresses and ports) compare ordinally.
            shown = shown.Where(card => card.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                || card.HostLabel.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                || card.ListeningText.Contains(search, StringComparison.OrdinalIgnoreCase)
                || card.DestinationText.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        // The id is the last tie-break, so equally named tunnels keep a stable order while their status changes.
        List<TunnelCardViewModel> ordered = (Sort == TunnelSort.Name
            ? shown.OrderBy(static card => card.Name, StringComparer.CurrentCultureIgnoreCase)
            : shown.OrderBy(static card => StatusRank(card.Status.State)).ThenBy(static card => card.Name, StringComparer.CurrentCultureIgnoreCase))
            .ThenBy(static card => card.Id)
            .ToList();

        // The list is brought into the new order by inserts and moves rather than a reset, so the view keeps its scroll position.
        for (int index = 0; index < ordered.Count; index++)
        {
            TunnelCardViewModel card = ordered[index];
            // Each pass leaves positions 0..index equal to the ordered list. Cards that are
            // filtered out get pushed towards the end. For example, Cards [A,B,C] ordered as [C,A]
            // first moves C from 2 to 0, giving [C,A,B]. A is already at 1, and the loop below
            // then removes B.
            int current = Cards.IndexOf(card);
            if (current < 0)
            {
                Cards.Insert(index, card);
            }
            else if (current != index)
            {
                Cards.Move(current, index);
            }
        }

        // After the loop only cards absent from the ordered list sit past its length, so trimming
        // from the end removes exactly those.
        while (Cards.Count > ordered.Count)
        {
            Cards.RemoveAt(Cards.Count - 1);
        }

        OnSummaryChanged();
    }

    /// <summary>
    /// Under the status ordering, Active sorts first. Any state not listed here, including a
    /// stopped tunnel, ranks 5 and sorts last.
    /// </summary>
    private static int StatusRank(SshTunnelState state) => state switch
    {
        SshTunnelState.Active => 0,
        SshTunnelState.Reconnecting => 1,
        SshTunnelState.Starting => 2,
        SshTunnelState.Failed => 3,
        SshTunnelState.Stopping => 4,
        _ => 5,
    };

    private void OnSummaryChanged()
    {
        OnPropertyChanged(nameof(AllText));
        OnPropertyChanged(nameof(LocalText));
        OnPropertyChanged(nameof(RemoteText));
        OnPropertyChanged(nameof(DynamicText));
        OnPropertyChanged(nameof(HasTunnels));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasNoMatch));
        OnPropertyChanged(nameof(RunningCount));
        OnPropertyChanged(nameof(RunningText));
        OnPropertyChanged(nameof(ThroughputText));
        // The subtitle shows the status text, which can change with any update.
        OnPropertyChanged(nameof(LogSubtitle));
    }

    /// <summary>How many saved tunnels carry this kind.</summary>
    private int CountOf(SshTunnelKind kind) => _cards.Values.Count(card => card.Kind == kind);

    // ----- Traffic -----

    /// <summary>Reads every running tunnel's counted bytes off its forwards and refreshes the rated readouts.</summary>
    private void SampleTraffic()
    {
        if (_disposed)
        {
            return;
        }

        foreach (TunnelCardViewModel card in _cards.Values)
        {
            if (card.IsActive)
            {
                card.Sample(_manager.GetTraffic(card.Id));
            }
        }

        OnPropertyChanged(nameof(ThroughputText));
        // The log subtitle is raised on every tick as well, since its status text can change
        // without a list update.
        OnPropertyChanged(nameof(LogSubtitle));
    }

    private void RefreshLog()
    {
        LogEntries.Clear();
        if (LogTunnel is { } card)
        {
            // The manager's entries are walked in reverse to show the newest first.
            // Enumerable.Reverse yields a reversed sequence and leaves the source list as it is.
            foreach (SshTunnelLogEntry entry in Enumerable.Reverse(_manager.LogFor(card.Id)))
            {
                // Timestamps are shown in local time with the time of day only.
                LogEntries.Add(new TunnelLogRow(entry.At.ToLocalTime().ToString("HH:mm:ss", CultureInfo.CurrentCulture), entry.Message, entry.Level));
            }
        }

        OnPropertyChanged(nameof(HasLogEntries));
    }

    // ----- Manager and connection-service events -----

    private void OnTunnelsChanged(object? sender, EventArgs args) => _dispatcher.Post(() =>
    {
        // Posted work can run after Dispose, so each posted callback checks the flag first.
        if (!_disposed)
        {
            Rebuild();
        }
    });

    private void OnTunnelChanged(object? sender, Guid tunnelId) => _dispatcher.Post(() =>
    {
        if (_disposed)
        {
            return;
        }

        if (_cards.TryGetValue(tunnelId, out TunnelCardViewModel? card) && _manager.Find(tunnelId) is { } tunnel)
        {
            SshTunnelState before = card.Status.State;
            card.Update(tunnel, HostLabelFor(tunnel.ConnectionId), _manager.GetStatus(tunnelId));
            // Only a change of state can move a card under the status ordering. Otherwise just the
            // counts and readouts are refreshed, which avoids re-sorting on every traffic or log
            // update.
            if (before != card.Status.State)
            {
                ApplyFilter();
            }
            else
            {
                OnSummaryChanged();
            }
        }

        // The open log is reread whenever its own tunnel changes, even if it has no card in the
        // list.
        if (LogTunnel is not null && LogTunnel.Id == tunnelId)
        {
            RefreshLog();
        }
    });

    /// <summary>Keeps the open editor's host list in step with the connections.</summary>
    private void OnConnectionStateChanged(object? sender, SshConnectionStateChangedEventArgs args) => _dispatcher.Post(() =>
    {
        // The host list is only refilled while an editor is open and the screen is shown.
        // Connection changes at other times are ignored.
        if (_disposed || Editor is not { } editor || !IsOnScreen)
        {
            return;
        }

        _ = FillHostsAsync(editor);
    });
}
