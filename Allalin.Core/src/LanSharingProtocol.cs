namespace Allalin.Core;

/// <summary>
/// The DNS-SD/mDNS service Allalin appears as on a LAN: a TCP service named <c>_allalin</c>, under which each app
/// instance advertises a random id that identifies that instance rather than the machine it runs on.
/// </summary>
public static class LanSharingProtocol
{
    /// <summary>
    /// The DNS-SD service type, without the <c>.local</c> domain.
    /// </summary>
    public const string ServiceType = "_allalin._tcp";

    /// <summary>
    /// The protocol version this app sends and the highest it understands.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// The oldest protocol version this app still speaks.
    /// </summary>
    public const int MinimumCompatibleVersion = 1;

    /// <summary>
    /// The TCP port advertised for the service by default.
    /// </summary>
    public const int DefaultPort = 47827;

    /// <summary>
    /// Whether a peer's range of protocol versions overlaps with this app's own.
    /// </summary>
    public static bool IsCompatible(int peerVersion, int peerMinimumVersion) =>
        peerVersion >= MinimumCompatibleVersion && peerMinimumVersion <= CurrentVersion;
}
