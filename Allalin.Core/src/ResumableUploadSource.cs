namespace Allalin.Core;

/// <summary>
/// The local file an upload session sends, read range by range, so a provider can send again only the
/// parts its storage does not hold yet.
/// </summary>
public sealed class ResumableUploadSource
{
    private readonly ITransferFileStore _files;
    private readonly string _localPath;
    private readonly LocalSourceInfo _described;
    private readonly Func<Stream, long, Stream> _wrap;

    /// <param name="files">Where the file is read from.</param>
    /// <param name="localPath">The file.</param>
    /// <param name="described">Its size and version when the upload began.</param>
    /// <param name="wrap">
    /// Wraps each range opened, with how many bytes it holds, e.g. to pause and pace what the provider reads.
    /// </param>
    public ResumableUploadSource(
        ITransferFileStore files,
        string localPath,
        LocalSourceInfo described,
        Func<Stream, long, Stream>? wrap = null)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentException.ThrowIfNullOrWhiteSpace(localPath);
        _files = files;
        _localPath = localPath;
        _described = described;
        _wrap = wrap ?? ((stream, _) => stream);
    }

    /// <summary>The file's size when the upload began.</summary>
    public long Length => _described.Length;

    /// <summary>The file's version when the upload began: a session is carried on only for the same version.</summary>
    public string? Version => _described.Version;

    /// <summary>Whether a session started for this file can be told apart from one for another version of it.</summary>
    public bool CanBeResumed => !string.IsNullOrEmpty(Version);

    /// <summary>Whether the file is still the one the upload began with.</summary>
    public async Task<bool> IsUnchangedAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await _files.DescribeSourceAsync(_localPath, cancellationToken).ConfigureAwait(false) == _described;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
    }

    /// <summary>Opens <paramref name="length"/> bytes of the file from <paramref name="offset"/> on.</summary>
    public async Task<Stream> OpenRangeAsync(long offset, long length, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfNegative(length);

        var stream = await _files.OpenSourceAsync(_localPath, cancellationToken).ConfigureAwait(false);
        stream.Seek(offset, SeekOrigin.Begin);
        return _wrap(new RangeReadStream(stream, length), length);
    }

    /// <summary>At most a given number of bytes of a stream, read forwards once.</summary>
    private sealed class RangeReadStream(Stream inner, long length) : Stream
    {
        private long _position;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => length;

        public override long Position
        {
            get => _position;
            set => throw new NotSupportedException("A range is read once, from its start.");
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            var wanted = (int)Math.Min(buffer.Length, length - _position);
            if (wanted <= 0)
                return 0;

            var read = await inner.ReadAsync(buffer[..wanted], cancellationToken).ConfigureAwait(false);
            _position += read;
            return read;
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override int Read(byte[] buffer, int offset, int count) =>
            ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) =>
            throw new NotSupportedException("A range is read once, from its start.");

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }

        public override ValueTask DisposeAsync() => inner.DisposeAsync();
    }
}
