using Allalin.Core;

namespace Allalin.Data;

/// <summary>
/// What one walk of a folder weighed against the Cloud and put on the board.
/// A Plan, not a statement that anything has been done.
///
/// It carries the items examined, the conflicts found, the items that need
/// someone to decide, the operations planned, the folders visited and
/// skipped, and whether the walk stopped at the item limit.
/// </summary>
public sealed record SyncSessionResult(
    bool Ran,
    ConnectivityState Connectivity,
    IReadOnlyList<string> ItemsExamined,
    IReadOnlyList<ConflictDetectedEventArgs> Conflicts,
    IReadOnlyList<string> ItemsNeedingSomeoneToDecide,
    IReadOnlyList<PendingSyncOperation> Operations,
    IReadOnlyList<string> FoldersVisited,
    IReadOnlyList<string> FoldersSkipped,
    bool StoppedAtTheItemLimit)
{
    /// <summary>
    /// The result of a walk that never ran because the network would not
    /// carry one. Every collection is empty: an offline walk decides nothing.
    /// </summary>
    public static SyncSessionResult HeldBecauseOffline() => new(
        Ran: false,
        Connectivity: ConnectivityState.Offline,
        ItemsExamined: Array.Empty<string>(),
        Conflicts: Array.Empty<ConflictDetectedEventArgs>(),
        ItemsNeedingSomeoneToDecide: Array.Empty<string>(),
        Operations: Array.Empty<PendingSyncOperation>(),
        FoldersVisited: Array.Empty<string>(),
        FoldersSkipped: Array.Empty<string>(),
        StoppedAtTheItemLimit: false);

    /// <summary>
    /// Items the Cloud holds that a local filter refused to bring in. Empty
    /// unless set.
    /// </summary>
    public IReadOnlyList<string> ItemsRefusedLocally { get; init; }
        = Array.Empty<string>();

    /// <summary>
    /// Items this side originated that a local filter then said no to.
    /// Distinct from <see cref="ItemsRefusedLocally"/>. Empty unless set.
    /// </summary>
    public IReadOnlyList<string> ItemsFilteredOut { get; init; }
        = Array.Empty<string>();

    /// <summary>
    /// Cloud versions the Session found already reconciled, so Working State
    /// can remember them instead of presenting them as conflicts. Empty
    /// unless set.
    /// </summary>
    public IReadOnlyList<RemoteVersionObservation> RemoteVersionsToAdopt { get; init; } =
        Array.Empty<RemoteVersionObservation>();

    /// <summary>
    /// The operations that are moves (<see cref="PendingSyncOperation.IsMove"/>).
    /// A view of <see cref="Operations"/>, not a separate list.
    /// </summary>
    public IEnumerable<PendingSyncOperation> Moves => Operations.Where(operation => operation.IsMove);

    /// <summary>
    /// Whether this walk found at least one conflict.
    /// </summary>
    public bool FoundAConflict => Conflicts.Count > 0;

    /// <summary>
    /// Whether this walk put any operation on the board. A view of
    /// <see cref="Operations"/>: conflicts and filtered items do not count.
    /// </summary>
    public bool HasPendingWork => Operations.Count > 0;

    /// <summary>
    /// What this walk is waiting to send. A view, not a separate list.
    /// </summary>
    public IEnumerable<PendingSyncOperation> Uploads =>
        Operations.Where(operation => operation.Kind == SyncOperationKind.Upload);

    /// <summary>What this walk is waiting to receive.</summary>
    public IEnumerable<PendingSyncOperation> Downloads =>
        Operations.Where(operation => operation.Kind == SyncOperationKind.Download);

    /// <summary>
    /// What this walk is waiting on a person to decide — a conflict.
    /// </summary>
    public IEnumerable<PendingSyncOperation> Undecided =>
        Operations.Where(operation => operation.Kind == SyncOperationKind.Conflict);
}
