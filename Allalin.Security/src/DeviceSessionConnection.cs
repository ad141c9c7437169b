/*
 * Wraps a message transport with the session cipher. Outgoing messages are encoded, sealed and
 * written one at a time, and incoming records are opened and decoded, with a failure at either
 * step raising a protocol violation. Disposing it releases both the transport and the cipher,
 * once.
 */
namespace Allalin.Security;

/// <summary>Encrypts each outgoing message under the next sequence number and sends one message at a time.</summary>
internal sealed class DeviceSessionConnection : IDisposable
{
    public DeviceSessionConnection(
        IDeviceMessageTransport transport,
        DeviceSessionCipher cipher,
        int maximumConcurrentRequests,
        TimeSpan idleTimeout
    )
    {
        _transport = transport;
        _cipher = cipher;
        MaximumConcurrentRequests = maximumConcurrentRequests;
        IdleTimeout = idleTimeout;
    }

    public TrustedDevice Peer => _transport.Peer;
    public byte Version => _cipher.Version;
    /// <summary>
    /// Used to report a broken link; a transport that reports revoked trust turns this into
    /// NotTrusted instead of ConnectionLost.
    /// </summary>
    public DeviceSessionFailure LinkLostFailure =>
        _transport.TrustRevoked ? DeviceSessionFailure.NotTrusted
            : DeviceSessionFailure.ConnectionLost;
    public int MaximumConcurrentRequests { get; }
    public TimeSpan IdleTimeout { get; }
    private readonly IDeviceMessageTransport _transport;
    private readonly DeviceSessionCipher _cipher;
    private int _disposed;
    private readonly SemaphoreSlim _sending = new(1, 1);

    public async Task SendAsync(
        DeviceSessionMessage message,
        CancellationToken cancellationToken
    )
    {
        // Encoding happens before the slot is taken, so only sealing and writing are serialized.
        var plaintext = DeviceSessionProtocol.Encode(message);
        // Sealing and writing share one slot, so records reach the transport in the order they were numbered.
        await _sending.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked inside the slot so that no record is sealed with a cipher that Dispose has
            // already released.
            ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
            await _transport
                .SendAsync(_cipher.Seal(plaintext), cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _sending.Release();
        }
    }

    public async Task<DeviceSessionMessage?> ReceiveAsync(CancellationToken cancellationToken)
    {
        var record = await _transport.ReceiveAsync(cancellationToken).ConfigureAwait(false);
        // A null record means the transport has no more input; the session treats it as a lost
        // link rather than a protocol error.
        if (record is null)
        {
            return null;
        }

        var plaintext = _cipher.Open(record) is { } message
            ? message
            : throw new DeviceSessionException(DeviceSessionFailure.ProtocolViolation);
        return DeviceSessionProtocol.TryDecode(plaintext, out var decoded)
            ? decoded
            : throw new DeviceSessionException(DeviceSessionFailure.ProtocolViolation);
    }

    public void Dispose()
    {
        // Only the first call releases the transport and the cipher; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _transport.Dispose();
        _cipher.Dispose();
    }

    public override string ToString() => "Device identity (redacted)";
}
