namespace Allalin.UI;

/// <summary>
///     Where one tunnel is - a value rather than a flag, so the badge wording comes from the one place.
/// </summary>
public enum SshTunnelState
{
    /// <summary>
    /// Stopped is zero, so a new tunnel starts stopped.
    /// </summary>
    Stopped = 0,
    Starting,
    Active,
    Reconnecting,
    Stopping,
    Failed
}
