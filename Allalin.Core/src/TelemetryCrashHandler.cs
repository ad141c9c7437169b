using System;
using System.Threading;
using System.Threading.Tasks;

namespace Allalin.Core;

/// <summary>
/// Turns an unhandled exception anywhere in the process into one <see cref="TelemetryEvent.Crashed"/>
/// record, classified and reduced to frames by <see cref="TelemetryCrashReport.FromException"/>.
///
/// What it guarantees:
///
/// - the crash event is recorded before anything else in the handler runs, so a later failure inside
///   this class cannot keep it from being recorded;
/// - a terminating exception flushes the queue synchronously for at most the flush timeout - on the same
///   thread, which is the only place that is guaranteed to run before the process ends;
/// - an observed task exception is recorded and left to the task's owner - the process is not going
///   anywhere, so no flush is done;
/// - <see cref="Capture"/> and the two handlers never let an exception of their own escape: a handler
///   that throws while the process is already dying turns one crash into a crash easier to mistake for
///   the original.
///
/// At most <see cref="CaptureLimit"/> crashes are reported per session. A crash loop must not be allowed
/// to become a flood of reports. Claiming the limit with an atomic increment keeps two handlers firing at
/// once from exceeding it.
/// </summary>
public sealed class TelemetryCrashHandler : IDisposable
{
    /// <summary>
    /// The most crashes one session may report unless the constructor is given another limit. The point
    /// of a counter here is to stop a crash loop.
    /// </summary>
    public const int DefaultCaptureLimit = 32;

    private readonly TelemetryService _telemetry;
    private readonly TimeSpan _flushTimeout;
    private readonly int _captureLimit;

    /// <summary>
    /// Counts crashes that were claimed and kept. Changed only with Interlocked, because handlers
    /// can run on several threads at once.
    /// </summary>
    private long _capturedCount;
    private bool _installed;
    private bool _disposed;
    private readonly object _sync = new();

    /// <param name="telemetry">The service crash events are recorded into.</param>
    /// <param name="crashFlushTimeout">
    /// How long a terminating exception keeps the process alive trying to deliver its report; when not
    /// given, the service's own <see cref="TelemetryOptions.CrashFlushTimeout"/> is used. Zero or
    /// negative disables the flush - the event is still queued, it just does not get the wait it could be
    /// given before the process is gone.
    /// </param>
    /// <param name="captureLimit">How many crashes one session reports before the handler goes quiet.</param>
    public TelemetryCrashHandler(TelemetryService telemetry, TimeSpan? crashFlushTimeout = null, int? captureLimit = null)
    {
        ArgumentNullException.ThrowIfNull(telemetry);

        // When no limit is given, the default of 32 is used. Zero or less throws, so at least one
        // crash can always be reported.
        var limit = captureLimit ?? DefaultCaptureLimit;
        if (limit < 1)
        {
            throw new ArgumentOutOfRangeException(
                nameof(captureLimit),
                limit,
                "A session must be allowed to report at least one crash.");
        }

        _telemetry = telemetry;
        // The timeout is fixed here. Later changes to the service's options do not reach this
        // handler.
        _flushTimeout = crashFlushTimeout ?? telemetry.Options.CrashFlushTimeout;
        _captureLimit = limit;
    }

    /// <summary>
    /// Whether <see cref="Install"/> has subscribed and <see cref="Dispose"/> has not yet unsubscribed.
    /// Read under <c>_sync</c>, like every change to it.
    /// </summary>
    public bool IsInstalled
    {
        get
        {
            lock (_sync)
            {
                return _installed;
            }
        }
    }

    public long CapturedCount => Interlocked.Read(ref _capturedCount);

    public int CaptureLimit => _captureLimit;

    /// <summary>
    /// Subscribes to the two events that carry an exception .NET let go past every <c>catch</c> block it
    /// was written in: <see cref="AppDomain.UnhandledException"/> and
    /// <see cref="TaskScheduler.UnobservedTaskException"/> for a <see cref="Task"/> nobody awaited.
    /// </summary>
    /// <remarks>
    /// No-op once installed or once disposed. The check sits under <c>_sync</c>: both events are static,
    /// so two concurrent <c>Install</c> calls would otherwise each add a handler and one exception would
    /// be captured twice.
    /// </remarks>
    public void Install()
    {
        lock (_sync)
        {
            if (_installed || _disposed)
            {
                return;
            }

            // Claimed under the lock, but the handlers are attached just after it. A Dispose
            // arriving in between sees _installed and detaches handlers that may not be attached
            // yet.
            _installed = true;
        }

        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    /// <summary>
    /// Records <paramref name="exception"/> if this session may still report a crash.
    /// </summary>
    /// <param name="isFatal">
    /// Whether the runtime is about to end the process. Only then is the queue flushed: an observed task
    /// exception keeps the process running and will be drained with everything else.
    /// </param>
    /// <returns>True when a crash event was queued by this call.</returns>
    public bool Capture(Exception? exception, bool isFatal = false)
    {
        if (exception is null)
        {
            return false;
        }

        try
        {
            // Returns before the count is touched, so a refusal here costs none of the allowance.
            if (!_telemetry.CanCollect)
            {
                // Checked before the count, so a service that could not store a crash right now does not
                // spend its allowance on something it threw away.
                return false;
            }

            // Claimed before anything else: two threads dying at the same instant must not exceed the
            // limit, and re-logging the same exception is how a crash loop turns one fault into a flood.
            if (Interlocked.Increment(ref _capturedCount) > _captureLimit)
            {
                // Undoes this call's own increment, so CapturedCount never stays above the limit.
                // With a limit of 32, the 33rd call briefly reads 33, then goes back to 32.
                Interlocked.Decrement(ref _capturedCount);
                return false;
            }

            // Building the report runs inside the try. A failure while reducing the exception
            // therefore counts as not captured, and the count it claimed stays spent.
            if (!_telemetry.Record(TelemetryEvent.Crashed(
                    TelemetryCrashReport.FromException(exception),
                    DimensionsOf(exception))))
            {
                // A refused record gives its place back, so a dropped crash does not use up the
                // allowance.
                Interlocked.Decrement(ref _capturedCount);
                return false;
            }

            // Flushes only after the event is queued, so the flush carries this crash too.
            if (isFatal)
            {
                FlushBeforeTheProcessGoes();
            }

            return true;
        }
        catch (Exception)
        {
            // Nothing escapes a handler that may be running while the process dies.
            return false;
        }
    }

    /// <summary>
    /// Unsubscribes. A crash handler that outlives the things it reports on would otherwise hold them
    /// alive for the rest of the process.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            // Marked disposed even if it was never installed. Install after Dispose then stays a
            // no-op.
            _disposed = true;
            if (!_installed)
            {
                return;
            }

            _installed = false;
        }

        // Detached outside the lock. Removing a handler that is not attached does nothing.
        AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
        TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
    }

    /// <summary>
    /// The reason and scope of the failure, taken from the first <see cref="ProviderException"/> in the
    /// exception chain, outermost first; empty dimensions when there is none.
    /// </summary>
    internal static TelemetryDimensions DimensionsOf(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            // An aggregate's own InnerException is only its first inner exception, so every
            // flattened inner is searched instead.
            if (current is AggregateException aggregate)
            {
                // Flatten(), so a ProviderException inside nested aggregates is still found.
                foreach (var inner in aggregate.Flatten().InnerExceptions)
                {
                    if (inner is ProviderException tagged)
                    {
                        return new TelemetryDimensions(
                            ErrorReason: tagged.Reason,
                            FailureScope: tagged.Scope);
                    }
                }
            }
            else if (current is ProviderException tagged)
            {
                return new TelemetryDimensions(ErrorReason: tagged.Reason, FailureScope: tagged.Scope);
            }
        }

        // Default dimensions: IsEmpty is true.
        return default;
    }

    internal void OnUnhandledException(object? sender, UnhandledExceptionEventArgs args)
    {
        // ExceptionObject is not necessarily an Exception: a non-CLS exception reports nothing a crash
        // report can classify, so the event is simply not recorded. IsTerminating is what the runtime
        // decided, not a flag this class guessed.
        Capture(args.ExceptionObject as Exception, isFatal: args.IsTerminating);
    }

    internal void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs args)
    {
        // Only recorded, never marked observed, so whether the process escalates it is left to the
        // runtime's own settings.
        Capture(args.Exception, isFatal: false);
    }

    /// <summary>
    /// Waits, synchronously and on the calling thread, for the queue the fatal exception was just added
    /// to to be handed over.
    /// </summary>
    /// <remarks>
    /// Synchronous on purpose: the handler's caller is the thread that is dying, and a continuation
    /// scheduled from inside this method might not get to run before the process was gone.
    /// <para>
    /// Swallows everything, for the same reason <see cref="Capture"/> does - a handler that let an
    /// exception out while the process was already going down would only hide the original failure.
    /// </para></remarks>
    private void FlushBeforeTheProcessGoes()
    {
        // A zero or negative timeout skips the wait entirely. The event itself is already queued.
        if (_flushTimeout <= TimeSpan.Zero)
        {
            return;
        }

        try
        {
            // Cancelled once the flush timeout has passed.
            using var budget = new CancellationTokenSource(_flushTimeout);

            // Sync-over-async on the dying thread itself.
            _telemetry.FlushAsync(budget.Token).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
        }
    }

    public override string ToString()
    {
        return $"TelemetryCrashHandler {{ IsInstalled = {IsInstalled}, Captured = {CapturedCount} }}";
    }
}
