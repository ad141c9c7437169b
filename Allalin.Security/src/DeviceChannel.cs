using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Allalin.Security;

/// <summary>A TLS connection to another sharing device that both sides have matched to a trusted identity.</summary>
/// <remarks>
/// The frames carried over a device channel arrive as the raw bytes this transport produces;
/// nothing here inspects those bytes beyond the marker that says they are a protocol message.
/// </remarks>
public sealed class DeviceChannel : IDeviceMessageTransport, IDisposable, IAsyncDisposable
{
    /// <remarks>
    /// One frame has to hold a whole batch of completed audit events and the device proof around
    /// it. One megabyte is generous for that and small enough that a peer which promises more
    /// proves it is not speaking in good faith.
    /// </remarks>
    public const int MaximumMessageBytes = 1024 * 1024;

    private readonly SslStream _stream;
    private readonly Action<DeviceChannel> _closed;
    private int _disposed;
    private bool _trustRevoked;
    /// <summary>
    /// Sends and receives each get their own gate, so one send and one receive can run at the same
    /// time while two of either kind cannot.
    /// </summary>
    private readonly SemaphoreSlim _sending = new(1, 1);
    private readonly SemaphoreSlim _receiving = new(1, 1);

    internal DeviceChannel(SslStream stream, TrustedDevice peer, Action<DeviceChannel> closed)
    {
        _stream = stream;
        _closed = closed;
        Peer = peer;
    }

    /// <summary>The trusted device this channel was matched with during the handshake.</summary>
    public TrustedDevice Peer { get; }

    /// <summary>
    /// Whether the connection was ended because trust in the peer was revoked, rather than because
    /// either end chose to disconnect.
    /// </summary>
    /// <remarks>
    /// A caller uses this to notice that the channel is gone and should not be used again.
    /// </remarks>
    public bool TrustRevoked => Volatile.Read(ref _trustRevoked);

    /// <summary>Sends one raw protocol message exactly as it was persisted on the host.</summary>
    /// <remarks>
    /// A protocol message crosses a device channel byte for byte, as it is stored: anything
    /// rewritten between the two ends would no longer be under the signature the ledger is
    /// checked against, because the signature covers those exact bytes. This type therefore
    /// treats the bytes as opaque and does not parse them; validating them is the receiving host's
    /// job.
    /// </remarks>
    public async Task SendAsync(ReadOnlyMemory<byte> message, CancellationToken cancellationToken = default)
    {
        // The size is checked before the disposed check and before waiting, so an oversized
        // message fails immediately even on a closed channel.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(message.Length, MaximumMessageBytes, nameof(message));
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        // Two sends on one stream would interleave their lengths and payloads, so one at a time.
        await _sending.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await DeviceLinkFrames.WriteAsync(_stream,
                    DeviceLinkMessage.ProtocolMessage, message.Span, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _sending.Release();
        }
    }

    /// <summary>Waits for the next protocol message, or returns <see langword="null"/> when the peer disconnected.</summary>
    /// <remarks>
    /// The bytes are handed over exactly as they were persisted by the originating host: this type
    /// does not parse, normalise or re-serialise protocol messages.
    /// </remarks>
    public async Task<byte[]?> ReceiveAsync(CancellationToken cancellationToken = default)
    {
        // A second read would interleave its length and payload with the first's.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        await _receiving.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The limit is one over the payload maximum to leave room for the marker byte, so a
            // full-size message of 1,048,576 bytes reads as 1,048,577.
            byte[]? message = await DeviceLinkFrames.ReadAsync(_stream, MaximumMessageBytes + 1, cancellationToken)
                .ConfigureAwait(false);

            // Null means the peer closed the stream cleanly between frames.
            if (message is null)
            {
                return null;
            }

            // The marker byte is checked here rather than left to whoever parses the message: a
            // frame that is not a protocol message must be reported as the transport problem it
            // is, not handed to the protocol layer as though it might have been one.
            if (message[0] != (byte)DeviceLinkMessage.ProtocolMessage)
            {
                throw new InvalidDataException("The other device sent a frame Allalin does not accept.");
            }

            // The marker byte is stripped, so the caller sees exactly the bytes the sender passed
            // to SendAsync.
            return message[1..];
        }
        finally
        {
            _receiving.Release();
        }
    }

    public void Dispose()
    {
        // The exchange makes disposal run once even when Dispose and RevokeTrust race, so the
        // closed callback fires only once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _stream.Dispose();
        // The callback runs after the stream is closed, so whatever it notifies sees a channel
        // that can no longer carry messages.
        _closed(this);
    }

    /// <summary>Ends the connection because trust in the peer has been withdrawn.</summary>
    /// <remarks>
    /// Disposing closes the TLS connection, which is all revocation means to the transport.
    /// </remarks>
    internal void RevokeTrust()
    {
        // The flag is set before disposing so that anyone woken by the close already reads
        // TrustRevoked as true.
        Volatile.Write(ref _trustRevoked, true);
        Dispose();
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    public override string ToString() => "Device identity (redacted)";
}
