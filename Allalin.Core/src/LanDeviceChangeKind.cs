namespace Allalin.Core;

/// <summary>How a device in the LAN device table changed.</summary>
public enum LanDeviceChangeKind
{
    Appeared,
    Updated,
    Lost,
}
