using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Allalin.Core;

/// <summary>
/// One network interface that discovery traffic can be sent on, with its IPv4 and IPv6 indices and its addresses.
/// </summary>
internal sealed record LanInterface(
    string Id,
    int IPv4Index,
    int IPv6Index,
    IReadOnlyList<IPAddress> Addresses)
{
    /// <summary>
    /// The first IPv4 address in list order, or null when the interface has none.
    /// </summary>
    public IPAddress? FirstIPv4Address =>
        Addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);

    /// <summary>
    /// An index of zero or less means the stack is not enabled for that family, so an address alone
    /// is not enough.
    /// </summary>
    public bool CarriesIPv4 => IPv4Index > 0 && FirstIPv4Address is not null;

    public bool CarriesIPv6 =>
        IPv6Index > 0 && Addresses.Any(a => a.AddressFamily == AddressFamily.InterNetworkV6);

    /// <summary>
    /// A string that changes whenever the indices or the set of addresses change, for telling whether the interface moved.
    /// </summary>
    public string Signature =>
        Id + "|" + IPv4Index + "|" + IPv6Index + "|" +
        string.Join(',', Addresses.Select(a => a.ToString()).Order(StringComparer.Ordinal));
}
