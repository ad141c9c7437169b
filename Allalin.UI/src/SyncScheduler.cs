using Microsoft.Extensions.Logging;
using Allalin.Data;

namespace Allalin.UI;

/// <summary>
/// Runs a sweep for every Connection <see cref="ConnectionRepository.ListSyncableConnectionsAsync"/>
/// says is set up for sync: after a startup delay, then on the interval <see cref="Schedule"/> says while
/// it is switched on, and whenever a sweep is requested through <see cref="SweepAsync"/>.
/// </summary>
/// <remarks>
/// <para>
/// Sweep results are told to whoever <see cref="SweepCompleted">subscribes to the event</see>,
/// synchronously, while the sweep still holds its turn: the next sweep waits for the listeners to
/// return. That is also what keeps one listener from being told about two sweeps at once. A listener
/// should hand its work off and return straight away rather than hold up the next sweep.
/// </para>
/// <para>
/// The loop is a background task without a host's cancellation token of its own: started once, alive
/// until <see cref="Dispose"/>, not a hosted service.
/// </para>
/// </remarks>
public sealed class SyncScheduler : IDisposable
{
    private readonly SyncRuns _runs;
    private readonly ConnectionRepository _connections;
    private readonly SyncSchedule _schedule;
    private readonly TimeProvider _clock;
    private readonly ILogger<SyncScheduler> _logger;
    private readonly CredentialReadiness _credentials;

    private readonly CancellationTokenSource _stopping = new();
    private readonly SemaphoreSlim _oneSweepAtATime = new(1, 1);
    private readonly object _sync = new();

    private Task? _loop;
    private CancellationTokenSource? _scheduleChanged;
    private bool _scheduleChangedWhileNotWaiting;
    private bool _disposed;

    /// <param name="options">A value already checked by <see cref="SyncScheduleOptions.Create"/>.</param>
    /// <param name="timeProvider">The clock <see cref="Schedule"/>'s interval is waited on with; the system clock when left out.</param>
    /// <param name="credentialReadiness">Left out means nothing has any credential to be locked out of, which is right for tests that never store a password: see <see cref="CredentialReadiness"/>.</param>
    public SyncScheduler(
        SyncRuns runs,
        ConnectionRepository connections,
        ILogger<SyncScheduler> logger,
        SyncScheduleOptions? options = null,
        TimeProvider? timeProvider = null,
        CredentialReadiness? credentialReadiness = null)
        : this(runs, connections, logger, new SyncSchedule(options), timeProvider, credentialReadiness)
    {
    }

    /// <param name="schedule">What the scheduler follows for the rest of its life; the value it had when this was built is not kept anywhere a caller could read.</param>
    public SyncScheduler(
        SyncRuns runs,
        ConnectionRepository connections,
        ILogger<SyncScheduler> logger,
        SyncSchedule schedule,
        TimeProvider? timeProvider = null,
        CredentialReadiness? credentialReadiness = null)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(schedule);

        _runs = runs;
        _connections = connections;
        _schedule = schedule;
        _logger = logger;
        _clock = timeProvider ?? TimeProvider.System;
        _credentials = credentialReadiness ?? CredentialReadiness.AlwaysReady;

        // Unsubscribed in Dispose; until then the schedule keeps a reference to this scheduler.
        _schedule.Changed += OnScheduleChanged;
    }

    /// <summary>
    /// Raised once at the end of every sweep that ran, with the runs it produced.
    /// </summary>
    /// <remarks>
    /// Holds up the next sweep while it runs, whatever it waits for: see the class summary.
    /// </remarks>
    public event EventHandler<SyncSweepCompletedEventArgs>? SweepCompleted;

    /// <summary>
    /// What the scheduler is following right now: whether, and how often, it sweeps on its own.
    /// </summary>
    /// <remarks>
    /// Changing it while the loop is running cuts the current wait short: the loop then sweeps, if
    /// sweeping is on, and waits whatever interval it was changed to.
    /// </remarks>
    public SyncSchedule Schedule => _schedule;

    /// <summary>
    /// Detached from <see cref="Schedule"/>: a snapshot taken when this is read, not the scheduler itself.
    /// </summary>
    public SyncScheduleOptions Options => _schedule.Snapshot();

    /// <summary>Whether the sweep loop has been started and this has not been disposed.</summary>
    public bool IsRunning
    {
        get
        {
            lock (_sync)
                return _loop is not null && !_disposed;
        }
    }

    /// <summary>
    /// Starts the loop. A second call while it is already running does nothing; calling it after
    /// <see cref="Dispose"/> throws <see cref="ObjectDisposedException"/>.
    /// </summary>
    public void Start()
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_loop is not null)
                return;
            // Task.Run starts the loop on the thread pool, so the first await does not run on the
            // caller's thread; the lock keeps two racing Start calls to one loop.
            _loop = Task.Run(() => LoopAsync(_stopping.Token));
        }

        // Logged outside the lock; the values read here can already differ from what the loop sees
        // if the schedule changes at the same moment.
        _logger.LogInformation(
            "Sync scheduler started: {State}, a sweep every {Interval}, the first one in {StartupDelay}",
            _schedule.IsEnabled ? "on" : "off", _schedule.Interval, _schedule.StartupDelay);
    }

    /// <summary>
    /// Runs a sweep right away: every Connection set up for sync, in turn. A second sweep started while one
    /// is already running waits its own turn rather than overlapping it, whoever asked for it.
    /// </summary>
    /// <returns>One summary per Connection swept, in the order they were dealt with.</returns>
    public async Task<IReadOnlyList<SyncRun>> SweepAsync(CancellationToken cancellationToken = default)
    {
        // Waits for the turn first, so a cancelled wait returns without releasing a turn it never
        // held.
        await _oneSweepAtATime.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await SweepOnceAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Released only after SweepOnceAsync returns, so the SweepCompleted listeners are
            // still holding the turn.
            _oneSweepAtATime.Release();
        }
    }

    /// <summary>
    /// Stops the loop and waits briefly for it to wind down. Safe to call more than once; after it, the
    /// scheduler never sweeps again. One that does not wind down within the wait (a sweep still finishing)
    /// is abandoned rather than blocking shutdown.
    /// </summary>
    public void Dispose()
    {
        Task? loop;
        lock (_sync)
        {
            if (_disposed)
                return;
            _disposed = true;
            loop = _loop;
            // Cleared under the lock, so IsRunning reads false at once and Start after this
            // throws.
            _loop = null;
        }

        // Unsubscribed before cancelling, so a schedule change that arrives during shutdown does
        // not reach a source about to be disposed.
        _schedule.Changed -= OnScheduleChanged;

        // Cancels both the loop's waits and any sweep that was passed the loop's token.
        _stopping.Cancel();
        try
        {
            // Waits at most 5 seconds; a loop still inside a sweep or a listener after that keeps
            // running on its own.
            loop?.Wait(TimeSpan.FromSeconds(5));
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "The sync scheduler's own loop did not stop cleanly");
        }
        // Disposed even if the loop did not finish within the wait.
        _stopping.Dispose();
        _oneSweepAtATime.Dispose();
    }

    private async Task LoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A grace period: sweeping the instant the process starts would demand the OS keychain
            // before the app's own window has drawn.
            if (_schedule.StartupDelay > TimeSpan.Zero)
                await WaitAsync(_schedule.StartupDelay, cancellationToken).ConfigureAwait(false);

            // Checked at the top of every pass, so a cancel between waits ends the loop before any
            // new sweep.
            while (!cancellationToken.IsCancellationRequested)
            {
                // With sweeping off there is nothing to wait for credentials for: the wait below is how
                // this idles until the schedule changes.
                if (_schedule.IsEnabled)
                    await WaitForCredentialsAsync(cancellationToken).ConfigureAwait(false);

                // The schedule being switched off while this was waiting on the vault: still not a
                // sweep, and the wait below already sleeps on it.
                if (_schedule.IsEnabled)
                {
                    try
                    {
                        await SweepAsync(cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        // Only the loop's own cancellation ends the loop; any other failure is logged
                        // below and the loop waits for the next interval.
                        return;
                    }
                    catch (Exception exception)
                    {
                        _logger.LogError(exception, "A scheduled sync sweep failed; the next one will still be attempted");
                    }
                }

                // The interval is read again each pass, so a change made during a sweep takes
                // effect on this wait.
                await WaitAsync(_schedule.Interval, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Disposed.
        }
    }

    private async Task WaitForCredentialsAsync(CancellationToken cancellationToken)
    {
        // Returns without logging when the vault is already open, so the log records only real
        // waits.
        if (_credentials.IsReady)
            return;

        _logger.LogInformation("Sync is waiting until the credential vault is unlocked before it sweeps");
        await _credentials.WaitUntilReadyAsync(cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Credential vault unlocked: sync carries on");
    }

    /// <summary>
    /// <paramref name="cancellationToken"/> stops the whole loop (<see cref="Dispose"/>);
    /// <see cref="OnScheduleChanged"/> cancels the source this registers in <see cref="_scheduleChanged"/>
    /// and only cuts this wait short.
    /// </summary>
    /// <remarks>
    /// The source is registered under <see cref="_sync"/> before the delay is awaited, and unregistered
    /// under the same lock before it is disposed, so a later Changed event does not find it.
    /// </remarks>
    private async Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        // Linked to the loop's token, so Dispose cancels this wait as well as a schedule change
        // does.
        using var wake = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lock (_sync)
        {
            // A schedule change that arrived while no wait was in progress found nothing to interrupt:
            // it cuts this wait short instead.
            if (_scheduleChangedWhileNotWaiting)
            {
                _scheduleChangedWhileNotWaiting = false;
                return;
            }
            // Registered under the lock, so OnScheduleChanged either finds this source or sets the
            // flag, and a change is never missed in between.
            _scheduleChanged = wake;
        }

        try
        {
            // Waited through _clock, so a test TimeProvider can move time forward without real
            // delay.
            await Task.Delay(delay, _clock, wake.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Either the whole loop is stopping (rethrown below), or this wait was cut short on purpose
            // (OnScheduleChanged) and the caller's loop carries on with its new delay.
            cancellationToken.ThrowIfCancellationRequested();
        }
        finally
        {
            lock (_sync)
            {
                // Cleared only if it is still this wait's own source, so a finishing wait never
                // unregisters a later one.
                if (ReferenceEquals(_scheduleChanged, wake))
                    _scheduleChanged = null;
            }
        }
    }

    /// <summary>Subscribed when this is built and unsubscribed at <see cref="Dispose"/>, so nothing is left dangling.</summary>
    /// <remarks>
    /// The source is taken under the same lock <see cref="WaitAsync"/> registers it under; a change with
    /// no wait in progress is remembered for the next wait.
    /// </remarks>
    private void OnScheduleChanged(object? sender, EventArgs args)
    {
        CancellationTokenSource? waiting;
        lock (_sync)
        {
            waiting = _scheduleChanged;
            if (waiting is null)
                _scheduleChangedWhileNotWaiting = true;
        }

        try
        {
            // Cancelled outside the lock; the wait's finally block takes the same lock, so
            // cancelling while holding it could deadlock with continuations that run inline.
            waiting?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The wait ended and disposed its source in between: there is nothing left to cut short.
        }
    }

    private async Task<IReadOnlyList<SyncRun>> SweepOnceAsync(CancellationToken cancellationToken)
    {
        // Listed again on every sweep, so Connections added or switched off since the last sweep
        // are picked up.
        var connections = await _connections.ListSyncableConnectionsAsync(cancellationToken).ConfigureAwait(false);

        var runs = new List<SyncRun>(connections.Count);
        foreach (var connection in connections)
        {
            // Checked per Connection, so cancelling stops between Connections and never inside one
            // that has started.
            cancellationToken.ThrowIfCancellationRequested();
            // The vault may have been locked partway through the sweep: each Connection waits for it
            // before it runs.
            await _credentials.WaitUntilReadyAsync(cancellationToken).ConfigureAwait(false);
            var run = await _runs.RunAsync(connection.Id, cancellationToken).ConfigureAwait(false);
            // Retried only once, and only when the vault is locked after the run; a failure with
            // the vault open is kept as it is.
            if (run.Outcome is SyncOutcome.Refused or SyncOutcome.Failed && !_credentials.IsReady)
            {
                // Failed while the vault was locked, not necessarily on its own merits: this Connection
                // runs again once the vault opens.
                await _credentials.WaitUntilReadyAsync(cancellationToken).ConfigureAwait(false);
                run = await _runs.RunAsync(connection.Id, cancellationToken).ConfigureAwait(false);
            }
            runs.Add(run);
        }

        _logger.LogInformation("A sync sweep covered {ConnectionCount} Connections set up for sync", runs.Count);

        // Announced only after every Connection has run; a sweep cut short by cancellation or an
        // exception is never announced.
        Announce(runs);
        return runs;
    }

    /// <remarks>
    /// <para>
    /// A listener throwing is logged and then swallowed: the sweep that produced these runs has already
    /// happened, and a listener failing must not read as the sweep having failed.
    /// </para>
    /// <para>
    /// Listeners run synchronously while the sweep still holds <see cref="_oneSweepAtATime"/>, so the next
    /// sweep waits for them to return.
    /// </para>
    /// </remarks>
    private void Announce(IReadOnlyList<SyncRun> runs)
    {
        // Copied to a local first, so a listener unsubscribing on another thread cannot null it
        // between the check and the call.
        var listeners = SweepCompleted;
        if (listeners is null)
            return;

        try
        {
            // A listener that throws stops the ones after it from being told about this sweep.
            listeners(this, new SyncSweepCompletedEventArgs(runs, _clock.GetUtcNow()));
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "A listener threw while being told a sync sweep had finished");
        }
    }
}
