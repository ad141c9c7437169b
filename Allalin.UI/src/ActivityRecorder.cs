/*
 * Turns transfer-queue and sync events into activity log entries. The constructor subscribes to
 * whichever of the transfer queue, sync session and conflict resolutions it is given, and Dispose
 * unsubscribes them. Every handler checks the disposed flag under _lock, so events that arrive
 * late are dropped. RecordTransfer ignores unfinished states except to forget the transfer. It
 * records a finished one only when its (state, will-retry) pair differs from the last pair
 * recorded for that id, then picks kind, outcome and wording from the operation and state.
 * Conflict events are recorded straight away as SyncConflict entries.
 */
using System.Globalization;
using Allalin.Core;
using Allalin.Data;

namespace Allalin.UI;

/// <summary>
/// Keeps the activity log complete, whichever surface did the work.
///
/// The log is driven from the transfer queue's and the sync session's events: every
/// transfer that reaches a terminal state is recorded once per observed change, and
/// detected and resolved conflicts are recorded as they happen.
/// </summary>
public sealed class ActivityRecorder : IDisposable
{
    /// <summary>
    /// Cap on _recorded. Once it is reached, the whole dictionary is cleared before the next insert
    /// rather than single entries being evicted. A transfer seen before the clear is therefore
    /// recorded again if it reports the same terminal state afterwards.
    /// </summary>
    private const int MostTransfersRemembered = 4096;

    private readonly ActivityLog _log;
    private readonly TransferQueueController? _transfers;
    private readonly SyncSession? _sync;
    private readonly ConflictResolutions? _conflicts;
    private bool _disposed;

    private readonly object _lock = new();
    /// <summary>
    /// Last recorded (state, will-retry) pair per transfer id, guarded by _lock together with
    /// _disposed. A failure that switches between will-retry and final differs here, so it is
    /// recorded again.
    /// </summary>
    private readonly Dictionary<Guid, (TransferRuntimeState State, bool WillRetry)> _recorded = [];

    /// <summary>
    /// All three sources are optional, and only the ones given are subscribed. Each source holds a
    /// delegate to this instance, so Dispose is what detaches it.
    /// </summary>
    public ActivityRecorder(
        ActivityLog log,
        TransferQueueController? transfers = null,
        SyncSession? sync = null,
        ConflictResolutions? conflicts = null)
    {
        ArgumentNullException.ThrowIfNull(log);
        _log = log;
        _transfers = transfers;
        _sync = sync;
        _conflicts = conflicts;

        if (_transfers is not null)
        {
            _transfers.TransferChanged += OnTransferChanged;
        }

        if (_sync is not null)
        {
            _sync.ConflictDetected += OnConflictDetected;
        }

        if (_conflicts is not null)
        {
            _conflicts.ConflictResolved += OnConflictResolved;
            _conflicts.ResolutionNotApplied += OnResolutionNotApplied;
        }
    }

    /// <summary>
    /// The path recorded for the transfer: the destination for uploads and local
    /// deletions, the source for everything else.
    /// </summary>
    public static string RemotePathOf(TransferStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        // Example: a DeleteLocal yields DestPath and a Download yields SourcePath.
        return status.Operation is TransferOperation.Upload or TransferOperation.DeleteLocal
            ? status.DestPath
            : status.SourcePath;
    }

    /// <summary>
    /// Any operation not listed here falls back to TransferError.
    /// </summary>
    public static ActivityKind KindOf(TransferOperation operation) => operation switch
    {
        TransferOperation.Upload => ActivityKind.Upload,
        TransferOperation.Download => ActivityKind.Download,
        TransferOperation.Move => ActivityKind.Move,
        TransferOperation.Copy => ActivityKind.Copy,
        TransferOperation.DeleteRemote or TransferOperation.DeleteLocal => ActivityKind.Deletion,
        _ => ActivityKind.TransferError,
    };

    /// <summary>
    /// The category of a transfer's failure. Failed uploads and downloads are transfer
    /// errors; moves, copies and deletions keep their own kind.
    /// </summary>
    public static ActivityKind FailureKindOf(TransferOperation operation) => operation switch
    {
        TransferOperation.Move => ActivityKind.Move,
        TransferOperation.Copy => ActivityKind.Copy,
        TransferOperation.DeleteRemote or TransferOperation.DeleteLocal => ActivityKind.Deletion,
        _ => ActivityKind.TransferError,
    };

    /// <summary>
    /// Gives the subject of the log sentences; an operation not listed reads as "Transfer".
    /// </summary>
    public static string VerbOf(TransferOperation operation) => operation switch
    {
        TransferOperation.Upload => "Upload",
        TransferOperation.Download => "Download",
        TransferOperation.Move => "Move",
        TransferOperation.Copy => "Copy",
        TransferOperation.DeleteRemote => "Deletion of the remote copy",
        TransferOperation.DeleteLocal => "Deletion of the local copy",
        _ => "Transfer",
    };

    public void Dispose()
    {
        // The flag is set under the same lock the handlers read it with, so any handler that
        // checks after this point records nothing. A second Dispose returns here and does not
        // unsubscribe twice.
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
        }

        if (_transfers is not null)
        {
            _transfers.TransferChanged -= OnTransferChanged;
        }

        if (_sync is not null)
        {
            _sync.ConflictDetected -= OnConflictDetected;
        }

        if (_conflicts is not null)
        {
            _conflicts.ConflictResolved -= OnConflictResolved;
            _conflicts.ResolutionNotApplied -= OnResolutionNotApplied;
        }
    }

    private void OnTransferChanged(object? sender, TransferEventArgs args) => RecordTransfer(args.Status);

    /// <summary>Records one terminal transfer state, exactly once per observed change.</summary>
    internal void RecordTransfer(TransferStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);

        if (!status.IsFinished)
        {
            // A retry restarts the transfer, so its next terminal state is new
            // information even when the text of a failure is unchanged.
            lock (_lock)
            {
                _recorded.Remove(status.TransferId);
            }
            return;
        }

        var willRetry = status.IsWaitingToBeRetried;
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            // The same state and the same retry flag as last time mean the event carries nothing
            // new. A second Completed event for the same id is one example.
            if (_recorded.TryGetValue(status.TransferId, out var previous)
                && previous.State == status.RuntimeState && previous.WillRetry == willRetry)
            {
                return;
            }

            if (_recorded.Count >= MostTransfersRemembered)
            {
                _recorded.Clear();
            }
            _recorded[status.TransferId] = (status.RuntimeState, willRetry);
        }

        // The log calls below run outside the lock, so this class does not serialize calls to
        // _log.Record.
        var remotePath = RemotePathOf(status);
        var verb = VerbOf(status.Operation);

        // A finished state that matches no arm is still stored in _recorded, but it produces no
        // entry.
        switch (status.RuntimeState)
        {
            case TransferRuntimeState.Completed:
                _log.Record(
                    KindOf(status.Operation),
                    ActivityOutcome.Success,
                    status.Operation is TransferOperation.Move or TransferOperation.DeleteRemote or TransferOperation.DeleteLocal
                        ? $"{verb} completed."
                        : $"{verb} completed ({status.BytesTransferred.ToString("N0", CultureInfo.InvariantCulture)} bytes).",
                    status.ConnectionId,
                    subject: remotePath);
                break;

            // This arm must stay before the plain Failed arm, because switch arms are tested in
            // order and the plain arm would otherwise take every failure. It relies on
            // NextAttemptAt being set whenever IsWaitingToBeRetried is true, since .Value throws
            // on null.
            case TransferRuntimeState.Failed when willRetry:
                // A failure the queue will retry is recorded as a warning, with the time
                // of the next attempt.
                _log.Record(
                    FailureKindOf(status.Operation),
                    ActivityOutcome.Warning,
                    $"{verb} failed after {status.AttemptsSpent} attempt(s) and will be tried again at "
                        + $"{status.NextAttemptAt!.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} UTC"
                        + Reason(status),
                    status.ConnectionId,
                    subject: remotePath);
                break;

            case TransferRuntimeState.Failed:
                _log.Record(
                    FailureKindOf(status.Operation),
                    ActivityOutcome.Failure,
                    verb + " failed" + Reason(status),
                    status.ConnectionId,
                    subject: remotePath);
                break;

            case TransferRuntimeState.Cancelled:
                _log.Record(
                    KindOf(status.Operation),
                    ActivityOutcome.Cancelled,
                    verb + " was cancelled.",
                    status.ConnectionId,
                    subject: remotePath);
                break;

            // Logged as SyncConflict whatever the operation was, so a conflicted upload is filed
            // with the sync conflicts rather than with the uploads.
            case TransferRuntimeState.Conflicted:
            {
                _log.Record(
                    ActivityKind.SyncConflict,
                    ActivityOutcome.Warning,
                    verb + " stopped because the item changed on both sides and is waiting for a decision.",
                    status.ConnectionId,
                    subject: remotePath);
                break;
            }
        }
    }

    /// <summary>
    /// Reports both sides' changes from args.Result. Nothing here removes duplicates, so each event
    /// becomes one entry.
    /// </summary>
    private void OnConflictDetected(object? sender, ConflictDetectedEventArgs args)
    {
        if (IsDisposed())
        {
            return;
        }

        _log.Record(
            ActivityKind.SyncConflict,
            ActivityOutcome.Warning,
            $"Changed on this computer ({args.Result.Local}) and on the remote ({args.Result.Remote}) "
                + "since the last sync; waiting for a decision.",
            args.ConnectionId,
            subject: args.Path);
    }

    private void OnConflictResolved(object? sender, ConflictResolvedEventArgs args)
    {
        if (IsDisposed())
        {
            return;
        }

        // A choice not listed here reads as "Conflict resolved: it was settled.".
        var outcome = args.Result.Choice switch
        {
            ConflictResolutionChoice.KeepLocal => "this computer's copy was kept",
            ConflictResolutionChoice.KeepRemote => "the remote copy was kept",
            ConflictResolutionChoice.KeepBoth => "both copies were kept",
            _ => "it was settled",
        };

        _log.Record(
            ActivityKind.SyncConflict,
            ActivityOutcome.Success,
            $"Conflict resolved: {outcome}.",
            args.ConnectionId,
            subject: args.Path);
    }

    private void OnResolutionNotApplied(object? sender, ConflictResolutionNotAppliedEventArgs args)
    {
        if (IsDisposed())
        {
            return;
        }

        // A null or empty message gives the bare sentence with no detail.
        _log.Record(
            ActivityKind.SyncConflict,
            ActivityOutcome.Failure,
            string.IsNullOrEmpty(args.Result.Message)
                ? "Conflict not resolved."
                : "Conflict not resolved: " + args.Result.Message,
            args.ConnectionId,
            subject: args.Path);
    }

    /// <summary>
    /// Used only by the conflict handlers. RecordTransfer checks _disposed inside its own locked
    /// block instead.
    /// </summary>
    private bool IsDisposed()
    {
        lock (_lock)
        {
            return _disposed;
        }
    }

    private static string Reason(TransferStatus status)
    {
        // A reason that is Unknown or missing adds nothing, so the text becomes "[Timeout]: message",
        // "[Timeout]." or just ".".
        string reason = status.Reason is not null and not Allalin.Core.ErrorReason.Unknown ? $" [{status.Reason}]" : string.Empty;
        // Example: Reason Timeout with no message gives " [Timeout].", and Reason Unknown with the
        // message "refused" gives ": refused".
        return string.IsNullOrWhiteSpace(status.ErrorMessage) ? reason + "." : reason + ": " + status.ErrorMessage;
    }
}
