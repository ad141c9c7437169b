using System;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// Turns the absolute byte positions a cloud-drive service reports on its own thread into
/// cumulative, monotonic progress on the caller's bytes.
/// </summary>
internal sealed class CumulativeProgressReporter
{
    private readonly IProgress<TransferProgress>? _progress;
    private readonly long? _totalBytes;
    private readonly object _gate = new();
    /// <summary>
    /// Starts at -1 so that a first report of 0 bytes still counts as progress and is delivered.
    /// </summary>
    private long _bytesTransferred = -1;

    public CumulativeProgressReporter(
        IProgress<TransferProgress>? progress,
        long? totalBytes
    )
    {
        _progress = progress;
        _totalBytes = totalBytes;
    }

    /// <summary>The furthest cumulative byte count reported so far; <c>0</c> before any report.</summary>
    public long BytesTransferred
    {
        get
        {
            lock (_gate)
            {
                // Hides the -1 sentinel, so callers see 0 before the first report.
                return Math.Max(0, _bytesTransferred);
            }
        }
    }

    /// <summary>
    /// Reports that the transfer is at least this many bytes along. The value is clamped at the
    /// known total; an equal-or-lower report is swallowed, so the stream is forward-only.
    /// </summary>
    /// <param name="cumulativeBytes">Progress as an absolute byte position.</param>
    public void Report(long cumulativeBytes)
    {
        // Clamping happens outside the lock because it reads only immutable fields; e.g. a total
        // of 100 turns a report of 120 into 100.
        var bounded =
            _totalBytes is { } total && cumulativeBytes > total ? total : cumulativeBytes;

        lock (_gate)
        {
            // Equal or lower values are dropped, so each report the caller sees is strictly larger
            // than the last, even when service threads report out of order.
            if (bounded <= _bytesTransferred)
            {
                return;
            }

            _bytesTransferred = bounded;
            // Reported inside the lock so two threads cannot deliver their values to the caller in
            // reverse order.
            _progress?.Report(new TransferProgress(bounded, _totalBytes));
        }
    }
}
