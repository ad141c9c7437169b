using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>The Transfer Queue: every Transfer this session has started, alive or finished.</summary>
/// <remarks>
/// It reads the shared <see cref="TransferQueueController"/>, so it draws exactly what the
/// status-bar summary and the main window's close prompt draw.
/// </remarks>
public sealed partial class TransferQueueViewModel : ViewModelBase, ITransferQueueRowActions, IDisposable
{
    private readonly TransferQueueController _controller;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger<TransferQueueViewModel> _logger;
    private readonly PendingConflicts? _conflicts;
    private readonly ActiveContext? _activeContext;
    private readonly CrossConnectionTransfers? _copies;
    private readonly TimeProvider _timeProvider;
    private ITimer? _countdownTicker;
    private readonly Dictionary<Guid, TransferQueueItemViewModel> _rowsById = new();

    /// <summary>A failure row the user has already been told about, so the failure notice stops announcing it.</summary>
    private readonly HashSet<Guid> _acknowledgedFailures = new();

    /// <summary>A Transfer the user asked us to clear, whose rows we have already taken off the queue.</summary>
    /// <remarks>
    /// Dismissing a running Transfer cannot stop it - it has already been handed to whichever
    /// provider is carrying it, and only this flag keeps a later progress report from putting
    /// the row back.
    /// </remarks>
    private readonly HashSet<Guid> _dismissedIds = new();

    /// <summary>How many rows the Completed and Failed tabs show at most on startup.</summary>
    /// <remarks>
    /// Reading the whole history card by card made a Workspace with many past Transfers open
    /// slowly; 500 of each is plenty to find anything recent, and anything older is behind
    /// <see cref="RestoreHistoryAsync"/> with a larger ceiling.
    /// </remarks>
    public const int HistoryShownAtMost = 500;
    private bool _attached;
    private bool _disposed;

    /// <summary>The retries still waiting on their call, and whether a progress report has already drawn their card.</summary>
    /// <remarks>
    /// A progress report from the restarted Transfer can reach the UI thread before the retrying
    /// call has returned. The flag records that it did, so the retry does not draw the card again.
    /// </remarks>
    private readonly Dictionary<Guid, bool> _retriesInFlight = new();

    /// <summary>Every Transfer, queued, finished or not, for whatever Workspaces are loaded this session.</summary>
    public ObservableCollection<TransferQueueItemViewModel> Items { get; } = new();

    /// <summary>What the Transfer Queue window is actually drawing: the active tab's rows and nothing else.</summary>
    public ObservableCollection<TransferQueueItemViewModel> VisibleItems { get; } = new();

    /// <summary>Every tab <see cref="VisibleItems"/> can show, in screen order.</summary>
    public IReadOnlyList<TransferQueueTabViewModel> Tabs { get; } =
    [
        new(TransferQueueTab.Queued),
        new(TransferQueueTab.Active),
        new(TransferQueueTab.Completed),
        new(TransferQueueTab.Failed),
    ];

    public TransferQueueViewModel(
        TransferQueueController controller,
        IUiDispatcher dispatcher,
        ILogger<TransferQueueViewModel> logger,
        PendingConflicts? conflicts = null,
        ActiveContext? activeContext = null,
        CrossConnectionTransfers? copies = null,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(controller);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(logger);
        _controller = controller;
        _dispatcher = dispatcher;
        _logger = logger;
        _conflicts = conflicts;
        _activeContext = activeContext;
        _copies = copies;
        _timeProvider = timeProvider ?? TimeProvider.System;

        if (_activeContext is not null)
        {
            // The handler is removed again in Dispose.
            _activeContext.ActiveWorkspaceChanged += OnActiveWorkspaceChanged;
        }

        // Setting the tab runs Refresh through OnSelectedTabItemChanged. At this point Items is
        // still empty, so only zero counts are drawn.
        SelectedTabItem = Tabs.Single(tab => tab.Tab == TransferQueueTab.Active);
        RedrawWhenTheLanguageChanges();
    }

    /// <summary>The tab the window is on (Queued, Active, Completed or Failed).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedTab), nameof(IsFailedTabSelected))]
    public partial TransferQueueTabViewModel SelectedTabItem { get; set; }

    /// <summary>What the user typed into the Failed tab's search box.</summary>
    /// <remarks>
    /// Filtering happens in <see cref="Refresh"/> against this value, trimmed; clearing it shows
    /// every failure again.
    /// </remarks>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSearchingFailed))]
    [NotifyCanExecuteChangedFor(nameof(ClearFailedSearchCommand))]
    public partial string? FailedSearchTerm { get; set; }

    /// <summary>Whatever the user may have to read after an action they started: its result, or why it could not run.</summary>
    /// <remarks>
    /// It is a string, not a number of sizes or durations, so it is already in the right
    /// language when it is set; <see cref="Localized"/> is only needed at the strings this
    /// component invents for itself below.
    /// </remarks>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActionMessage))]
    public partial string? ActionMessage { get; private set; }

    /// <summary>How many Transfers are waiting for their turn (the Queued tab).</summary>
    /// <remarks>
    /// Only the rows in the active Workspace: this window says so at the top, and showing
    /// another connection's Transfers as if they were this one's would be wrong.
    /// </remarks>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCancellable))]
    [NotifyCanExecuteChangedFor(nameof(CancelAllCommand))]
    public partial int QueuedCount { get; private set; }

    /// <summary>How many Transfers are running or paused - everything <see cref="CancelAllCommand"/> would stop.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCancellable))]
    [NotifyCanExecuteChangedFor(nameof(CancelAllCommand))]
    public partial int ActiveCount { get; private set; }

    /// <summary>True while a <see cref="CancelAllAsync"/> is running, so clicking it twice cannot overlap.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelAllCommand))]
    public partial bool IsCancellingAll { get; private set; }

    /// <summary>How many finished Transfers are still on the queue - what <see cref="ClearCompletedCommand"/> removes.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCompleted))]
    [NotifyCanExecuteChangedFor(nameof(ClearCompletedCommand))]
    public partial int CompletedCount { get; private set; }

    /// <summary>How many failed, cancelled or conflicted Transfers are on the queue - what <see cref="ClearFailedCommand"/> removes.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFailed))]
    [NotifyCanExecuteChangedFor(nameof(ClearFailedCommand))]
    public partial int FailedCount { get; private set; }

    /// <summary>The main window's warning strip, worded for its first failure and for any in another Workspace.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFailureNotice))]
    public partial string? FailureNotice { get; private set; }

    /// <summary>The tab the window is on, read by the window to select its TabItem.</summary>
    public TransferQueueTab SelectedTab => SelectedTabItem.Tab;

    /// <summary>True when <see cref="ActionMessage"/> has something to show. The window binds the bar's visibility to this.</summary>
    public bool HasActionMessage => !string.IsNullOrWhiteSpace(ActionMessage);

    /// <summary>True when there is a failure to announce. The main window watches this to show and hide its warning.</summary>
    public bool HasFailureNotice => !string.IsNullOrWhiteSpace(FailureNotice);

    /// <summary>True when at least one Transfer has failed or been cancelled. The status bar watches this to show and hide itself.</summary>
    public bool HasFailures => FailureCount > 0;

    /// <summary>True when at least one finished Transfer is still on the queue. The window's Completed tab binds the <c>Clear completed</c> button's visibility to this.</summary>
    public bool HasCompleted => CompletedCount > 0;

    /// <summary>True when at least one failed, cancelled or conflicted Transfer is still on the queue. The window's Failed tab binds the <c>Clear failed</c> button's visibility to this.</summary>
    public bool HasFailed => FailedCount > 0;

    /// <summary>True when the window is on the Failed tab. The window binds the search box's visibility to this.</summary>
    public bool IsFailedTabSelected => SelectedTab == TransferQueueTab.Failed;

    /// <summary>True when there is text to search the Failed tab with. The window binds the Clear button's visibility to this.</summary>
    public bool IsSearchingFailed => !string.IsNullOrWhiteSpace(FailedSearchTerm);

    /// <summary>The search the Failed tab is showing rows for, or null when it shows them all.</summary>
    private string? FailedFilter => IsSearchingFailed ? FailedSearchTerm.Trim() : null;

    /// <summary>True when there is at least one queued, paused or running Transfer in this Workspace to stop - what enables <see cref="CancelAllCommand"/>.</summary>
    public bool HasCancellable => QueuedCount + ActiveCount > 0;

    /// <summary><c>Cancel all</c> is available only for something to stop, and never twice at once.</summary>
    private bool CanCancelAll => HasCancellable && !IsCancellingAll;

    /// <summary>How many Transfers this window knows have failed or been cancelled, across every Workspace.</summary>
    /// <remarks>What the status bar's count counts: the bar below the Queue is this session's, not one Workspace's.</remarks>
    public int FailureCount => Items.Count(row => row.IsFaulted);

    /// <summary><c>"1 Transfer failed"</c>/<c>"{0} Transfers failed"</c> - what the status bar's failure indicator says.</summary>
    public string FailureIndicatorText => FailureCount == 1 ? Localized.Of("1 Transfer failed") : Localized.Format("{0} Transfers failed", FailureCount);

    /// <summary>True when the tab the window is on has no rows, in this Workspace (drives the empty-state message).</summary>
    public bool IsSelectedTabEmpty => VisibleItems.Count == 0;

    /// <summary>True when the queue has no Transfers at all this session (the empty-state message says so).</summary>
    public bool IsQueueEmpty => Items.Count == 0;

    /// <summary>True when the queue has Transfers but every one of them is in a Workspace this window is not on.</summary>
    /// <remarks>
    /// Distinct from <see cref="IsQueueEmpty"/>, which is false there: a store that
    /// looked empty and one that only had its contents in other Workspaces are different answers.
    /// </remarks>
    public bool HasNothingInTheActiveWorkspace => !Items.Any(IsInActiveWorkspace);

    /// <summary>What the empty message under the tabs says when the window has nothing to draw.</summary>
    public string EmptyStateText
    {
        get
        {
            if (IsQueueEmpty)
            {
                return Localized.Of("No Transfers yet. Downloads and uploads you start will appear here.");
            }

            // Checked after IsQueueEmpty, so that this text means there are rows but all of them
            // are elsewhere.
            if (HasNothingInTheActiveWorkspace)
            {
                return OutsideTheActiveWorkspaceText;
            }

            // The no-match text is used only when a search is active and this Workspace does have
            // failures. Otherwise the plain empty-tab text is shown.
            if (SelectedTab == TransferQueueTab.Failed && FailedFilter is { } term && FailedCount > 0)
            {
                return NoFailedMatchText(term);
            }

            return SelectedTab switch
            {
                TransferQueueTab.Queued => Localized.Of("Nothing is queued right now."),
                TransferQueueTab.Active => Localized.Of("Nothing is transferring right now."),
                TransferQueueTab.Completed => Localized.Of("Nothing has finished yet."),
                _ => Localized.Of("Nothing has failed."),
            };
        }
    }

    /// <summary><c>"{0} active, {1} queued, {2} failed"</c> - this Workspace's counts, or that there are none.</summary>
    /// <remarks>
    /// It was this session's counts: a Workspace reading "1 active" said nothing about
    /// that one Workspace, and could not agree with the tab the window was actually showing.
    /// </remarks>
    public string SummaryText => HasNothingInTheActiveWorkspace
        ? Localized.Of("No Transfers")
        : Localized.Format("{0} active, {1} queued, {2} failed", ActiveCount, QueuedCount, FailedCount);

    /// <summary>
    /// Subscribes for new Transfers and draws any that were already running before this
    /// window existed.
    /// </summary>
    /// <remarks>
    /// Draws nothing from the database: that read happens off the UI thread in
    /// <see cref="RestoreHistoryAsync"/>, so opening this window cannot freeze on it.
    /// </remarks>
    public void Attach()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Attaching a second time returns early, so the handlers are never subscribed twice.
        if (_attached)
        {
            return;
        }

        _attached = true;
        _controller.TransferChanged += OnTransferChanged;
        _controller.ConnectionsRetired += OnConnectionsRetired;
        _controller.TransfersRestored += OnTransfersRestored;

        // Open alongside a running Transfer: draw it before its first progress report arrives.
        foreach (var status in _controller.GetStatuses().Where(status => !_controller.IsRetired(status.ConnectionId)).OrderBy(status => status.TransferId))
        {
            // Held before the window exists, so brought back from an earlier run by TransferRecovery.
            AddBroughtBack(status);
        }

        Refresh();
    }

    /// <summary>Reads the Transfer history kept by earlier runs and draws it when it has arrived.</summary>
    /// <remarks>
    /// Run it after opening the window, not with it: retrying one of these rows would otherwise have
    /// to wait on a startup read it did not ask for, and the main window's close prompt is looking
    /// only at this session anyway. The read is capped at <paramref name="maximum"/> rows, so a
    /// Workspace's full history is not in memory just because someone opened the Queue.
    /// </remarks>
    /// <param name="maximum">How many rows, newest first.</param>
    public async Task RestoreHistoryAsync(int maximum = HistoryShownAtMost, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        IReadOnlyList<TransferStatus> history;

        try
        {
            // Task.Run keeps even the synchronous start of the history read off the calling
            // thread. ConfigureAwait(true) resumes on the captured context, which need not be the
            // UI thread, so the IsOnUiThread check below still decides where the rows are placed.
            history = await Task.Run(() => _controller.LoadHistoryAsync(maximum, cancellationToken), cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception exception)
        {
            // Losing the history is not a reason to leave this window half-built.
            _logger.LogError(exception, "Reading the Transfer history failed.");
            return;
        }

        if (_dispatcher.IsOnUiThread)
        {
            PlaceHistory();
        }
        else
        {
            // RunContinuationsAsynchronously keeps the rest of this method from running inline
            // inside the posted callback, on the dispatcher's stack, when the result is set.
            var restored = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _dispatcher.Post(() =>
            {
                try
                {
                    PlaceHistory();
                }
                finally
                {
                    // Set in finally so that, if placing the rows throws, this method still
                    // finishes instead of waiting forever.
                    restored.TrySetResult();
                }
            });

            await restored.Task;
        }

        return;

        // Runs on the UI thread only, since it touches Items and the lookup tables, and it checks
        // _disposed again because the window can close between the post and its run.
        void PlaceHistory()
        {
            if (_disposed)
            {
                return;
            }

            // Older than anything already drawn, in the order they happened.
            var inserted = 0;
            foreach (var status in history)
            {
                // A Transfer from the session can already be drawn by the time this read returns.
                // One that belongs to another Workspace is drawn anyway: it is kept, and each
                // Workspace's tab lists its own through the Workspace filter.
                if (!_rowsById.ContainsKey(status.TransferId) && !_controller.IsRetired(status.ConnectionId))
                {
                    var row = new TransferQueueItemViewModel(status, _dispatcher, this, _timeProvider);
                    row.PropertyChanged += OnRowPropertyChanged;
                    _rowsById[status.TransferId] = row;
                    // The insert index grows with each row, so the history goes ahead of every row
                    // already drawn and keeps its own order. For example, history A, B placed over
                    // session row S gives A, B, S.
                    Items.Insert(inserted++, row);

                    // Drawn as a newly failed Transfer, it would raise the main window's warning for
                    // something that failed in an earlier run, and each Workspace switch would raise
                    // it again. A new failure this session is still announced.
                    if (row.IsFaulted)
                    {
                        _acknowledgedFailures.Add(row.TransferId);
                    }
                }
            }

            Refresh();
        }
    }

    public Task PauseAsync(TransferQueueItemViewModel row) => HoldAsync(row, hold: true);

    public Task ResumeAsync(TransferQueueItemViewModel row) => HoldAsync(row, hold: false);

    private async Task HoldAsync(TransferQueueItemViewModel row, bool hold)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A row that has already been removed from the queue, or a view model that has been
        // disposed, ignores the click.
        if (_disposed || !Items.Contains(row))
        {
            return;
        }

        ActionMessage = null;

        try
        {
            // A false return means the controller refused the request. Exceptions are handled
            // separately below.
            var accepted = hold ? _controller.Pause(row.TransferId) : _controller.Resume(row.TransferId);
            if (!accepted)
            {
                // Raced past a finish or a second click; the queue redraws shortly either way.
                ActionMessage = hold ? PauseRefusedText : ResumeRefusedText;
            }
        }
        catch (TransferQueueUnavailableException exception)
        {
            ActionMessage = exception.Message;
        }
        catch (Exception exception)
        {
            // The controller persists the change; a failure here is about telling the queue it happened.
            _logger.LogError(exception, "{Verb} transfer {TransferId} failed.", hold ? "Pausing" : "Resuming", row.TransferId);
            ActionMessage = ActionFailureText;
        }

        // The method does its work synchronously, but it keeps the Task signature that the
        // row-actions interface requires.
        await Task.CompletedTask;
    }

    public async Task CancelAsync(TransferQueueItemViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (_disposed || !Items.Contains(row))
        {
            return;
        }

        ActionMessage = null;

        try
        {
            if (!_controller.Cancel(row.TransferId))
            {
                // It finished in the gap between the click and the disable the queue applies next.
                ActionMessage = CancelRefusedText;
            }
        }
        catch (TransferQueueUnavailableException exception)
        {
            ActionMessage = exception.Message;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Cancelling transfer {TransferId} failed.", row.TransferId);
            ActionMessage = ActionFailureText;
        }

        await Task.CompletedTask;
    }

    public async Task RetryAsync(TransferQueueItemViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (_disposed || !Items.Contains(row))
        {
            return;
        }

        if (IsAwaitingConflictDecision(row))
        {
            // Retrying it would replace the conflict card the user still has to answer.
            ActionMessage = AwaitingConflictDecisionText(row.DisplayName);
            return;
        }

        ActionMessage = null;
        // Set to false before the call, so that ApplyChange can switch it to true if a progress
        // report from the restarted Transfer arrives while the await is pending.
        _retriesInFlight[row.TransferId] = false;

        try
        {
            // ConfigureAwait(true) brings the continuation back to the captured context, where the
            // lookup tables and Items are changed.
            var restarted = await _controller.RetryAsync(row.TransferId).ConfigureAwait(true);

            // The restarted Transfer can have reported already, while this window was still
            // waiting for the retry call to return; that report has then drawn its card.
            _retriesInFlight.TryGetValue(row.TransferId, out var alreadyHandled);
            // The old failure has been answered by the retry, so it is no longer announced.
            _acknowledgedFailures.Add(row.TransferId);

            // Under the same id the card is redrawn unless a report did it; under a new id a
            // card is added unless a report already drew one.
            if (restarted.TransferId == row.TransferId ? !alreadyHandled : !_rowsById.ContainsKey(restarted.TransferId))
            {
                AddOrUpdate(restarted);
            }

            // Under a new id the old row would otherwise stay on the queue beside the new one.
            // Items.Contains is checked because a report may already have removed it.
            if (restarted.TransferId != row.TransferId && Items.Contains(row))
            {
                Remove(row);
            }

            Refresh();
        }
        catch (TransferQueueUnavailableException exception)
        {
            ActionMessage = exception.Message;
        }
        catch (OperationCanceledException)
        {
            // The window was closed mid-retry; nothing is left to put back.
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Retrying transfer {TransferId} failed.", row.TransferId);
            ActionMessage = ActionFailureText;
        }
        finally
        {
            // Removed in finally, on every path, so that a later report for this id is not treated
            // as belonging to a retry that has already ended.
            _retriesInFlight.Remove(row.TransferId);
        }
    }

    public async Task DismissAsync(TransferQueueItemViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (_disposed || !Items.Contains(row))
        {
            return;
        }

        ActionMessage = null;

        // A copy Transfer under Dismiss takes its other half with it: the internal
        // step is an implementation detail the user sees as one card of a Workspace transfer,
        // and clearing a row out from under it would leave the other marching on alone.
        var removed = RowsOfTheSameCopy(row);
        RemoveDismissed(removed);
        await DismissStoredAsync(removed.Select(gone => gone.TransferId).ToList());
    }

    /// <summary>Removes rows from the queue and remembers them as dismissed.</summary>
    private void RemoveDismissed(IReadOnlyCollection<TransferQueueItemViewModel> rows)
    {
        if (rows.Count == 0)
        {
            return;
        }

        foreach (var row in rows)
        {
            // Remembered so that a later progress report from a Transfer still running cannot put
            // the row back.
            _dismissedIds.Add(row.TransferId);
            Detach(row);
        }

        // The list is rebuilt from the rows that remain, in their old order, rather than removing
        // each row from Items one at a time.
        var gone = rows.ToHashSet();
        var remaining = Items.Where(row => !gone.Contains(row)).ToList();
        Items.Clear();
        foreach (var row in remaining)
        {
            Items.Add(row);
        }

        Refresh();
    }

    private async Task DismissStoredAsync(IReadOnlyCollection<Guid> ids)
    {
        try
        {
            // The stored delete runs off the UI thread. Its failure is only logged, because the
            // rows were taken off the queue and marked dismissed before this point.
            await Task.Run(() => _controller.DismissAsync(ids));
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Dismissing {Count} transfers failed.", ids.Count);
            // Even if the DELETE failed, the row does not come back this session.
        }
    }

    /// <summary>The rows that go with <paramref name="row"/> when it is cleared: itself, plus the other half of a backup-copy pair.</summary>
    /// <remarks>
    /// Clearing takes both cards of a backup copy together, and leaving one of them visible
    /// holds the other with it (<c>IsHiddenBehindItsNextStep</c>), so every dismiss and both
    /// "Clear" buttons remove the pair whole.
    /// </remarks>
    private List<TransferQueueItemViewModel> RowsOfTheSameCopy(TransferQueueItemViewModel row)
    {
        List<TransferQueueItemViewModel> together = [row];
        if (_copies is null || row.CopyStep is not TransferStatus.CopyDownloadStep)
        {
            return together;
        }

        // The other half of a copy pair is a finished upload whose source is this download's
        // destination. A pair only exists when _copies is present and this row is marked as the
        // download step.
        together.AddRange(Items.Where(other => !ReferenceEquals(other, row)
            && other.IsFinished
            && other.Operation == TransferOperation.Upload
            && PathsMatch(other.SourcePath, row.DestPath)));

        return together;
    }

    private static bool PathsMatch(string left, string right) =>
        string.Equals(left, right, OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);

    public void Dispose()
    {
        // Dispose can be called more than once. Only the first call does the work.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The timer is disposed first, so that no tick can post a redraw after this point.
        _countdownTicker?.Dispose();
        _countdownTicker = null;

        if (_activeContext is not null)
        {
            _activeContext.ActiveWorkspaceChanged -= OnActiveWorkspaceChanged;
        }

        if (_attached)
        {
            _controller.TransferChanged -= OnTransferChanged;
            _controller.ConnectionsRetired -= OnConnectionsRetired;
            _controller.TransfersRestored -= OnTransfersRestored;
            _attached = false;
        }

        // Each row is unhooked before it is disposed, so a property change raised during disposal
        // does not reach Refresh.
        foreach (var row in Items)
        {
            row.PropertyChanged -= OnRowPropertyChanged;
            row.Dispose();
        }

        Items.Clear();
        VisibleItems.Clear();
        _rowsById.Clear();
        _acknowledgedFailures.Clear();
        _dismissedIds.Clear();
    }

    public bool IsAwaitingConflictDecision(TransferQueueItemViewModel? row)
    {
        if (row is null || _conflicts is null)
        {
            return false;
        }

        // A download is looked up by its destination, an upload by its source, and anything
        // else by either.
        return row.Operation switch
        {
            TransferOperation.Download => _conflicts.IsAwaitingDecision(row.ConnectionId, row.DestPath),
            TransferOperation.Upload => _conflicts.IsAwaitingDecision(row.ConnectionId, row.SourcePath),
            _ => _conflicts.IsAwaitingDecision(row.ConnectionId, row.SourcePath)
                || _conflicts.IsAwaitingDecision(row.ConnectionId, row.DestPath),
        };
    }

    /// <summary>Whether a Connection is in any of this device's Workspaces; unset, every Connection counts as in one.</summary>
    public Func<Guid, bool>? IsInAnyWorkspace { get; set; }

    /// <summary>Whether <paramref name="row"/> is a Transfer of the Workspace the window is showing.</summary>
    /// <remarks>
    /// No active Workspace counts as "everything", which is how the window reads before the
    /// startup resolution has named one. A Connection shared with this device is in no Workspace,
    /// so its Transfers count as every Workspace's.
    /// </remarks>
    public bool IsInActiveWorkspace(TransferQueueItemViewModel? row)
    {
        if (row is null)
        {
            return false;
        }

        return IsOf(_activeContext?.ActiveWorkspace, row.ConnectionId);
    }

    /// <summary>Whether a Connection's Transfers are <paramref name="workspace"/>'s; with no Workspace every Connection's are.</summary>
    private bool IsOf(ActiveWorkspace? workspace, Guid connectionId) =>
        workspace is null || workspace.Contains(connectionId) || IsInAnyWorkspace?.Invoke(connectionId) == false;

    /// <summary>The sentence a drag or a retry says when it is asked about a Transfer that still needs a decision.</summary>
    public static string AwaitingConflictDecisionText(string name) => $"\"{name}\"{AwaitingConflictDecisionGuidance}";

    /// <summary>Opens the window on <paramref name="tab"/>: what the failure notice's link calls.</summary>
    public void SelectTab(TransferQueueTab tab) => SelectedTabItem = Tabs.Single(candidate => candidate.Tab == tab);

    [RelayCommand]
    private void ShowTab(TransferQueueTab tab) => SelectTab(tab);

    [RelayCommand]
    private void DismissActionMessage() => ActionMessage = null;

    [RelayCommand]
    private void ShowFailed() => SelectTab(TransferQueueTab.Failed);

    /// <summary>Stops announcing every current failure; the rows stay in the Failed tab.</summary>
    [RelayCommand]
    private void DismissFailureNotice()
    {
        foreach (var row in Items.Where(row => row.IsFaulted))
        {
            _acknowledgedFailures.Add(row.TransferId);
        }

        Refresh();
    }

    /// <summary>Removes this Workspace's completed Transfers from the queue, together with the other halves of their copies.</summary>
    [RelayCommand(CanExecute = nameof(HasCompleted))]
    private async Task ClearCompletedAsync()
    {
        // Distinct removes rows that were reached both directly and as the half of another row's
        // pair.
        var cleared = Items.Where(row => row.IsCompleted && IsInActiveWorkspace(row))
            .SelectMany(RowsOfTheSameCopy)
            .Distinct()
            .ToList();

        RemoveDismissed(cleared);
        if (cleared.Count > 0)
        {
            await DismissStoredAsync(cleared.Select(row => row.TransferId).ToList());
        }
    }

    /// <summary>Removes this Workspace's failed Transfers from the queue, leaving any whose retry is still under way.</summary>
    [RelayCommand(CanExecute = nameof(HasFailed))]
    public async Task ClearFailedAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Rows whose retry is still pending are skipped, so the retry can still draw its card.
        var cleared = Items.Where(row => row.IsFailed && IsInActiveWorkspace(row) && !_retriesInFlight.ContainsKey(row.TransferId))
            .SelectMany(RowsOfTheSameCopy)
            .Distinct()
            .ToList();
        // Only the failed rows are counted for the message. The copy-pair halves that are removed
        // with them are not counted.
        var clearedFailures = cleared.Count(row => row.IsFailed);

        RemoveDismissed(cleared);
        // The search is cleared so that the Failed tab shows every failure that remains.
        FailedSearchTerm = null;

        _logger.LogInformation("Clear failed removed {Count} failed Transfers from the queue.", clearedFailures);
        ActionMessage = clearedFailures switch
        {
            0 => NothingFailedToClearText,
            1 => ClearedOneFailedText,
            _ => ClearedManyFailedText(clearedFailures),
        };

        if (cleared.Count > 0)
        {
            await DismissStoredAsync(cleared.Select(row => row.TransferId).ToList());
        }
    }

    [RelayCommand(CanExecute = nameof(IsSearchingFailed))]
    private void ClearFailedSearch() => FailedSearchTerm = null;

    /// <summary>Whether <paramref name="row"/>'s name or the paths it names contain <paramref name="term"/>, ignoring case.</summary>
    internal static bool MatchesSearch(TransferQueueItemViewModel row, string term)
    {
        // A blank or whitespace term matches every row.
        if (string.IsNullOrWhiteSpace(term))
        {
            return true;
        }

        term = term.Trim();
        // Downloads are searched by their local destination, copies by both paths, and everything
        // else by its source.
        return row.Operation switch
        {
            TransferOperation.Download => Mentions(row.DisplayName) || Mentions(row.DestPath),
            TransferOperation.Copy => Mentions(row.DisplayName) || Mentions(row.SourcePath) || Mentions(row.DestPath),
            _ => Mentions(row.DisplayName) || Mentions(row.SourcePath),
        };

        // Matching ignores case, and a null path never matches.
        bool Mentions(string? text) => text is not null && text.Contains(term, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Cancels every Transfer not yet finished in this Workspace; completed and already-failed ones are untouched.</summary>
    /// <remarks>
    /// Each Transfer goes through the same cancel path as its own <see cref="CancelAsync"/>
    /// button. The work runs off the UI thread in passes: cancelling a running Transfer frees
    /// its slot, and a queued one can start in its place, so each pass first stops the batches
    /// still being added to the queue (<see cref="TransferQueueController.StopEnqueueBatches"/>)
    /// and then cancels whatever it has not tried yet. A pass that finds nothing new ends the
    /// loop, and <see cref="MostCancelAllPasses"/> bounds it.
    /// </remarks>
    [RelayCommand(CanExecute = nameof(CanCancelAll))]
    public async Task CancelAllAsync()
    {
        if (_disposed || IsCancellingAll)
        {
            return;
        }

        IsCancellingAll = true;
        ActionMessage = null;

        // Read once, before the passes start: a Workspace switch while this runs must not leave the
        // second pass reading a different Workspace than the first.
        var workspace = _activeContext?.ActiveWorkspace;

        CancelAllTally tally;
        try
        {
            // The passes run off the UI thread. ConfigureAwait(true) returns to the captured
            // context, where IsCancellingAll and ActionMessage are set.
            tally = await Task.Run(() => CancelEverythingIn(workspace)).ConfigureAwait(true);
        }
        finally
        {
            // Reset in finally, so that an exception from the passes still re-enables the command.
            IsCancellingAll = false;
        }

        if (_disposed)
        {
            return;
        }

        // This runs after _disposed is checked, because it changes Items.
        RedrawWhatCancelAllAlreadyStopped(tally.Tried);

        _logger.LogInformation("Cancel all cancelled {Cancelled} Transfers; {Failed} could not be cancelled.", tally.Cancelled, tally.Failed);
        // Any failure takes priority: the first refusal message is shown if there is one,
        // otherwise the count of failures. When nothing was cancelled but batches were stopped,
        // the stopped-queueing message is shown instead of "nothing to cancel".
        ActionMessage = tally.Failed > 0
            ? tally.Refusal ?? CancelAllFailedText(tally.Failed)
            : tally.Cancelled switch
            {
                0 when tally.StoppedBatches > 0 => StoppedQueueingText,
                0 => NothingToCancelText,
                1 => CancelledOneText,
                _ => CancelledManyText(tally.Cancelled),
            };
    }

    /// <summary>What the message says when <c>Cancel all</c> found nothing to cancel, but stopped a backup still being added to the queue.</summary>
    /// <remarks>
    /// Distinct from <see cref="NothingToCancelText"/>: that one claims nothing was left to stop,
    /// which is untrue when a batch of files was stopped before any of them was queued.
    /// </remarks>
    public static string StoppedQueueingText => Localized.Of("Cancelled. Files that were still waiting to be added to the queue were left alone.");

    /// <summary>Cancels, across the passes described on <see cref="CancelAllAsync"/>, the Transfers it was asked about.</summary>
    /// <remarks>
    /// Scoped to one Workspace: only the Transfers and enqueue batches of its
    /// connections, and of connections shared with this device, are stopped. <c>null</c>, when no
    /// Workspace is active, stands for every connection still loaded.
    /// </remarks>
    private CancelAllTally CancelEverythingIn(ActiveWorkspace? workspace)
    {
        var tried = new HashSet<Guid>();
        var cancelled = 0;
        var failed = 0;
        var stoppedBatches = 0;
        string? refusal = null;

        try
        {
            // This bounds the number of passes at MostCancelAllPasses (3). The loop breaks early
            // on a pass that finds nothing it has not already tried.
            for (var pass = 0; pass < MostCancelAllPasses; pass++)
            {
                // Each pass first stops the batches that are still adding Transfers, so that no
                // new queued rows appear behind the cancels. Retired connections are excluded.
                stoppedBatches += _controller.StopEnqueueBatches(connectionId =>
                    !_controller.IsRetired(connectionId) && IsOf(workspace, connectionId));

                // `tried` makes every Transfer get only one Cancel call across all passes, even if
                // a cancel was refused or threw.
                var batch = CancellableIn(workspace).Where(status => !tried.Contains(status.TransferId)).ToList();
                if (batch.Count == 0)
                {
                    break;
                }

                foreach (var status in batch)
                {
                    tried.Add(status.TransferId);
                    try
                    {
                        if (_controller.Cancel(status.TransferId))
                        {
                            cancelled++;
                        }
                    }
                    catch (TransferQueueUnavailableException exception)
                    {
                        failed++;
                        refusal ??= exception.Message;
                    }
                    catch (Exception exception)
                    {
                        failed++;
                        _logger.LogError(exception, "Cancelling transfer {TransferId} as part of Cancel all failed.", status.TransferId);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            failed++;
            _logger.LogError(exception, "Cancel all could not read the Transfer Queue.");
        }

        return new CancelAllTally(tried, cancelled, failed, refusal, stoppedBatches);
    }

    /// <summary>
    /// Redraws the Transfers Cancel all just stopped.
    /// </summary>
    /// <remarks>
    /// Without this a cancelled Transfer could stay <i>Transferring</i> in the list until
    /// something else in it moved.
    /// </remarks>
    private void RedrawWhatCancelAllAlreadyStopped(HashSet<Guid> tried)
    {
        if (_disposed || tried.Count == 0)
        {
            return;
        }

        try
        {
            // Only Transfers that are already finished are redrawn here. Ones still settling are
            // drawn later by their own reports, and dismissed ones stay off the queue.
            var settled = _controller.GetStatuses()
                .Where(status => tried.Contains(status.TransferId)
                    && !_dismissedIds.Contains(status.TransferId)
                    // Only those the cancel has already settled.
                    && status.IsFinished && !_controller.IsRetired(status.ConnectionId))
                .ToList();

            if (settled.Count == 0)
            {
                return;
            }

            foreach (var status in settled)
            {
                AddOrUpdate(status);
            }

            Refresh();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Cancel all could not redraw the Transfers it stopped.");
        }
    }

    /// <summary>
    /// Running Transfers come first, then paused ones, then queued ones. The ordering is stable
    /// within each group.
    /// </summary>
    private IEnumerable<TransferStatus> CancellableIn(ActiveWorkspace? workspace) => _controller.GetStatuses()
        .Where(status => !status.IsFinished
            && !_controller.IsRetired(status.ConnectionId)
            && IsOf(workspace, status.ConnectionId))
        .OrderBy(status => status.RuntimeState switch
        {
            TransferRuntimeState.Active => 0,
            TransferRuntimeState.Paused => 1,
            _ => 2,
        });

    /// <summary>Switching Workspace re-scopes every count this window shows.</summary>
    private void OnActiveWorkspaceChanged(object? sender, ActiveWorkspaceChangedEventArgs args)
    {
        if (_disposed)
        {
            return;
        }

        if (_dispatcher.IsOnUiThread)
        {
            Refresh();
        }
        else
        {
            _dispatcher.Post(() =>
            {
                if (!_disposed)
                {
                    Refresh();
                }
            });
        }
    }

    private void OnTransferChanged(object? sender, TransferEventArgs args)
    {
        if (_disposed)
        {
            return;
        }

        if (_dispatcher.IsOnUiThread)
        {
            ApplyChange(args.Status);
        }
        else
        {
            _dispatcher.Post(() =>
            {
                if (!_disposed)
                {
                    ApplyChange(args.Status);
                }
            });
        }
    }

    private void ApplyChange(TransferStatus status)
    {
        // Cleared rows stay cleared even though their Transfers carry on to the end.
        if (_dismissedIds.Contains(status.TransferId))
        {
            return;
        }

        // Tells a retry still waiting on its call that this report has drawn its card.
        if (_retriesInFlight.ContainsKey(status.TransferId))
        {
            _retriesInFlight[status.TransferId] = true;
        }

        // A Transfer whose connection has gone away mid-run still reports in, and must still not
        // be drawn: this session's queue holds only Transfers of loaded Workspaces, and a Workspace
        // unloaded since the Transfer began is not one of them.
        if (_controller.IsRetired(status.ConnectionId))
        {
            if (_rowsById.TryGetValue(status.TransferId, out var retired))
            {
                Remove(retired);
            }

            return;
        }

        var existing = _rowsById.GetValueOrDefault(status.TransferId);
        // This snapshots the fields that decide tab, counts, notice and countdown before the
        // update. A new row has no snapshot, and the null check below then makes it always redraw.
        var before = existing is null
            ? default
            : (existing.RuntimeState, existing.Tab, existing.IsCompleted, existing.NeedsRetryCountdown, existing.HasRetryWaitText);
        AddOrUpdate(status);

        // A report that changed none of these fields, such as a plain progress tick, skips the
        // full Refresh. The row redraws its own progress.
        if (existing is not null
            && before == (existing.RuntimeState, existing.Tab, existing.IsCompleted, existing.NeedsRetryCountdown, existing.HasRetryWaitText))
        {
            return;
        }

        RefreshBehindInput();
    }

    /// <remarks>How many times the queue has been redrawn; a test observes the count, since nothing repaints without a view present.</remarks>
    internal int RefreshCount { get; private set; }

    private bool _refreshPosted;

    /// <summary>Redraws once the window has handled its input, once for however many reports asked meanwhile.</summary>
    /// <remarks>A folder delete reports about three changes a file; a full Refresh for each, ahead of input, left the window deaf until the last file was gone.</remarks>
    private void RefreshBehindInput()
    {
        if (_refreshPosted)
        {
            return;
        }

        _refreshPosted = true;
        _dispatcher.PostBehindInput(() =>
        {
            _refreshPosted = false;
            if (!_disposed)
            {
                Refresh();
            }
        });
    }

    /// <summary>Takes off the queue every row of the connections that have gone away.</summary>
    private void OnConnectionsRetired(object? sender, IReadOnlyCollection<Guid> connectionIds)
    {
        if (_disposed)
        {
            return;
        }

        if (_dispatcher.IsOnUiThread)
        {
            RemoveRetired();
        }
        else
        {
            _dispatcher.Post(RemoveRetired);
        }

        return;

        void RemoveRetired()
        {
            if (_disposed)
            {
                return;
            }

            // ToList takes a copy because Remove changes Items while the loop runs.
            foreach (var row in Items.Where(row => connectionIds.Contains(row.ConnectionId)).ToList())
            {
                Remove(row);
            }
        }
    }

    /// <summary>Merges Transfers the Controller read back from their last run - off the UI thread.</summary>
    private void OnTransfersRestored(object? sender, IReadOnlyList<TransferStatus> restored)
    {
        if (_disposed)
        {
            return;
        }

        if (_dispatcher.IsOnUiThread)
        {
            RestoreFromStore();
        }
        else
        {
            _dispatcher.Post(RestoreFromStore);
        }

        return;

        void RestoreFromStore()
        {
            if (_disposed)
            {
                return;
            }

            // Rows of retired connections and dismissed Transfers stay off the queue.
            foreach (var status in restored.Where(status => !_controller.IsRetired(status.ConnectionId) && !_dismissedIds.Contains(status.TransferId)))
            {
                AddBroughtBack(status);
            }

            Refresh();
        }
    }

    /// <summary>Draws a Transfer brought back from an earlier run: a failure is listed, not announced again, as in RestoreHistoryAsync.</summary>
    private void AddBroughtBack(TransferStatus status)
    {
        AddOrUpdate(status);
        if (status.RuntimeState == TransferRuntimeState.Failed)
        {
            _acknowledgedFailures.Add(status.TransferId);
        }
    }

    private void AddOrUpdate(TransferStatus status)
    {
        // A Transfer that comes back to life (a retry, or one that had been waiting on its
        // connection) is put on the queue again rather than announced forever.
        if (status.RuntimeState != TransferRuntimeState.Failed)
        {
            _acknowledgedFailures.Remove(status.TransferId);
        }

        if (_rowsById.TryGetValue(status.TransferId, out var existing))
        {
            existing.Update(status);
            Watch(existing);
            return;
        }

        var row = new TransferQueueItemViewModel(status, _dispatcher, this, _timeProvider);

        // An unfinished Transfer that is no longer on the queue is not drawn; a finished one is,
        // since it has no progress left to watch.
        if (!status.IsFinished && !Watch(row))
        {
            row.Dispose();
            return;
        }

        row.PropertyChanged += OnRowPropertyChanged;
        _rowsById[status.TransferId] = row;
        Items.Add(row);
        Watch(row);
    }

    /// <summary>Subscribes the row to its Transfer's progress, reporting rather than swallowing a failure.</summary>
    /// <returns>False when the Transfer has already gone from the queue.</returns>
    private bool Watch(TransferQueueItemViewModel row)
    {
        // Watch is called on every update, and this early return makes it subscribe once per row.
        if (row.IsWatching)
        {
            return true;
        }

        try
        {
            row.SubscribeTo(_controller);
            return true;
        }
        catch (KeyNotFoundException)
        {
            // The Transfer has already gone from the controller, so there is nothing to watch.
            _logger.LogDebug("Transfer {TransferId} is no longer on the queue, so it is not drawn.", row.TransferId);
            return false;
        }
        catch (Exception exception)
        {
            // The row still draws its last known status; only its live progress is missing.
            _logger.LogError(exception, "Watching transfer {TransferId} for progress failed.", row.TransferId);
            return true;
        }
    }

    private void Remove(TransferQueueItemViewModel row)
    {
        Detach(row);
        Items.Remove(row);
        Refresh();
    }

    private void Detach(TransferQueueItemViewModel row)
    {
        row.PropertyChanged -= OnRowPropertyChanged;
        // Detach does not touch Items or Refresh. The callers do that: Remove does it one row at a
        // time, and RemoveDismissed does it once for a whole batch.
        _rowsById.Remove(row.TransferId);
        _acknowledgedFailures.Remove(row.TransferId);
        row.Dispose();
    }

    private void OnRowPropertyChanged(object? sender, global::System.ComponentModel.PropertyChangedEventArgs args)
    {
        // A row's own change is the only thing that can move its count between tabs.
        if (args.PropertyName == nameof(TransferQueueItemViewModel.RuntimeState))
        {
            RefreshBehindInput();
        }
    }

    /// <summary>Marks every row's copy step from the map the backup task registered, hiding the internal halves.</summary>
    /// <remarks>Does not notify: the rest of <see cref="Refresh"/>, which runs it, does that once for all of it.</remarks>
    private void MarkCopySteps()
    {
        if (_copies is null)
        {
            return;
        }

        foreach (var row in Items)
        {
            row.MarkAsCopyStep(row.Operation switch
            {
                // Step 1's destination is a file in this computer's staging area.
                TransferOperation.Download when _copies.IsStagingPath(row.DestPath) => TransferStatus.CopyDownloadStep,
                // Step 2's source is the file step 1 staged.
                TransferOperation.Upload when _copies.IsStagingPath(row.SourcePath) => TransferStatus.CopyStagingStep,
                _ => null,
            });
        }
    }

    /// <summary>True when the row is the finished step-1 half of a backup copy whose step 2 is on the queue.</summary>
    /// <remarks>
    /// Once the next step has been queued the card would be a second copy of the same files.
    /// </remarks>
    public bool IsHiddenBehindItsNextStep(TransferQueueItemViewModel? row) =>
        row is { CopyStep: TransferStatus.CopyDownloadStep, IsCompleted: true }
        && Items.Any(other => other.CopyStep is TransferStatus.CopyStagingStep
            && PathsMatch(other.SourcePath, row.DestPath));

    private void Refresh()
    {
        RefreshCount++;
        // Copy steps are marked before the visible rows are chosen, because
        // IsHiddenBehindItsNextStep reads CopyStep.
        MarkCopySteps();

        // VisibleItems is rebuilt in full on every Refresh, in the same order as Items.
        VisibleItems.Clear();
        // The search applies only on the Failed tab. On other tabs the stored term is kept but
        // ignored.
        var filter = SelectedTab == TransferQueueTab.Failed ? FailedFilter : null;
        foreach (var row in Items.Where(row => row.Tab == SelectedTab
                                               && IsInActiveWorkspace(row)
                                               && !IsHiddenBehindItsNextStep(row)
                                               && (filter is null || MatchesSearch(row, filter))))
        {
            VisibleItems.Add(row);
        }

        // Every count below is this Workspace's: the tabs are titled "… in this Workspace",
        // and counting another Workspace's rows behind that title would be wrong.
        QueuedCount = CountInTheActiveWorkspace(TransferQueueTab.Queued);
        ActiveCount = CountInTheActiveWorkspace(TransferQueueTab.Active);
        CompletedCount = CountInTheActiveWorkspace(TransferQueueTab.Completed);
        FailedCount = CountInTheActiveWorkspace(TransferQueueTab.Failed);

        // Each tab's own count is titled on the tab (TransferQueueTabViewModel.Title).
        foreach (var tab in Tabs)
        {
            tab.Count = CountInTheActiveWorkspace(tab.Tab);
        }

        // These are computed properties with no setter of their own, so each is announced here
        // after the collections and counts have changed.
        OnPropertyChanged(nameof(IsSelectedTabEmpty));
        OnPropertyChanged(nameof(IsQueueEmpty));
        OnPropertyChanged(nameof(HasNothingInTheActiveWorkspace));
        OnPropertyChanged(nameof(EmptyStateText));
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(FailureCount));
        OnPropertyChanged(nameof(HasFailures));
        OnPropertyChanged(nameof(FailureIndicatorText));
        RefreshFailureNotice();
        KeepTheCountdownTickingOnlyWhileNeeded();
    }

    /// <summary>Whether the repeat behind the retry countdown is running.</summary>
    internal bool IsCountdownTicking => _countdownTicker is not null;

    /// <summary>Runs the countdown on a <see cref="TimeProvider"/> timer, every <see cref="CountdownTickInterval"/>, so tests can drive it.</summary>
    /// <remarks>Only while a row is waiting out a retry: Refresh runs on every Transfer's every progress report, and an always-on job per open Transfer Queue has to earn what it costs while idle.</remarks>
    private void KeepTheCountdownTickingOnlyWhileNeeded()
    {
        // The timer exists only while at least one row is waiting out a retry, and never after
        // Dispose. For example, when the last waiting row moves on, the next Refresh disposes the
        // timer.
        var needed = !_disposed && Items.Any(row => row.NeedsRetryCountdown);
        if (needed && _countdownTicker is null)
        {
            // The view model is passed as the timer state, so the callback captures nothing. Due
            // time and period are both the same interval, 500 ms.
            _countdownTicker = _timeProvider.CreateTimer(state => ((TransferQueueViewModel)state!).OnCountdownTick(),
                this, CountdownTickInterval, CountdownTickInterval);
        }
        else if (!needed && _countdownTicker is not null)
        {
            _countdownTicker.Dispose();
            _countdownTicker = null;
        }
    }

    private void OnCountdownTick()
    {
        if (_disposed)
        {
            return;
        }

        // The timer fires on a thread-pool thread, so the row redraw is posted to the UI thread.
        if (_dispatcher.IsOnUiThread)
        {
            RedrawCountdowns();
        }
        else
        {
            _dispatcher.Post(RedrawCountdowns);
        }
    }

    private void RedrawCountdowns()
    {
        if (_disposed)
        {
            return;
        }

        foreach (var row in Items)
        {
            row.RefreshRetryCountdown();
        }

        // Re-checked after each tick, so the timer stops itself once no countdown remains.
        KeepTheCountdownTickingOnlyWhileNeeded();
    }

    public static readonly TimeSpan CountdownTickInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>How many rows are in this Workspace and on this tab - the tabs' figures and titles.</summary>
    private int CountInTheActiveWorkspace(TransferQueueTab tab) => Items.Count(row => row.Tab == tab
        && IsInActiveWorkspace(row) && !IsHiddenBehindItsNextStep(row));

    /// <summary>
    /// Announces this session's failures that the user has not yet seen: one failure here is
    /// named, several are counted, and failures in other Workspaces are counted with a pointer
    /// to where they are. Being on the Failed tab counts as having seen this
    /// Workspace's failures.
    /// </summary>
    private void RefreshFailureNotice()
    {
        var failures = Items.Where(row => row.IsFaulted).ToList();
        // Being on the Failed tab acknowledges only the failures of the active Workspace. Other
        // Workspaces' failures stay unread.
        if (SelectedTab == TransferQueueTab.Failed)
        {
            foreach (var showing in failures.Where(IsInActiveWorkspace))
            {
                _acknowledgedFailures.Add(showing.TransferId);
            }
        }

        var unread = failures.Where(row => !_acknowledgedFailures.Contains(row.TransferId)).ToList();
        var here = unread.Where(IsInActiveWorkspace).ToList();
        // A simple subtraction works because `here` is a subset of `unread`. For example, 5 unread
        // failures with 2 here gives 3 elsewhere.
        var elsewhere = unread.Count - here.Count;

        string? notice = here.Count switch
        {
            0 => null,
            1 => Localized.Format(
                "\"{0}\" failed. It is waiting in the Failed tab, where you can retry or dismiss it.",
                here[0].DisplayName),
            _ => Localized.Format(
                "{0} Transfers failed. They are waiting in the Failed tab, where you can retry or dismiss them.",
                here.Count),
        };

        // With no failures elsewhere the notice is the local sentence, or null. With some
        // elsewhere and none here it is the elsewhere sentence alone. With both, the two sentences
        // are joined with a space.
        FailureNotice = elsewhere == 0 ? notice : notice is null ? OutsideNoticeFor(elsewhere) : notice + " " + OutsideNoticeFor(elsewhere);
    }

    /// <summary>The OTHER Workspaces' half of the failure notice; switching to one is its way to the failures.</summary>
    private static string OutsideNoticeFor(int count) =>
        count == 1
            ? Localized.Of("1 Transfer failed outside this Workspace. Switch Workspace in the sidebar to retry or dismiss.")
            : Localized.Format("{0} Transfers failed outside this Workspace. Switch Workspace in the sidebar to retry or dismiss.", count);

    protected override void RedrawForLanguage()
    {
        base.RedrawForLanguage();

        // Tabs and rows hold their own translated text, so each one is asked to redraw. The
        // failure notice is rebuilt because it is composed here.
        foreach (var tab in Tabs)
        {
            tab.RefreshLocalizedText();
        }

        foreach (var row in Items)
        {
            row.RefreshLocalizedText();
        }

        RefreshFailureNotice();
    }

    partial void OnSelectedTabItemChanged(TransferQueueTabViewModel value) => Refresh();

    partial void OnFailedSearchTermChanged(string? value) => Refresh();

    // Each sentence stays one literal, so each is one extractable string.
    public static string AwaitingConflictDecisionGuidance => Localized.Of(" is waiting for you to resolve a conflict, so Allalin will not run it again until you have chosen which copy to keep. Every other Transfer is unaffected.");
    public static string FailureNoticeGuidance => Localized.Of("in the Failed tab, where you can retry or dismiss");
    public static string ActionFailureText => Localized.Of("Allalin could not carry that out. The details are in the log.");
    public static string CancelRefusedText => Localized.Of("That Transfer had already finished, so there was nothing to cancel.");
    public static string PauseRefusedText => Localized.Of("That Transfer could not be held. It has either finished or is already paused.");
    public static string ResumeRefusedText => Localized.Of("That Transfer could not be resumed. It is not paused.");

    // The window's controls' own text and hints: the window overrides the
    // language on itself, so these localize without reaching into the main window's view model.
    public static string TabsName => Localized.Of("Transfer Queue tabs");
    public static string TransfersName => Localized.Of("Transfers");
    public static string ClearCompletedText => Localized.Of("Clear completed");
    public static string CancelAllText => Localized.Of("Cancel all");
    public static string CancelAllHint => Localized.Of("Stops every queued, paused and running Transfer in this Workspace; completed Transfers stay in the queue");

    /// <summary>How many passes <see cref="CancelAllAsync"/> makes at most.</summary>
    /// <remarks>
    /// A Transfer can start between a pass's read and its cancels, and then costs another pass;
    /// the bound keeps that from running on without end.
    /// </remarks>
    private const int MostCancelAllPasses = 3;

    public static string CancelHint => Localized.Of("Stop this Transfer");

    public static string ClearCompletedHint => Localized.Of("Removes every completed Transfer from the queue; failed ones stay until you clear or dismiss them");

    public static string ClearFailedText => Localized.Of("Clear failed");
    public static string ClearFailedHint => Localized.Of("Removes every failed, cancelled and conflicted Transfer in this Workspace from the queue; active, queued and completed Transfers stay");
    public static string SearchFailedPlaceholder => Localized.Of("Search failed Transfers");
    public static string ClearSearchName => Localized.Of("Clear the search");
    public static string NothingFailedToClearText => Localized.Of("There were no failed Transfers to clear.");
    public static string ClearedOneFailedText => Localized.Of("Cleared 1 failed Transfer.");
    public static string ClearedManyFailedText(int count) => Localized.Format("Cleared {0} failed Transfers.", count);
    /// <summary>The message when <c>Cancel all</c> found nothing to cancel.</summary>
    public static string NothingToCancelText => Localized.Of("There was nothing left to cancel.");
    public static string CancelledOneText => Localized.Of("Cancelled 1 Transfer.");
    public static string CancelledManyText(int count) => Localized.Format("Cancelled {0} Transfers.", count);
    public static string CancelAllFailedText(int count) => Localized.Format("Allalin could not cancel {0} of the Transfers. The details are in the log.", count);
    public static string NoFailedMatchText(string term) => Localized.Format("No failed Transfer matches \"{0}\".", term);
    public static string ShowFailedText => Localized.Of("Show failed");
    public static string DismissText => Localized.Of("Dismiss");
    public static string DismissFailureNoticeName => Localized.Of("Dismiss this failure notice");
    public static string DismissMessageName => Localized.Of("Dismiss this message");
    public static string RetryText => Localized.Of("Retry");
    public static string PauseText => Localized.Of("Pause");
    public static string ResumeText => Localized.Of("Resume");
    public static string CancelText => Localized.Of("Cancel");
    public static string ShowFailedHint => Localized.Of("Open the Failed tab");
    public static string DismissFailureNoticeHint => Localized.Of("Stops announcing these failures; they stay in the Failed tab");
    public static string RetryHint => Localized.Of("Queue this Transfer again");
    public static string PauseHint => Localized.Of("Hold this Transfer where it is");
    public static string ResumeHint => Localized.Of("Carry on with this Transfer");
    public static string DismissHint => Localized.Of("Remove this Transfer from the queue");
    public static string ElsewhereNoticeGuidance => Localized.Of("Switch Workspace in the sidebar to retry or dismiss.");
    public static string OutsideTheActiveWorkspaceText => Localized.Of("No Transfers in this Workspace. Others are waiting in another Workspace.");

    private sealed record CancelAllTally(HashSet<Guid> Tried, int Cancelled, int Failed, string? Refusal, int StoppedBatches = 0);
}
