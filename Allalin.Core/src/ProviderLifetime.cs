namespace Allalin.Core;

/// <summary>
/// The life of one provider instance: every public call runs as an operation whose token also ends
/// when the provider is disposed, and disposal waits for the operations still running before it
/// releases what the provider holds.
/// </summary>
public sealed class ProviderLifetime
{
    /// <summary>How long disposal waits for running operations when the owner does not say.</summary>
    private static readonly TimeSpan DefaultDrainTimeout = TimeSpan.FromSeconds(10);

    private readonly string _owner;
    private readonly TimeSpan _drainTimeout;
    private readonly CancellationTokenSource _disposing = new();
    private readonly object _sync = new();
    private int _running;
    private TaskCompletionSource? _drained;
    private int _disposed;

    /// <param name="owner">The provider's name, for the message of a call made after disposal.</param>
    /// <param name="drainTimeout">How long disposal waits for running operations; ten seconds when null.</param>
    public ProviderLifetime(string owner, TimeSpan? drainTimeout = null)
    {
        _owner = owner;
        _drainTimeout = drainTimeout ?? DefaultDrainTimeout;
    }

    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    public void ThrowIfDisposed()
    {
        if (IsDisposed)
        {
            throw new ObjectDisposedException(_owner);
        }
    }

    /// <summary>
    /// Starts an operation. Its token ends with <paramref name="cancellationToken"/> or with the
    /// provider's disposal, whichever comes first; disposing the operation ends it.
    /// </summary>
    public ProviderOperation Begin(CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            _running++;
        }

        return new ProviderOperation(this, CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposing.Token));
    }

    /// <summary>
    /// Runs an enumeration under a token that disposal also ends. The enumeration does not hold
    /// disposal back: a long listing is cancelled rather than waited for.
    /// </summary>
    public async IAsyncEnumerable<T> Track<T>(
        Func<CancellationToken, IAsyncEnumerable<T>> enumerate,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposing.Token);
        await foreach (var item in enumerate(linked.Token).WithCancellation(linked.Token).ConfigureAwait(false))
        {
            yield return item;
        }
    }

    /// <summary>Ends the instance: cancels running operations, waits for them, then runs <paramref name="release"/> once.</summary>
    public async Task DisposeAsync(Action release)
    {
        var drained = StartDisposing();
        if (drained is null)
        {
            return;
        }

        await Task.WhenAny(drained, Task.Delay(_drainTimeout)).ConfigureAwait(false);
        release();
    }

    /// <inheritdoc cref="DisposeAsync"/>
    public void Dispose(Action release)
    {
        var drained = StartDisposing();
        if (drained is null)
        {
            return;
        }

        drained.Wait(_drainTimeout);
        release();
    }

    /// <returns>A task that completes when no operation runs, or null when disposal already started.</returns>
    private Task? StartDisposing()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return null;
        }

        _disposing.Cancel();
        lock (_sync)
        {
            if (_running == 0)
            {
                return Task.CompletedTask;
            }

            _drained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            return _drained.Task;
        }
    }

    internal void End()
    {
        lock (_sync)
        {
            if (--_running == 0)
            {
                _drained?.TrySetResult();
            }
        }
    }
}

/// <summary>One running call of the provider.</summary>
public sealed class ProviderOperation : IDisposable
{
    private readonly ProviderLifetime _lifetime;
    private readonly CancellationTokenSource _linked;
    private int _ended;

    internal ProviderOperation(ProviderLifetime lifetime, CancellationTokenSource linked)
    {
        _lifetime = lifetime;
        _linked = linked;
    }

    /// <summary>Ends with the caller's token or with the provider's disposal.</summary>
    public CancellationToken Token => _linked.Token;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _ended, 1) != 0)
        {
            return;
        }

        _linked.Dispose();
        _lifetime.End();
    }
}
