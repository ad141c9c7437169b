namespace Allalin.Core;

/// <summary>
/// A shared, adjustable ceiling on transfer throughput, held as a token bucket.
/// </summary>
/// <remarks>
/// <para>
/// This is <c>sharing bandwidth limit up|down &lt;kilobytes/second&gt;</c>, from <c>allalin.md</c>. It is held over
/// the connection rather than measured against it, so one relay's transfers split one ceiling between them instead
/// of each adding its own.
/// </para>
/// <para>
/// A transfer asks <see cref="WaitAsync" /> before moving each slice: the limiter takes the allowance whenever the
/// bucket is not in debt, and otherwise sleeps for the time the debt needs to be repaid at the current ceiling.
/// The ceiling is therefore a sustained rate rather than a stream of individual pauses.
/// </para>
/// <para>
/// An ask may drive the bucket below zero, so an ask larger than the bucket — a slice at a low ceiling, say —
/// waits out the debt once rather than waiting out its own size again.
/// </para>
/// <para>
/// Changing the ceiling wakes everything already waiting, so holding a transfer back behind others follows a change
/// made mid-flight instead of the rate it was admitted under.
/// </para>
/// </remarks>
public sealed partial class BandwidthLimiter
{
    /// <summary>The smallest depth the bucket is given, so a low ceiling still admits a useful burst.</summary>
    public const long MinimumBurstBytes = 16384;

    /// <summary>The largest slice a limited transfer writes at a time.</summary>
    public const int SliceBytes = 65536;

    /// <summary>
    /// How much of a second's allowance the bucket may hold, so a transfer may run ahead of its average rate by
    /// this much before it yields — the burst the host adds to the configured steady rate.
    /// </summary>
    /// <remarks>
    /// This is a scheduling granularity, not a transport buffer.
    /// </remarks>
    public static readonly TimeSpan BurstWindow = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Floor on any computed sleep, so a tiny debt never asks for a zero or sub-millisecond timer.
    /// </summary>
    private static readonly TimeSpan ShortestWait = TimeSpan.FromMilliseconds(1);

    private readonly TimeProvider _timeProvider;
    private readonly object _sync = new();

    private long? _bytesPerSecond;
    private double _tokens;
    private DateTimeOffset _lastRefill;
    /// <summary>
    /// Completed and replaced on every rate change, waking all current waiters at once.
    /// </summary>
    private TaskCompletionSource _changed = NewSignal();

    /// <summary>
    /// Creates a limiter at the given ceiling, or unlimited when <paramref name="bytesPerSecond"/> is
    /// <see langword="null"/> — the state <c>allalin.md</c> gives every shared resource by default.
    /// </summary>
    /// <param name="bytesPerSecond">The ceiling, or <see langword="null"/> for no limit.</param>
    /// <param name="timeProvider">The clock the bucket measures waits against.</param>
    public BandwidthLimiter(long? bytesPerSecond = null, TimeProvider? timeProvider = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
        _bytesPerSecond = Normalize(bytesPerSecond);
        // The clock starts now so the first refill accrues nothing from before construction.
        _lastRefill = _timeProvider.GetUtcNow();
    }

    /// <summary>The current ceiling, or <see langword="null"/> when nothing limits transfers.</summary>
    public long? BytesPerSecond
    {
        get
        {
            lock (_sync)
            {
                return _bytesPerSecond;
            }
        }
    }

    /// <summary>Whether a ceiling is set at all.</summary>
    public bool IsLimited => BytesPerSecond is not null;

    /// <summary>
    /// Collapses the two ways of writing no ceiling — <see langword="null"/> and any non-positive number — to one,
    /// so a persisted <c>0</c> round-trips as "unlimited" and a limiter never divides by it.
    /// </summary>
    public static long? Normalize(long? bytesPerSecond) => bytesPerSecond is > 0 ? bytesPerSecond : null;

    /// <summary>How much allowance the bucket may hold at a given rate.</summary>
    public static long CapacityFor(long bytesPerSecond) =>
        Math.Max(MinimumBurstBytes, (long)(bytesPerSecond * BurstWindow.TotalSeconds));

    /// <summary>
    /// Restates a client's ask for the slice it should write next: never more than one slice while limited, and
    /// everything when nothing is limited, so an unlimited transfer keeps its own write size.
    /// </summary>
    public int SliceFor(int requested) => IsLimited ? Math.Min(requested, SliceBytes) : requested;

    /// <summary>
    /// Changes the ceiling for every transfer sharing this limiter, at once and in both directions, and returns
    /// whether it changed.
    /// </summary>
    /// <param name="bytesPerSecond">The new ceiling, or <see langword="null"/> for no limit.</param>
    public bool SetRate(long? bytesPerSecond)
    {
        var desired = Normalize(bytesPerSecond);
        TaskCompletionSource previous;

        lock (_sync)
        {
            if (_bytesPerSecond == desired)
            {
                // Re-applying the same ceiling must not wake everybody, or a config push that names it untouched
                // would briefly let every sleeping transfer race for the bucket at once.
                return false;
            }

            var now = _timeProvider.GetUtcNow();

            // While limited, the bucket holds what has accrued under the old rate; coming from unlimited it starts
            // empty, since there was no rate to accrue under.
            if (_bytesPerSecond is null)
            {
                // Starting at zero means the first ask is granted and only later ones pace.
                _tokens = 0;
            }
            else
            {
                RefillLocked(now);
            }

            _bytesPerSecond = desired;
            // Set after the refill so time under the old rate is never credited again at the new
            // one.
            _lastRefill = now;

            if (desired is { } rate)
            {
                // Credit and debt are bounded by the depth of the new rate, so neither carries over beyond what
                // the new ceiling allows.
                var capacity = CapacityFor(rate);
                // Example: 200,000 bytes of debt at a new 100,000 B/s ceiling becomes -25,000,
                // about a quarter second of wait.
                _tokens = Math.Clamp(_tokens, -capacity, capacity);
            }

            previous = _changed;
            _changed = NewSignal();
        }

        // Completed outside the lock; continuations run asynchronously, so waiters never resume
        // under it.
        previous.TrySetResult();

        return true;
    }

    /// <summary>
    /// Takes <paramref name="bytes"/> of allowance, waiting for the bucket to accrue it at the current ceiling when
    /// the bucket is in debt.
    /// </summary>
    public ValueTask WaitAsync(long bytes, CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return ValueTask.FromCanceled(cancellationToken);
        }

        // No ceiling, or nothing is to be taken: the steady state, so no allocation is paid for a transfer that is
        // not held back.
        if (bytes <= 0 || TryTake(bytes, out _, out _))
        {
            return ValueTask.CompletedTask;
        }

        return new ValueTask(WaitSlowAsync(bytes, cancellationToken));
    }

    /// <summary>
    /// Takes <paramref name="bytes"/> of allowance from a synchronous writer, for a stage that has no session to
    /// await — its thread simply blocks on the same wait the asynchronous path takes, so one ceiling still holds
    /// across both kinds of transfer.
    /// </summary>
    public void Wait(long bytes, CancellationToken cancellationToken = default) =>
        WaitAsync(bytes, cancellationToken).AsTask().GetAwaiter().GetResult();

    private async Task WaitSlowAsync(long bytes, CancellationToken cancellationToken)
    {
        for (; ; )
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (TryTake(bytes, out var delay, out var changed))
            {
                return;
            }

            // A fresh linked source per round lets the delay timer be cancelled when the rate
            // signal wins, so timers do not pile up.
            using var waiting = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var sleep = Task.Delay(delay, _timeProvider, waiting.Token);

            // Woken by accrual or by a rate change — either of which can make this bucket coverable — so a caller
            // never sleeps through an allowance that exists.
            await Task.WhenAny(sleep, changed).ConfigureAwait(false);

            // Ends the losing timer before the next attempt recomputes the wait.
            await waiting.CancelAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Either takes the allowance outright or reports, without taking anything, both how long the debt takes
    /// to be repaid at the current ceiling and the signal a rate change would complete, so that one attempt and the
    /// wait that follows it are always made against the same rate.
    /// </summary>
    private bool TryTake(long bytes, out TimeSpan delay, out Task changed)
    {
        lock (_sync)
        {
            changed = _changed.Task;
            delay = TimeSpan.Zero;

            if (_bytesPerSecond is not { } rate)
            {
                return true;
            }

            RefillLocked(_timeProvider.GetUtcNow());

            // Any non-negative balance admits the whole ask, so a 65,536-byte slice at a
            // 16,384-byte depth drives the bucket to -49,152.
            if (_tokens >= 0)
            {
                _tokens -= bytes;

                return true;
            }

            // Example: -49,152 tokens at 16,384 B/s is a three second delay.
            var seconds = -_tokens / rate;
            delay = TimeSpan.FromSeconds(seconds);

            // Waiting out less than this is a spin on the timer, not a paced transfer.
            if (delay < ShortestWait)
            {
                delay = ShortestWait;
            }

            return false;
        }
    }

    /// <summary>
    /// Accrues the time that has passed at the current ceiling, up to the bucket's depth. When unlimited it only
    /// moves the refill timestamp.
    /// </summary>
    private void RefillLocked(DateTimeOffset now)
    {
        if (_bytesPerSecond is not { } rate)
        {
            // Unreachable in the steady state, but kept so the timestamp never drifts mid-transition.
            _lastRefill = now;

            return;
        }

        var elapsed = now - _lastRefill;

        // A clock that stands still or steps backwards accrues nothing and leaves the timestamp
        // alone.
        if (elapsed <= TimeSpan.Zero)
        {
            return;
        }

        _tokens = Math.Min(CapacityFor(rate), _tokens + (elapsed.TotalSeconds * rate));
        _lastRefill = now;
    }

    private static TaskCompletionSource NewSignal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public override string ToString() =>
        BytesPerSecond is { } rate ? $"BandwidthLimiter {{ {rate} B/s }}" : "BandwidthLimiter { unlimited }";
}
