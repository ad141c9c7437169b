using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Allalin.Core;

/// <summary>
/// The real LAN-network source - <see cref="NetworkChange"/>'s two events, mapped onto the interface
/// <see cref="ILanNetworkSource"/> describes.
///
/// There is no unsubscribing from <see cref="NetworkChange"/> other than removing the handlers again, so
/// the subscription lives exactly as long as this instance does, until <see cref="Dispose"/>.
/// </summary>
internal sealed class SystemLanNetworkSource : ILanNetworkSource, IDisposable
{
    /// <summary>
    /// Raised on the thread pool threads NetworkChange uses, never on the thread that subscribed.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Stays true only while both handlers are attached. Dispose uses it so it detaches once, and
    /// never detaches handlers it never attached.
    /// </summary>
    private bool _subscribed;

    /// <remarks>
    /// Subscribing is best-effort: on a host where network change detection is not supported, the source
    /// must still construct - it simply never raises <see cref="Changed"/>.
    ///
    /// <para>Only the two exceptions that mean "change detection is not available here" are caught; any
    /// other failure is left to propagate rather than being silently swallowed.
    /// </para></remarks>
    public SystemLanNetworkSource()
    {
        try
        {
            // This is a static event, so until Dispose runs, the process-wide event holds a
            // reference to this instance.
            NetworkChange.NetworkAddressChanged += OnNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            // Set only after both subscriptions succeed.
            _subscribed = true;
        }
        catch (Exception e) when (e is NetworkInformationException or PlatformNotSupportedException)
        {
            // A failure on the second subscription can leave the first attached while the flag is
            // false.
            _subscribed = false;
        }
    }

    public void Dispose()
    {
        // Disposing twice, or disposing a source that never subscribed, does nothing.
        if (!_subscribed)
        {
            return;
        }

        // Cleared before detaching, so a second Dispose returns early.
        _subscribed = false;
        NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
    }

    /// <summary>
    /// The adapters that are up, are not loopback and can carry multicast, each with its indices and
    /// unicast addresses. An adapter the platform cannot describe is left out.
    /// </summary>
    public IReadOnlyList<LanInterface> GetInterfaces()
    {
        var interfaces = new List<LanInterface>();
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus != OperationalStatus.Up ||
                adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                !adapter.SupportsMulticast)
            {
                continue;
            }

            try
            {
                var properties = adapter.GetIPProperties();
                var addresses = properties.UnicastAddresses
                    .Select(unicast => unicast.Address)
                    .Where(address => address.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
                    .ToArray();
                interfaces.Add(new LanInterface(adapter.Id, IPv4Index(adapter, properties), IPv6Index(adapter, properties), addresses));
            }
            catch (Exception e) when (e is NetworkInformationException or PlatformNotSupportedException)
            {
            }
        }

        return interfaces;
    }

    /// <summary>
    /// The adapter's IPv4 interface index, or -1 when the adapter does not support IPv4, has no IPv4
    /// properties, or the platform cannot answer.
    /// </summary>
    /// <remarks>
    /// The same two exceptions as the constructor: they mean "not available", and every other kind of
    /// failure here is left to propagate.
    /// </remarks>
    private static int IPv4Index(NetworkInterface adapter, IPInterfaceProperties properties)
    {
        try
        {
            return adapter.Supports(NetworkInterfaceComponent.IPv4) ? properties.GetIPv4Properties()?.Index ?? -1 : -1;
        }
        catch (Exception e) when (e is NetworkInformationException or PlatformNotSupportedException)
        {
            return -1;
        }
    }

    private static int IPv6Index(NetworkInterface adapter, IPInterfaceProperties properties)
    {
        try
        {
            return adapter.Supports(NetworkInterfaceComponent.IPv6) ? properties.GetIPv6Properties()?.Index ?? -1 : -1;
        }
        catch (Exception e) when (e is NetworkInformationException or PlatformNotSupportedException)
        {
            return -1;
        }
    }

    /// <summary>
    /// Both kinds of change come through as one Changed with empty args. A subscriber learns only
    /// that something changed, not what.
    /// </summary>
    private void OnNetworkChanged(object? sender, EventArgs e) => Changed?.Invoke(this, EventArgs.Empty);

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) =>
        Changed?.Invoke(this, EventArgs.Empty);
}
