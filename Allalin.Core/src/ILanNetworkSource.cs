namespace Allalin.Core;

/// <summary>The network interfaces discovery may use, and word when they change.</summary>
internal interface ILanNetworkSource : IDisposable
{
    /// <summary>Raised when an address or the network's availability changed; it says only that something did.</summary>
    event EventHandler? Changed;

    /// <summary>The interfaces that are up and can carry multicast, with their addresses.</summary>
    IReadOnlyList<LanInterface> GetInterfaces();
}
