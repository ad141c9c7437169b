namespace Allalin.UI;

/// <summary>
///     Where one SSH session is.
/// </summary>
public enum SshConnectionState
{
    /// <summary>
    /// Disconnected is zero, so a new session starts out disconnected.
    /// </summary>
    Disconnected = 0,
    Connecting,
    Connected,
    Disconnecting,
    Failed,
    /// <summary>
    /// Kept apart from Failed: the session had connected before it dropped.
    /// </summary>
    ConnectionLost
}

/// <summary>
///     Each entry carries the verdict a user needs, not the line <c>ssh</c> printed.
/// </summary>
public enum SshTunnelLogLevel
{
    /// <summary>
    /// Information is zero, the level an entry gets unless marked otherwise.
    /// </summary>
    Information = 0,
    Warning,
    Error
}
