using System.IO.Pipelines;

namespace Allalin.Core;

/// <summary>
/// An upload in progress: the client's pushed bytes drained into one provider.
/// </summary>
internal sealed class UploadHandle : BrokerHandle
{
    private readonly Pipe _pipe;

    public UploadHandle(SharingPeer owner, SharingAccessRequest request, ITransferProviderLease lease, string path, long length)
        : base(owner, request, lease)
    {
        Length = length;
        // Same 1 MiB pause and 512 KiB resume thresholds as downloads, bounding what a client can
        // push ahead of the provider.
        _pipe = new Pipe(new PipeOptions(pauseWriterThreshold: 1024 * 1024, resumeWriterThreshold: 512 * 1024, useSynchronizationContext: false));

        // The length is the token the client sent, so the provider sees the size rather than probing it.
        Upload = Task.Run(() => lease.Provider.UploadAsync(
            new PipeUploadStream(_pipe.Reader, length, new TransferPauseGate()),
            path,
            cancellationToken: Lifetime.Token));
    }

    /// <summary>The length the client announced; a push that delivers any other amount is refused.</summary>
    public long Length { get; }

    /// <summary>Bytes actually pushed so far, so the close path can say how far the transfer got.</summary>
    public long Written { get; set; }

    /// <summary>What the client writes its pushed bytes into.</summary>
    public PipeWriter Writer => _pipe.Writer;

    /// <summary>The transfer itself, which resolves once the writer is completed — by the client's exact byte count or by an error.</summary>
    public Task<TransferResult> Upload { get; }

    /// <summary>Lets a provider stop reading the upload without declaring how much of it was consumed, so its
    /// disposal is not mistaken for a refusal to release the pipe.</summary>
    public ValueTask AbandonReaderAsync() => _pipe.Reader.CompleteAsync();

    protected override async ValueTask CloseAsync()
    {
        // A finished upload gets a clean completion; one still running is told it was cancelled,
        // not that input ended early.
        await _pipe.Writer.CompleteAsync(Upload.IsCompleted ? null : new OperationCanceledException()).ConfigureAwait(false);

        await AwaitQuietlyAsync(Upload).ConfigureAwait(false);

        // Reader completed last, after the provider has stopped or been given up on, so the pipe
        // is released either way.
        await _pipe.Reader.CompleteAsync().ConfigureAwait(false);
    }
}
