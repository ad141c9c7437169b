using System.Net.NetworkInformation;
using Allalin.Core;

namespace Allalin.UI;

/// <summary>
/// Reads connectivity off this computer's network interfaces: online while any interface other
/// than loopback or a tunnel is up.
/// </summary>
public sealed class NetworkInterfaceConnectivityProbe : IConnectivityProbe
{
    public static NetworkInterfaceConnectivityProbe Instance { get; } = new();

    private NetworkInterfaceConnectivityProbe()
    {
    }

    public ConnectivityState Probe()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces().Any(network =>
                    network.OperationalStatus == OperationalStatus.Up
                    && network.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
                ? ConnectivityState.Online
                : ConnectivityState.Offline;
        }
        catch (NetworkInformationException)
        {
            // The system would not say, which is not the same as offline.
            return ConnectivityState.Unknown;
        }
    }
}
