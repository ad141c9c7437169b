using System.Buffers;

namespace Allalin.Core;

/// <summary>
/// A download's destination while its bytes arrive. Nothing takes the destination's name until
/// <see cref="CommitAsync"/>; disposing without committing leaves the destination as it was.
/// </summary>
public interface ITransferSink : IAsyncDisposable
{
    /// <summary>How many bytes were already there when the sink was opened: where the download continues.</summary>
    long StartOffset { get; }

    /// <summary>How many bytes the sink holds, those from before it was opened included.</summary>
    long BytesWritten { get; }

    ValueTask WriteAsync(ReadOnlySequence<byte> data, CancellationToken cancellationToken = default);

    /// <summary>Reads back what was written, e.g. to check its checksum before committing.</summary>
    ValueTask<Stream> OpenWrittenAsync(CancellationToken cancellationToken = default);

    /// <summary>Gives the written bytes the destination's name.</summary>
    ValueTask CommitAsync(CancellationToken cancellationToken = default);
}
