using System.Buffers.Binary;

namespace Allalin.Security;

/// <summary>
/// Length-prefixed frames over the encrypted stream. A hostile peer can withhold bytes or
/// abort, never impose an allocation: every length is checked before it sizes a buffer.
/// </summary>
internal static class DeviceLinkFrames
{
    /// <summary>
    /// Upper bound callers pass to ReadAsync for control messages; larger frames are rejected
    /// before anything is allocated.
    /// </summary>
    internal const int MaximumControlBytes = 1024;

    public static async Task WriteAsync(Stream stream, ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        // Checked arithmetic makes an oversized payload throw rather than wrap to a small array.
        var frame = new byte[checked(4 + payload.Length)];
        BinaryPrimitives.WriteInt32BigEndian(frame, payload.Length);
        payload.CopyTo(frame.AsMemory(4));
        await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        // Flushed per frame so the peer is not left waiting on buffered bytes.
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public static Task WriteAsync(Stream stream, DeviceLinkMessage message, ReadOnlySpan<byte> body, CancellationToken cancellationToken)
    {
        var payload = new byte[checked(1 + body.Length)];
        payload[0] = (byte)message;
        body.CopyTo(payload.AsSpan(1));
        return WriteAsync(stream, payload, cancellationToken);
    }

    /// <summary>Reads one frame, or null at a clean end of stream between frames.</summary>
    public static async Task<byte[]?> ReadAsync(Stream stream, int maximumBytes, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        var read = await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, cancellationToken)
            .ConfigureAwait(false);
        // Zero bytes before a header is the only clean end; a stream cut inside a header throws.
        if (read == 0)
        {
            return null;
        }

        if (read < header.Length)
        {
            throw new EndOfStreamException();
        }

        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        // Zero-length and negative lengths are rejected as well, so every accepted frame carries
        // at least the message byte.
        if (length < 1 || length > maximumBytes)
        {
            throw new InvalidDataException("The other device sent a frame Allalin does not accept.");
        }

        var payload = new byte[length];
        // Throws if the peer closes before the declared length arrives.
        await stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
        return payload;
    }
}
