using System.Buffers;

namespace Allalin.Core;

public sealed partial class TransferEngine
{
    /// <summary>
    /// What a provider reads an upload from: each read first waits while the Transfer is paused, then
    /// for the upload bandwidth.
    /// </summary>
    private sealed class PacedReadStream(Stream inner, long length, TransferPauseGate pause, BandwidthLimiter limiter) : Stream
    {
        private long _position;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;

        /// <summary>The size known beforehand, so a provider need not probe it.</summary>
        public override long Length => length;

        public override long Position
        {
            get => _position;
            set => throw new NotSupportedException("An upload is read once, from the start.");
        }

        /// <summary>
        /// Pausing takes effect between reads, never inside one. Each read is cut to the slice the
        /// limiter allows. The bandwidth is then paid only for the bytes actually read, so a short
        /// read waits less.
        /// </summary>
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            // Returns at once without touching the pause or the limiter. A 0 from an empty buffer
            // does not signal end of stream.
            if (buffer.IsEmpty)
                return 0;

            await pause.WaitWhilePausedAsync(cancellationToken).ConfigureAwait(false);
            var read = await inner.ReadAsync(buffer[..limiter.SliceFor(buffer.Length)], cancellationToken).ConfigureAwait(false);
            await limiter.WaitAsync(read, cancellationToken).ConfigureAwait(false);
            _position += read;
            return read;
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        /// <summary>
        /// Blocks the calling thread on the async path, so synchronous readers are paused and paced
        /// the same way.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) =>
            ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) =>
            throw new NotSupportedException("An upload is read once, from the start.");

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

    /// <summary>
    /// What a provider writes a download into: each write first waits while the Transfer is paused and
    /// for the download bandwidth, then goes to the sink.
    /// </summary>
    private sealed class PacedSinkStream(ITransferSink sink, TransferPauseGate pause, BandwidthLimiter limiter) : Stream
    {
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            // Position follows the sink's own count instead of a field of this stream.
            get => sink.BytesWritten;
            set => throw new NotSupportedException();
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            // The buffer goes out slice by slice, and each slice waits for the pause and the
            // bandwidth first, so a long write can pause between slices. Example: if SliceFor
            // allows 16 KiB, a 64 KiB write goes out as four writes.
            while (!buffer.IsEmpty)
            {
                await pause.WaitWhilePausedAsync(cancellationToken).ConfigureAwait(false);
                var slice = buffer[..limiter.SliceFor(buffer.Length)];
                await limiter.WaitAsync(slice.Length, cancellationToken).ConfigureAwait(false);
                // ReadOnlySequence wraps the slice's memory; the bytes are not copied.
                await sink.WriteAsync(new ReadOnlySequence<byte>(slice), cancellationToken).ConfigureAwait(false);
                buffer = buffer[slice.Length..];
            }
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override void Write(byte[] buffer, int offset, int count) =>
            WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override void Flush()
        {
        }

        /// <summary>
        /// Nothing is buffered here, so flushing has nothing to do; committing the download is the
        /// sink's job.
        /// </summary>
        public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();
    }

    /// <summary>One Transfer's upload session record, kept in the engine's session store under its id.</summary>
    private sealed class SessionJournal(IUploadSessionStore store, Guid transferId) : IUploadSessionJournal
    {
        /// <summary>
        /// Each call is bound to this Transfer's id, so a provider only reaches its own session
        /// record.
        /// </summary>
        public Task<string?> LoadAsync(CancellationToken cancellationToken = default) =>
            store.LoadAsync(transferId, cancellationToken);

        public Task SaveAsync(string state, CancellationToken cancellationToken = default) =>
            store.SaveAsync(transferId, state, cancellationToken);

        public Task ClearAsync(CancellationToken cancellationToken = default) =>
            store.ClearAsync(transferId, cancellationToken);
    }

    /// <summary>Hands a provider's progress reports on at once, on the reporting thread.</summary>
    private sealed class ProgressRelay(Action<TransferProgress> report) : IProgress<TransferProgress>
    {
        /// <summary>
        /// Calls the handler synchronously, unlike Progress&lt;T&gt;, which posts to the context it
        /// captured.
        /// </summary>
        public void Report(TransferProgress value) => report(value);
    }
}
