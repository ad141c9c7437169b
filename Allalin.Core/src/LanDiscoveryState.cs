namespace Allalin.Core;

/// <summary>What LAN discovery is doing.</summary>
public enum LanDiscoveryState
{
    /// <summary>
    /// Stopped is the zero value: discovery has not started or was stopped.
    /// </summary>
    Stopped,

    /// <summary>Advertising and browsing on at least one private network.</summary>
    Running,

    /// <summary>Started, but no interface is on a private network yet.</summary>
    NoPrivateNetwork,

    /// <summary>mDNS could not be opened; discovery tries again later.</summary>
    Unavailable,
}
