using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Core.Paths;
using Allalin.Data;

namespace Allalin.UI;

/// <summary>
/// Manages only one synchronization per Connection at a time.
/// </summary>
public class SyncRuns
{
    /// <summary>User-facing message shown when a Connection no longer exists.</summary>
    public static string ConnectionGoneText =>
        global::Allalin.UI.Localization.Localized.Of("That Connection is no longer in Allalin, so there was nothing to sync.");

    /// <summary>User-facing message shown for an unexpected synchronization failure.</summary>
    public static string UnexpectedFailureText =>
        global::Allalin.UI.Localization.Localized.Of("Allalin could not finish that sync. Nothing further has been queued. The details are in the log.");

    /// <summary>User-facing message explaining that the Connection's saved sync filters cannot be read or validated.</summary>
    public static string FiltersUnreadableText =>
        global::Allalin.UI.Localization.Localized.Of("The sync filters saved for this connection cannot be read, so nothing was synced. Open Settings, Sync, and save the filters again.");

    /// <summary>User-facing message explaining that Sync is not available under the current plan.</summary>
    public static string SyncNotAvailableText =>
        global::Allalin.UI.Localization.Localized.Of("Sync is not available in this build of Allalin, so nothing was synced.");

    // One sync per Connection at a time is enforced right where Sync runs, not
    // left to whoever calls it.
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _runsByConnection = new();

    private readonly ConnectionRepository _connections;
    private readonly ConnectionProviderFactory _providerFactory;
    private readonly SyncSession _session;
    private readonly TransferQueueController _transfers;
    private readonly ConflictResolutions _conflicts;
    private readonly PendingConflicts _pending;
    private readonly IUiDispatcher _dispatcher;
    private readonly TimeProvider _clock;
    private readonly ILogger<SyncRuns> _logger;
    private readonly IFeatureGate _features;

    // The stored Transfer Queue, read to tell whether another run or an earlier pass has left a
    // Transfer in that queue that still owes the same job. Null where there is no stored queue:
    // then only the Transfers in memory are checked.
    private readonly TransferQueueRepository? _queueRows;
    private readonly SyncBaselineRecorder? _recorder;

    /// <summary>
    /// Creates the component that finds out whether a Connection's synced copy and its
    /// real one have changed, and queues what must be done about each difference.
    /// </summary>
    public SyncRuns(
        ConnectionRepository connections,
        ConnectionProviderFactory providerFactory,
        SyncSession session,
        TransferQueueController transfers,
        ConflictResolutions conflicts,
        PendingConflicts pending,
        IUiDispatcher dispatcher,
        ILogger<SyncRuns> logger,
        TimeProvider? timeProvider = null,
        IFeatureGate? features = null,
        TransferQueueRepository? transferRepository = null,
        SyncBaselineRecorder? baselineRecorder = null)
    {
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(providerFactory);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(transfers);
        ArgumentNullException.ThrowIfNull(conflicts);
        ArgumentNullException.ThrowIfNull(pending);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(logger);

        _connections = connections;
        _providerFactory = providerFactory;
        _session = session;
        _transfers = transfers;
        _conflicts = conflicts;
        _pending = pending;
        _dispatcher = dispatcher;
        _logger = logger;
        _clock = timeProvider ?? TimeProvider.System;
        // A null gate is treated as allow-all so tests and non-DI construction keep working.
        _features = features ?? AllowAllFeatureGate.Instance;
        _queueRows = transferRepository;
        _recorder = baselineRecorder;
    }

    /// <summary>
    /// The synchronization pass this component runs for each Connection.
    /// </summary>
    public SyncSession Session => _session;

    /// <summary>
    /// Builds the user-facing message stating that a Connection has no
    /// local folder configured.
    /// </summary>
    /// <param name="label">The Connection's user-facing label.</param>
    /// <returns>The message.</returns>
    public static string NotSetUpForSyncText(string label)
    {
        return $"\"{label}\" has no local folder to sync with yet. Choose one for it, and Allalin will keep the two in step.";
    }

    /// <summary>
    /// Builds the user-facing message explaining that the Connection's
    /// configured local folder cannot be used.
    /// </summary>
    /// <param name="localFolderPath">The configured local folder path.</param>
    /// <returns>The message.</returns>
    public static string LocalFolderUnusableText(string localFolderPath)
    {
        return $"Allalin could not use \"{localFolderPath}\" as the local folder for this Connection, so nothing was synced.";
    }

    /// <summary>
    /// Builds the user-facing message explaining that the Connection was
    /// skipped because Allalin sees itself as offline.
    /// </summary>
    /// <param name="label">The Connection's user-facing label.</param>
    /// <returns>The message.</returns>
    public static string HeldBecauseOfflineText(string label)
    {
        return $"\"{label}\" was not synced, because this computer appears to be offline. Allalin will try again once it is back on a network.";
    }

    /// <summary>
    /// Builds the closing user-facing message for a sync result.
    /// </summary>
    /// <param name="queued">How many Transfers were put on the Transfer Queue.</param>
    /// <param name="conflicts">How many conflicts still need a person's decision.</param>
    /// <param name="stoppedAtTheLimit">Whether the folder held more items than were followed.</param>
    /// <returns>The message.</returns>
    public static string CompletedText(int queued, int conflicts, bool stoppedAtTheLimit)
    {
        string what = queued switch
        {
            0 => "Nothing needed moving",
            1 => "1 transfer was queued",
            _ => $"{queued} transfers were queued",
        };

        string remainder = conflicts switch
        {
            0 => string.Empty,
            1 => ", and 1 item needs you to decide about it",
            _ => $", and {conflicts} items need you to decide about them",
        };

        string more = stoppedAtTheLimit
            ? " There is more below this folder than Allalin counted, so syncing it may take more than one go."
            : string.Empty;

        return $"{what}{remainder}.{more}";
    }

    /// <summary>
    /// Runs one synchronization for a Connection, weighing its local copy against the
    /// real storage and queueing what must be done about each difference.
    /// </summary>
    /// <param name="connectionId">The Allalin identifier of the Connection.</param>
    /// <param name="cancellationToken">A token that cancels the run.</param>
    /// <returns>What the run did, in words a person is shown as it happens.</returns>
    public virtual async Task<SyncRun> RunAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        if (connectionId == Guid.Empty)
        {
            throw new ArgumentException("Connection id must not be empty.", nameof(connectionId));
        }

        // Only one run per Connection at a time; a second one waits for the first.
        var oneAtATime = _runsByConnection.GetOrAdd(connectionId, _ => new SemaphoreSlim(1, 1));
        // Runs for this Connection queue here in arrival order, so each one starts only after the
        // one before has released the semaphore. A cancellation while waiting throws before the
        // semaphore is taken, so the finally below never releases a slot this call did not get.
        // The semaphore is created once per Connection id and kept for as long as this component
        // lives.
        await oneAtATime.WaitAsync(cancellationToken);

        try
        {
            return await RunOneAtATimeAsync(connectionId, cancellationToken);
        }
        finally
        {
            // The release is in a finally, so a run that throws or is cancelled still lets the
            // next run for the same Connection start instead of blocking it for good.
            oneAtATime.Release();
        }
    }

    /// <summary>
    /// Checks that Sync is licensed before the pass runs: a Connection's files are not
    /// contacted or moved when it is not.
    /// </summary>
    private async Task<SyncRun> RunOneAtATimeAsync(Guid connectionId, CancellationToken cancellationToken)
    {
        var sync = _features.Check(Feature.Sync);
        if (!sync.IsAllowed)
        {
            // The gate's own reason is shown when it gives one. The fixed text is used only when
            // the gate refuses without saying why.
            return SyncRun.Refused(connectionId, sync.Reason ?? SyncNotAvailableText);
        }

        return await RunWhileHoldingTheConnectionAsync(connectionId, cancellationToken);
    }

    private async Task<SyncRun> RunWhileHoldingTheConnectionAsync(Guid connectionId, CancellationToken cancellationToken)
    {
        var connection = await _connections.FindConnectionAsync(connectionId, cancellationToken);
        if (connection is null)
        {
            return SyncRun.Refused(connectionId, ConnectionGoneText);
        }

        var label = LabelFor(connection);
        var localFolder = connection.LocalFolderPath;
        // The local folder is checked before the filters and before any provider is opened, so a
        // Connection without a folder never contacts its storage.
        if (localFolder is null)
        {
            return SyncRun.Refused(connectionId, NotSetUpForSyncText(label));
        }

        // Read before anything is queued: what the person saved for this Connection. Unreadable
        // stops the run here, or the walk below would work with nothing excluded.
        if (!connection.TryReadSyncFilters(out var filterSettings, out var filterProblem))
        {
            _logger.LogWarning("Connection {ConnectionId} was not synced, because its sync filters could not be read: {Problem}", connectionId, filterProblem);
            return SyncRun.Refused(connectionId, FiltersUnreadableText);
        }

        var filter = SyncFilter.For(filterSettings);

        // This creates the folder when it is missing, so a folder removed since the last run is
        // made again as an empty one, and the pass then weighs it against the remote copy.
        if (!TryMakeSureTheLocalFolderIsThere(localFolder, connectionId))
        {
            return SyncRun.Refused(connectionId, LocalFolderUnusableText(localFolder));
        }

        try
        {
            // Inside the try: the wait for the recorder's writes observes the supplied
            // token, so a cancellation there is reported as the same cancellation a
            // cancelled pass would be, not as a generic unexpected failure.
            if (_recorder is not null)
            {
                await _recorder.WritesInFlight.WaitAsync(cancellationToken);
            }

            return await RunOverAsync(connection, label, localFolder, filter, filterSettings, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into a Failed result, so the caller sees
            // it as a cancellation and not as a sync that broke.
            throw;
        }
        catch (ProviderUnavailableException exception)
        {
            _logger.LogWarning(exception, "Connection {ConnectionId} could not be opened, so it was not synced", connectionId);
            // A provider that cannot be opened counts as a refusal, not a failure, and the
            // exception's own message is what the person is shown.
            return SyncRun.Refused(connectionId, exception.Message);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Connection {ConnectionId} could not be synced", connectionId);
            // Any other failure is logged in full but reported only as the fixed text, so no
            // exception detail reaches the person.
            return SyncRun.Failed(connectionId, UnexpectedFailureText);
        }
    }

    private async Task<SyncRun> RunOverAsync(Connection connection, string label, string localFolder, SyncFilter filter, SyncFilterSettings settings, CancellationToken cancellationToken)
    {
        await using var opened = await _providerFactory.ConnectAsync(
            new ActiveConnection(connection.Id, connection.ProviderType, connection.RootPath, label),
            cancellationToken);

        // The queue is read before the walk as well as after it, in QueueWhatIsOwedAsync. A
        // Transfer that finishes during the walk and leaves the queue is therefore still counted
        // as owed, and its work is not queued a second time in this pass.
        var owedBeforeTheWalk = await RemotePathsAlreadyOnTheQueueAsync(connection.Id, cancellationToken);
        var outstandingBeforeTheWalk = await OutstandingTransfersOfAsync(connection.Id, cancellationToken);

        var plan = await _session.RunAsync(connection, opened.Provider, localFolder, filter, settings, cancellationToken);
        // When the pass did not run, nothing is queued, no renames are followed and no conflicts
        // are settled or asked.
        if (!plan.Ran)
        {
            _logger.LogInformation("Connection {ConnectionId} was not synced, because this computer is offline", connection.Id);
            return SyncRun.HeldBecauseOffline(connection.Id, HeldBecauseOfflineText(label));
        }

        // Queueing comes first, so the rename step below reads the queue again and sees the
        // Transfers this pass just added, and leaves alone any rename they touch.
        var queued = await QueueWhatIsOwedAsync(connection.Id, connection.RootPath, localFolder, filter, plan, owedBeforeTheWalk, outstandingBeforeTheWalk, cancellationToken);
        // The rename is followed before the rules get a word in: a conflict this
        // folder's rule settles is decided on the copy being moved here too, so the
        // rename has to have happened.
        var moved = await FollowRemoteRenamesAsync(connection.Id, localFolder, plan, outstandingBeforeTheWalk, cancellationToken);
        // The rule is applied before anything is asked, and the paths it settles are passed on, so
        // nobody is asked about a conflict the rule has already decided.
        var settled = await SettleWhatTheRulesSettleAsync(connection.Id, label, plan, settings.Conflicts, cancellationToken);
        var asked = PutTheUndecidedToSomebody(connection.Id, label, plan, settled);
        // Remote versions are adopted only after queueing, renames and conflicts have all been
        // handled. A failure in any step before this leaves the recorder untouched for this pass.
        if (_recorder is not null && plan.RemoteVersionsToAdopt.Count > 0)
        {
            await _recorder.AdoptRemoteVersionsAsync(connection.Id, plan.RemoteVersionsToAdopt);
        }

        _logger.LogInformation(
            "Connection {ConnectionId} synced: {Examined} items weighed, {Queued} transfers queued, {Moved} renames followed on this computer, {Settled} conflicts settled by the connection's rule, {Conflicts} left for somebody to decide",
            connection.Id, plan.ItemsExamined.Count, queued.Count, moved, settled.Count, asked);

        return SyncRun.Completed(connection.Id, plan, queued, asked, CompletedText(queued.Count, asked, plan.StoppedAtTheItemLimit));
    }

    private async Task<IReadOnlyList<Guid>> QueueWhatIsOwedAsync(Guid connectionId, string rootPath, string localFolder, SyncFilter filter, SyncSessionResult plan, HashSet<string> owedBeforeTheWalk, OutstandingTransfers outstandingBeforeTheWalk, CancellationToken cancellationToken)
    {
        var queued = new List<Guid>();

        // A manual Transfer can be queued while this pass walks the storage; its remote
        // end is read again here, so nothing it already covers is queued twice.
        var alreadyOwed = await RemotePathsAlreadyOnTheQueueAsync(connectionId, cancellationToken);

        // The Transfers still owed that touch either end of an operation, read again after
        // the walk and joined with what was owed before it.
        var outstanding = await OutstandingTransfersOfAsync(connectionId, cancellationToken);
        // Both sets are unions of the reads before and after the walk. A Transfer counts as owed
        // if either read saw it.
        alreadyOwed.UnionWith(owedBeforeTheWalk);
        outstanding.UnionWith(outstandingBeforeTheWalk);

        foreach (var operation in plan.Operations)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var queueAs = QueueableAs(operation);
            if (queueAs is not { } operationKind)
            {
                // Operations that are not Transfers move nothing.
                continue;
            }

            // The filter is checked before the duplicate check. A filtered-out path is therefore
            // never added to alreadyOwed, and it cannot stop a later operation on the same path.
            if (IsFilteredOut(filter, rootPath, operation.RemotePath))
            {
                // The sync filter limits what this device holds, so nothing it leaves out is moved.
                _logger.LogWarning("{RemotePath} of connection {ConnectionId} was not queued, because the connection's sync filter leaves it out", operation.RemotePath, connectionId);
                continue;
            }

            // An operation whose remote end, or whose source remote end, is already owed by a
            // Transfer on the queue is not queued twice.
            if (!(alreadyOwed.Add(ConflictKey.Normalize(operation.RemotePath))
                  && (operation.SourceRemotePath is null || alreadyOwed.Add(ConflictKey.Normalize(operation.SourceRemotePath)))))
            {
                _logger.LogInformation("{RemotePath} of connection {ConnectionId} was not queued again, because a Transfer of it is already on the queue", operation.RemotePath, connectionId);
                continue;
            }

            // There is no local file to check or guard for an operation that only
            // deletes a remote one, so its remote copy has to be checked instead — against
            // what that copy reported when this pass looked at it: the deletion is applied
            // only if its size and modified time still match.
            RemoteFileExpectation? deleteGuard = null;
            if (queueAs == TransferOperation.DeleteRemote)
            {
                // A remote copy that has vanished also gives null here, so a deletion of a copy
                // this pass did not see is not queued.
                deleteGuard = ExpectationOf(operation);
                if (deleteGuard is null)
                {
                    _logger.LogWarning("{RemotePath} of connection {ConnectionId} was not queued for deletion, because the remote copy reported neither a size nor a modified time to check it against first", operation.RemotePath, connectionId);
                    continue;
                }
            }

            // A question still open about this path is somebody's to decide, and the
            // answer may be to keep what is there: it must not be queued away before
            // they have been told.
            if (_pending.IsAwaitingDecision(connectionId, operation.RemotePath)
                || (operation.SourceRemotePath is not null && _pending.IsAwaitingDecision(connectionId, operation.SourceRemotePath)))
            {
                _logger.LogInformation("{RemotePath} of connection {ConnectionId} was left alone, because somebody is still deciding about a conflict on it", operation.RemotePath, connectionId);
                continue;
            }

            // The local end of every Transfer that has one must lie safely inside the folder
            // being synced. A deletion has none.
            if (queueAs != TransferOperation.DeleteRemote && !SyncLocalPaths.IsSafelyInside(localFolder, operation.LocalPath))
            {
                _logger.LogWarning("{RemotePath} of connection {ConnectionId} was not queued, because the file it would touch on this computer is not safely inside the folder being synced", operation.RemotePath, connectionId);
                continue;
            }

            // A Transfer already queued, running or waiting to be retried that touches either
            // end of this operation is not queued over.
            if (outstanding.Touches(operation.RemotePath, operation.LocalPath)
                || (operation.SourceRemotePath is not null
                    && outstanding.Touches(operation.SourceRemotePath, operation.SourceLocalPath ?? operation.LocalPath)))
            {
                _logger.LogInformation("{RemotePath} of connection {ConnectionId} was not queued again, because a Transfer touching it is already queued, running or waiting to be retried", operation.RemotePath, connectionId);
                continue;
            }

            try
            {
                var (source, destination) = SourceThenDestinationOf(operation, queueAs.Value);
                // Only DeleteRemote operations carry a guard; every other kind is queued with
                // null.
                var status = await _transfers.EnqueueAsync(connectionId, queueAs.Value, source, destination, deleteGuard, cancellationToken);
                queued.Add(status.TransferId);

                // The new Transfer is added to outstanding straight away, so a later operation in
                // this same loop that touches either end is skipped.
                outstanding.Add(queueAs.Value, source, destination);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "{RemotePath} of connection {ConnectionId} could not be put on the Transfer Queue", operation.RemotePath, connectionId);
            }
        }

        return queued;
    }

    /// <summary>
    /// Whether the Connection's sync filter leaves a file out. The walk has already cut off a
    /// folder it leaves out; this answers for an item it followed into.
    /// </summary>
    internal static bool IsFilteredOut(SyncFilter filter, string rootPath, string remotePath) =>
        filter.ExcludesFile(SyncSession.RelativeTo(
            CachedStorageItemStore.NormalizeFolderPath(rootPath),
            CachedStorageItemStore.NormalizeItemPath(remotePath)));

    /// <summary>
    /// What the remote copy is known to be the last time this pass looked at it, to be checked
    /// again when the deletion it was the basis for is eventually applied; null when the copy
    /// does not exist or reported neither its size nor its modified time.
    /// </summary>
    internal static RemoteFileExpectation? ExpectationOf(PendingSyncOperation operation)
    {
        var state = operation.Finding.RemoteState;
        // TryCreate is handed whatever the state holds. The null case in QueueWhatIsOwedAsync is
        // what keeps a deletion with nothing to compare against off the queue.
        return state.Exists ? RemoteFileExpectation.TryCreate(state.Size, state.ModifiedAt) : null;
    }

    /// <summary>
    /// The normalized remote path of every Transfer of this Connection already on the
    /// Transfer Queue and still owed: in the Transfers running now, and in the stored queue —
    /// together with both ends of a move, which are owed by the same transfer.
    /// </summary>
    private async Task<HashSet<string>> RemotePathsAlreadyOnTheQueueAsync(Guid connectionId, CancellationToken cancellationToken)
    {
        // Ordinal comparison: the paths are already normalized, so no culture or case folding is
        // applied on top of that.
        var owed = new HashSet<string>(StringComparer.Ordinal);

        foreach (var status in _transfers.GetStatuses())
        {
            if (status.ConnectionId == connectionId && StillOwes(status))
            {
                AddRemoteEnds(owed, status.Operation, status.SourcePath, status.DestPath);
            }
        }

        if (_queueRows is null)
        {
            return owed;
        }

        try
        {
            // Pending and Running rows still owe their work, and a Waiting one does while it is
            // to be retried. Finished rows stay on the queue for history and say nothing.
            foreach (var state in new[] { TransferState.Queued, TransferState.Active, TransferState.Failed })
            {
                foreach (var row in await _queueRows.ListAsync(state, connectionId, cancellationToken))
                {
                    if (row.State != TransferState.Failed || row.IsWaitingToBeRetried)
                    {
                        AddRemoteEnds(owed, row.Operation, row.SourcePath, row.DestPath);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Without the stored queue only the Transfers in memory are known about; a duplicate
            // job is annoying, but the alternative is a pass that cannot sync.
            _logger.LogWarning(exception, "The stored Transfer Queue of connection {ConnectionId} could not be read, so only the Transfers running now were checked for work already queued", connectionId);
        }

        return owed;
    }

    /// <summary>
    /// Whether a Transfer running now still owes its work, whether it is still
    /// running or is an earlier failure waiting to be retried; a Transfer that finished, and one
    /// that failed and will not be tried again, owe nothing.
    /// </summary>
    internal static bool StillOwes(TransferStatus status) => !status.IsFinished || status.IsWaitingToBeRetried;

    /// <summary>
    /// The remote path or paths a Transfer brings or takes, so a queued move or delete is not
    /// queued a second time; a row whose operation could not be read adds nothing.
    /// </summary>
    private static void AddRemoteEnds(HashSet<string> owed, TransferOperation? operation, string? sourcePath, string? destPath)
    {
        // A null operation or an unlisted kind matches no case and adds nothing. A null path is
        // still passed to Normalize.
        switch (operation)
        {
            case TransferOperation.Download or TransferOperation.DeleteRemote:
                owed.Add(ConflictKey.Normalize(sourcePath));
                break;

            case TransferOperation.Upload or TransferOperation.Copy:
                // The remote end of these is the path they name as their destination.
                owed.Add(ConflictKey.Normalize(destPath));
                break;

            case TransferOperation.Move:
                // Both ends of a remote move are owed by one transfer.
                owed.Add(ConflictKey.Normalize(sourcePath));
                owed.Add(ConflictKey.Normalize(destPath));
                break;
        }
    }

    /// <summary>
    /// Every Transfer already on the queue that still touches either end of a Transfer this pass
    /// is about to put there, among the Transfers running now and in the stored queue both.
    /// </summary>
    private async Task<OutstandingTransfers> OutstandingTransfersOfAsync(Guid connectionId, CancellationToken cancellationToken)
    {
        var outstanding = new OutstandingTransfers();

        foreach (var status in _transfers.GetStatuses())
        {
            if (status.ConnectionId == connectionId && OutstandingTransfers.IsOutstanding(status))
            {
                outstanding.Add(status.Operation, status.SourcePath, status.DestPath);
            }
        }

        if (_queueRows is null)
        {
            return outstanding;
        }

        // Unlike RemotePathsAlreadyOnTheQueueAsync, a failed read here is not caught, so it fails
        // the whole run through the catch in RunWhileHoldingTheConnectionAsync.
        foreach (var row in await _queueRows.ListOutstandingAsync(connectionId, cancellationToken))
        {
            if (row.Operation is { } operation)
            {
                outstanding.Add(operation, row.SourcePath, row.DestPath);
            }
            else
            {
                // The row's operation could not be read, so it is counted as a move, an upload
                // and a download alike: that only skips more, and never queues over it.
                outstanding.Add(TransferOperation.Move, row.SourcePath, row.DestPath);
                outstanding.Add(TransferOperation.Upload, row.SourcePath, row.DestPath);
                outstanding.Add(TransferOperation.Download, row.SourcePath, row.DestPath);
            }
        }

        return outstanding;
    }

    /// <summary>
    /// The kind of Transfer a weighed operation is carried out as, or null when
    /// the item needs nothing moved at all.
    /// </summary>
    internal static TransferOperation? QueueableAs(PendingSyncOperation operation) => operation.Kind switch
    {
        SyncOperationKind.Download => TransferOperation.Download,
        SyncOperationKind.Upload => TransferOperation.Upload,
        SyncOperationKind.DeleteRemote => TransferOperation.DeleteRemote,
        SyncOperationKind.MoveRemote => TransferOperation.Move,
        _ => null,
    };

    /// <summary>
    /// Which end of an operation is where it is coming from and which is where it is going,
    /// as the Transfer row and the stored queue both count them.
    ///
    /// An upload-like Transfer goes from the local path to the remote one, a Move goes from
    /// the remote path the storage is letting go of to the one it is taking, and every other
    /// kind goes from the remote path to the local one.
    /// </summary>
    internal static (string Source, string Destination) SourceThenDestinationOf(
        PendingSyncOperation operation, TransferOperation queueAs) => queueAs switch
    {
        TransferOperation.Upload => (operation.LocalPath, operation.RemotePath),
        TransferOperation.Move => (operation.SourceRemotePath!, operation.RemotePath),
        _ => (operation.RemotePath, operation.LocalPath),
    };

    /// <summary>
    /// Follows a rename the Connection's storage has had since the last pass, on
    /// this device: the file under where it used to be is moved to the path the
    /// storage now names.
    ///
    /// Only a rename whose local file is still exactly as the pass saw it, that nobody
    /// is still deciding a conflict about, and that no Transfer still owed touches at
    /// either end, is followed. A rename whose local file is gone, has changed, or whose
    /// new place is already taken is left alone.
    /// </summary>
    private async Task<int> FollowRemoteRenamesAsync(Guid connectionId, string localFolder, SyncSessionResult plan, OutstandingTransfers outstandingBeforeTheWalk, CancellationToken cancellationToken)
    {
        // With no recorder there is nowhere to record a local move, so no rename is followed at
        // all. The remote renames are then picked up only through the plan's other operations.
        if (_recorder is null)
        {
            return 0;
        }

        // Read again, since the queueing before this may have added Transfers.
        var outstanding = await OutstandingTransfersOfAsync(connectionId, cancellationToken);
        // Including the pre-walk read means a Transfer that finished mid-walk still holds back a
        // rename touching its paths for this pass.
        outstanding.UnionWith(outstandingBeforeTheWalk);

        var moved = 0;
        foreach (var operation in plan.Operations)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (operation.Kind != SyncOperationKind.MoveLocal
                || operation.SourceRemotePath is not { } fromRemote
                || operation.SourceLocalPath is not { } fromLocal
                || outstanding.Touches(fromRemote, fromLocal)
                || outstanding.Touches(operation.RemotePath, operation.LocalPath))
            {
                continue;
            }

            if (_pending.IsAwaitingDecision(connectionId, fromRemote)
                || _pending.IsAwaitingDecision(connectionId, operation.RemotePath))
            {
                continue;
            }

            if (TryFollowARemoteRename(localFolder, fromLocal, operation, connectionId))
            {
                // The move is recorded only after the file has really been moved. A rename that
                // was skipped or failed leaves the recorder unchanged, so it can be followed on a
                // later pass.
                await _recorder.RecordLocalMoveAsync(connectionId, fromRemote, operation.RemotePath, operation.Finding.RemoteState);
                moved++;
            }
        }

        return moved;
    }

    internal bool TryFollowARemoteRename(string localFolder, string fromLocal, PendingSyncOperation operation, Guid connectionId)
    {
        try
        {
            // Both ends must lie inside the synced folder. The destination must be free as either
            // a file or a folder. The source must still exist with the size and modified time the
            // pass recorded, so a file edited since the pass is never moved out from under the
            // person.
            if (!SyncLocalPaths.IsSafelyInside(localFolder, fromLocal)
                || !SyncLocalPaths.IsSafelyInside(localFolder, operation.LocalPath)
                || File.Exists(operation.LocalPath)
                || Directory.Exists(operation.LocalPath)
                || operation.SourceFinding is not { } sourceFinding
                || !IsStillAsItWas(fromLocal, sourceFinding.LocalState))
            {
                _logger.LogInformation("{RemotePath} of connection {ConnectionId} was renamed on the remote, but the copy on this computer was not renamed to follow it, because one end has changed since the pass looked", operation.RemotePath, connectionId);
                return false;
            }

            // The new parent folder may not exist yet on this computer; CreateDirectory does
            // nothing when it does.
            Directory.CreateDirectory(Path.GetDirectoryName(operation.LocalPath)!);
            // overwrite false makes File.Move throw if something appears at the destination after
            // the checks above. That exception is caught below, and the existing file is not
            // replaced.
            File.Move(fromLocal, operation.LocalPath, overwrite: false);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            _logger.LogWarning(exception, "{RemotePath} of connection {ConnectionId} was renamed on the remote, but the copy on this computer could not be renamed to follow it", operation.RemotePath, connectionId);
            return false;
        }
    }

    private static bool IsStillAsItWas(string localPath, SyncFileState before)
    {
        var now = SyncFileState.FromFile(localPath);
        // Exact equality of size and modified time is required. A change in either one, even by a
        // second, means the file is left alone.
        return now.Exists && now.Size == before.Size && now.ModifiedAt == before.ModifiedAt;
    }

    /// <summary>
    /// How far apart the two copies' modified times must be before one of them counts as
    /// newer. Internal so the rule's boundary is reachable from tests.
    /// </summary>
    internal static readonly TimeSpan NewerByAtLeast = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The Connection's saved conflict rule applied to one weighed conflict, or nothing when that
    /// rule leaves the conflict to whoever is at the Computer. Pure, so what each rule decides,
    /// and when it steps aside, is checked without opening two provider connections.
    /// </summary>
    internal static ConflictResolutionChoice? ChoiceUnder(SyncConflictPolicy policy, ConflictDetectionResult finding)
    {
        // Only the two unsynced both-changed verdicts go through a rule. Every other kind of
        // conflict is always put to a person.
        if (finding.Verdict is not (ConflictVerdict.Conflict or ConflictVerdict.DivergedWithoutBaseline))
        {
            return null;
        }

        var local = finding.LocalState;
        var remote = finding.RemoteState;

        return policy switch
        {
            // "Prefer this one": that side's copy is what every device keeps, and the
            // other side's is replaced — whether or not it was newer. When the preferred
            // side's copy has gone, the rule steps aside and the conflict is put to a person.
            SyncConflictPolicy.KeepLocal => local.Exists ? ConflictResolutionChoice.KeepLocal : null,
            SyncConflictPolicy.KeepRemote => remote.Exists ? ConflictResolutionChoice.KeepRemote : null,

            // Both copies are kept under a new name on each side — the one neither side
            // loses.
            SyncConflictPolicy.KeepBoth => local.Exists && remote.Exists ? ConflictResolutionChoice.KeepBoth : null,

            // Only when the two copies' modified times clearly differ; when they are inside
            // the threshold, or either one has no time at all, the conflict is put to a person.
            SyncConflictPolicy.KeepNewer when local.Exists && remote.Exists
                && local.ModifiedAt is { } localModified && remote.ModifiedAt is { } remoteModified
                && (localModified - remoteModified).Duration() > NewerByAtLeast =>
                localModified > remoteModified ? ConflictResolutionChoice.KeepLocal : ConflictResolutionChoice.KeepRemote,

            _ => null,
        };
    }

    /// <summary>
    /// Applies the Connection's saved conflict rule to every conflict this pass weighed, before
    /// anything is asked about one.
    /// </summary>
    private async Task<HashSet<string>> SettleWhatTheRulesSettleAsync(Guid connectionId, string label, SyncSessionResult plan, SyncConflictPolicy policy, CancellationToken cancellationToken)
    {
        var settled = new HashSet<string>(StringComparer.Ordinal);
        // Under Unspecified or Ask the settled set comes back empty, so every KeepBoth conflict
        // goes on to be asked.
        if (policy is SyncConflictPolicy.Unknown or SyncConflictPolicy.Ask)
        {
            return settled;
        }

        foreach (var operation in plan.Operations)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (operation.Kind != SyncOperationKind.Conflict)
            {
                continue;
            }

            if (ChoiceUnder(policy, operation.Finding) is not { } choice)
            {
                continue;
            }

            // A question already open is left to the person, even when the rule could decide it.
            if (_pending.IsAwaitingDecision(connectionId, operation.RemotePath))
            {
                continue;
            }

            try
            {
                var details = ConflictDetails.Create(connectionId, operation.RemotePath, operation.Finding, _clock.GetUtcNow(), operation.LocalPath, label);
                var outcome = await _conflicts.ApplyAsync(details, choice, cancellationToken);
                // A path counts as settled only if the choice was really applied. One that was not
                // applied, or that threw, is asked about in the next step.
                if (outcome.Applied)
                {
                    // The settled set holds raw remote paths, not normalized ones, and
                    // PutTheUndecidedToSomebody compares them the same way.
                    settled.Add(operation.RemotePath);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "The conflict on {RemotePath} of connection {ConnectionId} could not be settled by the connection's rule, so it is put to a person instead", operation.RemotePath, connectionId);
            }
        }

        return settled;
    }

    private int PutTheUndecidedToSomebody(Guid connectionId, string label, SyncSessionResult plan, IReadOnlySet<string> settled)
    {
        var asked = 0;

        foreach (var operation in plan.Operations)
        {
            // There is no cancellation check in this loop. It only posts questions, and it is
            // counted the same whether or not the run was cancelled.
            if (operation.Kind != SyncOperationKind.Conflict || settled.Contains(operation.RemotePath))
            {
                continue;
            }

            // Already standing there waiting to be answered — from this pass or one a
            // moment ago: asking the same question twice would either stack up two of
            // them or make somebody answer the same thing again.
            if (_pending.IsAwaitingDecision(connectionId, operation.RemotePath))
            {
                continue;
            }

            ConflictDetails details;
            try
            {
                details = ConflictDetails.Create(connectionId, operation.RemotePath, operation.Finding, _clock.GetUtcNow(), operation.LocalPath, label);
            }
            catch (ArgumentException exception)
            {
                _logger.LogWarning(exception, "{RemotePath} of connection {ConnectionId} was planned as something to decide about, but a conflict could not be put together for it", operation.RemotePath, connectionId);
                continue;
            }

            // The count goes up when the question is posted, not when it is shown, so a question
            // that later fails to open is still counted as asked.
            Ask(details);
            asked++;
        }

        return asked;
    }

    private void Ask(ConflictDetails details)
    {
        // The question is started on the UI dispatcher and not awaited. The run finishes without
        // waiting for any answer, and AskAsync catches its own exceptions, since nothing observes
        // that task.
        _dispatcher.Post(() => { _ = AskAsync(details); });
    }

    private async Task AskAsync(ConflictDetails details)
    {
        try
        {
            // CancellationToken.None lets the question outlive the run that raised it, so
            // cancelling the sync does not withdraw a question already posted.
            await _conflicts.ResolveAsync(details, CancellationToken.None);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The conflict on {Path} of connection {ConnectionId} could not be put to anybody", details.Path, details.ConnectionId);
        }
    }

    private bool TryMakeSureTheLocalFolderIsThere(string localFolder, Guid connectionId)
    {
        // The local folder is created when it is missing, so the pass has somewhere to sync into.
        try
        {
            // A path that already exists as a folder succeeds here; one that exists as a file
            // throws an IOException, which is caught and leads to a refusal.
            Directory.CreateDirectory(localFolder);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            _logger.LogWarning(exception, "The local folder of connection {ConnectionId} could not be used, so it was not synced", connectionId);
            return false;
        }
    }

    private static string LabelFor(Connection connection) => ConnectionName.LabelFor(connection);
}
