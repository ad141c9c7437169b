namespace Allalin.Data;

/// <summary>
/// Published when the sync engine finds that both sides of a connection changed the same path since
/// they last agreed - the one situation that cannot be resolved without someone taking a view.
/// </summary>
public sealed class ConflictDetectedEventArgs : EventArgs
{
    /// <summary>Initializes a conflict from the finding that produced it.</summary>
    public ConflictDetectedEventArgs(
        Guid connectionId,
        string path,
        ConflictDetectionResult result,
        DateTimeOffset detectedAt)
    {
        // An empty id would tie the conflict to no connection, so it is refused here rather than
        // left for a handler to notice.
        if (connectionId == Guid.Empty)
        {
            throw new ArgumentException("Connection id must not be empty.", nameof(connectionId));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(result);

        // Only a both-sides finding may travel in this event, which keeps the Result property's
        // promise that Verdict is always Conflict.
        if (!result.IsConflict)
        {
            throw new ArgumentException(
                $"A ConflictDetected event cannot carry a finding of {result.Verdict}, because an item only one " +
                "side moved has nothing for anybody to resolve.",
                nameof(result));
        }

        ConnectionId = connectionId;
        Path = path;
        Result = result;
        // Normalised to UTC so two notices can be ordered and compared whatever offset the
        // caller's clock used.
        DetectedAt = detectedAt.ToUniversalTime();
    }

    /// <summary>The connection both sides belong to.</summary>
    public Guid ConnectionId { get; }

    /// <summary>The path the conflict is about.</summary>
    public string Path { get; }

    /// <summary>What the detector found. Its <c>Verdict</c> is always <see cref="ConflictVerdict.Conflict"/>.</summary>
    public ConflictDetectionResult Result { get; }

    /// <summary>When the conflict was discovered, in UTC.</summary>
    public DateTimeOffset DetectedAt { get; }

    /// <inheritdoc />
    public override string ToString()
    {
        return $"ConflictDetected {{ ConnectionId = {ConnectionId}, Path = {Path}, Local = {Result.Local}, Remote = {Result.Remote} }}";
    }
}
