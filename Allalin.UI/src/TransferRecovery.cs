using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;

namespace Allalin.UI;

/// <summary>
/// Carries the Transfer queue across launches: finds what the last shutdown interrupted and resumes or
/// cancels it, brings back failed Transfers so they can be retried in place, hands retries that came due
/// back to the engine, and prunes old history.
/// </summary>
public sealed class TransferRecovery
{
    private readonly TransferQueueRepository _queue;
    private readonly TransferEngine _engine;
    private readonly ILogger<TransferRecovery> _logger;
    private readonly CredentialReadiness _credentials;
    private readonly CrossConnectionTransfers? _crossConnection;
    private readonly ITransferFileStore? _files;
    private readonly TimeProvider _clock;

    public TransferRecovery(
        TransferQueueRepository queue,
        TransferEngine engine,
        ILogger<TransferRecovery> logger,
        CredentialReadiness? credentialReadiness = null,
        CrossConnectionTransfers? crossConnection = null,
        ITransferFileStore? files = null,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(queue);
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(logger);
        _queue = queue;
        _engine = engine;
        _logger = logger;
        _credentials = credentialReadiness ?? CredentialReadiness.AlwaysReady;
        _crossConnection = crossConnection;
        _files = files;
        _clock = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Reads, on the thread pool, what the last shutdown left unfinished. Transfers of Connections that no
    /// longer exist are settled first, and failed ones are brought back to the engine to be retried.
    /// Nothing is started.
    /// </summary>
    public Task<InterruptedTransfers> PrepareInBackground(CancellationToken cancellationToken) => Task.Run(async () =>
    {
        await _queue.SettleOrphanedAsync(_clock, cancellationToken).ConfigureAwait(false);
        _engine.Restore(await _queue.ListRestorableAsync(cancellationToken).ConfigureAwait(false));

        var transfers = await _queue.ListInterruptedAsync(cancellationToken).ConfigureAwait(false);
        var copies = _crossConnection is null
            ? []
            : await _crossConnection.FindInterruptedCopiesAsync(cancellationToken).ConfigureAwait(false);
        return new InterruptedTransfers(transfers, copies);
    }, cancellationToken);

    /// <summary>Puts the interrupted Transfers back on the queue, each carrying on where it stopped.</summary>
    public async Task ResumeAsync(InterruptedTransfers interrupted, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(interrupted);
        await _credentials.WaitUntilReadyAsync(cancellationToken).ConfigureAwait(false);

        // Rows left running go back to Queued first; rows that never started already are.
        var requeued = await _queue.RequeueInterruptedAsync(
            [.. interrupted.Transfers.Where(row => row.State == TransferState.Active).Select(row => row.Id)],
            _clock,
            cancellationToken).ConfigureAwait(false);
        foreach (var row in requeued.Concat(interrupted.Transfers.Where(row => row.State == TransferState.Queued)))
        {
            await _engine.ResumeAsync(row, cancellationToken).ConfigureAwait(false);
        }

        if (_crossConnection is not null && interrupted.Copies.Count > 0)
        {
            await _crossConnection.ResumeInterruptedCopiesAsync([.. interrupted.Copies.Select(row => row.Id)], cancellationToken)
                                  .ConfigureAwait(false);
        }
    }

    /// <summary>Cancels the interrupted Transfers for good and drops what their downloads left on disk.</summary>
    public async Task CancelAsync(InterruptedTransfers interrupted, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(interrupted);

        var settled = await _queue.SettleTransfersAsync([.. interrupted.Transfers.Select(row => row.Id)], _clock, cancellationToken)
                                  .ConfigureAwait(false);
        if (_files is not null)
        {
            foreach (var download in interrupted.Transfers.Where(row => row.Operation == TransferOperation.Download))
            {
                await _files.DiscardPartialAsync(download.DestPath, cancellationToken).ConfigureAwait(false);
            }
        }

        if (_crossConnection is not null && interrupted.Copies.Count > 0)
        {
            await _crossConnection.AbandonInterruptedCopiesAsync([.. interrupted.Copies.Select(row => row.Id)], cancellationToken)
                                  .ConfigureAwait(false);
        }

        _logger.LogInformation("{Count} interrupted Transfers cancelled", settled.Cancelled.Count);
    }

    /// <summary>Hands every failed Transfer whose retry has come due back to the engine, and returns their ids.</summary>
    public async Task<IReadOnlyList<Guid>> RequeueDueRetriesAsync(CancellationToken cancellationToken = default)
    {
        var due = await _queue.RequeueDueRetriesAsync(_clock.GetUtcNow(), _clock, cancellationToken).ConfigureAwait(false);
        foreach (var row in due)
        {
            await _engine.ResumeAsync(row, cancellationToken).ConfigureAwait(false);
        }

        return [.. due.Select(row => row.Id)];
    }

    /// <summary>When the earliest scheduled retry comes due; null when none is waiting.</summary>
    public Task<DateTimeOffset?> NextRetryDueAtAsync(CancellationToken cancellationToken = default) =>
        _queue.NextRetryDueAtAsync(cancellationToken);

    /// <summary>Deletes history older than the retention keeps. A failure is logged and left for the next launch.</summary>
    public async Task PruneHistoryAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var pruned = await _queue.EvictFinishedAsync(TransferQueueRetention.Default, _clock, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Transfer history: {Count} old rows pruned", pruned);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Old Transfer history could not be pruned; it is tried again at the next launch");
        }
    }
}
