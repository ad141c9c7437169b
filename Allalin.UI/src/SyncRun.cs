namespace Allalin.UI;

/// <summary>
/// The result of asking to sync one Connection: how its Sync Session
/// ended (<see cref="SyncOutcome"/>), what was queued, and what was put to somebody.
/// </summary>
/// <remarks>
/// For a <b>completed</b> run this record says the plan was put on the queue; it says nothing
/// about the queued transfers settling.
/// </remarks>
public sealed class SyncRun
{
    /// <summary>
    /// Only Create calls this constructor, so every instance has passed its checks.
    /// </summary>
    private SyncRun(
        Guid connectionId,
        SyncOutcome outcome,
        string message,
        Allalin.Data.SyncSessionResult? plan,
        System.Collections.Generic.IReadOnlyList<Guid> queuedTransferIds,
        int conflictsPutToSomebody)
    {
        ConnectionId = connectionId;
        Outcome = outcome;
        Message = message;
        Plan = plan;
        QueuedTransferIds = queuedTransferIds;
        ConflictsPutToSomebody = conflictsPutToSomebody;
    }

    /// <summary>Gets the Connection the run synced.</summary>
    public Guid ConnectionId { get; }

    /// <summary>Gets how the run ended.</summary>
    public SyncOutcome Outcome { get; }

    /// <summary>
    /// Gets what to say about the run: a queued summary, a hold notice, a refusal reason, or a plan's own message.
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// Gets the Connection's plan, or <see langword="null"/> when the run never planned (refused, on
    /// hold because offline, or failed before a plan existed).
    /// </summary>
    public Allalin.Data.SyncSessionResult? Plan { get; }

    /// <summary>Gets, in queue order, the ids of the transfers the run put on the Transfer Queue — empty when nothing was queued.</summary>
    public System.Collections.Generic.IReadOnlyList<Guid> QueuedTransferIds { get; }

    /// <summary>
    /// Gets how many conflicts the run put to somebody (<c>0</c> when none).
    /// </summary>
    public int ConflictsPutToSomebody { get; }

    /// <summary>Gets a value indicating whether the Sync Session actually ran to the end of its planning.</summary>
    public bool Ran => Outcome == SyncOutcome.Completed;

    /// <summary>Gets a value indicating whether the run put nothing on the Transfer Queue.</summary>
    public bool NothingWasQueued => QueuedTransferIds.Count == 0;

    /// <summary>Creates the answer for a run that never saw a plan: its gesture was refused before planning began.</summary>
    public static SyncRun Refused(Guid connectionId, string message)
    {
        return Create(
            connectionId,
            SyncOutcome.Refused,
            message,
            null,
            System.Array.Empty<Guid>(),
            0);
    }

    /// <summary>Creates the answer for a Connection that is parked because the computer could not reach it.</summary>
    public static SyncRun HeldBecauseOffline(Guid connectionId, string message)
    {
        return Create(
            connectionId,
            SyncOutcome.HeldBecauseOffline,
            message,
            null,
            System.Array.Empty<Guid>(),
            0);
    }

    /// <summary>Creates the answer for a run that failed before a plan could be produced.</summary>
    public static SyncRun Failed(Guid connectionId, string message)
    {
        return Create(connectionId, SyncOutcome.Failed, message, null, System.Array.Empty<Guid>(), 0);
    }

    /// <summary>Creates the answer for a run that was planned, with however many transfers it put on the queue.</summary>
    public static SyncRun Completed(
        Guid connectionId,
        Allalin.Data.SyncSessionResult plan,
        System.Collections.Generic.IReadOnlyList<Guid> queuedTransferIds,
        int conflictsPutToSomebody,
        string message)
    {
        System.ArgumentNullException.ThrowIfNull(plan);

        return Create(
            connectionId,
            SyncOutcome.Completed,
            message,
            plan,
            queuedTransferIds,
            conflictsPutToSomebody);
    }

    private static SyncRun Create(
        Guid connectionId,
        SyncOutcome outcome,
        string message,
        Allalin.Data.SyncSessionResult? plan,
        System.Collections.Generic.IReadOnlyList<Guid> queuedTransferIds,
        int conflictsPutToSomebody)
    {
        // An empty id is rejected for every outcome, including refusals, so a caller must pass the
        // real id even when refusing.
        if (connectionId == Guid.Empty)
        {
            throw new System.ArgumentException("Connection id must not be empty.", nameof(connectionId));
        }

        // IsDefined rejects values cast from integers outside the enum, and Unknown is rejected
        // separately. Every run therefore states a real ending.
        if (!System.Enum.IsDefined(outcome) || outcome == SyncOutcome.Unknown)
        {
            throw new System.ArgumentOutOfRangeException(
                nameof(outcome),
                outcome,
                "A sync run must say how it ended.");
        }

        // Every outcome needs a non-blank message, because hosts show it as the run's answer.
        System.ArgumentException.ThrowIfNullOrWhiteSpace(message);
        System.ArgumentNullException.ThrowIfNull(queuedTransferIds);

        if (conflictsPutToSomebody < 0)
        {
            throw new System.ArgumentOutOfRangeException(
                nameof(conflictsPutToSomebody),
                conflictsPutToSomebody,
                "A sync run cannot have put a negative number of conflicts to anybody.");
        }

        return new SyncRun(
            connectionId,
            outcome,
            message,
            plan,
            [.. queuedTransferIds],
            conflictsPutToSomebody);
    }

    /// <summary>
    /// Returns a diagnostic summary of this run, without the message.
    /// </summary>
    public override string ToString()
    {
        // The message is left out so that logs of this summary do not carry localized user text.
        return $"SyncRun {{ ConnectionId = {ConnectionId}, Outcome = {Outcome}, Queued = {QueuedTransferIds.Count}, " +
            $"Conflicts = {ConflictsPutToSomebody} }}";
    }
}
