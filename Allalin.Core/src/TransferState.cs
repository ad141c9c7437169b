namespace Allalin.Core;

/// <summary>Where a <see cref="TransferQueueItem"/> sits in its queue, as it is stored.</summary>
public enum TransferState
{
    /// <summary>
    /// Queued is the zero value: a new row waits for its turn.
    /// </summary>
    Queued,
    Active,
    Completed,
    Failed,
    Cancelled,
    Conflicted,

    /// <summary>A finished row whose outcome the user has dealt with.</summary>
    Resolved,
}
