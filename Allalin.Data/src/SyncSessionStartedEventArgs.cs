namespace Allalin.Data;

/// <summary>
/// Announced when a Sync Session begins walking Local Files against the
/// Cloud. Its counterpart is <see cref="SyncSessionCompletedEventArgs"/>.
///
/// It carries the connection id as well as the paths, so a subscriber can
/// tell which Cloud Connection the Session belongs to.
/// </summary>
public sealed class SyncSessionStartedEventArgs : EventArgs
{
    public SyncSessionStartedEventArgs(
        Guid sessionId, Guid connectionId, string remoteFolderPath, string localFolderPath, DateTimeOffset startedAt)
    {
        // Both ids must be set, because subscribers pair start and completion notices by SessionId
        // and group them by ConnectionId.
        if (sessionId == Guid.Empty)
        {
            throw new ArgumentException("Session id must not be empty.", nameof(sessionId));
        }

        if (connectionId == Guid.Empty)
        {
            throw new ArgumentException(
                "Connection id must not be empty.", nameof(connectionId));
        }

        // An empty string is valid: it is the Cloud root.
        ArgumentNullException.ThrowIfNull(remoteFolderPath);
        // Unlike the remote path, the local path must hold something other than whitespace. There
        // is no local counterpart to the Cloud root's empty path.
        ArgumentException.ThrowIfNullOrWhiteSpace(localFolderPath);

        SessionId = sessionId;
        ConnectionId = connectionId;
        RemoteFolderPath = remoteFolderPath;
        LocalFolderPath = localFolderPath;
        // Converting keeps the instant and only changes the offset to zero.
        StartedAt = startedAt.ToUniversalTime();
    }

    public Guid SessionId { get; }

    public Guid ConnectionId { get; }

    public string RemoteFolderPath { get; }

    public string LocalFolderPath { get; }

    /// <summary>
    /// When the Session began, normalised to UTC at construction so that
    /// times from different sources compare in the same zone.
    /// </summary>
    public DateTimeOffset StartedAt { get; }

    public override string ToString() =>
        $"SyncSessionStarted {{ SessionId = {SessionId}, ConnectionId = {ConnectionId}, " +
        $"RemoteFolderPath = {RemoteFolderPath} }}";
}
