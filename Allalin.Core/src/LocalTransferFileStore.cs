namespace Allalin.Core;

using System.Buffers;

/// <summary>
/// What <see cref="LocalTransferFileStore.DescribeSourceAsync"/> reports about a local file.
/// </summary>
/// <param name="Length">The file's size in bytes.</param>
/// <param name="Version">
/// Its version: the size and last-write time, so a changed file, even one that kept its
/// size, reads as new.
/// </param>
public readonly record struct LocalSourceInfo(long Length, string Version);

/// <summary>
/// The file system as a Transfer's local end: the local side of an upload or download is a
/// file on this disk.
/// </summary>
/// <remarks>
/// Everything here maps onto <c>System.IO</c> directly, behind the
/// <see cref="ITransferFileStore"/> seam.
/// </remarks>
public sealed class LocalTransferFileStore : ITransferFileStore
{
    /// <summary>Appended to a Destination file's name while its bytes are still arriving.</summary>
    /// <remarks>
    /// A half-written file wearing the Destination's own name would be indistinguishable
    /// from a finished one, and a Resume would trust it.
    /// </remarks>
    public const string PartialSuffix = ".allalin-partial";

    /// <summary>
    /// The FileStream buffer, also the unit progress is reported in. 64 KiB keeps the
    /// progress stream frequent on a slow SMB share and still cheap on a fast link.
    /// </summary>
    private const int StreamBufferBytes = 64 * 1024;

    /// <summary>How close two last-write times must be to count as the same file.</summary>
    /// <remarks>
    /// FAT's modification time has two-second resolution, and copying or zipping across
    /// machines copies timestamps imprecisely, so a tight comparison would call the same
    /// file changed.
    /// </remarks>
    public static readonly TimeSpan WriteTimeTolerance = TimeSpan.FromSeconds(2);

    /// <inheritdoc />
    public ValueTask<LocalSourceInfo> DescribeSourceAsync(
        string localPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);
        cancellationToken.ThrowIfCancellationRequested();

        // FileInfo reads size and timestamp together here, so the Length and the version below
        // describe the same snapshot of the file.
        var file = new FileInfo(localPath);
        if (!file.Exists)
            throw new FileNotFoundException($"No file to upload at '{localPath}'.", localPath);

        // The version joins size and last-write ticks with a colon under the invariant culture, so
        // a 1,048,576-byte file written at tick 638000000000000000 reads
        // "1048576:638000000000000000" on every machine and in every locale.
        var version = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{file.Length}:{file.LastWriteTimeUtc.Ticks}");

        return ValueTask.FromResult(new LocalSourceInfo(file.Length, version));
    }

    /// <inheritdoc />
    public ValueTask<Stream> OpenSourceAsync(
        string localPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);
        cancellationToken.ThrowIfCancellationRequested();

        // SequentialScan is the access pattern the copy itself has.
        Stream stream = new FileStream(localPath, new FileStreamOptions
        {
            Mode = FileMode.Open,
            Access = FileAccess.Read,
            Share = FileShare.Read,
            BufferSize = StreamBufferBytes,
            Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
        });

        return ValueTask.FromResult(stream);
    }

    /// <inheritdoc />
    public ValueTask<ITransferSink> OpenSinkAsync(
        string localPath,
        bool resume = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);
        cancellationToken.ThrowIfCancellationRequested();

        // Directory.CreateDirectory succeeds silently when the directory already exists, so
        // the normal case pays for no existence check.
        var folder = Path.GetDirectoryName(Path.GetFullPath(localPath));
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);

        // The partial lives beside the Destination under the same name plus the suffix, so
        // DiscardPartialAsync can find it again from the Destination path alone.
        var partialPath = localPath + PartialSuffix;

        // Only a Resume picks up an existing partial; otherwise it is started fresh.
        var bytesAlreadyWritten = resume ? ExistingPartialLength(partialPath) : 0L;

        // FileMode.Append opens after the bytes already written; Create starts the partial empty.
        var stream = new FileStream(partialPath, new FileStreamOptions
        {
            Mode = bytesAlreadyWritten > 0 ? FileMode.Append : FileMode.Create,
            Access = FileAccess.Write,
            Share = FileShare.Read,
            BufferSize = StreamBufferBytes,
            Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
        });

        // The write position is set explicitly to the first byte not yet written.
        if (bytesAlreadyWritten > 0)
            stream.Seek(bytesAlreadyWritten, SeekOrigin.Begin);

        // The sink is told whether this was a Resume, which decides whether a failed transfer
        // keeps its partial on disk for the next attempt.
        return ValueTask.FromResult<ITransferSink>(
            new LocalTransferSink(localPath, partialPath, stream, bytesAlreadyWritten, resume));
    }

    /// <inheritdoc />
    public ValueTask DiscardPartialAsync(
        string localPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);
        cancellationToken.ThrowIfCancellationRequested();

        // Only the partial is touched; the Destination itself, finished or not, is left as it is.
        DeletePartial(localPath + PartialSuffix);
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public ValueTask<LocalDeleteOutcome> DeleteAsync(
        string localPath,
        DateTimeOffset? unchangedSince = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);
        cancellationToken.ThrowIfCancellationRequested();

        // A Transfer removes a file, never a folder: File.Delete on a directory is a
        // no-op, which would let a caller believe it had returned the space.
        if (Directory.Exists(localPath))
            throw new InvalidOperationException(
                $"'{localPath}' is a folder; a Transfer deletes one file and never a folder.");

        // An absent file counts as an outcome rather than an error, so a repeated delete of the
        // same Destination reports AlreadyGone instead of throwing.
        var file = new FileInfo(localPath);
        if (!file.Exists)
            return ValueTask.FromResult(LocalDeleteOutcome.AlreadyGone);

        // A file written after it was Acknowledged, by more than the timestamp tolerance,
        // has changed since and is kept.
        if (unchangedSince is { } acknowledgedAt &&
            new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero) > acknowledgedAt.ToUniversalTime() + WriteTimeTolerance)
        {
            // With unchangedSince null no comparison is made and the file is deleted whatever its
            // timestamp.
            return ValueTask.FromResult(LocalDeleteOutcome.KeptBecauseItChanged);
        }

        // A read-only file refuses File.Delete. The downloaded Destination is still
        // Acknowledged, so its space should still come back.
        if (file.IsReadOnly)
            file.IsReadOnly = false;

        // File.Delete can still throw here, for a file held open elsewhere or access denied; this
        // method does not catch either.
        file.Delete();
        return ValueTask.FromResult(LocalDeleteOutcome.Deleted);
    }

    private static void DeletePartial(string partialPath)
    {
        try
        {
            // File.Delete on a path that does not exist does nothing, so a missing partial needs
            // no check first.
            File.Delete(partialPath);
        }
        catch (IOException)
        {
            // Discarding a partial is best effort; one that cannot be removed is left behind.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Gets the length of an existing partial file, or 0 when there is none.
    /// </summary>
    private static long ExistingPartialLength(string partialPath)
    {
        // A partial that cannot be read counts as none, so the download starts over from byte zero
        // instead of failing to open.
        try
        {
            var info = new FileInfo(partialPath);
            return info.Exists ? info.Length : 0L;
        }
        catch (IOException)
        {
            return 0L;
        }
        catch (UnauthorizedAccessException)
        {
            return 0L;
        }
    }

    private sealed class LocalTransferSink : ITransferSink
    {
        private readonly string destinationPath;
        private readonly string partialStorePath;
        private readonly FileStream stream;

        //// When the caller asked to resume, the partial stays on disk after a failure so a
        //// later attempt can pick it up.
        private readonly bool retainPartialOnFailure;

        private bool closed;
        private bool committed;

        public LocalTransferSink(
            string finalPath,
            string partialPath,
            FileStream stream,
            long startOffset,
            bool retainPartial)
        {
            destinationPath = finalPath;
            partialStorePath = partialPath;
            this.stream = stream;
            retainPartialOnFailure = retainPartial;
            StartOffset = startOffset;
            // BytesWritten starts at the resumed offset, so it counts bytes in the whole file
            // rather than bytes written by this sink; a resume from 4096 that then writes 1000
            // reports 5096.
            BytesWritten = startOffset;
        }

        public long StartOffset { get; }

        public long BytesWritten { get; private set; }

        public async ValueTask WriteAsync(
            ReadOnlySequence<byte> data,
            CancellationToken cancellationToken = default)
        {
            // Writing after CommitAsync or DisposeAsync throws, since the stream has already been
            // closed.
            ObjectDisposedException.ThrowIf(closed, this);

            // Each segment of the sequence is written in turn.
            foreach (var segment in data)
                await stream.WriteAsync(segment, cancellationToken).ConfigureAwait(false);

            // The count grows only after every segment is written, so a write that fails partway
            // leaves BytesWritten short of what may be on disk.
            BytesWritten += data.Length;
        }

        public ValueTask<Stream> OpenWrittenAsync(CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(closed, this);
            cancellationToken.ThrowIfCancellationRequested();

            // Bytes still held in the write stream's buffer go to disk before the read opens.
            this.stream.Flush();

            // FileShare.ReadWrite admits the write stream that is still open, without which
            // this open would throw IOException.
            Stream stream = new FileStream(partialStorePath, new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.ReadWrite,
                BufferSize = StreamBufferBytes,
                Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
            });

            return ValueTask.FromResult(stream);
        }

        public async ValueTask CommitAsync(CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(closed, this);

            // Closed BEFORE the rename so the directory entry's name and size agree before
            // anything else looks at the file.
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            await stream.DisposeAsync().ConfigureAwait(false);
            // Set before the move, so that if File.Move throws, DisposeAsync does not dispose the
            // stream a second time and, with committed still false, can still remove the partial.
            closed = true;

            // Overwrite is what lets a Resume or a second Transfer replace an existing
            // Destination.
            File.Move(partialStorePath, destinationPath, overwrite: true);
            // Set only after the move succeeds; from then on DisposeAsync leaves the file alone,
            // because the partial path no longer exists.
            committed = true;
        }

        public async ValueTask DisposeAsync()
        {
            if (!closed)
            {
                // Disposing without committing leaves the data under the partial name and never at
                // the Destination.
                await stream.DisposeAsync().ConfigureAwait(false);
                closed = true;
            }

            // A committed partial has already become the Destination. An uncommitted one is
            // removed unless the caller asked to resume.
            if (!committed && !retainPartialOnFailure)
                LocalTransferFileStore.DeletePartial(partialStorePath);
        }
    }
}
