using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Allalin.Core;
using Allalin.Data;

namespace Allalin.UI;

/// <summary>Controls the engine-backed Transfers of desktop and headless clients.</summary>
public sealed partial class TransferEngineQueueController : TransferQueueController, IDisposable
{
    private readonly TransferEngine _engine;
    private readonly TimeProvider _timeProvider;

    /// <summary>The store of settled Transfers, used for history and dismissal. NULL is allowed, so a surface that
    /// keeps no store simply has nothing to replay.</summary>
    private readonly TransferQueueRepository? _history;

    /// <summary>
    /// 0 until Dispose runs, then 1; swapped atomically so a second Dispose does nothing.
    /// </summary>
    private int _disposed;

    /// <param name="timeProvider">Source of "now" for queued items and dismissals. Production callers leave this
    /// NULL and get <see cref="TimeProvider.System"/>.</param>
    public TransferEngineQueueController(
        TransferEngine engine,
        TimeProvider? timeProvider = null,
        TransferQueueRepository? queueRepository = null)
    {
        ArgumentNullException.ThrowIfNull(engine);
        _engine = engine;
        // Every queued item and dismissal reads "now" from this one source, so tests can pin time.
        _timeProvider = timeProvider ?? TimeProvider.System;
        _history = queueRepository;

        // Every engine event goes through Forward, so retired-connection cleanup also runs for
        // Transfers that settle later. Dispose must remove exactly these handlers.
        _engine.TransferQueued += Forward;
        _engine.TransferStarted += Forward;
        _engine.TransferProgressed += Forward;
        _engine.TransferCompleted += Forward;
        _engine.TransferFailed += Forward;
        _engine.TransferCancelled += Forward;
        _engine.TransferConflicted += Forward;
        _engine.TransferRetrying += Forward;
        _engine.TransferStateChanged += Forward;
        _engine.TransfersRestored += ForwardRestored;
    }

    public override event EventHandler<TransferEventArgs>? TransferChanged;

    public override IReadOnlyList<TransferStatus> GetStatuses() => _engine.GetStatuses();

    public override IDisposable Observe(Guid transferId, IProgress<TransferProgress> observer) =>
        _engine.Observe(transferId, observer);

    public override ValueTask<TransferStatus> EnqueueAsync(
        Guid connectionId,
        TransferOperation operation,
        string sourcePath,
        string destPath,
        CancellationToken cancellationToken = default) =>
        EnqueueAsync(connectionId, operation, sourcePath, destPath, expectedRemote: null, cancellationToken);

    public override ValueTask<TransferStatus> EnqueueAsync(
        Guid connectionId,
        TransferOperation operation,
        string sourcePath,
        string destPath,
        RemoteFileExpectation? expectedRemote,
        CancellationToken cancellationToken = default)
    {
        // Checked before the item is created, so nothing is queued for a removed Connection.
        RefuseIfRetired(connectionId);

        TransferQueueItem item = TransferQueueItem.Create(connectionId, sourcePath, destPath, _timeProvider,
                                                          operation, expectedRemote, followUp: null);
        return _engine.EnqueueAsync(TransferRequest.Create(item, operation), cancellationToken);
    }

    public override ValueTask<TransferStatus> EnqueueCopyDownloadAsync(
        Guid sourceConnectionId,
        string sourcePath,
        string stagingPath,
        CopyFollowUp followUp,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(followUp);
        RefuseIfRetired(sourceConnectionId);
        // A copy download is only the first leg; if the destination Connection is already gone,
        // the follow-up could never run.
        RefuseIfRetired(followUp.DestinationConnectionId);

        TransferQueueItem item = TransferQueueItem.Create(sourceConnectionId, sourcePath, stagingPath, _timeProvider,
                                                          TransferOperation.Download, expectedRemote: null, followUp);
        return _engine.EnqueueAsync(TransferRequest.Create(item, TransferOperation.Download), cancellationToken);
    }

    public override bool Pause(Guid transferId) => _engine.Pause(transferId);

    public override bool Resume(Guid transferId) => _engine.Resume(transferId);

    public override bool Cancel(Guid transferId) => _engine.Cancel(transferId);

    public override bool Forget(Guid transferId) => _engine.Forget(transferId);

    /// <summary>Settled Transfers the client finished before, reattached as history. Rows the engine still tracks,
    /// rows without an operation and rows of retired Connections are left out.</summary>
    public override async Task<IReadOnlyList<TransferStatus>> LoadHistoryAsync(
        int maximum,
        CancellationToken cancellationToken = default)
    {
        // With no store there is no history to replay, so the result is always empty.
        if (_history is null)
        {
            return [];
        }

        IReadOnlyList<TransferQueueItem> rows =
            await _history.ListHistoryAsync(maximum, cancellationToken).ConfigureAwait(false);
        // Snapshot of live ids taken after the rows are read; a row the engine still tracks would
        // otherwise show twice.
        HashSet<Guid> live = _engine.GetStatuses().Select(status => status.TransferId).ToHashSet();

        // Rows with no operation are skipped because a Transfer cannot be rebuilt without one.
        return rows.Where(row => row.Operation is { } && !live.Contains(row.Id) && !IsRetired(row.ConnectionId))
                   .Select(StatusFromHistory)
                   .ToList();
    }

    /// <summary>Forgets the given Transfers in the engine and retires their persisted history rows.</summary>
    public override async Task DismissAsync(
        IReadOnlyCollection<Guid> transferIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(transferIds);

        // Forgotten BEFORE the history rows are retired, whether or not the Transfer is known to the engine.
        foreach (Guid id in transferIds)
        {
            // Forget returns false when the engine holds no such Transfer.
            if (!_engine.Forget(id))
            {
                // Not live: tell the engine, so the Transfer the operator removed is not brought back later.
                _engine.RememberRetryAbandoned(id);
            }
        }

        // An empty id list skips the repository call entirely.
        if (_history is not null && transferIds.Count > 0)
        {
            await _history.DismissAsync(transferIds, _timeProvider, cancellationToken).ConfigureAwait(false);
        }
    }

    public override async ValueTask<TransferStatus> RetryAsync(Guid transferId, CancellationToken cancellationToken = default)
    {
        // The engine's own memory first; a Transfer it does not know is retried from the stored history.
        TransferStatus? current = _engine.GetStatus(transferId);
        // Not in the engine's memory: only the stored history can still describe it.
        if (current is null)
        {
            return await RetryFromHistoryAsync(transferId, cancellationToken).ConfigureAwait(false);
        }

        // A running or queued Transfer is refused, never duplicated.
        if (!current.IsFinished)
        {
            throw new TransferQueueUnavailableException(Localization.Localized.Of(
                "That Transfer has not finished yet, so there is nothing to retry."));
        }

        // Checked after the finished test, so an unfinished Transfer reports that reason first.
        RefuseIfRetired(current.ConnectionId);

        // A FAILED Transfer is put back on the queue in place, keeping its id.
        if (current.RuntimeState == TransferRuntimeState.Failed &&
            current.QueueState == TransferState.Failed)
        {
            TransferStatus? requeued;
            try
            {
                requeued = await _engine.RequeueFailedAsync(transferId, true, cancellationToken).ConfigureAwait(false);
            }
            catch (InvalidOperationException)
            {
                // The Transfer left Failed before this call reached the engine — another retry beat this one.
                throw new TransferQueueUnavailableException(AlreadyBackOnTheQueueText);
            }

            // A null result means the engine no longer held it as Failed, which is reported the
            // same as a lost race.
            return requeued ?? throw new TransferQueueUnavailableException(AlreadyBackOnTheQueueText);
        }

        // Everything else is queued again as a fresh Transfer, and the old one is set aside.
        var fresh = TransferQueueItem.Create(connectionId: current.ConnectionId,
                                             sourcePath:   current.SourcePath,
                                             destPath:     current.DestPath,
                                             timeProvider: _timeProvider,
                                             operation:    current.Operation,
                                             expectedRemote: current.ExpectedRemote,
                                             followUp:     null);
        // The fresh Transfer is queued before the old one is set aside, so a failed enqueue leaves
        // the old row in place.
        TransferStatus queued = await _engine.EnqueueAsync(
            TransferRequest.Create(fresh, current.Operation), cancellationToken).ConfigureAwait(false);

        await SetAsideAsync(transferId).ConfigureAwait(false);
        return queued;
    }

    /// <summary>
    /// Retries a Transfer the engine no longer holds, from its stored row: a failed one is brought back and
    /// put on the queue in place, a cancelled or conflicted one is queued again as a fresh Transfer.
    /// </summary>
    private async Task<TransferStatus> RetryFromHistoryAsync(Guid transferId, CancellationToken cancellationToken)
    {
        TransferQueueItem? stored = _history is null
            ? null
            : await _history.FindAsync(transferId, cancellationToken).ConfigureAwait(false);
        if (stored is not { Operation: { } operation } || stored.DismissedAt is not null)
        {
            throw new TransferQueueUnavailableException(NoLongerOnTheQueueText);
        }

        if (!stored.IsFinished)
        {
            throw new TransferQueueUnavailableException(AlreadyBackOnTheQueueText);
        }

        if (stored.State is TransferState.Completed or TransferState.Resolved)
        {
            throw new TransferQueueUnavailableException(NothingToRetryText);
        }

        RefuseIfRetired(stored.ConnectionId);
        if (stored.State == TransferState.Failed)
        {
            _engine.Restore([stored]);
            try
            {
                return await _engine.RequeueFailedAsync(transferId, true, cancellationToken).ConfigureAwait(false)
                       ?? throw new TransferQueueUnavailableException(AlreadyBackOnTheQueueText);
            }
            catch (InvalidOperationException)
            {
                throw new TransferQueueUnavailableException(AlreadyBackOnTheQueueText);
            }
        }

        var fresh = TransferQueueItem.Create(stored.ConnectionId, stored.SourcePath, stored.DestPath, _timeProvider,
                                             operation, stored.ExpectedRemote, followUp: null);
        TransferStatus queued = await _engine.EnqueueAsync(TransferRequest.Create(fresh, operation), cancellationToken)
                                             .ConfigureAwait(false);
        await SetAsideAsync(transferId).ConfigureAwait(false);
        return queued;
    }

    /// <summary>Sets a settled Transfer's old row aside, so a surface that opens LATER does not owe the operator the
    /// same Transfer twice.</summary>
    private async Task SetAsideAsync(Guid supersededId)
    {
        // Runs even with no store, so the superseded Transfer leaves the engine's map either way.
        _engine.Forget(supersededId);

        if (_history is null)
        {
            return;
        }

        // Cleanup only — what the operator asked for is the re-queue that just landed, so a repository failure
        // must not report the Retry as failed.
        try
        {
            // CancellationToken.None: the re-queue has already happened, so cancelling the caller
            // must not leave the old row behind.
            await _history.DismissAsync([supersededId], _timeProvider, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>The message a Retry on a Transfer with nothing left behind it carries.</summary>
    public static string NoLongerOnTheQueueText => Localization.Localized.Of(
        "That Transfer is no longer on the queue, so there is nothing to retry.");

    /// <summary>The message a Retry on a Transfer that finished WITHOUT failing carries.</summary>
    public static string NothingToRetryText => Localization.Localized.Of(
        "That Transfer has not failed, so there is nothing to retry.");

    /// <summary>The message a Retry on a Transfer that has ALREADY been handed back carries.</summary>
    public static string AlreadyBackOnTheQueueText => Localization.Localized.Of(
        "That Transfer has already been put back on the queue, so there is nothing more to retry.");

    /// <summary>Retires the given Connections and forgets their finished Transfers in the engine.</summary>
    public override void RetireConnections(IReadOnlyCollection<Guid> connectionIds)
    {
        // The base marks the ids retired first; IsRetired below depends on that.
        base.RetireConnections(connectionIds);

        // Only finished Transfers are forgotten here; a running one is forgotten once it settles (see Forward).
        foreach (TransferStatus status in _engine.GetStatuses()
                                                 .Where(status => status.IsFinished && IsRetired(status.ConnectionId)))
        {
            _engine.Forget(status.TransferId);
        }
    }

    /// <summary>Waits for the Transfer to finish and returns its final status. A Transfer unknown to the engine
    /// yields null.</summary>
    public override async Task<TransferStatus?> WaitUntilFinishedAsync(
        Guid transferId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The engine throws KeyNotFoundException for an unknown id; that is turned into null
            // below.
            return await _engine.WaitForCompletionAsync(transferId, cancellationToken).ConfigureAwait(false);
        }
        catch (KeyNotFoundException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        // Only the first caller sees 0 and unsubscribes, even under concurrent calls.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _engine.TransferQueued -= Forward;
        _engine.TransferStarted -= Forward;
        _engine.TransferProgressed -= Forward;
        _engine.TransferCompleted -= Forward;
        _engine.TransferFailed -= Forward;
        _engine.TransferCancelled -= Forward;
        _engine.TransferConflicted -= Forward;
        _engine.TransferRetrying -= Forward;
        _engine.TransferStateChanged -= Forward;
        _engine.TransfersRestored -= ForwardRestored;
    }

    private void ForwardRestored(object? sender, IReadOnlyList<TransferStatus> restored) =>
        RaiseTransfersRestored(restored);

    private void Forward(object? sender, TransferEventArgs args)
    {
        // Subscribers are notified before the Transfer is forgotten, so they still see its final
        // state.
        TransferChanged?.Invoke(this, args);

        // A Transfer whose connection was retired has no surface left that could show it: drop it from the
        // engine's map as soon as it settles.
        if (args.Status.IsFinished && IsRetired(args.Status.ConnectionId))
        {
            _engine.Forget(args.Status.TransferId);
        }
    }

    private void RefuseIfRetired(Guid connectionId)
    {
        if (IsRetired(connectionId))
        {
            // Raised as TransferQueueUnavailableException so callers treat it like the other
            // unavailable-queue cases.
            throw new TransferQueueUnavailableException(TransferQueueController.ConnectionRemovedText);
        }
    }
}
