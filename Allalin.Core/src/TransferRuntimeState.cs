namespace Allalin.Core;

/// <summary>What the app is doing with a Transfer right now, as a transfer row shows it.</summary>
public enum TransferRuntimeState
{
    /// <summary>
    /// Queued is the zero value: nothing has started yet.
    /// </summary>
    Queued,
    Active,
    Paused,
    Completed,

    /// <summary>The last attempt failed; a retry may still be scheduled (see <see cref="TransferStatus.RetryWait"/>).</summary>
    Failed,
    Cancelled,
    Conflicted,

    /// <summary>Dropped without running, e.g. because its Connection was removed.</summary>
    Discarded,
}
