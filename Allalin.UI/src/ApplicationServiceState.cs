namespace Allalin.UI;

/// <summary>Where a startup service is.</summary>
public enum ApplicationServiceState
{
    /// <summary>
    /// NotStarted is zero, so a service nobody has touched reads as not started rather than
    /// stopped.
    /// </summary>
    NotStarted,
    Running,
    Degraded,
    Stopped
}
