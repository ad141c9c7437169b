/*
 * Stops everything still tied to a set of removed connections, in a fixed order: tunnels, then the
 * queue's retirement and abandoned copies, then two rounds of cancelling and waiting for
 * unfinished Transfers, then settling the stored rows. All rounds share one timeout. Each
 * collaborator except the logger is optional. A failing step is logged as a warning and the later
 * steps still run. StopAsync returns which Transfers were cancelled, which were still unfinished
 * after waiting, and what settling the rows did.
 */
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;

namespace Allalin.UI;

/// <summary>
/// Stops what is still running for connections that were removed: their SSH tunnels, their queued and
/// running Transfers, copies into them, and their stored Transfer rows.
/// </summary>
public class RemovedConnectionTransfers
{
    /// <summary>How long running Transfers of removed connections are waited for by default.</summary>
    public static readonly TimeSpan DefaultStopTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// A null collaborator skips its step; copies are abandoned and Transfers waited for only when
    /// the queue is present.
    /// </summary>
    private readonly TransferQueueController? _queue;
    private readonly TransferQueueRepository? _rows;
    private readonly CrossConnectionTransfers? _copies;
    private readonly ILogger<RemovedConnectionTransfers> _logger;
    private readonly SshTunnelManager? _tunnels;
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _stopTimeout;

    public RemovedConnectionTransfers(
        TransferQueueController? queue,
        TransferQueueRepository? rows,
        ILogger<RemovedConnectionTransfers> logger,
        CrossConnectionTransfers? copies = null,
        TimeProvider? timeProvider = null,
        TimeSpan? stopTimeout = null,
        SshTunnelManager? tunnels = null)
    {
        ArgumentNullException.ThrowIfNull(logger);
        var timeout = stopTimeout ?? DefaultStopTimeout;
        // Timeout.InfiniteTimeSpan (minus one millisecond) is let through so the wait can be
        // unbounded; zero or any other negative span throws.
        if (timeout <= TimeSpan.Zero && timeout != Timeout.InfiniteTimeSpan)
        {
            throw new ArgumentOutOfRangeException(nameof(stopTimeout), timeout, "Must be positive.");
        }

        _queue = queue;
        _rows = rows;
        _copies = copies;
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _stopTimeout = timeout;
        _tunnels = tunnels;
    }

    /// <summary>
    /// Stops the tunnels and Transfers of the given connections, waits a while for running ones to end,
    /// and settles their stored rows.
    /// </summary>
    public virtual async Task<RemovedConnectionTransfersOutcome> StopAsync(IReadOnlyCollection<Guid> connectionIds)
    {
        ArgumentNullException.ThrowIfNull(connectionIds);
        // Guid.Empty ids are dropped and duplicates collapse; when none remain, no step runs and
        // Nothing is returned.
        var removed = connectionIds.Where(id => id != Guid.Empty).ToHashSet();
        if (removed.Count == 0)
        {
            return RemovedConnectionTransfersOutcome.Nothing;
        }

        if (_tunnels is not null)
        {
            try
            {
                // A failure here is only logged, so the Transfers of these connections are still
                // stopped.
                await _tunnels.ForgetConnectionsAsync(removed).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "The SSH tunnels of removed connections could not be stopped");
            }
        }

        var cancelled = new HashSet<Guid>();
        IReadOnlyList<Guid> stillRunning = Array.Empty<Guid>();
        if (_queue is not null)
        {
            try
            {
                // The queue is told of the removal before any Transfer is cancelled.
                _queue.RetireConnections(removed);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "The Transfer Queue could not be told that connections were removed");
            }

            try
            {
                _copies?.AbandonCopiesInto(removed);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Copies into removed connections could not be abandoned");
            }

            // One token bounds both rounds together: with the default 15 seconds, if the first
            // round waits 12 seconds, the second gets at most 3.
            using (var patience = new CancellationTokenSource(_stopTimeout))
            {
                // The second round reads the queue again, so Transfers still unfinished after the
                // first round are cancelled and waited for once more.
                for (var round = 0; round < 2; round++)
                {
                    var toWaitFor = new List<Guid>();
                    foreach (var status in UnfinishedOf(removed))
                    {
                        // Every unfinished Transfer is cancelled, but only one that is active by
                        // its runtime or queue state is waited for. Cancelled is a set, so a
                        // Transfer cancelled in both rounds is counted once.
                        var running = status.RuntimeState is TransferRuntimeState.Active
                            || status.QueueState == TransferState.Active;
                        if (SafelyCancel(status.TransferId))
                        {
                            cancelled.Add(status.TransferId);
                        }

                        if (running)
                        {
                            toWaitFor.Add(status.TransferId);
                        }
                    }

                    await WaitForAsync(toWaitFor, patience.Token).ConfigureAwait(false);
                }

                // Read after all waiting, so it holds only Transfers that outlasted both rounds or
                // the timeout; it stays empty when the queue is null or cannot be read.
                stillRunning = [.. UnfinishedOf(removed).Select(status => status.TransferId)];
                if (stillRunning.Count > 0)
                {
                    _logger.LogWarning(
                        "{Count} Transfers of removed connections had not stopped within {Timeout}; they were cancelled and will settle themselves once they do",
                        stillRunning.Count,
                        _stopTimeout);
                }
            }
        }

        var settled = SettledTransfers.None;
        if (_rows is not null)
        {
            try
            {
                // Not bound to the patience token, so an expired timeout does not cut settling
                // short; on failure, settled stays None.
                settled = await _rows.SettleTransfersOfAsync(removed, stillRunning, _timeProvider, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(
                    exception,
                    "The stored Transfers of removed connections could not be settled; the next launch settles them");
            }
        }

        // Logged only when something was cancelled or settled.
        if (cancelled.Count > 0 || settled.Count > 0)
        {
            _logger.LogInformation(
                "Removing {ConnectionCount} connections cancelled {CancelledCount} Transfers and settled {CancelledRows} stored ones and {AbandonedRetries} scheduled retries",
                removed.Count,
                cancelled.Count,
                settled.Cancelled.Count,
                settled.RetriesAbandoned.Count);
        }

        return new RemovedConnectionTransfersOutcome([.. cancelled], stillRunning, settled);
    }

    /// <summary>
    /// ToList runs inside the try, so a failure while enumerating is also caught. A failure yields
    /// an empty list, which reads as nothing unfinished. This is only called once the queue is
    /// known to be non-null.
    /// </summary>
    private IEnumerable<TransferStatus> UnfinishedOf(HashSet<Guid> removed)
    {
        try
        {
            return _queue!.GetStatuses()
                .Where(status => !status.IsFinished && removed.Contains(status.ConnectionId))
                .ToList();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The Transfer Queue could not be read while connections were removed");
            return Array.Empty<TransferStatus>();
        }
    }

    /// <summary>
    /// An exception counts as not cancelled, so the id is left out of Cancelled but is still waited
    /// for if running.
    /// </summary>
    private bool SafelyCancel(Guid transferId)
    {
        try
        {
            return _queue!.Cancel(transferId);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Transfer {TransferId} of a removed connection could not be cancelled", transferId);
            return false;
        }
    }

    /// <summary>
    /// Waits one Transfer at a time, in order. Because all share the patience token, the first
    /// OperationCanceledException ends the whole wait and later ids go unwaited. Any other failure
    /// is logged at debug level and the next id is waited for.
    /// </summary>
    private async Task WaitForAsync(IReadOnlyList<Guid> transferIds, CancellationToken patience)
    {
        foreach (var transferId in transferIds)
        {
            try
            {
                await _queue!.WaitUntilFinishedAsync(transferId, patience).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception exception)
            {
                _logger.LogDebug(exception, "Waiting for Transfer {TransferId} to stop failed", transferId);
            }
        }
    }
}

/// <summary>What stopping the Transfers of removed connections did.</summary>
public sealed record RemovedConnectionTransfersOutcome(
    IReadOnlyList<Guid> Cancelled,
    IReadOnlyList<Guid> StillRunning,
    SettledTransfers Settled)
{
    /// <summary>
    /// Returned when no non-empty id was given.
    /// </summary>
    public static RemovedConnectionTransfersOutcome Nothing { get; } =
        new(Array.Empty<Guid>(), Array.Empty<Guid>(), SettledTransfers.None);
}
