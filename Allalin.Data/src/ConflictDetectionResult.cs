namespace Allalin.Data;

/// <summary>
/// The outcome of comparing two sides of a connection against the last state they agreed on.
/// </summary>
/// <remarks>
/// A detection is the meeting point of the <em>cache</em>, which knows what this connection last saw
/// of an item, and the <em>sync baseline</em> (<see cref="SyncBaseline"/>), which knows what the two
/// sides last agreed it was.
/// </remarks>
public sealed record ConflictDetectionResult(
    ConflictVerdict Verdict,
    SyncSideChange Local,
    SyncSideChange Remote,
    SyncFileState LocalState,
    SyncFileState RemoteState,
    SyncBaseline? Baseline)
{
    /// <summary>Both sides changed since their last agreement.</summary>
    public bool IsConflict => Verdict == ConflictVerdict.Conflict;

    /// <summary><see langword="true"/> when the finding is unknown, diverged without a baseline or a conflict, so someone has to decide what to keep.</summary>
    public bool NeedsSomeoneToDecide => Verdict is ConflictVerdict.Unknown or ConflictVerdict.DivergedWithoutBaseline or ConflictVerdict.Conflict;

    /// <summary>
    /// <see langword="true"/> when one side deleted an item the other still holds.
    /// </summary>
    public bool IsOneSidedDeletion =>
        (Verdict == ConflictVerdict.LocalChanged && Local == SyncSideChange.Deleted && RemoteState.Exists) ||
        (Verdict == ConflictVerdict.RemoteChanged && Remote == SyncSideChange.Deleted && LocalState.Exists);
}
