namespace Allalin.Core;

/// <summary>Everything the UI needs to draw one transfer row.</summary>
public sealed partial record TransferStatus(
    Guid TransferId,
    Guid ConnectionId,
    TransferOperation Operation,
    string SourcePath,
    string DestPath,
    /// <summary>What the app is doing with this transfer right now.</summary>
    TransferRuntimeState RuntimeState,
    /// <summary>Where it sits in its queue.</summary>
    TransferState QueueState,
    long BytesTransferred,
    long? TotalBytes,
    double? BytesPerSecond,
    ErrorReason? Reason,
    string? ErrorMessage,
    /// <summary>How many attempts have gone by.</summary>
    int AttemptsSpent = 0,
    /// <summary>When the wait before the next attempt elapses; null while nothing is waiting.</summary>
    DateTimeOffset? NextAttemptAt = null,
    /// <summary>
    /// Whether the next attempt continues from the last safe byte instead of starting from zero.
    /// Null while nothing is waiting or the destination is unknown.
    /// </summary>
    bool? RetryContinuesWhereItStopped = null,
    RemoteFileExpectation? ExpectedRemote = null,
    int ProgressRestarts = 0,
    /// <summary>When the transfer finished; null while it has not.</summary>
    DateTimeOffset? FinishedAt = null,
    /// <summary>The user-visible wait between attempts.</summary>
    TransferRetryWait? RetryWait = null,
    /// <summary>The user-visible checksum step of an upload.</summary>
    TransferVerification? Verification = null)
{
    /// <summary>The first step of a copy between Connections: the download to this computer.</summary>
    public const int CopyDownloadStep = 1;

    /// <summary>The second step of a copy between Connections: the upload from this computer's staged copy.</summary>
    public const int CopyStagingStep = 2;

    /// <summary>Whether this transfer is waiting between attempts.</summary>
    public bool IsWaitingBetweenAttempts =>
        RetryWait is not null && !IsFinished;

    /// <summary>Whether this transfer failed and another attempt is scheduled or waits for the network.</summary>
    public bool IsWaitingToBeRetried => RuntimeState == TransferRuntimeState.Failed && RetryWait is not null;

    /// <summary>Whether the transfer has stopped running for good.</summary>
    public bool IsFinished => RuntimeState is
        TransferRuntimeState.Completed or TransferRuntimeState.Failed or
        TransferRuntimeState.Discarded or TransferRuntimeState.Cancelled;

    /// <summary>
    /// Built fresh on each read from the record's current values.
    /// </summary>
    public TransferProgress Progress =>
        new(BytesTransferred, TotalBytes, BytesPerSecond);

    /// <summary>
    /// Computed by the progress value, so it follows the same byte counts shown in the row.
    /// </summary>
    public double? PercentComplete => Progress.PercentComplete;
}
