/*
 * Abstract base for a transfer queue: derived classes supply enqueueing, control, status and
 * progress, while this class keeps two shared concurrent sets, the retired connection ids and the
 * running enqueue batches. Retiring connections raises ConnectionsRetired only for ids that were
 * not already retired. Restored history is filtered against that set before it is published.
 * WaitUntilFinishedAsync subscribes to the derived TransferChanged event before it reads the
 * current statuses. Each batch removes itself from the batch set through a callback it is given
 * when it is created.
 */
using System.Collections.Concurrent;
using Allalin.Core;
using Allalin.UI.Localization;

namespace Allalin.UI;

public abstract class TransferQueueController : ITransferProgressSource
{
    /// <summary>
    /// Used as a set, so the byte value is ignored. Ids are only ever added here, so a retired
    /// connection stays retired for the life of the controller.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _retiredConnections = new();

    /// <summary>
    /// Set of running batches. Each entry is removed by the callback handed to the batch in
    /// BeginEnqueueBatch.
    /// </summary>
    private readonly ConcurrentDictionary<EnqueueBatch, byte> _batches = new();

    public static string ConnectionRemovedText =>
        Localized.Of("That connection has been removed, so nothing more can be transferred through it.");

    public event EventHandler<IReadOnlyCollection<Guid>>? ConnectionsRetired;

    public event EventHandler<IReadOnlyList<TransferStatus>>? TransfersRestored;

    public abstract event EventHandler<TransferEventArgs>? TransferChanged;

    public abstract IReadOnlyList<TransferStatus> GetStatuses();

    public abstract IDisposable Observe(Guid transferId, IProgress<TransferProgress> observer);

    public abstract ValueTask<TransferStatus> EnqueueAsync(
        Guid connectionId,
        TransferOperation operation,
        string sourcePath,
        string destPath,
        CancellationToken cancellationToken = default);

    public abstract bool Pause(Guid transferId);

    public abstract bool Resume(Guid transferId);

    public abstract bool Cancel(Guid transferId);

    public abstract bool Forget(Guid transferId);

    public abstract ValueTask<TransferStatus> RetryAsync(
        Guid transferId,
        CancellationToken cancellationToken = default);

    /// <summary>Publishes statuses restored from a prior session's history.</summary>
    protected void RaiseTransfersRestored(IReadOnlyList<TransferStatus> restored)
    {
        ArgumentNullException.ThrowIfNull(restored);
        // Statuses on retired connections are dropped. If none remain, the event is not raised, so
        // subscribers never receive an empty list.
        var live = restored.Where(status => !IsRetired(status.ConnectionId)).ToList();
        if (live.Count > 0)
            TransfersRestored?.Invoke(this, live);
    }

    public virtual ValueTask<TransferStatus> EnqueueAsync(
        Guid connectionId,
        TransferOperation operation,
        string sourcePath,
        string destPath,
        RemoteFileExpectation? expectedRemote,
        CancellationToken cancellationToken = default)
    {
        // This overload cannot act on an expected remote file, so a non-null value throws before
        // anything is queued. A null value falls through to the abstract overload.
        if (expectedRemote is not null)
            throw new NotSupportedException(
                "This Transfer Queue cannot check a remote file before deleting it, so the deletion was not queued.");

        return EnqueueAsync(connectionId, operation, sourcePath, destPath, cancellationToken);
    }

    public virtual ValueTask<TransferStatus> EnqueueCopyDownloadAsync(
        Guid sourceConnectionId,
        string sourcePath,
        string stagingPath,
        CopyFollowUp followUp,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(followUp);
        // The base checks followUp and then queues a plain Download of sourcePath into
        // stagingPath.
        return EnqueueAsync(sourceConnectionId, TransferOperation.Download, sourcePath, stagingPath, cancellationToken);
    }

    public virtual Task<IReadOnlyList<TransferStatus>> LoadHistoryAsync(
        int maximum,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<TransferStatus>>([]);

    public virtual Task DismissAsync(
        IReadOnlyCollection<Guid> transferIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(transferIds);

        // Each id is forgotten in turn; the result of Forget is not checked.
        foreach (var transferId in transferIds)
            Forget(transferId);

        return Task.CompletedTask;
    }

    public static TransferStatus StatusFromHistory(TransferQueueItem stored)
    {
        ArgumentNullException.ThrowIfNull(stored);

        // Failed, Cancelled and Completed map to the matching runtime state. Any other stored
        // state becomes Active.
        var runtime = stored.State switch
        {
            TransferState.Failed => TransferRuntimeState.Failed,
            TransferState.Cancelled => TransferRuntimeState.Cancelled,
            TransferState.Completed => TransferRuntimeState.Completed,
            _ => TransferRuntimeState.Active
        };

        return new TransferStatus(
            stored.Id,
            stored.ConnectionId,
            stored.Operation ?? TransferOperation.Copy,
            stored.SourcePath,
            stored.DestPath,
            runtime,
            stored.State,
            stored.BytesTransferred,
            stored.TotalBytes,
            null,
            stored.FailureReason,
            stored.FailureMessage,
            stored.AttemptCount,
            stored.NextAttemptAt,
            null,
            stored.ExpectedRemote,
            0,
            stored.IsFinished ? stored.UpdatedAt : null,
            null,
            null);
    }

    public bool IsRetired(Guid connectionId) => _retiredConnections.ContainsKey(connectionId);

    public virtual void RetireConnections(IReadOnlyCollection<Guid> connectionIds)
    {
        ArgumentNullException.ThrowIfNull(connectionIds);
        // Guid.Empty is skipped, and TryAdd fails for ids that are already retired. For example,
        // input [A, A, Empty] with A new yields [A]. ToList runs the lazy query, and so does the
        // adding, before the event fires.
        var newlyRetired = connectionIds
            .Where(id => id != Guid.Empty && _retiredConnections.TryAdd(id, 0))
            .ToList();
        if (newlyRetired.Count > 0)
            ConnectionsRetired?.Invoke(this, newlyRetired);
    }

    public virtual async Task<TransferStatus?> WaitUntilFinishedAsync(
        Guid transferId,
        CancellationToken cancellationToken = default)
    {
        // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline on the
        // thread that raised TransferChanged.
        var finished = new TaskCompletionSource<TransferStatus>(TaskCreationOptions.RunContinuationsAsynchronously);

        void OnChanged(object? sender, TransferEventArgs args)
        {
            if (args.Status.TransferId == transferId && args.Status.IsFinished)
                finished.TrySetResult(args.Status);
        }

        // Subscribing before reading the statuses means a finish that lands between the read and
        // the await still completes the task.
        TransferChanged += OnChanged;
        try
        {
            var current = GetStatuses().FirstOrDefault(status => status.TransferId == transferId);
            // An id the queue does not know returns null instead of waiting forever.
            if (current is null)
                return null;
            if (current.IsFinished)
                return current;

            // Cancellation throws from WaitAsync. On every path, the finally block removes the
            // handler.
            return await finished.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            TransferChanged -= OnChanged;
        }
    }

    /// <summary>How many enqueue batches are still running.</summary>
    public int EnqueueBatchesInFlight => _batches.Count;
    public EnqueueBatch BeginEnqueueBatch(Guid connectionId, CancellationToken cancellationToken = default)
    {
        // The batch is given a callback that removes it from the set once it reports itself gone.
        var batch = new EnqueueBatch(connectionId, cancellationToken, gone => _batches.TryRemove(gone, out _));
        _batches.TryAdd(batch, 0);
        return batch;
    }

    /// <summary>
    /// Stops every running enqueue batch whose connection is in scope.
    /// </summary>
    public int StopEnqueueBatches(Func<Guid, bool> inScope)
    {
        ArgumentNullException.ThrowIfNull(inScope);

        var stopped = 0;
        // The keys are copied to a list first, so the set can change while batches are being
        // stopped. The return value counts batches whose connection matched inScope.
        foreach (var batch in _batches.Keys.Where(batch => inScope(batch.ConnectionId)).ToList())
        {
            batch.Stop();
            stopped++;
        }

        return stopped;
    }
}
