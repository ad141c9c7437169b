namespace Allalin.Core;

/// <summary>
/// An open directory listing being paged out to a client.
/// </summary>
internal sealed class ListingHandle : BrokerHandle
{
    public ListingHandle(SharingPeer owner, SharingAccessRequest request, ITransferProviderLease lease, string path)
        : base(owner, request, lease)
    {
        // The enumerator is created at once but draws nothing until the first MoveNextAsync.
        Items = lease.Provider.ListAsync(path, Lifetime.Token).GetAsyncEnumerator(Lifetime.Token);
    }

    public IAsyncEnumerator<StorageItem> Items { get; }

    /// <summary>An entry already drawn past one page's worth, held for the next call rather than thrown away.</summary>
    public StorageItem? Pending { get; set; }

    protected override async ValueTask CloseAsync()
    {
        // Enumerator disposal lets a provider whose listing walks a paged endpoint stop issuing further requests.
        // Bounded all the same, so a provider that holds the disposal open does not hold the caller's close
        // command with it.
        try
        {
            // Bounded like other closes; a disposal still running after CloseTimeout is left
            // behind.
            await Items.DisposeAsync().AsTask().WaitAsync(CloseTimeout).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Cancellation is the expected outcome, and a caller is done with its handle either way.
        }
    }
}
