namespace Allalin.Core;

/// <summary>
/// Pause state for live Transfers: while paused, <see cref="WaitWhilePausedAsync"/> waits until
/// <see cref="Resume"/> is called.
/// </summary>
internal sealed class TransferPauseGate
{
    private readonly object _gate = new();
    /// <summary>
    /// Null means not paused; a non-null source is the pause that waiters await, and a new one is
    /// created for each pause.
    /// </summary>
    private TaskCompletionSource? _paused;

    public bool IsPaused
    {
        get
        {
            lock (_gate)
            {
                return _paused is not null;
            }
        }
    }

    public bool Pause()
    {
        lock (_gate)
        {
            // A second Pause keeps the existing source so waiters already parked on it are not
            // stranded.
            if (_paused is not null)
            {
                return false;
            }

            // Continuations run asynchronously so Resume's TrySetResult does not run waiters' code
            // inline on the caller's thread.
            _paused = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            return true;
        }
    }

    public bool Resume()
    {
        TaskCompletionSource? paused;
        // The field is swapped out under the lock but completed outside it, so waiter
        // continuations never run while the lock is held.
        lock (_gate)
        {
            paused = _paused;
            _paused = null;
        }

        if (paused is null)
        {
            return false;
        }

        paused.TrySetResult();
        return true;
    }

    public ValueTask WaitWhilePausedAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            // Fast path: when not paused no task is allocated, and a cancelled token still yields
            // a cancelled result to match the slow path.
            if (_paused is null)
            {
                return cancellationToken.IsCancellationRequested
                    ? ValueTask.FromCanceled(cancellationToken)
                    : ValueTask.CompletedTask;
            }
        }

        return new ValueTask(WaitCoreAsync(cancellationToken));
    }

    /// <summary>
    /// Waits until the current pause is released, looping past any recreate where another
    /// Pause raced in.
    /// </summary>
    private async Task WaitCoreAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            Task? waiting;
            // Only the task is read under the lock; the await happens outside so Pause and Resume
            // are never blocked by a waiter.
            lock (_gate)
            {
                waiting = _paused?.Task;
            }

            if (waiting is null)
            {
                // Unpaused: surface cancellation like Task.Delay(0, token) would.
                cancellationToken.ThrowIfCancellationRequested();
                return;
            }

            // The gate may already have been taken over and released between the snapshot above and
            // here; the loop then picks up the new one.
            await waiting.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public TransferPauseGate()
    {
    }
}
