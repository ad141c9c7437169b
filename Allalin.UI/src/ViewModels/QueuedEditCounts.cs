namespace Allalin.UI.ViewModels;

/// <summary>
/// What a queued remote edit is doing for the transfer-queue row of it, so the
/// banner above the address bar and the row below can agree, and keep agreeing
/// as the queue reports.
/// </summary>
/// <param name="Planned">Files the edit descends to; directories do not count.</param>
/// <param name="Total">
/// Items the queue holds for the edit so far; grows while the queue is still
/// <see cref="Queueing">adding the tree</see>. May exceed <paramref name="Planned"/>
/// by directories awaiting removal once every file is in.
/// </param>
/// <param name="Succeeded">Files that ended successfully.</param>
/// <param name="Failed">Files that ended in failure for good.</param>
/// <param name="Cancelled">Files the user's Stop left unperformed.</param>
/// <param name="Retrying">Files waiting to be retried.</param>
/// <param name="Queueing">True while <paramref name="Total"/> may still climb.</param>
public readonly record struct QueuedEditCounts(
    int Planned,
    int Total,
    int Succeeded,
    int Failed,
    int Cancelled,
    int Retrying,
    bool Queueing)
{
    /// <summary>Files that ended one way or another; the progress bar's numerator.</summary>
    public int Settled => Succeeded + Failed + Cancelled;
}
