using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace Allalin.Security;

/// <summary>One administrator's sharing client and server, sessions coalesced per peer.</summary>
/// <remarks>
/// One instance serves the process, so a peer carries one session no matter which surface uses it.
/// It is created once and used safely from any thread.
/// </remarks>
public sealed class DeviceSharingService : IDisposable, IAsyncDisposable
{
    private readonly DevicePairing _pairing;
    private readonly DeviceIdentityStore _identities;
    private readonly TrustedDeviceStore _trusted;
    private readonly DeviceSessionOptions _options;
    private readonly Func<DeviceChannel, CancellationToken, Task> _serve;
    private readonly IDeviceRequestAuthorizer? _authorizer;
    private readonly ConcurrentDictionary<string, DeviceRequestHandler> _handlers = new(StringComparer.Ordinal);

    // Sessions are coalesced by peer: one transport carrying every operation between an administrator
    // and a technician. Established lazily, once.
    private readonly ConcurrentDictionary<Guid, DeviceSession> _sessions = new();
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _opening = new();
    private readonly Lock _gate = new();
    private readonly Dictionary<Guid, int> _incoming = [];
    private readonly CancellationTokenSource _stopping = new();
    private int _disposed;

    /// <summary>An incoming session failed, reporting why it stopped.</summary>
    public event EventHandler<Exception>? IncomingSessionFailed;

    /// <summary>A peer's last incoming session has ended.</summary>
    /// <remarks>
    /// This names the peer whose connection is gone, and fires only for a session that was admitted,
    /// not for a duplicate that was turned away.
    /// </remarks>
    public event EventHandler<Guid>? IncomingSessionsEnded;

    /// <summary>Creates the service over trust that is already established.</summary>
    public DeviceSharingService(DevicePairing pairing, DeviceIdentityStore identities,
        TrustedDeviceStore trusted, DeviceSessionOptions? options = null,
        IDeviceRequestAuthorizer? requestAuthorizer = null)
    {
        ArgumentNullException.ThrowIfNull(pairing);
        ArgumentNullException.ThrowIfNull(identities);
        ArgumentNullException.ThrowIfNull(trusted);
        _pairing = pairing;
        _identities = identities;
        _trusted = trusted;
        _options = Validated(options ?? new DeviceSessionOptions());
        // The delegate is stored once so Dispose can compare it with the pairing's handler and
        // clear only a handler that is still this service's.
        _serve = ServeAsync;
        _authorizer = requestAuthorizer;
        _trusted.Removed += OnTrustedDeviceRemoved;
    }

    /// <summary>Offers an operation. Register every operation before <see cref="Start"/>.</summary>
    /// <remarks>
    /// A service draws from a known fixed set rather than one a connection can widen once the server
    /// is taking them.
    /// </remarks>
    public void Register(string operation, DeviceRequestHandler handler)
    {
        if (!DeviceSessionProtocol.IsValidOperation(operation))
        {
            throw new ArgumentException(
                "Operation names are 1 to 64 lowercase ASCII letters, digits, '.', '-' or '_', starting with a letter.",
                nameof(operation));
        }

        ArgumentNullException.ThrowIfNull(handler);
        // TryAdd rejects a second handler for the same name instead of silently replacing the
        // first.
        if (!_handlers.TryAdd(operation, handler))
        {
            throw new InvalidOperationException("A handler is already registered for this operation.");
        }
    }

    /// <summary>Begins handling trusted peers that connect. Call once.</summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        _pairing.IncomingChannelHandler = _serve;
    }

    /// <summary>Opens a new session with a peer, verifying that it is the device asked for.</summary>
    public async Task<DeviceSession> OpenSessionAsync(Guid deviceId,
        IReadOnlyList<IPEndPoint> endpoints, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        var channel = await _pairing.ConnectAsync(deviceId, endpoints, cancellationToken).ConfigureAwait(false);
        // The channel may connect to a different device than the one asked for. It is disposed
        // before throwing so the connection is not left open.
        if (channel.Peer.DeviceId != deviceId)
        {
            channel.Dispose();
            throw new DeviceSessionException(DeviceSessionFailure.VerificationFailed, false);
        }

        return await OpenSessionAsync(channel, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the session with a peer, opening it once and keeping it until it closes of its own.
    /// </summary>
    /// <remarks>
    /// Concurrent callers for one peer wait for a single open rather than racing one, so the whole
    /// application holds one authenticated connection per peer.
    /// </remarks>
    public async Task<DeviceSession> GetSessionAsync(Guid deviceId,
        IReadOnlyList<IPEndPoint> endpoints, CancellationToken cancellationToken = default)
    {
        // This is a lock-free fast path for the common case. The same test repeats under the
        // per-peer semaphore because another caller may have opened a session while this one
        // waited.
        if (_sessions.TryGetValue(deviceId, out var existing) && existing.IsOpen)
        {
            return existing;
        }

        // Each peer gets its own one-slot semaphore, so opens to different peers never wait on
        // each other.
        var opening = _opening.GetOrAdd(deviceId, static _ => new SemaphoreSlim(1, 1));
        await opening.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_sessions.TryGetValue(deviceId, out existing) && existing.IsOpen)
            {
                return existing;
            }

            var session = await OpenSessionAsync(deviceId, endpoints, cancellationToken).ConfigureAwait(false);
            // An ended session removes itself, so the next request opens rather than reusing one that is gone.
            session.Closed += (_, __) => _sessions.TryRemove(new KeyValuePair<Guid, DeviceSession>(deviceId, session));
            _sessions[deviceId] = session;
            // Checked after the store because Dispose may have swept _sessions while this open was
            // in flight. Without this check, the new session would outlive the service.
            if (Volatile.Read(ref _disposed) != 0)
            {
                session.Dispose();
                throw new ObjectDisposedException(nameof(DeviceSharingService));
            }

            return session;
        }
        finally
        {
            opening.Release();
        }
    }

    /// <summary>Runs one request to a peer over its shared session and returns the response.</summary>
    public async Task<byte[]> SendAsync(Guid deviceId, IReadOnlyList<IPEndPoint> endpoints,
        string operation, ReadOnlyMemory<byte> body, TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        var response = await GetSessionAsync(deviceId, endpoints, cancellationToken).ConfigureAwait(false);
        return await response.SendAsync(operation, body, timeout, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Stops handling incoming sessions and ends every session still open.</summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _trusted.Removed -= OnTrustedDeviceRemoved;
        // The handler is cleared only if it is still ours, so a handler installed later by someone
        // else is left in place.
        if (_pairing.IncomingChannelHandler == _serve)
        {
            _pairing.IncomingChannelHandler = null;
        }

        // Cancelling first makes in-flight opens and served sessions stop, and they then report
        // Closed rather than racing the sweep below.
        _stopping.Cancel();
        foreach (var session in _sessions.Values)
        {
            session.Dispose();
        }

        _sessions.Clear();
    }

    /// <summary>As <see cref="Dispose"/>, but each session ends its connection asynchronously.</summary>
    public async ValueTask DisposeAsync()
    {
        // Sessions end their connections asynchronously here. The Dispose call that follows still
        // runs the full synchronous teardown and is idempotent.
        foreach (var session in _sessions.Values)
        {
            await session.DisposeAsync().ConfigureAwait(false);
        }

        Dispose();
    }

    /// <summary>Says what the service is without saying anything about what it accepts.</summary>
    public override string ToString() => "Device identity (redacted)";

    // Opens a session over any transport within the open timeout. A failed open closes the transport,
    // so a remote asker is released rather than left waiting out its deadline, and is reported as a
    // session failure.
    internal async Task<DeviceSession> OpenSessionAsync(IDeviceMessageTransport transport,
        CancellationToken cancellationToken)
    {
        // The open ends on whichever comes first: the caller cancels, the service stops, or
        // OpenTimeout elapses.
        using var opening = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stopping.Token);
        opening.CancelAfter(_options.OpenTimeout);
        try
        {
            var connection = await DeviceSessionHandshake.OpenAsync(transport, _identities, opening.Token)
                .ConfigureAwait(false);
            return new DeviceSession(connection, _options);
        }
        catch (Exception failure)
        {
            // The transport is disposed on every failure path before the exception is translated,
            // so no branch below leaks it.
            transport.Dispose();
            switch (failure)
            {
                // Order matters here. The caller's own cancellation is rethrown unchanged. A stop
                // of this service reads as Closed. Any other cancellation can only come from
                // CancelAfter, so it is reported as a timeout.
                case OperationCanceledException when cancellationToken.IsCancellationRequested:
                    throw;
                case OperationCanceledException when _stopping.IsCancellationRequested:
                    throw new DeviceSessionException(DeviceSessionFailure.Closed, false);
                case OperationCanceledException:
                    throw new DeviceSessionException(DeviceSessionFailure.TimedOut, false);
                case CryptographicException or InvalidDataException:
                    throw new DeviceSessionException(DeviceSessionFailure.ProtocolViolation, false, failure);
                case IOException or ObjectDisposedException:
                    throw new DeviceSessionException(DeviceSessionFailure.ConnectionLost, false, failure);
                default:
                    throw;
            }
        }
    }

    // Serves one incoming session, but only while the peer is still trusted and admitted. Admission and
    // retirement register exactly one entry per admitted session and remove it exactly once, on whichever
    // path ends it; a connection turned away was never counted.
    internal async Task ServeSessionAsync(IDeviceMessageTransport transport, CancellationToken stopping)
    {
        var peer = transport.Peer;
        // Admission is counted before the trust check so that a busy or untrusted peer still gets
        // an answer through the handshake with its refusal reason, instead of a dropped
        // connection.
        var admitted = TryAdmit(peer.DeviceId);
        using var serving = CancellationTokenSource.CreateLinkedTokenSource(stopping, _stopping.Token);
        DeviceSessionConnection? connection = null;
        try
        {
            using (var opening = CancellationTokenSource.CreateLinkedTokenSource(serving.Token))
            {
                opening.CancelAfter(_options.OpenTimeout);
                // A peer that is no longer trusted is refused as NotTrusted even if it is also
                // over its session limit. Busy applies only to a trusted peer.
                DeviceSessionFailure? refusal = await IncomingDeviceSession.IsStillTrustedAsync(_trusted, peer, opening.Token)
                    .ConfigureAwait(false)
                    ? admitted ? null : DeviceSessionFailure.Busy
                    : DeviceSessionFailure.NotTrusted;
                connection = await DeviceSessionHandshake.AnswerAsync(transport, _identities, _options,
                    refusal, opening.Token).ConfigureAwait(false);
            }

            if (connection == null)
            {
                return; // Refused by the peer, by busyness, or by no longer being trusted.
            }

            var session = new IncomingDeviceSession(connection, _trusted, Handler, _options,
                Report, _authorizer);
            await session.RunAsync(serving.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The listener, or this service, has been told to stop.
        }
        catch (Exception failure)
        {
            Report(failure);
        }
        finally
        {
            connection?.Dispose();
            // Only an admitted connection leaves, so a connection that was turned away never
            // decrements another session's count.
            if (admitted && Leave(peer.DeviceId))
            {
                IncomingSessionsEnded?.Invoke(this, peer.DeviceId);
            }
        }
    }

    private static DeviceSessionOptions Validated(DeviceSessionOptions options)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(options.OpenTimeout, TimeSpan.Zero, nameof(options));
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(options.HeartbeatInterval, TimeSpan.Zero, nameof(options));
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(options.HeartbeatTimeout, TimeSpan.Zero, nameof(options));
        ArgumentOutOfRangeException.ThrowIfLessThan(options.IdleTimeout,
            DeviceSessionProtocol.MinimumIdleTimeout, nameof(options));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(options.IdleTimeout,
            DeviceSessionProtocol.MaximumIdleTimeout, nameof(options));
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(options.MaximumRequestTimeout,
            TimeSpan.Zero, nameof(options));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(options.MaximumRequestTimeout,
            DeviceSessionProtocol.MaximumRequestTimeout, nameof(options));
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(options.DefaultRequestTimeout,
            TimeSpan.Zero, nameof(options));
        // The timeouts are kept in order: DefaultRequestTimeout is at most MaximumRequestTimeout,
        // which is at most the protocol maximum.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(options.DefaultRequestTimeout,
            options.MaximumRequestTimeout, nameof(options));
        // A grace period of zero is allowed; only a negative one is rejected.
        ArgumentOutOfRangeException.ThrowIfLessThan(options.ResponseGracePeriod, TimeSpan.Zero, nameof(options));
        ArgumentOutOfRangeException.ThrowIfLessThan(options.MaximumConcurrentRequests, 1, nameof(options));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(options.MaximumConcurrentRequests,
            1024, nameof(options));
        ArgumentOutOfRangeException.ThrowIfLessThan(options.MaximumSessionsPerDevice, 1, nameof(options));
        return options;
    }

    private Task ServeAsync(DeviceChannel channel, CancellationToken stopping) => ServeSessionAsync(channel, stopping);

    private DeviceRequestHandler? Handler(string operation) => _handlers.GetValueOrDefault(operation);

    private void Report(Exception failure) => IncomingSessionFailed?.Invoke(this, failure);

    // A peer gets at most the configured number of incoming sessions; one more is turned away as busy.
    private bool TryAdmit(Guid deviceId)
    {
        lock (_gate)
        {
            var current = _incoming.GetValueOrDefault(deviceId);
            // With MaximumSessionsPerDevice of 1, a second concurrent connection from the same
            // peer finds current 1 and is refused.
            if (current >= _options.MaximumSessionsPerDevice)
            {
                return false;
            }

            _incoming[deviceId] = current + 1;
            return true;
        }
    }

    // Returns whether this removed the peer's last entry, and therefore whether its end is one to announce.
    private bool Leave(Guid deviceId)
    {
        lock (_gate)
        {
            // With two sessions open for a peer, the first to end takes the count from 2 to 1 and
            // returns false. The second removes the entry and returns true, so
            // IncomingSessionsEnded fires once.
            if (_incoming.TryGetValue(deviceId, out var current) && current > 1)
            {
                _incoming[deviceId] = current - 1;
                return false;
            }

            _incoming.Remove(deviceId);
            return true;
        }
    }

    // Unlearning a peer closes its shared session at once, rather than letting it run until a heartbeat
    // notices.
    private void OnTrustedDeviceRemoved(object? sender, Guid deviceId)
    {
        // TryRemove makes sure only one path closes the session, and the Closed handler's own
        // removal then finds nothing to remove.
        if (_sessions.TryRemove(deviceId, out var session))
        {
            session.Close(DeviceSessionFailure.NotTrusted);
        }
    }
}
