using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Allalin.Security;

/// <summary>
/// Device pairing and session channels over TCP and TLS 1.3, for hosts on a local network.
/// </summary>
public sealed partial class DevicePairing : IDisposable, IAsyncDisposable
{
    private const string TargetHost = "allalin-device";
    private const int MaximumNameBytes = 512;
    private static readonly TimeSpan PairingRateWindow = TimeSpan.FromMinutes(1);
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    private readonly DeviceIdentityStore _identities;
    private readonly TrustedDeviceStore _trusted;
    private readonly DevicePairingOptions _options;
    private readonly IDevicePairingApprover? _approver;
    private readonly TimeProvider _clock;
    private readonly Lock _gate = new();
    private readonly ConcurrentDictionary<Task, byte> _serving = new();
    private readonly ConcurrentDictionary<DeviceChannel, byte> _channels = new();
    private readonly Queue<DateTimeOffset> _recentPairingRequests = new();

    private TcpListener? _listener;
    private CancellationTokenSource? _stopping;
    private Task? _acceptLoop;
    private int _connections;
    private bool _pairingInProgress;
    private bool _disposed;

    public DevicePairing(DeviceIdentityStore identities, TrustedDeviceStore trusted,
        DevicePairingOptions options, IDevicePairingApprover? approver = null, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(identities);
        ArgumentNullException.ThrowIfNull(trusted);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(options.AcceptConnectionsFrom);
        _identities = identities;
        _trusted = trusted;
        _options = options;
        _approver = approver;
        _clock = clock ?? TimeProvider.System;
        _trusted.Removed += OnTrustedDeviceRemoved;
    }

    /// <summary>The port accepted, once listening; otherwise null.</summary>
    public int? ListeningPort { get; private set; }

    /// <summary>
    /// Handles each incoming session channel. The channel is closed once the handler returns.
    /// </summary>
    public Func<DeviceChannel, CancellationToken, Task>? IncomingChannelHandler { get; set; }

    /// <summary>Accepting or setting up an incoming connection failed. The listener keeps accepting.</summary>
    public event EventHandler<Exception>? IncomingLinkFailed;

    /// <summary>A device connected from an address the host does not accept connections from.</summary>
    public event EventHandler<IPAddress>? IncomingLinkRefused;

    /// <summary>
    /// Starts accepting connections and returns the port listened on.
    /// </summary>
    public int StartListening()
    {
        TcpListener listener;
        CancellationToken stopping;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Calling this again while listening returns the same port instead of binding a second
            // listener.
            if (_listener is not null && ListeningPort is { } listening)
            {
                return listening;
            }

            try
            {
                listener = Bind(_options.Port);
            }
            catch (SocketException) when (_options.Port != 0)
            {
                // The requested port is taken. A fallback, not an error: nobody has been able to dial this
                // host yet.
                listener = Bind(0);
            }

            _listener = listener;
            _stopping = new CancellationTokenSource();
            // With port 0, the system picks the port, so it is read back from the bound endpoint.
            ListeningPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            stopping = _stopping.Token;
            _acceptLoop = Task.Run(() => AcceptLoopAsync(listener, stopping));
            return ListeningPort!.Value;
        }
    }

    public async Task StopAsync()
    {
        TcpListener? listener;
        CancellationTokenSource? stopping;
        Task? loop;
        lock (_gate)
        {
            listener = _listener;
            stopping = _stopping;
            loop = _acceptLoop;
            _listener = null;
            _stopping = null;
            _acceptLoop = null;
            ListeningPort = null;
        }

        if (stopping is not null)
        {
            // Cancelling before disposing the listener lets the accept loop see the stop as a stop
            // and return quietly.
            await stopping.CancelAsync().ConfigureAwait(false);
        }

        listener?.Dispose();
        CloseChannels(_ => true);
        // The list is taken after cancellation. A connection admitted in between may not be
        // awaited, but the stop token still ends it.
        var drain = _serving.Keys.ToList();
        if (loop is not null)
        {
            drain.Add(loop);
        }

        try
        {
            // At most two seconds are spent draining. Failures and timeouts from any connection
            // are swallowed.
            await Task.WhenAll(drain).WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Stopping does not wait on connections that fail or take too long to wind down.
        }

        stopping?.Dispose();
    }

    /// <summary>
    /// Connects and pairs, or reports what stopped it.
    /// </summary>
    public async Task<DevicePairingResult> PairAsync(IReadOnlyList<IPEndPoint> endpoints,
        CancellationToken cancellationToken = default)
    {
        Link link;
        try
        {
            link = await OpenAsync(endpoints, DeviceLinkPurpose.Pair, expectedDeviceId: null, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (DeviceLinkException failed)
        {
            return new DevicePairingResult(DevicePairingOutcome.Failed, null, failed.Failure, failed.Attempts);
        }

        using (link)
        using (var phase = CancellationTokenSource
            .CreateLinkedTokenSource(cancellationToken))
        {
            // The whole pairing, handshake included, has to finish within the two timeouts
            // combined.
            phase.CancelAfter(_options.HandshakeTimeout + _options.ApprovalTimeout);
            try
            {
                return await RequestPairingAsync(link, phase, cancellationToken).ConfigureAwait(false);
            }
            catch (DeviceLinkException failed)
            {
                return new DevicePairingResult(DevicePairingOutcome.Failed, null, failed.Failure, null);
            }
            catch (Exception failure) when (failure is IOException or InvalidDataException)
            {
                return new DevicePairingResult(DevicePairingOutcome.Failed, null, DeviceLinkFailure.ClosedByPeer, null);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return new DevicePairingResult(DevicePairingOutcome.Failed, null, DeviceLinkFailure.TimedOut, null);
            }
        }
    }

    /// <summary>
    /// Opens a channel to a device whose identity has already been proved by a pairing that stored it.
    /// </summary>
    /// <remarks>
    /// The certificate presented must name the expected device; an address is trusted for where to dial
    /// and for nothing else.
    /// </remarks>
    public async Task<DeviceChannel> ConnectAsync(Guid deviceId, IReadOnlyList<IPEndPoint> endpoints,
        CancellationToken cancellationToken = default)
    {
        // Checked before dialling, so an unknown device never costs a connection.
        if (await _trusted.FindAsync(deviceId, cancellationToken).ConfigureAwait(false) is null)
        {
            throw new DeviceLinkException(DeviceLinkFailure.NotTrusted, null);
        }

        var link = await OpenAsync(endpoints, DeviceLinkPurpose.Session, deviceId, cancellationToken)
            .ConfigureAwait(false);
        try
        {
            // Recognising by the presented identity makes sure the stored keys, not just the
            // device id, match.
            var peer = await _trusted.RecognizeAsync(link.Peer, cancellationToken).ConfigureAwait(false)
                ?? throw new DeviceLinkException(DeviceLinkFailure.VerificationFailed, null);
            // OpenChannelAsync disposes the link itself when it returns null, and Link tolerates
            // being disposed again in the catch below.
            return await OpenChannelAsync(link, peer, cancellationToken).ConfigureAwait(false)
                ?? throw new DeviceLinkException(DeviceLinkFailure.NotTrusted, null);
        }
        catch
        {
            link.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Stops the listener and closes every channel. The trusted-device store is the receiver's to close,
    /// wherever it was opened.
    /// </summary>
    public void Dispose()
    {
        CancellationTokenSource? stopping;
        TcpListener? listener;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            stopping = _stopping;
            listener = _listener;
            _stopping = null;
            _listener = null;
            _acceptLoop = null;
            ListeningPort = null;
        }

        // Unsubscribing means later trust removals no longer reach channels of this instance.
        _trusted.Removed -= OnTrustedDeviceRemoved;
        // Synchronous Dispose does not wait for the accept loop or open connections. DisposeAsync
        // stops and drains first.
        stopping?.Cancel();
        listener?.Dispose();
        CloseChannels(_ => true);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        Dispose();
    }

    public override string ToString() => "Device identity (redacted)";
    private TcpListener Bind(int port)
    {
        if (_options.ListenAddress is not null)
        {
            return Bind(_options.ListenAddress, port);
        }

        if (!Socket.OSSupportsIPv6)
        {
            return Bind(IPAddress.Any, port);
        }

        try
        {
            return Bind(IPAddress.IPv6Any, port);
        }
        catch (SocketException error) when (error.SocketErrorCode is SocketError.OperationNotSupported
            or SocketError.ProtocolFamilyNotSupported or SocketError.AddressFamilyNotSupported
            or SocketError.AddressNotAvailable)
        {
            // No usable IPv6 stack after all; the IPv4 wildcard is the same promise one family down.
            return Bind(IPAddress.Any, port);
        }
    }

    /// <summary>
    /// Binds, queues, and on failure releases what was acquired: with no owner elsewhere to release it,
    /// waiting on a finaliser is how a machine runs out of sockets.
    /// </summary>
    private static TcpListener Bind(IPAddress address, int port)
    {
        var listener = new TcpListener(address, port);
        try
        {
            if (address.Equals(IPAddress.IPv6Any))
            {
                // With dual mode, a single IPv6 wildcard socket also accepts IPv4.
                listener.Server.DualMode = true;
            }

            // Up to 16 pending connections are queued.
            listener.Start(backlog: 16);
            return listener;
        }
        catch
        {
            listener.Dispose();
            throw;
        }
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken stopping)
    {
        while (!stopping.IsCancellationRequested)
        {
            Socket socket;
            try
            {
                socket = await listener.AcceptSocketAsync(stopping).ConfigureAwait(false);
            }
            catch (Exception) when (stopping.IsCancellationRequested)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException failure)
            {
                // The accept itself failed rather than any one connection, so without a pause a repeating
                // failure would turn into a loop that pins a core.
                IncomingLinkFailed?.Invoke(this, failure);
                try
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(200), _clock, stopping).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                continue;
            }

            if (!Admit(socket))
            {
                socket.Dispose();
                continue;
            }

            // CancellationToken.None makes sure ServeAsync always runs. Its finally releases the
            // connection slot that Admit took.
            var serving = Task.Run(() => ServeAsync(socket, stopping), CancellationToken.None);
            _serving.TryAdd(serving, 0);
            // The task removes itself when done, so _serving holds only connections still being
            // served.
            _ = serving.ContinueWith(done => _serving.TryRemove(done, out _), TaskScheduler.Default);
        }
    }

    private bool Admit(Socket socket)
    {
        // A socket without an IP endpoint cannot be filtered, so it is refused.
        if (socket.RemoteEndPoint is not IPEndPoint remote)
        {
            return false;
        }

        // Through the dual-mode IPv6 listener, IPv4 callers arrive as mapped addresses. Unmapping
        // them lets the filter compare them as plain IPv4.
        var address = remote.Address.IsIPv4MappedToIPv6 ? remote.Address.MapToIPv4() : remote.Address;
        if (!_options.AcceptConnectionsFrom(address))
        {
            IncomingLinkRefused?.Invoke(this, address);
            return false;
        }

        // Compared after the increment, so a burst can never leave the count above the cap.
        if (Interlocked.Increment(ref _connections) > _options.MaximumConnections)
        {
            Interlocked.Decrement(ref _connections);
            return false;
        }

        socket.NoDelay = true;
        return true;
    }

    private async Task ServeAsync(Socket socket, CancellationToken stopping)
    {
        Link? link = null;
        var holdsPairing = 0;

        // Release can run twice, once from AnswerPairingAsync when the operator answers and again
        // in finally. The exchange lets only the first call clear the in-progress flag.
        void Release()
        {
            if (Interlocked.Exchange(ref holdsPairing, 0) != 0)
            {
                EndIncomingPairing();
            }
        }

        try
        {
            using var handshake = CancellationTokenSource.CreateLinkedTokenSource(stopping);
            handshake.CancelAfter(_options.HandshakeTimeout);
            // The handshake token bounds the TLS setup and the protocol handshake together.
            link = await AcceptLinkAsync(socket, handshake.Token).ConfigureAwait(false);
            if (link is null)
            {
                return;
            }

            var extent = await AnswerHandshakeAsync(link, handshake.Token).ConfigureAwait(false);
            if (extent is null)
            {
                return;
            }

            if (extent == DeviceLinkPurpose.Session)
            {
                var peer = await _trusted.RecognizeAsync(link.Peer, handshake.Token).ConfigureAwait(false);
                var handler = IncomingChannelHandler;
                if (peer is null || handler is null)
                {
                    await RefuseAsync(link, peer is null ? DeviceLinkFailure.NotTrusted
                        : DeviceLinkFailure.SessionsUnavailable, handshake.Token).ConfigureAwait(false);
                    return;
                }

                await DeviceLinkFrames.WriteAsync(link.Stream, DeviceLinkMessage.Accepted, default,
                    handshake.Token).ConfigureAwait(false);
                // Ownership of the stream passes to the channel here. Nulling link keeps the
                // finally block from disposing a stream the channel now closes.
                var registered = link;
                link = null;
                // Stays open for as long as they want the channel, so it has to be able to end at the host's
                // own signal rather than at the handshake deadline.
                var channel = await OpenChannelAsync(registered, peer, stopping).ConfigureAwait(false);
                if (channel is not null)
                {
                    // Disposing the channel closes the link once the handler returns or throws.
                    await using (channel.ConfigureAwait(false))
                    {
                        await handler(channel, stopping).ConfigureAwait(false);
                    }
                }

                return;
            }

            if (!TryBeginIncomingPairing())
            {
                await RefuseAsync(link, DeviceLinkFailure.PeerBusy, handshake.Token).ConfigureAwait(false);
                return;
            }

            // From here the pairing runs under its own phase timeout rather than the handshake's.
            holdsPairing = 1;
            await DeviceLinkFrames.WriteAsync(link.Stream, DeviceLinkMessage.Accepted, default,
                handshake.Token).ConfigureAwait(false);
            await AnswerPairingAsync(link, Release, stopping).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            // Stopping does not have to let every connection out first: a peer silent since its connect
            // would otherwise hold up the host's own shutdown.
            return;
        }
        catch (Exception failure)
        {
            IncomingLinkFailed?.Invoke(this, failure);
        }
        finally
        {
            Release();
            if (link is null)
            {
                socket.Dispose();
            }
            else
            {
                link.Dispose();
            }

            // This undoes the increment made in Admit. Every admitted socket reaches ServeAsync,
            // so the count returns to zero as connections end.
            Interlocked.Decrement(ref _connections);
        }
    }

    /// <summary>
    /// Layers TLS on an already-open connection, accepting the presented certificate only if it names a
    /// device.
    /// </summary>
    private async Task<Link?> AcceptLinkAsync(Socket socket, CancellationToken cancellationToken)
    {
        // A fresh certificate is made for each connection from the current identity and time.
        var own = await DeviceLinkCertificate.CreateAsync(_identities, _clock.GetUtcNow(), cancellationToken)
            .ConfigureAwait(false);
        var stream = new SslStream(new NetworkStream(socket, ownsSocket: true), leaveInnerStreamOpen: false);
        var presented = new PresentedPeer();
        try
        {
            await stream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = own.Certificate,
                ClientCertificateRequired = true,
                EnabledSslProtocols = SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                RemoteCertificateValidationCallback = (_, certificate, _, _) =>
                    presented.Accept(certificate!),
            }, cancellationToken).ConfigureAwait(false);

            if (presented.Identity is null || presented.Certificate is null)
            {
                throw new DeviceLinkException(DeviceLinkFailure.VerificationFailed, null);
            }

            return new Link(stream, own, presented.Identity, presented.Certificate);
        }
        catch
        {
            await stream.DisposeAsync().ConfigureAwait(false);
            own.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads the connector's hello, proves this device's key and checks the connector's proof. Returns null
    /// when the handshake is refused or malformed.
    /// </summary>
    private async Task<DeviceLinkPurpose?> AnswerHandshakeAsync(Link link, CancellationToken cancellationToken)
    {
        var hello = await ReadControlAsync(link.Stream, cancellationToken).ConfigureAwait(false);
        // Fewer than two bytes leaves no version to read. A wrong message type gets no answer at
        // all, because the peer has not shown it speaks this protocol.
        if (hello.Length < 2 || hello[0] != (byte)DeviceLinkMessage.ClientHello)
        {
            return null;
        }

        if (hello[1] != 1)
        {
            await RefuseAsync(link, DeviceLinkFailure.IncompatibleVersion, cancellationToken).ConfigureAwait(false);
            return null;
        }

        // 67 bytes is the message type, the version, the purpose and two 32-byte fields (1 + 1 + 1
        // + 32 + 32). The version is checked before the length so that a peer on another version
        // gets a refusal it can read rather than silence.
        if (hello.Length != 67 || hello[2] is not ((byte)DeviceLinkPurpose.Pair or (byte)DeviceLinkPurpose.Session))
        {
            return null;
        }

        if (link.Peer.DeviceId == link.Own.Identity.DeviceId)
        {
            await RefuseAsync(link, DeviceLinkFailure.SameDevice, cancellationToken).ConfigureAwait(false);
            return null;
        }

        var extent = (DeviceLinkPurpose)hello[2];
        // One nonce goes into the verification code and a separate fresh one into the hello body.
        // Only the code nonce is kept here to compute the code later.
        var own = DeviceLinkHandshake.NewNonce();
        var hello32 = DeviceLinkHandshake.ServerHelloBody(DeviceLinkHandshake.NewNonce(), own);
        // Both ends build the transcript with the connector's certificate first and the acceptor's
        // second, which is why the acceptor passes the peer certificate before its own. If the
        // order differs from the connector's, every proof fails to verify.
        var transcript = DeviceLinkHandshake.Transcript(extent, link.PeerCertificate,
            link.Own.RawData, hello, hello32);
        var proof = await SignAsAsync(link.Own.Identity, DeviceLinkHandshake.ServerProof(transcript),
            cancellationToken).ConfigureAwait(false);
        await DeviceLinkFrames.WriteAsync(link.Stream, hello32.Concat(proof).ToArray(),
            cancellationToken).ConfigureAwait(false);

        var reply = await ReadControlAsync(link.Stream, cancellationToken).ConfigureAwait(false);
        // The expected reply is the message type, the 32-byte commitment and a 65-byte signature.
        // The slices below rely on exactly that layout.
        if (reply.Length != 32 + 65 || reply[0] != (byte)DeviceLinkMessage.ClientReply)
        {
            return null;
        }

        var commitment = reply[1..33];
        var clientProof = reply[33..];
        // The revealed commitment must hash to the value sent in the hello before the acceptor's
        // nonce was known. Otherwise the connector could have chosen it after seeing that nonce
        // and steered the verification code. FixedTimeEquals keeps the comparison time independent
        // of where the bytes differ.
        if (!CryptographicOperations.FixedTimeEquals(DeviceLinkHandshake.Commit(commitment),
                DeviceLinkHandshake.CommitmentIn(hello))
            || !link.Peer.VerifySignature(DeviceLinkHandshake.ClientProof(transcript, proof, commitment),
                clientProof))
        {
            return null;
        }

        // Only pairing produces a verification code. A session is authenticated by the stored
        // trust alone.
        link.VerificationCode = extent == DeviceLinkPurpose.Pair
            ? DeviceLinkHandshake.VerificationCode(transcript, commitment, own)
            : null;
        return extent;
    }

    /// <summary>
    /// Answers an incoming pairing request: exchanges names, asks the approver, and trusts the peer once the
    /// peer has confirmed that the codes match. The deadline holds even while the operator still has to say yes.
    /// </summary>
    private async Task AnswerPairingAsync(Link link, Action releasePairing, CancellationToken stopping)
    {
        using var phase = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        phase.CancelAfter(_options.HandshakeTimeout + _options.ApprovalTimeout);
        var hello = await ReadControlAsync(link.Stream, phase.Token).ConfigureAwait(false);
        // A frame is never empty at this point, which this index relies on.
        if (hello[0] != (byte)DeviceLinkMessage.ClientConfirm)
        {
            return;
        }

        var peerName = DecodeName(hello);
        await DeviceLinkFrames.WriteAsync(link.Stream, DeviceLinkMessage.ServerConfirm, EncodeName(_options.DeviceName),
            phase.Token).ConfigureAwait(false);

        var request = await DescribeAsync(DevicePairingDirection.Incoming, link, peerName, phase.Token)
            .ConfigureAwait(false);
        using var asking = CancellationTokenSource.CreateLinkedTokenSource(phase.Token);
        asking.CancelAfter(_options.ApprovalTimeout);
        var approval = AskAsync(request, asking.Token);
        var next = ReadOrNullAsync(link.Stream, phase.Token);
        // If the peer sends anything, closes or fails before the approver decides, the pending
        // read finishes first. The request is then dropped and no verdict is sent.
        if (await Task.WhenAny(approval, next).ConfigureAwait(false) == next)
        {
            // The peer moved on or went away before the operator answered, so the question is withdrawn.
            await asking.CancelAsync().ConfigureAwait(false);
            // The approval task is awaited so that the approver finishes before the link and token
            // sources are disposed. AskAsync never throws, so this cannot fail.
            _ = await approval.ConfigureAwait(false);
            return;
        }

        // The pairing slot is released only after the verdict, so a second request cannot start
        // while an operator is still being asked.
        var approved = await approval.ConfigureAwait(false);
        // The operator has answered, so another pairing may start.
        releasePairing();
        await DeviceLinkFrames.WriteAsync(link.Stream, DeviceLinkMessage.PairVerdict,
            [(byte)(approved ? 1 : 0)],
            phase.Token).ConfigureAwait(false);
        // Trust is recorded only when the operator approved and the peer then confirmed the codes
        // matched with exactly the two bytes of message type and 1. Any other frame, or a null
        // from a failed read, ends the pairing with nothing stored.
        if (!approved
            || await next.ConfigureAwait(false) is not [(byte)DeviceLinkMessage.VerificationConfirmation, 1])
        {
            return;
        }

        await _trusted.TrustAsync(link.Peer, peerName, phase.Token).ConfigureAwait(false);
        await DeviceLinkFrames.WriteAsync(link.Stream, DeviceLinkMessage.Established, default,
            phase.Token).ConfigureAwait(false);
    }

    private static DevicePairingResult Interrupted(CancellationTokenSource phase) =>
        new DevicePairingResult(DevicePairingOutcome.Failed, null,
            phase.IsCancellationRequested ? DeviceLinkFailure.TimedOut : DeviceLinkFailure.ClosedByPeer, null);

    private async Task<Link> OpenAsync(IReadOnlyList<IPEndPoint> endpoints, DeviceLinkPurpose purpose,
        Guid? expectedDeviceId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(endpoints);
        ObjectDisposedException.ThrowIf(_disposed, this);
        var attempts = new List<DeviceLinkAttempt>();
        DeviceLinkException? mostResponsive = null;
        // The same endpoint listed twice is dialled once.
        foreach (var endpoint in endpoints.Distinct())
        {
            // A malformed endpoint fails this attempt rather than everything, so a later endpoint can still
            // be tried.
            if (!IsDiallable(endpoint))
            {
                attempts.Add(new DeviceLinkAttempt(endpoint, DeviceLinkFailure.InvalidEndpoint, socketError: null,
                    elapsed: TimeSpan.Zero));
                continue;
            }

            var started = _clock.GetTimestamp();
            try
            {
                return await OpenAtAsync(endpoint, purpose, expectedDeviceId, cancellationToken).ConfigureAwait(false);
            }
            catch (DeviceLinkException failure)
            {
                attempts.Add(new DeviceLinkAttempt(endpoint, failure.Failure, SocketErrorOf(failure),
                    _clock.GetElapsedTime(started)));
                // A failure that concerns the device or this host, such as a failed verification
                // or being refused as busy, ends the search at once. Other addresses would reach
                // the same device.
                if (!TriesAnotherAddress(failure.Failure))
                {
                    throw new DeviceLinkException(failure.Failure, failure.InnerException) { Attempts = attempts };
                }

                mostResponsive = failure;
            }
        }

        // When every address failed at the transport level, the lowest rank wins. For example,
        // ClosedByPeer (0) is reported over Unreachable (3), since something at least answered.
        var reported = attempts.Count == 0 ? DeviceLinkFailure.InvalidEndpoint
            : attempts.Select(a => a.Failure).MinBy(TransportFailureRank);
        // The inner exception comes from the last transport failure, not the one whose failure is
        // reported.
        throw new DeviceLinkException(reported, mostResponsive?.InnerException) { Attempts = attempts };
    }

    /// <summary>
    /// Whether <see cref="Socket.Connect(IPEndPoint)"/> can possibly succeed for this endpoint.
    /// </summary>
    internal static bool IsDiallable(IPEndPoint endpoint)
    {
        var address = endpoint.Address;
        // Port 0 and ports above 65535 cannot be connected to.
        if (endpoint.Port is <= 0 or > ushort.MaxValue || address.Equals(IPAddress.Any)
            || address.Equals(IPAddress.IPv6Any) || address.Equals(IPAddress.Broadcast) || address.Equals(IPAddress.None))
        {
            // Not addresses a peer can be dialled at: wildcards and the broadcast are listener and multicast
            // endpoints, and None is the error sentinel.
            return false;
        }

        return address.AddressFamily switch
        {
            // Multicast and reserved ranges are not dialled.
            AddressFamily.InterNetwork => address.GetAddressBytes()[0] < 224,
            AddressFamily.InterNetworkV6 => Socket.OSSupportsIPv6 && !address.IsIPv6Multicast
                && (!address.IsIPv6LinkLocal || address.ScopeId != 0),
            _ => false,
        };
    }

    /// <summary>Whether a failure describes the address rather than the device or this host's settings.</summary>
    private static bool TriesAnotherAddress(DeviceLinkFailure failure) =>
        failure is DeviceLinkFailure.InvalidEndpoint or DeviceLinkFailure.ConnectionRefused
            or DeviceLinkFailure.ConnectTimedOut or DeviceLinkFailure.Unreachable or DeviceLinkFailure.ClosedByPeer;

    /// <summary>
    /// Which of several endpoints' failures to report when none of them produced anything more specific than
    /// a transport failure. Purely a classification: by this point every one of them refused or dropped us.
    /// </summary>
    private static int TransportFailureRank(DeviceLinkFailure failure) => failure switch
    {
        DeviceLinkFailure.ClosedByPeer => 0,
        DeviceLinkFailure.ConnectionRefused => 1,
        DeviceLinkFailure.ConnectTimedOut => 2,
        DeviceLinkFailure.Unreachable => 3,
        _ => 4,
    };

    private static SocketError? SocketErrorOf(Exception failure)
    {
        for (Exception? current = failure; current is not null; current = current.InnerException)
        {
            if (current is SocketException socket)
            {
                return socket.SocketErrorCode;
            }
        }

        return null;
    }

    private async Task<Link> OpenAtAsync(IPEndPoint endpoint, DeviceLinkPurpose purpose, Guid? expectedDeviceId,
        CancellationToken cancellationToken)
    {
        var socket = await ConnectAsync(endpoint, cancellationToken).ConfigureAwait(false);
        using var handshake = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        handshake.CancelAfter(_options.HandshakeTimeout);

        DeviceLinkCertificate? own = null;
        SslStream? stream = null;
        var presented = new PresentedPeer(expectedDeviceId);
        var secured = false;
        try
        {
            own = await DeviceLinkCertificate.CreateAsync(_identities, _clock.GetUtcNow(), handshake.Token)
                .ConfigureAwait(false);
            stream = new SslStream(new NetworkStream(socket, ownsSocket: true), leaveInnerStreamOpen: false);
            var ownCertificate = own.Certificate;
            // TargetHost is only the SNI name; the peer is pinned by the device its certificate names.
            await stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = TargetHost,
                EnabledSslProtocols = SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                ClientCertificates = [ownCertificate],
                LocalCertificateSelectionCallback = (_, _, _, _, _) => ownCertificate,
                RemoteCertificateValidationCallback = (_, certificate, _, _) =>
                    presented.Accept(certificate!),
            }, handshake.Token).ConfigureAwait(false);
            secured = true;

            if (presented.Identity is not { } peer || presented.Certificate is null)
            {
                throw new DeviceLinkException(DeviceLinkFailure.VerificationFailed, null);
            }

            if (peer.DeviceId == own.Identity.DeviceId)
            {
                throw new DeviceLinkException(DeviceLinkFailure.SameDevice, null);
            }

            var link = new Link(stream, own, peer, presented.Certificate);
            await StartHandshakeAsync(link, purpose, handshake.Token).ConfigureAwait(false);
            return link;
        }
        catch (Exception failure)
        {
            // A connection that reached the secure-transport step has to be taken down as one.
            if (stream is not null)
            {
                await stream.DisposeAsync().ConfigureAwait(false);
            }
            else
            {
                socket.Dispose();
            }

            own?.Dispose();
            // A cancellation requested by the caller passes through unchanged. Only the
            // handshake's own deadline becomes TimedOut.
            throw failure switch
            {
                DeviceLinkException => failure,
                OperationCanceledException when cancellationToken.IsCancellationRequested => failure,
                OperationCanceledException => new DeviceLinkException(DeviceLinkFailure.TimedOut, failure),
                AuthenticationException when presented.Rejected || secured
                    => new DeviceLinkException(DeviceLinkFailure.VerificationFailed, failure),
                AuthenticationException
                    => new DeviceLinkException(DeviceLinkFailure.SecureLinkFailed, failure),
                PlatformNotSupportedException when secured => failure,
                PlatformNotSupportedException
                    => new DeviceLinkException(DeviceLinkFailure.SecureLinkFailed, failure),
                InvalidDataException or CryptographicException
                    => new DeviceLinkException(DeviceLinkFailure.VerificationFailed, failure),
                IOException or SocketException
                    => new DeviceLinkException(DeviceLinkFailure.ClosedByPeer, failure),
                _ => failure,
            };
        }
    }

    private async Task<Socket> ConnectAsync(IPEndPoint endpoint, CancellationToken cancellationToken)
    {
        Socket? socket = null;
        // Bounded separately from the handshake as a whole, so a device whose address never answers does not
        // hold up the other addresses' turn.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        attempt.CancelAfter(_options.ConnectTimeout);
        try
        {
            socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
            {
                NoDelay = true,
            };
            // ConnectSocket receives the attempt token, so the connect timeout applies only to
            // this address.
            await _options.ConnectSocket(socket, endpoint, attempt.Token).ConfigureAwait(false);
            return socket;
        }
        catch (SocketException failure)
        {
            socket?.Dispose();
            throw new DeviceLinkException(ConnectFailure(failure.SocketErrorCode), failure);
        }
        catch (OperationCanceledException failure) when (!cancellationToken.IsCancellationRequested)
        {
            // The attempt's own deadline, which is a verdict on this address rather than on the pairing.
            socket?.Dispose();
            throw new DeviceLinkException(DeviceLinkFailure.ConnectTimedOut, failure);
        }
        catch
        {
            // Cancellation and host faults must not leak this endpoint's socket either.
            socket?.Dispose();
            throw;
        }
    }

    internal static DeviceLinkFailure ConnectFailure(SocketError error) => error switch
    {
        SocketError.ConnectionRefused => DeviceLinkFailure.ConnectionRefused,
        SocketError.TimedOut => DeviceLinkFailure.ConnectTimedOut,
        SocketError.ConnectionAborted or SocketError.ConnectionReset => DeviceLinkFailure.ClosedByPeer,
        SocketError.InvalidArgument or SocketError.ProtocolFamilyNotSupported
            or SocketError.AddressFamilyNotSupported or SocketError.AddressNotAvailable => DeviceLinkFailure.InvalidEndpoint,
        _ => DeviceLinkFailure.Unreachable,
    };

    /// <summary>
    /// The connector's half: announces the purpose, checks the acceptor's proof and proves its own key.
    /// </summary>
    private async Task StartHandshakeAsync(Link link, DeviceLinkPurpose purpose,
        CancellationToken cancellationToken)
    {
        // Commits to this end's nonce before the acceptor's answer is known, so it cannot be chosen
        // afterwards.
        var commitment = DeviceLinkHandshake.NewNonce();
        var hello = DeviceLinkHandshake.ClientHello(purpose, DeviceLinkHandshake.NewNonce(),
            DeviceLinkHandshake.Commit(commitment));
        await DeviceLinkFrames.WriteAsync(link.Stream, hello, cancellationToken).ConfigureAwait(false);

        var answer = await ReadControlAsync(link.Stream, cancellationToken).ConfigureAwait(false);
        ThrowIfRefused(answer);
        // The expected answer is the message type, the version, two 32-byte fields and a 64-byte
        // proof, 130 bytes in all. Refusals are handled first because they are shorter and would
        // otherwise be reported as verification failures.
        if (answer.Length != 1 + 1 + 32 + 32 + 64 || answer[0] != (byte)DeviceLinkMessage.ServerHello)
        {
            throw new DeviceLinkException(DeviceLinkFailure.VerificationFailed, null);
        }

        if (answer[1] != 1)
        {
            throw new DeviceLinkException(DeviceLinkFailure.IncompatibleVersion, null);
        }

        // The first 66 bytes, the message type, the version and both 32-byte fields, are the
        // signed hello body. The remaining 64 bytes are the proof over the transcript.
        var hello32 = answer[..66];
        var proof = answer[66..];
        // This is the acceptor's argument order mirrored: own certificate first, because this end
        // is the connector. Swapping the two breaks agreement with AnswerHandshakeAsync.
        var transcript = DeviceLinkHandshake.Transcript(purpose, link.Own.RawData, link.PeerCertificate,
            hello, hello32);
        if (!link.Peer.VerifySignature(DeviceLinkHandshake.ServerProof(transcript), proof))
        {
            // The key that answered is not the key the certificate presented at the TLS layer, which is what
            // it is here to prove.
            throw new DeviceLinkException(DeviceLinkFailure.VerificationFailed, null);
        }

        var reply = await SignAsAsync(link.Own.Identity,
            DeviceLinkHandshake.ClientProof(transcript, proof, commitment), cancellationToken)
            .ConfigureAwait(false);
        await DeviceLinkFrames.WriteAsync(link.Stream, DeviceLinkMessage.ClientReply,
            commitment.Concat(reply).ToArray(), cancellationToken).ConfigureAwait(false);

        var accepted = await ReadControlAsync(link.Stream, cancellationToken).ConfigureAwait(false);
        ThrowIfRefused(accepted);
        if (accepted is not { Length: 1 } || accepted[0] != (byte)DeviceLinkMessage.Accepted)
        {
            throw new DeviceLinkException(DeviceLinkFailure.VerificationFailed, null);
        }

        // The connector derives the same code from the code nonce carried in the server hello, so
        // both screens match only when both sides saw the same transcript.
        link.VerificationCode = purpose == DeviceLinkPurpose.Pair
            ? DeviceLinkHandshake.VerificationCode(transcript, commitment,
                DeviceLinkHandshake.CodeNonceInServerHello(hello32))
            : null;
    }

    private async Task<byte[]> SignAsAsync(DevicePublicIdentity expected, byte[] data,
        CancellationToken cancellationToken)
    {
        var (identity, signature) = await _identities.SignAsIdentityAsync(data, cancellationToken)
            .ConfigureAwait(false);
        // The signing identity is whatever the store gave out at this instant: replacing it between pinning
        // the certificate and signing with it has to fail here instead of signing under a key that was never
        // the one presented.
        if (!identity.HasSameKeysAs(expected))
        {
            throw new DeviceLinkException(DeviceLinkFailure.VerificationFailed, null);
        }

        return signature;
    }

    private async Task<DevicePairingRequest> DescribeAsync(DevicePairingDirection direction, Link link,
        string peerName, CancellationToken cancellationToken)
    {
        // Replaces is true when a device with this id is already trusted under different keys.
        var trusted = await _trusted.FindAsync(link.Peer.DeviceId, cancellationToken).ConfigureAwait(false);
        return new DevicePairingRequest(direction, peerName, link.Peer.Fingerprint,
            link.VerificationCode ?? throw new DeviceLinkException(DeviceLinkFailure.VerificationFailed, null),
            replacesTrustedKeys: trusted is not null && !trusted.Identity.HasSameKeysAs(link.Peer));
    }

    private async Task<bool> AskAsync(DevicePairingRequest request, CancellationToken cancellationToken)
    {
        if (_approver is null)
        {
            // Without an approver, every incoming pairing is refused.
            return false;
        }

        try
        {
            return await _approver.ApproveAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // An approver that fails or is cancelled counts as a refusal.
            return false;
        }
    }

    private async Task<DeviceChannel?> OpenChannelAsync(Link link, TrustedDevice peer,
        CancellationToken cancellationToken)
    {
        // Registered before the trust recheck, so trust dropped in between still reaches this channel
        // through RevokeTrust.
        var channel = new DeviceChannel(link.Stream, peer, closed =>
        {
            _channels.TryRemove(closed, out _);
            link.Dispose();
        });
        _channels.TryAdd(channel, 0);
        // Trust is checked again after registration. A removal between RecognizeAsync and here
        // still closes the channel and yields null.
        if (await _trusted.FindAsync(peer.DeviceId, cancellationToken).ConfigureAwait(false) is not null)
        {
            return channel;
        }

        channel.Dispose();
        return null;
    }

    /// <summary>
    /// One incoming pairing at a time, and no more than the configured number per minute. Anything beyond
    /// that is turned away as busy rather than queued.
    /// </summary>
    private bool TryBeginIncomingPairing()
    {
        lock (_gate)
        {
            var now = _clock.GetUtcNow();
            // Timestamps at least a minute old are dropped first. The count then holds only the
            // pairings begun in the last minute, and a refused request is not counted.
            while (_recentPairingRequests.TryPeek(out var seen) && now - seen >= PairingRateWindow)
            {
                _recentPairingRequests.Dequeue();
            }

            // For example, with a limit of 3 and three pairings begun in the last 60 seconds, a
            // fourth is refused until the oldest is a minute old.
            if (_pairingInProgress || _recentPairingRequests.Count >= _options.MaximumPairingRequestsPerMinute)
            {
                return false;
            }

            _pairingInProgress = true;
            _recentPairingRequests.Enqueue(now);
            return true;
        }
    }

    private void EndIncomingPairing()
    {
        lock (_gate)
        {
            _pairingInProgress = false;
        }
    }

    private void OnTrustedDeviceRemoved(object? sender, Guid deviceId)
    {
        foreach (var channel in _channels.Keys)
        {
            if (channel.Peer.DeviceId == deviceId)
            {
                channel.RevokeTrust();
            }
        }
    }

    private void CloseChannels(Func<DeviceChannel, bool> which)
    {
        foreach (var channel in _channels.Keys)
        {
            if (which(channel))
            {
                channel.Dispose();
            }
        }
    }

    /// <summary>
    /// Tells the peer why this connection is being refused.
    /// </summary>
    private static async Task RefuseAsync(Link link, DeviceLinkFailure reason, CancellationToken cancellationToken) =>
        await DeviceLinkFrames.WriteAsync(link.Stream, DeviceLinkMessage.Refused, [(byte)reason],
            cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Throws the reason the peer gave for refusing, when it is one a peer may give; any other refusal is a
    /// verification failure.
    /// </summary>
    private static void ThrowIfRefused(byte[] frame)
    {
        // This assumes the frame has at least one byte.
        if (frame[0] != (byte)DeviceLinkMessage.Refused)
        {
            return;
        }

        // A refusal carrying anything but exactly one reason byte is treated as a verification
        // failure.
        var reason = frame is [_, var code] ? (DeviceLinkFailure)code : DeviceLinkFailure.VerificationFailed;
        // Only reasons a peer legitimately sends are passed through. Any other code, including
        // ones a peer could invent, collapses to VerificationFailed.
        throw new DeviceLinkException(reason is DeviceLinkFailure.NotTrusted or DeviceLinkFailure.IncompatibleVersion
            or DeviceLinkFailure.SameDevice or DeviceLinkFailure.PeerBusy or DeviceLinkFailure.SessionsUnavailable
            ? reason : DeviceLinkFailure.VerificationFailed, null);
    }

    /// <summary>
    /// A frame is capped at 1024 bytes. A closed stream becomes ClosedByPeer rather than a null.
    /// </summary>
    private static async Task<byte[]> ReadControlAsync(Stream stream, CancellationToken cancellationToken) =>
        await DeviceLinkFrames.ReadAsync(stream, 1024, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new DeviceLinkException(DeviceLinkFailure.ClosedByPeer, null);

    private static async Task<byte[]?> ReadOrNullAsync(Stream stream, CancellationToken cancellationToken)
    {
        try
        {
            // Returning null instead of throwing lets the approval race treat a dropped or silent
            // peer like any other early frame.
            return await DeviceLinkFrames.ReadAsync(stream, 1024,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is IOException or InvalidDataException or OperationCanceledException
            or ObjectDisposedException)
        {
            return null;
        }
    }

    /// <summary>The cleaned name as strict UTF-8, or nothing when it is too long to send.</summary>
    private static byte[] EncodeName(string name)
    {
        // Strict encoding throws on unpaired surrogates instead of replacing them.
        var bytes = StrictUtf8.GetBytes(TrustedDevice.CleanName(name));
        if (bytes.Length > MaximumNameBytes)
        {
            // An oversized name is sent as empty rather than truncated, since cutting it could
            // split a UTF-8 sequence.
            return [];
        }

        return bytes;
    }

    private static string DecodeName(byte[] frame)
    {
        // The frame's first byte is the message type, so the name is the rest. A name over 512
        // bytes is refused rather than cut short.
        if (frame.Length - 1 > MaximumNameBytes)
        {
            throw new DeviceLinkException(DeviceLinkFailure.VerificationFailed, null);
        }

        try
        {
            // Clean after decoding too: an inbound name must be cleaned the same way as an outbound one.
            return TrustedDevice.CleanName(StrictUtf8.GetString(frame, 1, frame.Length - 1));
        }
        catch (DecoderFallbackException failure)
        {
            throw new DeviceLinkException(DeviceLinkFailure.VerificationFailed, failure);
        }
    }

    /// <summary>
    /// Checks the certificate a peer presents during the TLS handshake and keeps the identity it names.
    /// </summary>
    private sealed class PresentedPeer
    {
        private readonly Guid? _expectedDeviceId;

        public PresentedPeer(Guid? expectedDeviceId = null)
        {
            _expectedDeviceId = expectedDeviceId;
        }

        public DevicePublicIdentity? Identity { get; private set; }
        public byte[]? Certificate { get; private set; }
        public bool Rejected { get; private set; }

        public bool Accept(X509Certificate certificate)
        {
            var identity = DeviceLinkCertificate.ReadIdentity(certificate, out var rawData);
            // With an expected device, a certificate naming any other device is refused during TLS
            // itself. This is what pins a session to the trusted device rather than to the
            // address.
            if (identity is null || _expectedDeviceId is { } expected && identity.DeviceId != expected)
            {
                // Rejected lets OpenAtAsync report a failed TLS handshake as a verification
                // failure rather than a transport one.
                Rejected = true;
                return false;
            }

            Identity = identity;
            Certificate = rawData;
            return true;
        }
    }

    /// <summary>
    /// The secured stream, this device's certificate and the device on the other end.
    /// </summary>
    private sealed class Link : IDisposable
    {
        private int _disposed;

        public Link(SslStream stream, DeviceLinkCertificate own, DevicePublicIdentity peer, byte[] peerCertificate)
        {
            Stream = stream;
            Own = own;
            Peer = peer;
            PeerCertificate = peerCertificate;
        }

        public SslStream Stream { get; }
        public DeviceLinkCertificate Own { get; }
        public DevicePublicIdentity Peer { get; }
        public byte[] PeerCertificate { get; }
        public string? VerificationCode { get; set; }

        public void Dispose()
        {
            // Link can be disposed from the channel's close callback and from ServeAsync or
            // ConnectAsync. The exchange makes only the first call release the stream and the
            // certificate.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            Stream.Dispose();
            Own.Dispose();
        }
    }
}
