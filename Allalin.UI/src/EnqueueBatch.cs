namespace Allalin.UI;

using System;
using System.Threading;

/// <summary>
/// One Connection's pending enqueue behind its own token, linked to the caller's so either
/// can stop it. Disposing hands the batch back to its owner and frees the token's source.
/// </summary>
/// <remarks>
/// Stopping is latched behind a volatile read, so a stop that arrives after the batch was
/// disposed does nothing rather than cancel a disposed source.
/// </remarks>
public sealed class EnqueueBatch : IDisposable
{
    private readonly CancellationTokenSource _stopping;
    private readonly Action<EnqueueBatch> _release;
    /// <summary>
    /// 0 while live, 1 once disposed; an int so Interlocked can set it exactly once.
    /// </summary>
    private int _disposed;

    internal EnqueueBatch(Guid connectionId, CancellationToken caller, Action<EnqueueBatch> release)
    {
        ConnectionId = connectionId;
        // Linked, so cancelling the caller's token also cancels this batch's token, while Stop
        // cancels only this one.
        _stopping = CancellationTokenSource.CreateLinkedTokenSource(caller);
        _release = release;
    }

    public Guid ConnectionId { get; }
    public CancellationToken Token => _stopping.Token;

    /// <summary>
    /// Whether this batch was stopped, recorded here rather than asked of the token's own
    /// flag because the token also reports cancelled when only the caller's token was.
    /// </summary>
    public bool WasStopped { get; private set; }

    internal void Stop()
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // Set before cancelling, so code woken by the cancellation already sees WasStopped as
        // true.
        WasStopped = true;
        try
        {
            _stopping.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // A dispose that lost its race against this check has finished: its batch was
            // already dead.
        }
    }

    public void Dispose()
    {
        // Only the first Dispose runs the release and frees the source; later calls return at
        // once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Released before the source is disposed, so the owner stops handing this batch out before
        // its token dies.
        _release(this);
        _stopping.Dispose();
    }
}
