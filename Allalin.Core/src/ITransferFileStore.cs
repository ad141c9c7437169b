namespace Allalin.Core;

/// <summary>The local end of a Transfer: the files on this computer it reads, writes and deletes.</summary>
public interface ITransferFileStore
{
    /// <summary>The size and version of the local file an upload sends.</summary>
    ValueTask<LocalSourceInfo> DescribeSourceAsync(string localPath, CancellationToken cancellationToken = default);

    ValueTask<Stream> OpenSourceAsync(string localPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Where a download writes; with <paramref name="resume"/> it continues after the bytes a previous attempt left.
    /// </summary>
    ValueTask<ITransferSink> OpenSinkAsync(string localPath, bool resume = false, CancellationToken cancellationToken = default);

    /// <summary>Drops what an unfinished download left of <paramref name="localPath"/>.</summary>
    ValueTask DiscardPartialAsync(string localPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes one local file, unless it was written after <paramref name="unchangedSince"/>.
    /// </summary>
    ValueTask<LocalDeleteOutcome> DeleteAsync(string localPath, DateTimeOffset? unchangedSince = null, CancellationToken cancellationToken = default);
}
