using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;

namespace Allalin.Core;

/// <summary>
/// The RFC 6762 transport: one IPv4 and one IPv6 UDP socket bound to port 5353, the
/// <c>224.0.0.251</c> / <c>ff02::fb</c> groups joined on every network-capable interface, and
/// multicast sent explicitly out of one named interface at a time. Packet-info receive flags
/// report the interface each question arrived on.
/// </summary>
/// <remarks>
/// <para><b>Binding.</b> Both families are bound to the unspecified address (<c>0.0.0.0:5353</c>,
/// <c>[::]:5353</c>) with address reuse enabled, so other processes may share the port. Unicast
/// replies are sent <b>from this same shared socket</b>, not a dedicated one, so they come from
/// port 5353.</para>
///
/// <para><b>Joining.</b> Each interface is joined explicitly with its own index, so one socket
/// serves many NICs.</para>
///
/// <para><b>Sending.</b> Each send pins <c>IP_MULTICAST_IF</c> / <c>IPV6_MULTICAST_IF</c> first;
/// sends are serialised across interfaces by a semaphore because any interleaving of concurrent
/// interface switches would emit a packet out of the wrong network.</para>
///
/// <para><b>Lifetime.</b> Receipt is pumped by background tasks that start in
/// <see cref="ReceiveAllAsync"/>; the pump ends quietly when it is cancelled or the sockets are
/// disposed.</para>
/// </remarks>
internal sealed class UdpMdnsTransport : IMdnsTransport, IAsyncDisposable
{
    /// <summary>The well-known mDNS port.</summary>
    public const int Port = 5353;

    /// <summary>
    /// The link-local mDNS groups. Every interface joins them, and every multicast send targets
    /// them on port 5353.
    /// </summary>
    public static readonly IPAddress IPv4Group = IPAddress.Parse("224.0.0.251");
    public static readonly IPAddress IPv6Group = IPAddress.Parse("ff02::fb");
    private static readonly IPEndPoint IPv4Destination = new(IPv4Group, Port);
    private static readonly IPEndPoint IPv6Destination = new(IPv6Group, Port);

    /// <summary>
    /// Either socket may stay null after Open, when that family had no interface or its socket
    /// failed. Sends and receives for a null family are skipped.
    /// </summary>
    private Socket? _ipv4;
    private Socket? _ipv6;
    /// <summary>
    /// One permit, so an interface pin and the send that follows it can never interleave with
    /// another send.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);

    /// <summary>
    /// Binds the two shared sockets and joins each interface's group. An address family whose
    /// socket could not be opened simply contributes no datagrams. When neither family is
    /// available the failure is propagated.
    /// </summary>
    public void Open(IReadOnlyList<LanInterface> interfaces)
    {
        ArgumentNullException.ThrowIfNull(interfaces);
        if (_ipv4 is not null || _ipv6 is not null)
        {
            throw new InvalidOperationException("This transport is already open.");
        }

        // When both families fail, the IPv4 error is the one rethrown, because the IPv6 catch only
        // fills an empty slot.
        Exception? lastFailure = null;
        LanInterface[] v4 = [.. interfaces.Where(i => i.CarriesIPv4)];
        LanInterface[] v6 = [.. interfaces.Where(i => i.CarriesIPv6)];

        // A family with no interfaces never gets a socket, so its field stays null.
        if (v4.Length > 0)
        {
            try { _ipv4 = OpenSocket(AddressFamily.InterNetwork, v4); }
            catch (SocketException ex) { lastFailure = ex; }
        }
        if (v6.Length > 0)
        {
            try { _ipv6 = OpenSocket(AddressFamily.InterNetworkV6, v6); }
            catch (SocketException ex) { lastFailure ??= ex; }
        }

        if (_ipv4 is null && _ipv6 is null)
        {
            // With no failure recorded, no interface carried either family, and that is reported
            // as an unsupported address family.
            throw lastFailure ?? new SocketException((int)SocketError.AddressFamilyNotSupported);
        }
    }

    public async ValueTask SendMulticastAsync(ReadOnlyMemory<byte> packet, LanInterface via, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(via);
        // Cancellation here throws before the try, so Release runs only after a permit was
        // actually taken.
        await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // An interface carrying both families gets the packet once on each socket.
            if (_ipv4 is { } ipv4 && via.CarriesIPv4)
            {
                // IPv4 picks the outgoing interface by its first address, while IPv6 picks it by
                // interface index.
                ipv4.SetSocketOption(
                    SocketOptionLevel.IP,
                    SocketOptionName.MulticastInterface,
                    via.FirstIPv4Address.GetAddressBytes());
                await ipv4.SendToAsync(packet, SocketFlags.None, IPv4Destination, cancellationToken).ConfigureAwait(false);
            }
            if (_ipv6 is { } ipv6 && via.CarriesIPv6)
            {
                ipv6.SetSocketOption(
                    SocketOptionLevel.IPv6,
                    SocketOptionName.MulticastInterface,
                    via.IPv6Index);
                await ipv6.SendToAsync(packet, SocketFlags.None, IPv6Destination, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _sendGate.Release();
        }
    }

    public async ValueTask SendUnicastAsync(ReadOnlyMemory<byte> packet, IPEndPoint destination, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(destination);
        // Any destination that is not IPv4 goes to the IPv6 socket.
        Socket? socket = destination.AddressFamily == AddressFamily.InterNetwork ? _ipv4 : _ipv6;
        if (socket is null)
        {
            return; // this family is not on the air; there is no route to it anyway
        }
        await socket.SendToAsync(packet, SocketFlags.None, destination, cancellationToken).ConfigureAwait(false);
    }

    public async IAsyncEnumerable<MdnsDatagram> ReceiveAllAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The pumps and the reader share this token, so cancelling the caller's token stops both.
        using var both = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var received = Channel.CreateBounded<MdnsDatagram>(new BoundedChannelOptions(256)
        {
            // Drop the oldest rather than stalling discovery if a subscriber lags.
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
        });

        // When every pump has ended, the channel is completed so the loop below finishes instead
        // of waiting forever. With no sockets, WhenAll completes at once and the sequence ends
        // empty.
        _ = Task.WhenAll(new[] { _ipv4, _ipv6 }
            .OfType<Socket>()
            .Select(socket => PumpAsync(socket, received.Writer, both.Token)))
            .ContinueWith(
                _ => received.Writer.TryComplete(),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);

        try
        {
            await foreach (MdnsDatagram datagram in received.Reader.ReadAllAsync(both.Token).ConfigureAwait(false))
            {
                yield return datagram;
            }
        }
        finally
        {
            // Ending the enumeration early also stops the pumps.
            both.Cancel();
        }
    }

    private static async Task PumpAsync(Socket socket, ChannelWriter<MdnsDatagram> received, CancellationToken cancellationToken)
    {
        // 9000 bytes holds a jumbo-frame datagram. A larger one raises MessageSize and is skipped.
        byte[] buffer = new byte[9000];
        // Placeholder source of the socket's own family, which ReceiveMessageFromAsync requires.
        EndPoint anySource = new IPEndPoint(
            socket.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0);

        while (!cancellationToken.IsCancellationRequested)
        {
            SocketReceiveMessageFromResult result;
            try
            {
                result = await socket.ReceiveMessageFromAsync(buffer, SocketFlags.None, anySource, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException ex) when (ex.SocketErrorCode is SocketError.MessageSize or SocketError.ConnectionReset)
            {
                // An oversized or undeliverable datagram must not kill the listener.
                continue;
            }
            catch (SocketException)
            {
                // Any other socket error ends only this pump. The other family's pump keeps
                // running.
                break;
            }

            if (result.RemoteEndPoint is not IPEndPoint remote)
            {
                continue;
            }
            // The slice is copied because the buffer is reused by the next receive. After the
            // channel completes, TryWrite returns false and the datagram is dropped.
            received.TryWrite(new MdnsDatagram(
                buffer.AsSpan(0, result.ReceivedBytes).ToArray(),
                remote,
                result.PacketInformation.Interface));
        }
    }

    private static Socket OpenSocket(AddressFamily family, IReadOnlyList<LanInterface> interfaces)
    {
        var socket = new Socket(family, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            SocketOptionLevel multicastLevel =
                family == AddressFamily.InterNetwork ? SocketOptionLevel.IP : SocketOptionLevel.IPv6;

            if (OperatingSystem.IsWindows())
            {
                // Unrelated processes may co-bind the port.
                socket.ExclusiveAddressUse = false;
            }

            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            if (family == AddressFamily.InterNetworkV6)
            {
                // IPv6Only keeps the [::] socket from also taking IPv4 traffic, which the IPv4
                // socket already receives.
                socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, true);
            }

            // The reuse options must be set before Bind or they do not apply to this binding.
            socket.Bind(new IPEndPoint(family == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, Port));
            // PacketInformation supplies the arrival interface stored in each datagram.
            socket.SetSocketOption(multicastLevel, SocketOptionName.PacketInformation, true);
            // Loopback lets other mDNS listeners on this host see packets sent from here.
            socket.SetSocketOption(multicastLevel, SocketOptionName.MulticastLoopback, true);
            // Both TTLs are asked for 255. A refused option leaves the stack default in place.
            TrySetOption(socket, multicastLevel, SocketOptionName.MulticastTimeToLive, 255);
            TrySetOption(socket, multicastLevel, SocketOptionName.IpTimeToLive, 255);

            int joined = 0;
            foreach (LanInterface iface in interfaces)
            {
                try
                {
                    if (family == AddressFamily.InterNetwork)
                    {
                        socket.SetSocketOption(
                            SocketOptionLevel.IP,
                            SocketOptionName.AddMembership,
                            new MulticastOption(IPv4Group, iface.IPv4Index));
                    }
                    else
                    {
                        socket.SetSocketOption(
                            SocketOptionLevel.IPv6,
                            SocketOptionName.AddMembership,
                            new IPv6MulticastOption(IPv6Group, iface.IPv6Index));
                    }
                    joined++;
                }
                catch (SocketException)
                {
                    // Already a member, or the stack refused this index: other interfaces can
                    // still receive, so one failure must not take the whole family down.
                }
            }

            // A socket that joined no interface receives nothing, so it is treated as a failure
            // for this family.
            return joined > 0
                ? socket
                : throw new SocketException((int)SocketError.AddressNotAvailable);
        }
        catch
        {
            // Any failure after creation closes the socket, so a half-configured one is never
            // returned.
            socket.Dispose();
            throw;
        }
    }

    private static void TrySetOption(Socket socket, SocketOptionLevel level, SocketOptionName name, int value)
    {
        try
        {
            socket.SetSocketOption(level, name, value);
        }
        catch (SocketException)
        {
            // The stack refused the option; its default stays in force.
        }
    }

    /// <summary>
    /// Disposing the sockets makes pending receives throw ObjectDisposedException, which ends the
    /// pumps quietly.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _ipv4?.Dispose();
        _ipv6?.Dispose();
        return ValueTask.CompletedTask;
    }
}
