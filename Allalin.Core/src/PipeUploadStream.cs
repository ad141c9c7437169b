using System.Buffers;
using System.IO.Pipelines;

namespace Allalin.Core;

/// <summary>
/// The bytes a client pushes into a pipe, read by a provider as a forward-only stream of the announced
/// length. Each read first waits while the transfer is paused.
/// </summary>
internal sealed class PipeUploadStream : Stream
{
    private readonly PipeReader _reader;
    private readonly long _length;
    private readonly TransferPauseGate _pause;
    private long _position;

    public PipeUploadStream(PipeReader reader, long length, TransferPauseGate pause)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        ArgumentNullException.ThrowIfNull(pause);
        _reader = reader;
        _length = length;
        _pause = pause;
    }

    public override bool CanRead => true;

    public override bool CanSeek => false;

    public override bool CanWrite => false;

    /// <summary>The length the client announced, so a provider need not probe the size.</summary>
    public override long Length => _length;

    public override long Position
    {
        get => _position;
        set => throw new NotSupportedException("An upload is read once, from the start.");
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (buffer.IsEmpty)
            return 0;

        await _pause.WaitWhilePausedAsync(cancellationToken).ConfigureAwait(false);
        while (true)
        {
            var result = await _reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            var available = result.Buffer;
            if (!available.IsEmpty)
            {
                var count = (int)Math.Min(buffer.Length, available.Length);
                var taken = available.Slice(0, count);
                taken.CopyTo(buffer.Span);
                _reader.AdvanceTo(taken.End);
                _position += count;
                return count;
            }

            // Nothing left and the writer is done: the end of the upload.
            _reader.AdvanceTo(available.End);
            if (result.IsCompleted || result.IsCanceled)
                return 0;
        }
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) =>
        throw new NotSupportedException("An upload is read once, from the start.");

    public override void SetLength(long value) =>
        throw new NotSupportedException("An upload's length is the one the client announced.");

    public override void Write(byte[] buffer, int offset, int count) =>
        throw new NotSupportedException("An upload is read, not written.");
}
