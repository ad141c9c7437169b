namespace Allalin.Core;

/// <summary>
/// A row in the queue. Mutable: the queue updates state and <see cref="TransferQueueItem.UpdatedAt"/> in place.
/// </summary>
public sealed partial class TransferQueueItem
{
    /// <summary>
    /// The most of an error's text that is stored and shown. Whatever does not fit is cut off.
    /// </summary>
    public const int MaximumErrorMessageLength = 2000;

    // Real values are set by Create.
    private TransferQueueItem()
    {
    }

    /// <summary>
    /// Builds a Queued row whose CreatedAt and UpdatedAt are the same moment. The expected remote
    /// file is accepted only for a DeleteRemote, and a follow-up only for a Download, so those
    /// columns stay empty for every other operation.
    /// </summary>
    public static TransferQueueItem Create(
        Guid connectionId,
        string sourcePath,
        string destPath,
        TimeProvider? timeProvider = null,
        TransferOperation? operation = null,
        RemoteFileExpectation? expectedRemote = null,
        CopyFollowUp? followUp = null)
    {
        // An empty id names no Connection, so it is refused before anything is stored.
        if (connectionId == Guid.Empty)
        {
            throw new ArgumentException("Connection id must not be empty.", nameof(connectionId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destPath);

        // A null operation is allowed here and leaves the row with no recorded direction, but a
        // value outside the enum is never stored.
        if (operation is not null && !Enum.IsDefined(operation.Value))
        {
            throw new ArgumentOutOfRangeException(nameof(operation), operation, "Not a defined TransferOperation.");
        }

        // This also refuses an expectation when the operation is null, because null does not equal
        // DeleteRemote.
        if (expectedRemote is not null && operation != TransferOperation.DeleteRemote)
        {
            throw new ArgumentException(
                "Only a deletion of a remote file checks what that file looked like when it was queued.",
                nameof(expectedRemote));
        }

        // A null operation is likewise refused here, since the follow-up needs a Download to stage
        // the copy.
        if (followUp is not null && operation != TransferOperation.Download)
        {
            throw new ArgumentException(
                "Only the download that stages a copy between Connections carries the upload that follows it.",
                nameof(followUp));
        }

        // Both timestamps come from this single reading, so a new row always has UpdatedAt equal
        // to CreatedAt.
        var createdAt = (timeProvider ?? TimeProvider.System).GetUtcNow();

        return new TransferQueueItem
        {
            Id = Guid.CreateVersion7(),
            ConnectionId = connectionId,
            SourcePath = sourcePath,
            DestPath = destPath,
            Operation = operation,
            State = TransferState.Queued,
            CreatedAt = createdAt,
            UpdatedAt = createdAt,
            ExpectedRemoteSize = expectedRemote?.Size,
            ExpectedRemoteModifiedAt = expectedRemote?.ModifiedAt,
            FollowUpConnectionId = followUp?.DestinationConnectionId,
            FollowUpDestPath = followUp?.DestinationPath
        };
    }

    public Guid Id { get; private set; }

    public Guid ConnectionId { get; private set; }

    /// <summary>
    /// Local path for uploads, remote path for downloads.
    /// </summary>
    public string SourcePath { get; private set; } = null!;

    /// <summary>
    /// Remote path for uploads, local path for downloads.
    /// </summary>
    public string DestPath { get; private set; } = null!;

    /// <summary>
    /// The direction and kind of the Transfer, or <see langword="null"/> for a row saved before they were recorded. See <see cref="TransferOperation"/>.
    /// </summary>
    public TransferOperation? Operation { get; private set; }

    public TransferState State { get; private set; }

    public DateTimeOffset CreatedAt { get; private set; }

    public DateTimeOffset UpdatedAt { get; private set; }

    /// <summary>
    /// How many attempts this Transfer has spent. It never goes down, except when it is reset by <see cref="RequeueAfterFailure"/>.
    /// </summary>
    public int AttemptCount { get; private set; }

    /// <summary>
    /// When the next delayed attempt is due (UTC), or <see langword="null"/> when none is scheduled.
    /// </summary>
    public DateTimeOffset? NextAttemptAt { get; private set; }

    /// <summary>
    /// The size in bytes that the remote file had when its deletion was queued, or <see langword="null"/> when it was not noted. Only ever set for a <see cref="TransferOperation.DeleteRemote"/>.
    /// </summary>
    public long? ExpectedRemoteSize { get; private set; }

    /// <summary>
    /// The remote file's modification time when its deletion was queued, or <see langword="null"/> when it was not noted. Only ever set for a <see cref="TransferOperation.DeleteRemote"/>.
    /// </summary>
    public DateTimeOffset? ExpectedRemoteModifiedAt { get; private set; }

    /// <summary>
    /// The Connection that a staging download's copy is uploaded to, for a copy between two Connections; see <see cref="CopyFollowUp"/>. Only ever set for a <see cref="TransferOperation.Download"/>.
    /// </summary>
    public Guid? FollowUpConnectionId { get; private set; }

    /// <summary>
    /// Where the follow-up upload puts the copy; see <see cref="CopyFollowUp"/>. It is null together with <see cref="FollowUpConnectionId"/>.
    /// </summary>
    public string? FollowUpDestPath { get; private set; }

    /// <summary>
    /// The reason recorded by the last failure or conflict, or <see langword="null"/> when none is known or the value is not a defined <see cref="ErrorReason"/>. Cleared when the Transfer is put back in line after a failure.
    /// </summary>
    public ErrorReason? LastErrorReason { get; private set; }

    /// <summary>
    /// The trimmed text that goes with <see cref="LastErrorReason"/>, or <see langword="null"/> when there is none. At most <see cref="MaximumErrorMessageLength"/> characters. Cleared when the Transfer is put back in line after a failure.
    /// </summary>
    public string? LastErrorMessage { get; private set; }

    /// <summary>
    /// The bytes moved by the last run, as recorded by <see cref="RecordOutcome"/>; never negative.
    /// </summary>
    public long BytesTransferred { get; private set; }

    /// <summary>
    /// The size of the file being transferred, or <see langword="null"/> when it is not known. See <see cref="BytesTransferred"/>.
    /// </summary>
    public long? TotalBytes { get; private set; }

    /// <summary>
    /// Why the last run did not finish, as a <see cref="ErrorReason"/>, or <see langword="null"/> when it was not a failure or the reason is not defined. Cleared when the Transfer is put back in line after a failure.
    /// </summary>
    public ErrorReason? FailureReason { get; private set; }

    /// <summary>
    /// The text that goes with <see cref="FailureReason"/>, or <see langword="null"/>. At most <see cref="MaximumErrorMessageLength"/> characters. Cleared when the Transfer is put back in line after a failure.
    /// </summary>
    public string? FailureMessage { get; private set; }

    /// <summary>
    /// When the user dismissed this finished Transfer (UTC), or <see langword="null"/> when it has not been dismissed. Cleared when a failed Transfer is put back in line.
    /// </summary>
    public DateTimeOffset? DismissedAt { get; private set; }

    /// <summary>
    /// Whether the user dismissed this finished Transfer; see <see cref="DismissedAt"/>.
    /// </summary>
    public bool IsDismissed => DismissedAt is not null;

    /// <summary>
    /// Failed counts as finished even while a retry is scheduled, so a failed row can be dismissed;
    /// Dismiss then drops the retry.
    /// </summary>
    public bool IsFinished => State is TransferState.Completed or TransferState.Failed
        or TransferState.Conflicted or TransferState.Cancelled or TransferState.Resolved;

    /// <summary>
    /// The outcome of the last run, as described by its columns. See <see cref="TransferOutcome"/>.
    /// </summary>
    public TransferOutcome Outcome => new(BytesTransferred, TotalBytes, FailureReason, FailureMessage);

    /// <summary>
    /// What a staging download is followed by, or <see langword="null"/>, from the two columns that say so: see <see cref="CopyFollowUp"/>.
    /// </summary>
    public CopyFollowUp? FollowUp => CopyFollowUp.TryCreate(FollowUpConnectionId, FollowUpDestPath);

    /// <summary>
    /// The remote file that a deletion expects to find, or <see langword="null"/> when nothing was noted. See <see cref="ExpectedRemoteSize"/> and <see cref="ExpectedRemoteModifiedAt"/>.
    /// </summary>
    public RemoteFileExpectation? ExpectedRemote => RemoteFileExpectation.TryCreate(ExpectedRemoteSize, ExpectedRemoteModifiedAt);

    /// <summary>
    /// A failed Transfer with a retry scheduled; dismissing it or dropping the retry ends the wait.
    /// </summary>
    public bool IsWaitingToBeRetried => State == TransferState.Failed && NextAttemptAt is not null;

    /// <summary>
    /// When NextAttemptAt is null the lifted comparison is false, so a row with no scheduled moment
    /// is never due.
    /// </summary>
    public bool IsDueForRetry(DateTimeOffset now) => IsWaitingToBeRetried && NextAttemptAt <= now;

    public void Start(TimeProvider? timeProvider = null) =>
        TransitionTo(TransferState.Active, timeProvider, TransferState.Queued);

    public void MarkCompleted(TimeProvider? timeProvider = null) =>
        TransitionTo(TransferState.Completed, timeProvider, TransferState.Active);

    /// <param name="reason">What kind of failure this is, for <see cref="LastErrorReason"/>; <see langword="null"/> when the kind is not known.</param>
    /// <param name="errorMessage">The text that goes with the reason, or <see langword="null"/>. It is trimmed and cut to <see cref="MaximumErrorMessageLength"/> before it is kept.</param>
    public void MarkFailed(TimeProvider? timeProvider = null, DateTimeOffset? retryAt = null, ErrorReason? reason = null, string? errorMessage = null)
    {
        // The state change comes first, so if the row is not Active it throws before the retry
        // moment or the error is touched.
        TransitionTo(TransferState.Failed, timeProvider, TransferState.Active);
        // The retry moment is stored in UTC. For example, 10:00 at +02:00 is kept as 08:00 at
        // +00:00. A null retryAt clears any earlier moment.
        NextAttemptAt = retryAt?.ToUniversalTime();
        RecordError(reason, errorMessage);
    }

    // A reason that names no reason there is becomes no reason: the message then has no reason either, and is kept without one.
    private void RecordError(ErrorReason? reason, string? errorMessage)
    {
        // Only the reason is checked against the enum. An undefined reason becomes null, but the
        // message is still kept.
        LastErrorReason = reason is { } known && Enum.IsDefined(known) ? reason : null;
        // Whitespace-only text trims to empty and is stored as null. Longer text keeps its first
        // 2000 characters after trimming.
        var text = errorMessage?.Trim();
        LastErrorMessage = string.IsNullOrEmpty(text)
            ? null
            : text.Length <= MaximumErrorMessageLength ? text : text[..MaximumErrorMessageLength];
    }

    /// <summary>
    /// Records how many attempts this Transfer has now spent.
    /// </summary>
    /// <remarks>
    /// Only for a Transfer that is running or has failed, and only for a number that is not lower than before.
    /// </remarks>
    public void RecordAttemptsSpent(int attemptsSpent)
    {
        // The count check runs before the state check, so a lower number throws
        // ArgumentOutOfRangeException even for a row in the wrong state. An equal number is
        // accepted and changes nothing.
        if (attemptsSpent < AttemptCount)
        {
            throw new ArgumentOutOfRangeException(nameof(attemptsSpent), attemptsSpent, $"Transfer {Id} has already spent {AttemptCount} attempts, and that number never goes down.");
        }

        if (State is not (TransferState.Active or TransferState.Failed))
        {
            throw new InvalidOperationException($"Transfer {Id} is {State}; attempts are only spent while it runs or as it fails.");
        }

        AttemptCount = attemptsSpent;
    }

    /// <summary>
    /// Puts a failed Transfer back in line and clears its retry, dismissal and error details. With <paramref name="resetAttempts"/>, its attempt count also starts over.
    /// </summary>
    public void RequeueAfterFailure(TimeProvider? timeProvider = null, bool resetAttempts = false)
    {
        // The transition throws unless the row is Failed, so nothing below is cleared on a row in
        // any other state.
        TransitionTo(TransferState.Queued, timeProvider, TransferState.Failed);
        NextAttemptAt = null;
        DismissedAt = null;
        FailureReason = null;
        FailureMessage = null;
        // Passing nulls clears both LastErrorReason and LastErrorMessage, while FailureReason and
        // FailureMessage are cleared on the lines above.
        RecordError(null, null);

        if (resetAttempts)
        {
            AttemptCount = 0;
        }
    }

    /// <summary>
    /// Drops the scheduled retry of a failed Transfer without putting it back in line: it stays <see cref="TransferState.Failed"/>.
    /// </summary>
    public void AbandonRetry(TimeProvider? timeProvider = null)
    {
        if (State is not TransferState.Failed)
        {
            throw new InvalidOperationException(
                $"Transfer {Id} is {State}; only a Failed Transfer has a retry to abandon.");
        }

        // With no retry to drop, UpdatedAt is left alone, so calling this again changes nothing.
        if (NextAttemptAt is null)
        {
            return;
        }

        NextAttemptAt = null;
        UpdatedAt = (timeProvider ?? TimeProvider.System).GetUtcNow();
    }

    /// <summary>
    /// Records the outcome of the run this Transfer just ended, as <see cref="TransferQueueItem.Outcome"/>. A negative byte count becomes zero, a negative size becomes unknown, a reason that is not defined is dropped, and the message is cut to <see cref="MaximumErrorMessageLength"/> characters.
    /// </summary>
    public void RecordOutcome(TransferOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);

        // For example, -5 bytes is stored as 0. The counts are not compared with each other, so
        // BytesTransferred may exceed TotalBytes.
        BytesTransferred = Math.Max(0, outcome.BytesTransferred);
        TotalBytes = outcome.TotalBytes is null or < 0 ? null : outcome.TotalBytes;
        FailureReason = outcome.Reason is { } reason && Enum.IsDefined(reason) ? reason : null;
        var message = outcome.ErrorMessage;
        // Unlike RecordError, this message is not trimmed, and an empty or whitespace message is
        // stored as it is. Only the length is capped.
        FailureMessage = message is null || message.Length <= MaximumErrorMessageLength ? outcome.ErrorMessage : message[..MaximumErrorMessageLength];
    }

    /// <summary>
    /// Dismisses a Transfer that has finished, so the queue no longer shows it. Does nothing for a Transfer that is already dismissed.
    /// </summary>
    public void Dismiss(TimeProvider? timeProvider = null)
    {
        if (!IsFinished)
        {
            throw new InvalidOperationException($"Transfer {Id} is {State}; only a Transfer that has finished can be dismissed.");
        }

        // This return happens before the clock is read, so dismissing twice keeps the first
        // DismissedAt and UpdatedAt.
        if (DismissedAt is not null)
        {
            return;
        }

        var now = (timeProvider ?? TimeProvider.System).GetUtcNow();
        // A dismissed failure no longer has a pending retry, so IsDueForRetry cannot pick it up.
        NextAttemptAt = null;
        DismissedAt = now;
        UpdatedAt = now;
    }

    public void MarkConflicted(TimeProvider? timeProvider = null, ErrorReason? reason = null, string? errorMessage = null)
    {
        // The error is recorded only after the transition succeeds, so a refused transition leaves
        // the previous error in place.
        TransitionTo(TransferState.Conflicted, timeProvider, TransferState.Active);
        RecordError(reason, errorMessage);
    }

    /// <summary>
    /// A finished row cannot be cancelled: only Queued and Active rows are accepted.
    /// </summary>
    public void MarkCancelled(TimeProvider? timeProvider = null) =>
        TransitionTo(TransferState.Cancelled, timeProvider, TransferState.Queued, TransferState.Active);

    /// <summary>
    /// Returns a Transfer that is in progress to <see cref="TransferState.Queued"/>. A Failed Transfer uses <see cref="RequeueAfterFailure"/> instead.
    /// </summary>
    public void Requeue(TimeProvider? timeProvider = null) =>
        TransitionTo(TransferState.Queued, timeProvider, TransferState.Active);

    /// <summary>
    /// Marks a Completed, Failed or Conflicted Transfer as <see cref="TransferState.Resolved"/> and drops any scheduled retry.
    /// </summary>
    public void MarkResolved(TimeProvider? timeProvider = null)
    {
        // Resolved is not among the allowed states, so resolving a row twice throws.
        TransitionTo(TransferState.Resolved, timeProvider,
            TransferState.Completed, TransferState.Failed, TransferState.Conflicted);
        NextAttemptAt = null;
    }

    /// <summary>
    /// Every state change goes through here. The current state must be in allowedFrom, otherwise it
    /// throws and leaves State and UpdatedAt unchanged.
    /// </summary>
    private void TransitionTo(TransferState target, TimeProvider? timeProvider, params TransferState[] allowedFrom)
    {
        if (Array.IndexOf(allowedFrom, State) < 0)
        {
            throw new InvalidOperationException(
                $"Cannot transition Transfer {Id} from {State} to {target}. " +
                $"Allowed from: {string.Join(", ", allowedFrom)}.");
        }

        State = target;
        UpdatedAt = (timeProvider ?? TimeProvider.System).GetUtcNow();
    }
}
