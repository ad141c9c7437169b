namespace Allalin.Core;

/// <summary>Asks the operating system whether this computer has network connectivity right now.</summary>
public interface IConnectivityProbe
{
    ConnectivityState Probe();
}
