using System.Net;
using System.Net.Sockets;

namespace Allalin.Core;

/// <summary>A AllalinLink instance heard on the current network.</summary>
public sealed class LanDevice
{
    /// <summary>
    /// Addresses is copied into a new array, so later changes to the caller's list do not show
    /// here.
    /// </summary>
    internal LanDevice(
        string id,
        string name,
        int protocolVersion,
        int minimumProtocolVersion,
        int port,
        IReadOnlyList<IPAddress> addresses,
        IReadOnlyCollection<IPAddress>? heardFrom = null)
    {
        Id = id;
        Name = name;
        ProtocolVersion = protocolVersion;
        MinimumProtocolVersion = minimumProtocolVersion;
        Port = port;
        // Order is heard-from addresses first, then IPv4, then other IPv6, then IPv6 link-local,
        // ties broken by ordinal text, so the same set always yields the same list. A null
        // heardFrom just skips the first key.
        Addresses = addresses
            .OrderBy(a => heardFrom?.Contains(a) == true ? 0 : 1)
            .ThenBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : a.IsIPv6LinkLocal ? 2 : 1)
            .ThenBy(a => a.ToString(), StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>Stable per-instance identifier.</summary>
    public string Id { get; }

    /// <summary>Device name chosen by its owner.</summary>
    public string Name { get; }

    /// <summary>LAN sharing protocol version the device speaks.</summary>
    public int ProtocolVersion { get; }

    /// <summary>Oldest protocol version the device can still interoperate with.</summary>
    public int MinimumProtocolVersion { get; }

    /// <summary>Port the device's LAN transfer server listens on.</summary>
    public int Port { get; }

    /// <summary>Addresses at which the device was heard (usable literally; not hostnames).</summary>
    public IReadOnlyList<IPAddress> Addresses { get; }

    /// <summary>True when our protocol is allowed to talk to this device.</summary>
    public bool IsCompatible =>
        LanSharingProtocol.IsCompatible(ProtocolVersion, MinimumProtocolVersion);

    /// <summary>
    /// Addresses are compared in order; the stable sort in the constructor makes equal sets compare
    /// equal unless heardFrom moves one address ahead.
    /// </summary>
    internal bool HasSameDetailsAs(LanDevice other) =>
        Id == other.Id
        && Name == other.Name
        && ProtocolVersion == other.ProtocolVersion
        && MinimumProtocolVersion == other.MinimumProtocolVersion
        && Port == other.Port
        && Addresses.SequenceEqual(other.Addresses);
}
