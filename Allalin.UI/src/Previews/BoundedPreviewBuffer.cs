using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Allalin.UI.Previews;

/// <summary>
/// A memory buffer that refuses bytes past its limit, so previews remain bounded in memory.
///
/// <para>
/// When the source turns out to be larger than the limit, the bytes that fit may be kept,
/// so they need not be read a second time.
/// </para>
///
/// <para>
/// A provider copying into this buffer asynchronously could still be running after the
/// exception surfaced, so <see cref="OverranLimit"/> once set refuses every further write.
/// </para>
/// </summary>
internal sealed class BoundedPreviewBuffer : MemoryStream
{
    private long _limit;
    private bool _keepWhatFits;

    public BoundedPreviewBuffer(long limit, bool keepWhatFits)
    {
        _limit = limit;
        _keepWhatFits = keepWhatFits;
    }

    public bool OverranLimit { get; private set; }

    public override void Write(byte[] buffer, int offset, int count)
    {
        // Once the limit is passed every later write fails the same way, even from a copy still
        // running after the first exception.
        if (OverranLimit)
        {
            throw new PreviewLimitReachedException();
        }

        // A write that lands exactly on the limit is accepted; with a limit of 10 and 6 bytes
        // held, a write of 4 fits and a write of 5 does not.
        if (Length + count <= _limit)
        {
            base.Write(buffer, offset, count);
            return;
        }

        OverranLimit = true;

        // A real stream that ends exactly at the limit is not clipped at all: the copy
        // asks for one more byte and gets the source's genuine end of file back, which
        // never arrives here. Anything that reaches this point really did write past
        // the limit, so whatever there was room for is worth keeping.
        if (_keepWhatFits)
        {
            // Only the bytes up to the limit are kept: with a limit of 10 and 6 held, a 5-byte
            // write keeps 4. The cast is bounded by count, which is an int.
            base.Write(buffer, offset, (int)(_limit - Length));
        }

        throw new PreviewLimitReachedException();
    }

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        // Copied to an array so span writes pass through the same limit check.
        Write(buffer.ToArray(), 0, buffer.Length);
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        // Synchronous on purpose, so the limit is checked by the same path every write takes.
        Write(buffer, offset, count);
        return Task.CompletedTask;
    }

    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        Write(buffer.Span);
        return ValueTask.CompletedTask;
    }

    public override void WriteByte(byte value)
    {
        Write([value], 0, 1);
    }
}

/// <summary>The abort a copy receives once a preview has read as much as it may hold.</summary>
internal sealed class PreviewLimitReachedException : IOException
{
    public PreviewLimitReachedException()
        : base("The preview has read as much of this file as it may hold.")
    {
    }
}
