namespace Allalin.Data;

/// <summary>
/// What Allalin reports when a Sync Session stops, whatever the reason.
///
/// It is the counterpart of <see cref="SyncSessionStartedEventArgs"/>. A
/// subscriber pairs the two by <see cref="SessionId"/>, so it learns both how
/// a Session began and how it ended.
/// </summary>
public sealed class SyncSessionCompletedEventArgs : EventArgs
{
    /// <summary>
    /// The constructor enforces the rules the nullable properties advertise. Result must be present
    /// for Completed and HeldBecauseOffline, and Failure must be present for Failed.
    /// </summary>
    public SyncSessionCompletedEventArgs(
        SyncSessionStartedEventArgs started,
        SyncSessionOutcome outcome,
        SyncSessionResult result,
        Exception? failure,
        DateTimeOffset completedAt)
    {
        ArgumentNullException.ThrowIfNull(started);

        // Carrying a result means a subscriber never has to infer one from a
        // null. A Session that completed or was held must say what it found,
        // and a Session that failed must say what it failed with.
        if (!Enum.IsDefined(outcome) || outcome == default)
        {
            // default is rejected along with undefined values, so an outcome left unset or cast
            // from an out-of-range integer cannot pass as a real ending.
            throw new ArgumentOutOfRangeException(nameof(outcome), outcome,
                "A Sync Session that has stopped must say how it ended.");
        }

        // Failed is deliberately absent here, so a failed Session may carry a null Result.
        if (outcome is SyncSessionOutcome.Completed or SyncSessionOutcome.HeldBecauseOffline
            && result is null)
        {
            throw new ArgumentNullException(nameof(result),
                $"A Sync Session that ended as {outcome} has a result, so " +
                "the event that announces it must carry one.");
        }

        // Only Failed requires a failure. The other outcomes are not required to leave it null.
        if (outcome == SyncSessionOutcome.Failed && failure is null)
        {
            throw new ArgumentNullException(nameof(failure),
                "A Sync Session that failed must say what it failed with.");
        }

        Started = started;
        Outcome = outcome;
        Result = result;
        Failure = failure;
        // Both ends are stored in UTC, so ToString and subscribers see the same zone for start and
        // end. Duration subtracts instants, so a start at 10:00+02:00 and an end at 08:30Z give 30
        // minutes.
        CompletedAt = completedAt.ToUniversalTime();
    }

    /// <summary>
    /// Which Session this closes the loop on. The same object that was
    /// announced when it started, so a subscriber pairs the two by
    /// <see cref="SyncSessionStartedEventArgs.SessionId"/>.
    /// </summary>
    public SyncSessionStartedEventArgs Started { get; }

    public SyncSessionOutcome Outcome { get; }

    /// <summary>
    /// What the Session decided. Always present when the Session completed
    /// or was held; may be null when it <see cref="SyncSessionOutcome.Failed"/>.
    /// </summary>
    public SyncSessionResult? Result { get; }

    /// <summary>
    /// What the Session failed with. Always present when it
    /// <see cref="SyncSessionOutcome.Failed"/>.
    /// </summary>
    public Exception? Failure { get; }

    /// <summary>
    /// When it stopped, normalised to UTC for the same reason
    /// <see cref="SyncSessionStartedEventArgs.StartedAt"/> is.
    /// </summary>
    public DateTimeOffset CompletedAt { get; }

    /// <summary>
    /// These read through Started rather than copying, so they can never disagree with the start
    /// notice.
    /// </summary>
    public Guid SessionId => Started.SessionId;

    public Guid ConnectionId => Started.ConnectionId;

    public string RemoteFolderPath => Started.RemoteFolderPath;

    public string LocalFolderPath => Started.LocalFolderPath;

    public DateTimeOffset StartedAt => Started.StartedAt;

    /// <summary>
    /// How long the Session ran, from its start to its completion.
    /// </summary>
    public TimeSpan Duration => CompletedAt - StartedAt;

    /// <summary>
    /// True only when the Session completed. A hold and a failure also end a
    /// Session, but neither walked the folder.
    /// </summary>
    public bool Walked => Outcome == SyncSessionOutcome.Completed;

    /// <summary>
    /// Whether the Session's result holds work waiting to be done. False when
    /// there is no result.
    /// </summary>
    public bool HasPendingWork => Result?.HasPendingWork ?? false;

    /// <summary>
    /// Whether the Session's result holds at least one conflict. False when
    /// there is no result.
    /// </summary>
    public bool FoundAConflict => Result?.FoundAConflict ?? false;

    public override string ToString() =>
        $"SyncSessionCompleted {{ SessionId = {SessionId}, ConnectionId = {ConnectionId}, " +
        $"Outcome = {Outcome}, Duration = {Duration} }}";
}
