/*
 * Keeps a time-ordered list of timestamped cumulative byte counts and derives speed from the
 * oldest and newest samples still inside the window. Each Measure call records a sample, prunes
 * old ones, then recomputes BytesPerSecond. Reset clears everything, and Restart seeds one fresh
 * sample.
 */
namespace Allalin.Core;

/// <summary>A moving average of transfer speed over a fixed time window.</summary>
/// <remarks>
/// Time that passes without bytes counts as zero bytes, so a stall is immediately visible and a
/// sudden burst snaps back down once its sample leaves the window.
/// </remarks>
internal sealed class TransferSpeedometer
{
    public const int MaxSamples = 256;

    private readonly TimeSpan _window;
    private readonly List<Sample> _samples = new();

    public TransferSpeedometer(TimeSpan window)
    {
        if (window <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(window), window, "A rolling average needs a window with some time in it.");
        _window = window;
    }

    public double? BytesPerSecond { get; private set; }

    public void Reset()
    {
        _samples.Clear();
        BytesPerSecond = null;
    }

    public void Restart(DateTimeOffset now, long bytesTransferred)
    {
        Reset();
        _samples.Add(new Sample(now, bytesTransferred));
    }

    public double? Measure(DateTimeOffset now, long bytesTransferred)
    {
        Record(now, bytesTransferred);
        Prune(now);
        // With a single sample there is no interval yet, so the previous value is returned, which
        // is null after a reset.
        if (_samples.Count < 2) return BytesPerSecond;

        var oldest = _samples[0];
        var newest = _samples[^1];
        var elapsed = (newest.At - oldest.At).TotalSeconds;
        if (elapsed <= 0) return BytesPerSecond;
        // Negative deltas are clamped to zero; for example, 1000 bytes then 6000 bytes two seconds
        // later gives 2500 bytes per second.
        BytesPerSecond = Math.Max(0, newest.BytesTransferred - oldest.BytesTransferred) / elapsed;
        return BytesPerSecond;
    }

    private void Record(DateTimeOffset now, long bytesTransferred)
    {
        if (_samples.Count == 0)
        {
            _samples.Add(new Sample(now, bytesTransferred));
            return;
        }

        var latest = _samples[^1];
        // A clock that moves backwards discards all history instead of producing a negative
        // interval.
        if (now < latest.At)
        {
            Restart(now, bytesTransferred);
            return;
        }
        // Two readings at the same instant are merged, keeping the larger count, so sample times
        // stay strictly increasing.
        if (now == latest.At)
        {
            _samples[^1] = new Sample(now, Math.Max(latest.BytesTransferred, bytesTransferred));
        }
        else
        {
            _samples.Add(new Sample(now, bytesTransferred));
        }
    }

    private void Prune(DateTimeOffset now)
    {
        var cutoff = now - _window;
        var expired = 0;
        while (expired < _samples.Count - 1 && _samples[expired + 1].At <= cutoff) expired++;
        if (expired > 0) _samples.RemoveRange(0, expired);
        if (_samples.Count > MaxSamples) _samples.RemoveRange(0, _samples.Count - MaxSamples);
    }

    private readonly record struct Sample(DateTimeOffset At, long BytesTransferred);
}
