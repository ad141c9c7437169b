using System.Collections.Concurrent;

namespace Allalin.Core;

/// <summary>
/// Collects telemetry events for the current session while the user allows it, and hands them to
/// the sink in envelopes when flushed. Without a session or with statistics turned off nothing is kept.
/// </summary>
public sealed class TelemetryService
{
    private readonly TelemetryPreference _preference;
    private readonly ITelemetrySink _sink;
    private readonly TelemetrySessionContext? _session;
    private readonly ConcurrentQueue<TelemetryEvent> _queue = new();
    private readonly SemaphoreSlim _flushing = new(1, 1);
    private int _queued;

    public TelemetryService(
        TelemetryPreference preference,
        ITelemetrySink sink,
        TelemetryOptions? options = null,
        TelemetrySessionContext? session = null)
    {
        ArgumentNullException.ThrowIfNull(preference);
        ArgumentNullException.ThrowIfNull(sink);
        _preference = preference;
        _sink = sink;
        _session = session;
        Options = options ?? TelemetryOptions.Default;
    }

    public TelemetryOptions Options { get; }

    /// <summary>The user turned statistics on, and a session could be started.</summary>
    public bool CanCollect => _preference.IsEnabled && _session is not null;

    /// <summary>How many events wait for the next flush.</summary>
    public int QueuedCount => Volatile.Read(ref _queued);

    /// <summary>
    /// Queues <paramref name="telemetryEvent"/> for the next flush. False when collecting is off or the queue is full.
    /// </summary>
    public bool Record(TelemetryEvent telemetryEvent)
    {
        ArgumentNullException.ThrowIfNull(telemetryEvent);
        if (!CanCollect)
        {
            return false;
        }

        // The place is claimed first, so two threads cannot both take the last one.
        if (Interlocked.Increment(ref _queued) > Options.MaximumQueuedEvents)
        {
            Interlocked.Decrement(ref _queued);
            return false;
        }

        _queue.Enqueue(telemetryEvent);
        return true;
    }

    /// <summary>
    /// Sends every queued event to the sink, in envelopes of at most <see cref="TelemetryOptions.MaximumEventsPerEnvelope"/>.
    /// When statistics were turned off meanwhile, the queued events are dropped instead. An envelope the
    /// sink fails on is lost with its events: telemetry is never worth retrying at the user's expense.
    /// </summary>
    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        await _flushing.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            while (true)
            {
                var batch = new List<TelemetryEvent>();
                while (batch.Count < Options.MaximumEventsPerEnvelope && _queue.TryDequeue(out var next))
                {
                    Interlocked.Decrement(ref _queued);
                    batch.Add(next);
                }

                if (batch.Count == 0)
                {
                    return;
                }

                if (!CanCollect)
                {
                    continue;
                }

                await _sink.SendAsync(TelemetryEnvelope.Create(_session!, batch), cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _flushing.Release();
        }
    }
}
