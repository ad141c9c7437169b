namespace Allalin.UI;

/// <summary>
/// What a finished <see cref="SyncScheduler"/> sweep reports to its listeners: the runs it produced and
/// when it finished.
/// </summary>
/// <param name="runs">One summary per Connection the sweep covered, in the order they were dealt with; <see cref="Runs"/> holds a read-only copy the event's caller cannot write through to the scheduler's own record of the sweep.</param>
/// <param name="sweptAt">When the sweep finished, held in UTC like everywhere else the app stores a time.</param>
public sealed class SyncSweepCompletedEventArgs : EventArgs
{
    public SyncSweepCompletedEventArgs(IReadOnlyList<SyncRun> runs, DateTimeOffset sweptAt)
    {
        ArgumentNullException.ThrowIfNull(runs);
        // Copied into a new collection, so later changes to the list the caller passed in do not
        // show through Runs.
        Runs = [.. runs];
        // Converted to UTC with the same instant kept: 12:00 at +02:00 becomes 10:00 at +00:00.
        SweptAt = sweptAt.ToUniversalTime();
    }

    /// <summary>One summary per Connection the sweep covered.</summary>
    public IReadOnlyList<SyncRun> Runs { get; }

    /// <summary>When the sweep finished, in UTC.</summary>
    public DateTimeOffset SweptAt { get; }

    /// <summary>
    /// Computed again on every read from Runs; none of these totals is stored.
    /// </summary>
    public int TransfersQueued => Runs.Sum(run => run.QueuedTransferIds.Count);

    public int ConflictsPutToSomebody => Runs.Sum(run => run.ConflictsPutToSomebody);

    /// <summary>
    /// False when Runs is empty.
    /// </summary>
    public bool AnythingWasHeldBecauseOffline => Runs.Any(run => run.Outcome is SyncOutcome.HeldBecauseOffline);

    public override string ToString() =>
        $"SyncSweepCompletedEventArgs {{ Runs = {Runs.Count}, Queued = {TransfersQueued}, " +
        $"Conflicts = {ConflictsPutToSomebody} }}";
}
