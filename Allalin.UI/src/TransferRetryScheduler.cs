using Microsoft.Extensions.Logging;
using Allalin.Core;

namespace Allalin.UI;

/// <summary>
/// The one sweep for the whole application that requeues transfers whose scheduled retry has come due. It
/// sweeps at once when started, then waits until the earliest scheduled retry (bounded by
/// <see cref="MinimumWait"/> and the maximum idle wait), and is woken early whenever the engine raises
/// <see cref="TransferEngine.TransferFailed"/> for a transfer that is waiting to be retried.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="SweepAsync"/> requeues <em>whatever</em> is due in the queue, never only "the transfer that
/// failed", so what an event fires for is never the whole of what gets requeued.
/// </para>
/// <para>
/// The delay until the next retry is read against the injected clock, and waited out with that clock.
/// </para>
/// </remarks>
public sealed class TransferRetryScheduler : IDisposable
{
    /// <summary>
    /// How long the scheduler is content to wait when no transfer has a retry scheduled at all. An event
    /// cancels a wait at once, so this is not how long a new failure waits to be retried - it is how often a
    /// scheduler that is otherwise idle notices one whose failure the event did not describe.
    /// </summary>
    public static readonly TimeSpan DefaultMaximumIdleWait = TimeSpan.FromMinutes(1);

    /// <summary>Never schedules a sweep for the very instant one ran, when the next retry is already overdue.</summary>
    public static readonly TimeSpan MinimumWait = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// The two collaborators, the logger and the clock are fixed at construction and never
    /// replaced, so the loop and the event handler can read them without the lock.
    /// </summary>
    private readonly TransferRecovery _recovery;
    private readonly TransferEngine _engine;
    private readonly ILogger<TransferRetryScheduler> _logger;
    private readonly TimeProvider _clock;
    private readonly TimeSpan _maximumIdleWait;
    /// <summary>
    /// Cancelled once, by Dispose. It ends the loop, its current wait and any sweep the loop itself
    /// is running.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();

    /// <summary>
    /// Taken around the <em>whole</em> of every requeue, no matter whose it is, so the scheduler's own sweep
    /// and an explicit one never run at the same time.
    /// </summary>
    private readonly SemaphoreSlim _oneSweepAtATime = new(1, 1);
    /// <summary>
    /// Guards _loop, _wake, _wokenWhileNotWaiting and _disposed. The handler and the loop run on
    /// different threads and meet here.
    /// </summary>
    private readonly object _sync = new();
    private Task? _loop;
    /// <summary>
    /// Set only while the loop sits in a wait. The event handler cancels it to end that wait early,
    /// and it is null between waits.
    /// </summary>
    private CancellationTokenSource? _wake;

    /// <summary>
    /// An event that arrived while nothing was waiting - between one wait ending and the next starting - is
    /// not lost: the next wait ends at once rather than being started and waited out.
    /// </summary>
    private bool _wokenWhileNotWaiting;

    private bool _disposed;

    /// <param name="logger">Where the scheduler's start and any failed sweep are noted.</param>
    /// <param name="maximumIdleWait">The longest a sweep waits when no retry is due sooner; defaults to <see cref="DefaultMaximumIdleWait"/>.</param>
    public TransferRetryScheduler(
        TransferRecovery recovery,
        TransferEngine engine,
        ILogger<TransferRetryScheduler> logger,
        TimeProvider? timeProvider = null,
        TimeSpan? maximumIdleWait = null)
    {
        ArgumentNullException.ThrowIfNull(recovery);
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(logger);

        // A zero or negative idle wait is rejected because it is the upper bound of every wait.
        // Zero would leave the loop sweeping with no pause but MinimumWait.
        var idle = maximumIdleWait ?? DefaultMaximumIdleWait;
        if (idle <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumIdleWait), idle, "Must be positive.");
        }

        _recovery = recovery;
        _engine = engine;
        _logger = logger;
        _clock = timeProvider ?? TimeProvider.System;
        _maximumIdleWait = idle;

        // Subscribed here rather than in Start. An event raised before Start sets
        // _wokenWhileNotWaiting, so the first wait after the first sweep ends at once.
        _engine.TransferFailed += OnTransferFailed;
    }

    /// <summary>
    /// Raised after every sweep's requeues have completed, with the identifiers of the transfers it
    /// returned to the queue (empty when there were none), whether it ran because a retry was due or because
    /// a <see cref="SweepAsync">request for one</see> asked for it.
    /// </summary>
    /// <remarks>
    /// Raised on the sweep's own thread - the scheduler's loop or a caller's <see cref="SweepAsync"/> - so a
    /// listener that touches the UI marshals back itself.
    /// </remarks>
    public event EventHandler<IReadOnlyList<Guid>>? SweepCompleted;

    /// <summary>Whether the scheduler's own loop is running. Always false once it has been disposed.</summary>
    public bool IsRunning
    {
        // Reads false after Dispose even if the loop task has not yet finished.
        get { lock (_sync) { return _loop is not null && !_disposed; } }
    }

    /// <summary>
    /// Starts the scheduler's loop. A start is a no-op while the loop is already running, and throws
    /// <see cref="ObjectDisposedException"/> after <see cref="Dispose"/>.
    /// </summary>
    /// <remarks>
    /// The first sweep is made at once rather than a <see cref="DefaultMaximumIdleWait">minute</see> from
    /// now, so a retry that came due while nothing was sweeping is acted on at start-up.
    /// </remarks>
    public void Start()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A second Start while the loop runs must not create a second loop, which would double
            // every sweep.
            if (_loop is not null)
            {
                return;
            }

            // Task.Run puts the first sweep off the caller's thread, so Start returns without
            // waiting for the queue.
            _loop = Task.Run(() => LoopAsync(_stopping.Token));
        }

        _logger.LogInformation("Automatic transfer retry: on, the schedule read from the transfer queue");
    }

    /// <summary>
    /// Requeues whatever the queue says is due now, and reports which went back - the one sweep this
    /// scheduler performs, whether a retry was due or something asked for one.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> SweepAsync(CancellationToken cancellationToken = default)
    {
        // One at a time, always: a sweep that arrives while another runs waits for it to finish.
        await _oneSweepAtATime.WaitAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlyList<Guid> requeued;
        try
        {
            requeued = await _recovery.RequeueDueRetriesAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Released before the event is raised. A listener that asks for a sweep of its own
            // then waits for nothing but the queue.
            _oneSweepAtATime.Release();
        }

        // A throwing listener is logged, not rethrown. The requeues have already happened, and
        // rethrowing would make the loop report a sweep that succeeded as failed.
        try
        {
            EventHandler<IReadOnlyList<Guid>>? raised = SweepCompleted;
            raised?.Invoke(this, requeued);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "A listener to the retry scheduler's sweep threw");
        }

        return requeued;
    }

    /// <summary>
    /// Stops the scheduler's loop; a wait and a sweep of the loop's own are cancelled. The engine's
    /// <see cref="TransferEngine.TransferFailed"/> event is unsubscribed first.
    /// </summary>
    public void Dispose()
    {
        Task? loop;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            // Set under the lock before anything is torn down. From here on, Start throws and
            // IsRunning reads false.
            _disposed = true;
            loop = _loop;
            _loop = null;
        }

        // Unsubscribed before the cancel, so a failure raised while the loop stops does not reach
        // its wake.
        _engine.TransferFailed -= OnTransferFailed;
        _stopping.Cancel();

        // The loop ends with the cancellation; it is only waited for briefly.
        try { loop?.Wait(TimeSpan.FromSeconds(5)); }
        catch (Exception ex) { _logger.LogDebug(ex, "The retry scheduler's own loop did not stop cleanly"); }

        _stopping.Dispose();
        _oneSweepAtATime.Dispose();
    }

    private async Task LoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await SweepAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during a sweep means the scheduler is stopping, so the loop
                    // ends quietly instead of logging it as a failure.
                    return;
                }
                catch (Exception ex)
                {
                    // A failed sweep does not end the loop. The wait below still runs, so a queue
                    // that keeps failing is retried no faster than the computed delay.
                    _logger.LogError(ex, "An automatic retry sweep failed; the next one will still be attempted");
                }

                // The wait is read fresh after every sweep, so the next retry is found the moment it
                // comes due.
                TimeSpan delay;
                try
                {
                    delay = await HowLongToWaitAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failed read does not end the loop either; it waits the idle bound instead.
                    _logger.LogError(ex, "Reading the next retry time failed; the next sweep will still be attempted");
                    delay = _maximumIdleWait;
                }

                await WaitAsync(delay, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // The scheduler was stopped.
        }
    }

    /// <summary>
    /// How long until the earliest scheduled retry comes due, measured against the injected clock and
    /// bounded either way: never less than <see cref="MinimumWait"/> (one already overdue is not spun on)
    /// and never more than the maximum idle wait (used as well when no retry is scheduled at all).
    /// </summary>
    private async Task<TimeSpan> HowLongToWaitAsync(CancellationToken cancellationToken)
    {
        // Read after the sweep, so retries the sweep just requeued no longer count as pending.
        var nextDue = await _recovery.NextRetryDueAtAsync(cancellationToken).ConfigureAwait(false);
        if (nextDue is not { } due)
        {
            return _maximumIdleWait;
        }

        var wait = due - _clock.GetUtcNow();
        // For example, with the one-minute default: due in 3 s gives 3 s, due 2 s ago gives 50 ms,
        // and due in 10 min gives 1 min.
        return wait < MinimumWait ? MinimumWait : wait > _maximumIdleWait ? _maximumIdleWait : wait;
    }

    /// <summary>
    /// Waits out the delay on the injected clock, ended early by <see cref="OnTransferFailed"/>'s
    /// cancellation; a cancellation of <paramref name="cancellationToken"/> ends the whole loop.
    /// </summary>
    private async Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        // A fresh source for each wait, because a cancelled source cannot be reset. It is linked
        // to the stop token so one token ends the delay whether the loop is woken or stopped.
        using var wake = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lock (_sync)
        {
            // An event arrived while no wait was set up. It is consumed here and this wait is
            // skipped, so the loop sweeps again at once.
            if (_wokenWhileNotWaiting)
            {
                _wokenWhileNotWaiting = false;
                return;
            }

            // Published under the same lock the handler reads. An event therefore either sees this
            // wake or sets the flag, and is never missed by both.
            _wake = wake;
        }

        try
        {
            await Task.Delay(delay, _clock, wake.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Woken early returns; a stopped loop rethrows.
            cancellationToken.ThrowIfCancellationRequested();
        }
        finally
        {
            lock (_sync)
            {
                // Cleared only if it is still this wait's own source, so a later wait's wake is
                // never dropped.
                if (ReferenceEquals(_wake, wake))
                {
                    _wake = null;
                }
            }
        }
    }

    /// <remarks>
    /// Only a failure whose status is <see cref="TransferStatus.IsWaitingToBeRetried"/> wakes the loop; the
    /// delay until that retry is read afresh from the queue (<see cref="TransferRecovery.NextRetryDueAtAsync"/>)
    /// rather than taken from the event.
    /// </remarks>
    private void OnTransferFailed(object? sender, TransferEventArgs args)
    {
        // Other failures have no retry scheduled, so there is nothing new for a sweep to find.
        if (!args.Status.IsWaitingToBeRetried)
        {
            return;
        }

        CancellationTokenSource? wake;
        lock (_sync)
        {
            wake = _wake;
            // There is no wait to cancel: the loop is mid-sweep or between waits. The flag makes
            // the next wait return at once.
            if (wake is null)
            {
                _wokenWhileNotWaiting = true;
            }
        }

        // Only the wake is cancelled - the loop may be between waits or mid-sweep, and a sweep is not
        // aborted to do this.
        try { wake?.Cancel(); }
        catch (ObjectDisposedException) { /* The wait it belonged to has already ended. */ }
    }
}
