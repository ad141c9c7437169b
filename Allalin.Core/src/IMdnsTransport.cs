using System.Net;

namespace Allalin.Core;

/// <summary>
/// Where discovery's datagrams go out and come in: opened on a set of interfaces, multicast sent out of
/// one interface at a time, unicast replies sent straight back.
/// </summary>
internal interface IMdnsTransport : IAsyncDisposable
{
    /// <summary>Joins the mDNS groups on <paramref name="interfaces"/>; throws when none can be joined.</summary>
    void Open(IReadOnlyList<LanInterface> interfaces);

    ValueTask SendMulticastAsync(ReadOnlyMemory<byte> packet, LanInterface via, CancellationToken cancellationToken);

    ValueTask SendUnicastAsync(ReadOnlyMemory<byte> packet, IPEndPoint destination, CancellationToken cancellationToken);

    /// <summary>Every datagram received until <paramref name="cancellationToken"/> fires or the transport is disposed.</summary>
    IAsyncEnumerable<MdnsDatagram> ReceiveAllAsync(CancellationToken cancellationToken);
}
