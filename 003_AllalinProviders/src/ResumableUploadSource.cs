namespace Allalin.Providers;

/// <summary>
/// The bytes of an upload that can be read again from any offset, so a session interrupted part way
/// can be resumed from where the storage says it stopped.
/// </summary>
public abstract class ResumableUploadSource
{
    /// <summary>How many bytes the upload holds.</summary>
    public abstract long Length { get; }

    /// <summary>
    /// What identifies this content among later changes of it, such as a file's length and time of
    /// last change; null when nothing does, and then no session is kept for it.
    /// </summary>
    public abstract string? Version { get; }

    /// <summary>Whether a session may be recorded for this source, to be resumed by a later attempt.</summary>
    public bool CanBeResumed => Version is not null;

    /// <summary>Opens <paramref name="length"/> bytes from <paramref name="offset"/> on.</summary>
    public abstract Task<Stream> OpenRangeAsync(long offset, long length, CancellationToken cancellationToken);

    /// <summary>Whether the content is still the one <see cref="Version"/> names.</summary>
    public abstract Task<bool> IsUnchangedAsync(CancellationToken cancellationToken);

    /// <summary>A file on this computer, named by its length and time of last change.</summary>
    public static ResumableUploadSource ForFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return new FileSource(Path.GetFullPath(path));
    }

    private sealed class FileSource : ResumableUploadSource
    {
        private readonly string _path;
        private readonly long _length;
        private readonly string _version;

        public FileSource(string path)
        {
            _path = path;
            var file = new FileInfo(path);
            _length = file.Length;
            _version = VersionOf(file);
        }

        public override long Length => _length;

        public override string? Version => _version;

        public override Task<Stream> OpenRangeAsync(long offset, long length, CancellationToken cancellationToken)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(offset);
            ArgumentOutOfRangeException.ThrowIfNegative(length);
            cancellationToken.ThrowIfCancellationRequested();
            var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, useAsync: true);
            stream.Position = offset;
            return Task.FromResult<Stream>(new RangeStream(stream, length));
        }

        public override Task<bool> IsUnchangedAsync(CancellationToken cancellationToken)
        {
            var file = new FileInfo(_path);
            return Task.FromResult(file.Exists && string.Equals(VersionOf(file), _version, StringComparison.Ordinal));
        }

        private static string VersionOf(FileInfo file) =>
            $"{file.Length}-{file.LastWriteTimeUtc.Ticks}";
    }

    /// <summary>
    /// The bytes of a file from an offset on, for a length: a seekable window, as the storage SDKs
    /// rewind a part they send again.
    /// </summary>
    private sealed class RangeStream : Stream
    {
        private readonly Stream _inner;
        private readonly long _start;
        private readonly long _length;

        public RangeStream(Stream inner, long length)
        {
            _inner = inner;
            _start = inner.Position;
            _length = Math.Min(length, Math.Max(0, inner.Length - _start));
        }

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        public override long Length => _length;

        public override long Position
        {
            get => _inner.Position - _start;
            set => Seek(value, SeekOrigin.Begin);
        }

        private int Allowed(int requested) => (int)Math.Max(0, Math.Min(requested, _length - Position));

        public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, Allowed(count));

        public override int Read(Span<byte> buffer) => _inner.Read(buffer[..Allowed(buffer.Length)]);

        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            _inner.ReadAsync(buffer[..Allowed(buffer.Length)], cancellationToken);

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            _inner.ReadAsync(buffer, offset, Allowed(count), cancellationToken);

        public override long Seek(long offset, SeekOrigin origin)
        {
            var target = origin switch
            {
                SeekOrigin.Begin => offset,
                SeekOrigin.Current => Position + offset,
                _ => _length + offset,
            };
            ArgumentOutOfRangeException.ThrowIfNegative(target, nameof(offset));
            _inner.Position = _start + Math.Min(target, _length);
            return Position;
        }

        public override void Flush() { }
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }

        public override ValueTask DisposeAsync() => _inner.DisposeAsync();
    }
}
