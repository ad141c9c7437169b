namespace Allalin.UI;

/// <summary>
///     How the last pass ended. <see cref="HeldBecauseOffline" /> is deliberately separate from a
///     refusal or a completion — nothing was wrong with the folder or the connection, the sync simply couldn't reach
///     the other side.
/// </summary>
public enum SyncOutcome
{
    /// <summary>
    /// Zero means no pass has ended yet, which is none of the outcomes below.
    /// </summary>
    Unknown = 0,
    Refused,
    HeldBecauseOffline,
    Completed,
    Failed
}
