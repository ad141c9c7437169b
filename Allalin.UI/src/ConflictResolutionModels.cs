namespace Allalin.UI;

/// <summary>
///     The user's answer to a conflict. <see cref="Undecided" /> is a dialog closed without choosing, which reads as a
///     cancellation.
/// </summary>
public enum ConflictResolutionChoice
{
    /// <summary>
    /// Zero is Undecided, so a dialog closed without a choice falls to the cancellation reading.
    /// </summary>
    Undecided = 0,
    KeepLocal,
    KeepRemote,
    KeepBoth
}

/// <summary>
///     How a resolution attempt ended. <see cref="Failed" /> is a transfer failure, recorded like any other.
/// </summary>
public enum ConflictResolutionOutcome
{
    /// <summary>
    /// A default outcome is Undecided, never Applied.
    /// </summary>
    Undecided = 0,
    Applied,
    Refused,
    Failed
}
