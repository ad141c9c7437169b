using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Allalin.Core;

namespace Allalin.UI;

/// <summary>
/// Owns the provider and its session when built publicly. When built for the pool, disposing hands
/// it back instead of closing it.
/// </summary>
public sealed class ConnectionProvider : IAsyncDisposable, IDisposable
{
    private readonly Action? _returnToPool;
    private readonly Action? _discardFromPool;
    /// <summary>
    /// 0 until the first Dispose or DisposeAsync, then 1. Interlocked.Exchange lets only one call,
    /// sync or async, do the work.
    /// </summary>
    private int _disposed;

    public ConnectionProvider(ICloudProvider provider, ProviderSession session)
    {
        Provider = provider ?? throw new ArgumentNullException(nameof(provider));
        Session = session ?? throw new ArgumentNullException(nameof(session));
    }

    /// <summary>
    ///     The form a connection takes once it is shared: disposing it returns it to the
    ///     pool it was lent out of instead of closing it.
    /// </summary>
    internal ConnectionProvider(
        ICloudProvider provider,
        ProviderSession session,
        Action returnToPool,
        Action discardFromPool)
        : this(provider, session)
    {
        ArgumentNullException.ThrowIfNull(returnToPool);
        ArgumentNullException.ThrowIfNull(discardFromPool);

        _returnToPool = returnToPool;
        _discardFromPool = discardFromPool;
    }

    public ICloudProvider Provider { get; }

    public ProviderSession Session { get; }

    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    /// <summary>Whether the provider belongs to the connection pool rather than to its holder.</summary>
    public bool IsPooled => _returnToPool != null;

    /// <summary>
    ///     Asks the pool to drop the provider, for a connection whose session can no longer
    ///     be trusted, so that the next connect does not hand this one out again. Does
    ///     nothing for a provider that is not pooled.
    /// </summary>
    public void Discard() => _discardFromPool?.Invoke();

    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return ValueTask.CompletedTask;
        }

        // A pooled provider is returned, not disposed. The pool stays its owner.
        if (_returnToPool != null)
        {
            _returnToPool();
            return ValueTask.CompletedTask;
        }

        return Provider.DisposeAsync();
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        if (_returnToPool != null)
        {
            _returnToPool();
            return;
        }

        var disposal = Provider.DisposeAsync();
        // A ValueTask that has not completed is blocked on through AsTask. Calling GetResult
        // directly on an incomplete ValueTask is not supported.
        if (!disposal.IsCompleted)
        {
            disposal.AsTask().GetAwaiter().GetResult();
            return;
        }

        // Calling GetResult on a completed disposal still rethrows any exception it ended with.
        disposal.GetAwaiter().GetResult();
    }
}

/// <summary>
///     Every cache that keeps something derived from a connection's account, told together
///     when a connection is to be forgotten.
/// </summary>
public sealed class ConnectionProviderCaches : IConnectionProviderCache
{
    /// <param name="caches">Every cache derived from a connection's account.</param>
    public ConnectionProviderCaches(IReadOnlyList<IConnectionProviderCache> caches)
    {
        Caches = caches ?? throw new ArgumentNullException(nameof(caches));
    }

    /// <summary>The caches told when a connection is forgotten.</summary>
    public IReadOnlyList<IConnectionProviderCache> Caches { get; }

    /// <inheritdoc />
    public void Forget(Guid connectionId)
    {
        // Caches are told in list order. An exception from one stops the rest from being told.
        foreach (var cache in Caches)
        {
            cache.Forget(connectionId);
        }
    }
}

public abstract class ConnectionProviderFactory
{
    public abstract Task<ConnectionProvider> ConnectAsync(
        ActiveConnection connection,
        CancellationToken cancellationToken = default);
}
