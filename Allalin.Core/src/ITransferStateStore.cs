namespace Allalin.Core;

/// <summary>
/// Where the transfer runtime records each Transfer's state, so the queue outlives the process.
/// </summary>
public interface ITransferStateStore
{
    /// <summary>Stores a Transfer that was just queued.</summary>
    ValueTask AddQueuedAsync(TransferQueueItem item, CancellationToken cancellationToken = default);

    /// <summary>Records that the Transfer moved to <paramref name="state"/>.</summary>
    ValueTask SaveTransitionAsync(Guid transferId, TransferState state, CancellationToken cancellationToken = default);

    /// <summary>Records how many attempts the Transfer has spent so far.</summary>
    ValueTask SaveAttemptsSpentAsync(Guid transferId, int attemptsSpent, CancellationToken cancellationToken = default);

    /// <summary>Records a failed attempt, and when the Transfer is tried again when <paramref name="retryAt"/> is given.</summary>
    ValueTask SaveFailedAsync(
        Guid transferId,
        int attemptsSpent,
        DateTimeOffset? retryAt,
        CancellationToken cancellationToken = default,
        ErrorReason? reason = null,
        string? errorMessage = null);

    /// <summary>Puts a failed Transfer back on the queue.</summary>
    ValueTask SaveRequeuedAfterFailureAsync(Guid transferId, bool resetAttempts, CancellationToken cancellationToken = default);

    /// <summary>Records the Transfer's last state and how it ended.</summary>
    ValueTask SaveFinishedAsync(
        Guid transferId,
        TransferState state,
        TransferOutcome outcome,
        int attemptsSpent = 0,
        DateTimeOffset? retryAt = null,
        CancellationToken cancellationToken = default,
        ErrorReason? reason = null,
        string? errorMessage = null);

    /// <summary>Records that a Transfer waiting to be retried will not be.</summary>
    ValueTask SaveRetryAbandonedAsync(Guid transferId, CancellationToken cancellationToken = default);

    /// <summary>Records that the user dismissed a finished Transfer.</summary>
    ValueTask SaveDismissedAsync(Guid transferId, CancellationToken cancellationToken = default);
}
