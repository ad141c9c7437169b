namespace Allalin.UI;

/// <summary>
///     How a notification reads at a glance.
/// </summary>
public enum NotificationSeverity
{
    /// <summary>
    /// Starts at one, so an unset severity is none of these.
    /// </summary>
    Success = 1,
    Information,
    Warning,
    Error
}
