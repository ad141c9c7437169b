namespace Allalin.Core;

/// <summary>One thing wrong with a tunnel's settings, as <see cref="SshTunnelRules"/> finds it.</summary>
public enum SshTunnelProblem
{
    NameMissing,
    NameTooLong,
    ConnectionMissing,
    BindAddressMissing,
    BindAddressInvalid,
    BindPortInvalid,
    DestinationHostMissing,
    DestinationHostInvalid,
    DestinationPortInvalid,
}
