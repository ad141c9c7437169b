namespace Allalin.Core;

/// <summary>Which way an SSH tunnel forwards.</summary>
public enum SshTunnelKind
{
    /// <summary>A port on this computer forwarded through the server to a destination.</summary>
    Local,

    /// <summary>A port on the server forwarded back to a destination reached from this computer.</summary>
    Remote,

    /// <summary>A SOCKS proxy on this computer; each connection names its own destination.</summary>
    Dynamic,
}
