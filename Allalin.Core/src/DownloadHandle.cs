using System.IO.Pipelines;

namespace Allalin.Core;

/// <summary>
/// A download in progress: one provider pushing into a pipe while the client drains the other end.
/// </summary>
internal sealed class DownloadHandle : BrokerHandle
{
    private readonly Pipe _pipe;

    public DownloadHandle(SharingPeer owner, SharingAccessRequest request, ITransferProviderLease lease, string path, long offset)
        : base(owner, request, lease)
    {
        // The provider pauses once 1 MiB sits unread and resumes at 512 KiB, bounding memory per
        // download.
        _pipe = new Pipe(new PipeOptions(pauseWriterThreshold: 1024 * 1024, resumeWriterThreshold: 512 * 1024, useSynchronizationContext: false));

        // Run on the thread pool so the constructor returns before the provider starts writing.
        Download = Task.Run(() => DownloadAsync(lease.Provider, path, offset));
    }

    /// <summary>What the client reads the payload from after its <c>ReadResult</c> acknowledgement.</summary>
    public PipeReader Reader => _pipe.Reader;

    /// <summary>The transfer itself, so a client that hangs up early can learn what it would have produced.</summary>
    public Task<TransferResult> Download { get; }

    protected override async ValueTask CloseAsync()
    {
        // Completing the reader releases a provider blocked on back pressure — which the cancelled token then
        // turns into an orderly cancellation rather than a write to a reader nobody holds.
        await _pipe.Reader.CompleteAsync().ConfigureAwait(false);

        await AwaitQuietlyAsync(Download).ConfigureAwait(false);
    }

    private async Task<TransferResult> DownloadAsync(ICloudProvider provider, string path, long offset)
    {
        try
        {
            // leaveOpen keeps the writer usable so completion below carries the outcome to the
            // reader.
            var sink = _pipe.Writer.AsStream(leaveOpen: true);
            var result = await provider.DownloadAsync(path, sink, offset, cancellationToken: Lifetime.Token)
                .ConfigureAwait(false);

            await _pipe.Writer.CompleteAsync().ConfigureAwait(false);

            return result;
        }
        catch (Exception failure)
        {
            // Completing with the failure lets the client's read observe the error instead of a
            // short, clean end.
            await _pipe.Writer.CompleteAsync(failure).ConfigureAwait(false);

            throw;
        }
    }
}
