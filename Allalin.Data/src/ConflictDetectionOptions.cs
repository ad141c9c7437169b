namespace Allalin.Data;

/// <summary>
/// The windows of uncertainty inside which a comparison stops trusting what it sees - because the
/// clock behind a timestamp cannot be trusted that far.
/// </summary>
/// <remarks>
/// <para>
/// Timestamps are the weakest way to tell that something changed. A provider re-stamps a file on a
/// metadata operation; a bucket stamps a copy with the time on <i>its</i> clock; a local file system
/// can be a second or two away from either. So the two sides are allowed to disagree a little about
/// "now", without that disagreement being treated as an edit.
/// </para>
/// <para>
/// Beyond not being negative there is no correct value - only a trade-off between calling a touch
/// an edit and missing an edit made just before.
/// </para>
/// </remarks>
public sealed record ConflictDetectionOptions
{
    /// <summary>A remote modified time is only trusted when it is at least this much past the last sync.</summary>
    public static TimeSpan DefaultRemoteClockTolerance { get; } = TimeSpan.FromMinutes(10);

    /// <summary>The settings used when nothing is passed.</summary>
    public static ConflictDetectionOptions Default { get; } = Create(
        localWriteTolerance: TimeSpan.FromSeconds(2));

    /// <summary>
    /// Private so every instance passes through Create and its checks; the only way around them is
    /// a with-expression on the record.
    /// </summary>
    private ConflictDetectionOptions(
        TimeSpan localWriteTolerance,
        bool treatALocalWriteAfterTheSyncAsAChange,
        TimeSpan remoteClockTolerance)
    {
        LocalWriteTolerance = localWriteTolerance;
        TreatALocalWriteAfterTheSyncAsAChange = treatALocalWriteAfterTheSyncAsAChange;
        RemoteClockTolerance = remoteClockTolerance;
    }

    /// <summary>
    /// How far a local file's write time has to be past the last sync before it is trusted as a
    /// change even with no recorded hash.
    /// </summary>
    public TimeSpan LocalWriteTolerance { get; }

    /// <summary>
    /// Whether a local write after the last sync, with nothing recorded to compare against, counts as
    /// a change.
    /// </summary>
    public bool TreatALocalWriteAfterTheSyncAsAChange { get; }

    /// <summary>How far a remote modified time has to be past the last sync before it is trusted as one.</summary>
    public TimeSpan RemoteClockTolerance { get; }

    /// <summary>
    /// Creates options, validating the values.
    /// </summary>
    /// <param name="localWriteTolerance">How far a local write has to be past the sync before it counts.</param>
    /// <param name="treatALocalWriteAfterTheSyncAsAChange">Whether a local write after the sync counts as a change at all.</param>
    /// <param name="remoteClockTolerance">How far a remote modified time has to be past the sync before it counts.</param>
    /// <exception cref="ArgumentOutOfRangeException">A tolerance is negative.</exception>
    public static ConflictDetectionOptions Create(
        TimeSpan localWriteTolerance,
        bool treatALocalWriteAfterTheSyncAsAChange = true,
        TimeSpan? remoteClockTolerance = null)
    {
        // A negative tolerance would count a write made just before the sync as an edit made after
        // it.
        if (localWriteTolerance < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(localWriteTolerance),
                localWriteTolerance,
                "The tolerance allowed for a local file's write time must not be negative.");
        }

        // A null remote tolerance is not an error; it falls back to the ten-minute default below.
        if (remoteClockTolerance is { } remoteTolerance && remoteTolerance < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(remoteClockTolerance),
                remoteClockTolerance,
                "The tolerance allowed for a remote copy's modified time must not be negative.");
        }

        // With no remote tolerance passed, a remote time must be more than 10 minutes past the
        // last sync before it counts, for example 12:10:01 against a sync at 12:00.
        return new ConflictDetectionOptions(
            localWriteTolerance,
            treatALocalWriteAfterTheSyncAsAChange,
            remoteClockTolerance ?? DefaultRemoteClockTolerance);
    }
}
