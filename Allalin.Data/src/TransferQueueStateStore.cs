using Allalin.Core;

namespace Allalin.Data;

/// <summary>
/// Writes the runtime's reports of Transfer progress through to the queue.
/// </summary>
/// <remarks>
/// The open half is <see cref="AddQueuedAsync"/>; the transitions are where this type's bodies live,
/// each written through <see cref="TransferQueueRepository"/>.
/// </remarks>
public class TransferQueueStateStore : ITransferStateStore
{
    readonly TransferQueueRepository _repository;
    readonly TimeProvider _timeProvider;

    /// <summary>Wires the transitions to the repository that owns the queue tables.</summary>
    /// <param name="repository">The queue-table owner every transition writes through.</param>
    /// <param name="timeProvider">Where transition timestamps come from — the system clock when none is given.</param>
    public TransferQueueStateStore(TransferQueueRepository repository, TimeProvider? timeProvider = null)
    {
        // Failing at construction keeps a null repository from surfacing only at the first
        // transition.
        ArgumentNullException.ThrowIfNull(repository);

        _repository = repository;
        // A test can inject a fake clock; every transition stamp comes from this one source, so
        // stamps written by one store share a clock.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public virtual async ValueTask AddQueuedAsync(TransferQueueItem item, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);

        // No existence check is made here: adding is the one write that creates the row the later
        // transitions need.
        await _repository.AddAsync(item, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public virtual async ValueTask SaveTransitionAsync(
        Guid transferId,
        TransferState state,
        CancellationToken cancellationToken = default)
    {
        var stored = await _repository.UpdateStateAsync(
            transferId,
            state,
            _timeProvider,
            cancellationToken).ConfigureAwait(false);

        // UpdateStateAsync answers null when no row matches the id; an unknown Transfer ends here
        // rather than being quietly ignored.
        if (stored is null)
        {
            // A missing row here means the transition has nothing to be recorded against — which must
            // not pass for having been recorded.
            throw new InvalidOperationException(
                $"Transfer {transferId} moved to {state} but no queued row exists to record it against.");
        }
    }

    /// <inheritdoc />
    public virtual async ValueTask SaveAttemptsSpentAsync(
        Guid transferId,
        int attemptsSpent,
        CancellationToken cancellationToken = default)
    {
        // Every transition except the first add goes through RequireStored, so a write against a
        // missing row always throws instead of returning normally.
        RequireStored(
            await _repository.RecordAttemptsSpentAsync(transferId, attemptsSpent, cancellationToken).ConfigureAwait(false),
            transferId,
            "spent an attempt");
    }

    /// <inheritdoc />
    public virtual async ValueTask SaveFailedAsync(
        Guid transferId,
        int attemptsSpent,
        DateTimeOffset? retryAt,
        CancellationToken cancellationToken = default,
        ErrorReason? reason = null,
        string? errorMessage = null)
    {
        // The message is redacted before the repository sees it, so raw error text never reaches
        // the store by this path.
        RequireStored(
            await _repository.MarkFailedAsync(transferId, attemptsSpent, retryAt, _timeProvider, cancellationToken, reason, RedactedForStorage(errorMessage)).ConfigureAwait(false),
            transferId,
            "failed");
    }

    /// <inheritdoc />
    public virtual async ValueTask SaveRequeuedAfterFailureAsync(
        Guid transferId,
        bool resetAttempts,
        CancellationToken cancellationToken = default)
    {
        RequireStored(
            await _repository.RequeueFailedAsync(transferId, resetAttempts, _timeProvider, cancellationToken).ConfigureAwait(false),
            transferId,
            "was put back on the queue");
    }

    /// <inheritdoc />
    public virtual async ValueTask SaveFinishedAsync(
        Guid transferId,
        TransferState state,
        TransferOutcome outcome,
        int attemptsSpent = 0,
        DateTimeOffset? retryAt = null,
        CancellationToken cancellationToken = default,
        ErrorReason? reason = null,
        string? errorMessage = null)
    {
        // This is the second path that stores error text, so it applies the same redaction as
        // SaveFailedAsync.
        RequireStored(
            await _repository.MarkFinishedAsync(
                transferId,
                state,
                outcome,
                attemptsSpent,
                retryAt,
                _timeProvider,
                cancellationToken,
                reason,
                RedactedForStorage(errorMessage)).ConfigureAwait(false),
            transferId,
            $"moved to {state}");
    }

    /// <inheritdoc />
    public virtual async ValueTask SaveRetryAbandonedAsync(Guid transferId, CancellationToken cancellationToken = default)
    {
        RequireStored(
            await _repository.AbandonRetryAsync(transferId, _timeProvider, cancellationToken).ConfigureAwait(false),
            transferId,
            "gave up its retry");
    }

    /// <inheritdoc />
    public virtual async ValueTask SaveDismissedAsync(Guid transferId, CancellationToken cancellationToken = default)
    {
        RequireStored(
            await _repository.DismissAsync(transferId, _timeProvider, cancellationToken).ConfigureAwait(false),
            transferId,
            "was dismissed");
    }

    /// <summary>
    /// The operator-safe form of a reason detail a caller hands in, resolved once at the boundary.
    /// </summary>
    /// <remarks>
    /// A blank detail becomes none; anything else is passed through the redactor before it is stored.
    /// </remarks>
    internal static string? RedactedForStorage(string? errorMessage) =>
        string.IsNullOrWhiteSpace(errorMessage) ? null : ActivityRedactor.Redact(errorMessage);

    /// <summary>
    /// The text in what completes the message, e.g. "Transfer {id} was dismissed but no queued row
    /// exists to record it against."
    /// </summary>
    private static void RequireStored(TransferQueueItem? stored, Guid transferId, string what)
    {
        // A missing row here means there is nothing to record the transition against, which must not
        // pass for the transition having been recorded.
        if (stored is null)
        {
            throw new InvalidOperationException(
                $"Transfer {transferId} {what} but no queued row exists to record it against.");
        }
    }
}
