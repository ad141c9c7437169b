namespace Allalin.Core;

/// <summary>
/// One open operation against a brokered connection, held between the commands of its session. This is what
/// <see cref="SharingAccessMode"/> names the seam for: the relay's credentials stay in the lease and stop being
/// proof of ability here, and every Get, Put, List and op refers back to a handle the broker itself issued.
/// </summary>
internal abstract class BrokerHandle : IAsyncDisposable
{
    private int _disposed;

    /// <summary>The capability's own identifier, so a client's command names an operation rather than a provider.</summary>
    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>
    /// Cancelled when the handle is disposed, so an operation the client abandons midway — a paused upload, an
    /// unread download — surrenders the provider it holds instead of keeping it to transfer bytes nobody will read.
    /// </summary>
    public CancellationTokenSource Lifetime { get; } = new();

    /// <summary>
    /// How long closing may wait for an orphaned task to notice its cancellation — near instantly for the SDK-backed
    /// providers, but a third party one may not poll faster than every few seconds, so a fixed short limit would
    /// declare a deadlock that is not one.
    /// </summary>
    public TimeSpan CloseTimeout { get; init; } = TimeSpan.FromSeconds(10);

    protected BrokerHandle(SharingPeer owner, SharingAccessRequest request, ITransferProviderLease lease)
    {
        Owner = owner;
        Request = request;
        Lease = lease;
    }

    public SharingPeer Owner { get; }

    public SharingAccessRequest Request { get; }

    public ITransferProviderLease Lease { get; }

    public DateTimeOffset LastUsed { get; set; }

    public bool InUse { get; set; }

    /// <summary>
    /// Set once the handle's close has been moved off the command's path, so closing the same handle twice does not
    /// wait for — or report the failure of — work that is already being torn down.
    /// </summary>
    public bool Detached { get; set; }

    /// <summary>
    /// The session the capability was created to serve. Zero when no session was named — a bare connection served
    /// without one — in which case only the session registry's own teardown releases it.
    /// </summary>
    public Guid SessionId { get; init; }

    /// <summary>
    /// Releases the capability: aborts whatever work is still attached to it, then releases the provider borrow last,
    /// so the provider stays held only while the abort is actually reached — never by waiting on the work first,
    /// which a provider that does not poll in time would hold indefinitely.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Only the first call tears down; later and concurrent calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Cancelled before closing so the provider's own work sees the abort while the subclass
        // drains it.
        Lifetime.Cancel();

        try
        {
            await CloseAsync().ConfigureAwait(false);
        }
        finally
        {
            // The lease and token source are released even when closing throws.
            await Lease.DisposeAsync().ConfigureAwait(false);
            Lifetime.Dispose();
        }
    }

    protected abstract ValueTask CloseAsync();

    /// <summary>Waits for a task the handle is discarding, giving up after <see cref="CloseTimeout"/>: closing must
    /// always return control to the caller, so a provider that refuses to be interrupted is orphaned rather than
    /// waited on.</summary>
    protected async ValueTask AwaitQuietlyAsync(Task work)
    {
        try
        {
            // A timeout leaves the task running unobserved; the handle still closes.
            await work.WaitAsync(CloseTimeout).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Cancellation is the normal outcome here, and closing is best effort by definition: the client has
            // already seen the result it was owed, so nothing is served by reporting a failure no one will read.
        }
    }
}
