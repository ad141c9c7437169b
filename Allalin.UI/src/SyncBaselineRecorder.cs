namespace Allalin.UI;

using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;

/// <summary>
/// Records Sync Session baselines for the transfers that land on a Transfer Queue.
/// </summary>
/// <remarks>
/// Every completed transfer that put a file where the connection's sync folder keeps it is recorded as synced, a
/// completed delete forgets its record, and a completed remote move carries the record along when the local file is
/// provably the one recorded. All writes run one after another, in the order they were started.
/// </remarks>
public sealed class SyncBaselineRecorder : IDisposable
{
    /// <summary>
    /// The queue is subscribed to in the constructor and unsubscribed in Dispose, so the recorder
    /// must be disposed to stop recording.
    /// </summary>
    private readonly TransferQueueController _transfers;
    private readonly CachedStorageItemStore _cache;
    private readonly ConnectionRepository _connections;
    private readonly TimeProvider _clock;
    private readonly ILogger<SyncBaselineRecorder> _logger;
    /// <summary>
    /// When this returns true for a completed transfer, that transfer is skipped, whether it is a
    /// move, a write or a delete.
    /// </summary>
    private readonly Func<TransferStatus, bool>? _ignore;
    /// <summary>
    /// This guards both _writes and _disposed, so a write is never chained after Dispose has
    /// returned.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// This is the tail of the write chain. Each new step awaits it and then replaces it, so only
    /// the latest step is held.
    /// </summary>
    private Task _writes = Task.CompletedTask;
    private bool _disposed;

    /// <param name="isStagedLeg">
    /// Which completed transfers this recorder leaves alone, because something else records them.
    /// </param>
    public SyncBaselineRecorder(
        TransferQueueController transfers,
        CachedStorageItemStore cache,
        ConnectionRepository connections,
        ILogger<SyncBaselineRecorder> logger,
        TimeProvider? timeProvider = null,
        Func<TransferStatus, bool>? isStagedLeg = null)
    {
        ArgumentNullException.ThrowIfNull(transfers);
        ArgumentNullException.ThrowIfNull(cache);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(logger);

        _transfers = transfers;
        _cache = cache;
        _connections = connections;
        _logger = logger;
        _clock = timeProvider ?? TimeProvider.System;
        _ignore = isStagedLeg;

        // Events raised before this line are not seen. Those transfers get no baseline from this
        // instance.
        _transfers.TransferChanged += OnTransferChanged;
    }

    /// <summary>The last of the recorder's writes still in flight; <see cref="Task.CompletedTask"/> once nothing awaits the database.</summary>
    internal Task WritesInFlight
    {
        get
        {
            // The lock makes the read see the tail most recently set by Chain or
            // OnTransferChanged.
            lock (_sync)
            {
                return _writes;
            }
        }
    }

    /// <summary>
    /// The REMOTE path a transfer concerns, or <c>null</c> when its operation has none to record.
    /// </summary>
    public static string? RemotePathOf(TransferStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);

        // Upload and DeleteLocal use DestPath as the remote side, while Download and DeleteRemote
        // use SourcePath. If these arms were swapped, records would be kept under local paths.
        return status.Operation switch
        {
            TransferOperation.Upload => status.DestPath, // device -> remote
            TransferOperation.Download => status.SourcePath, // remote -> device
            TransferOperation.DeleteRemote => status.SourcePath,
            TransferOperation.DeleteLocal => status.DestPath,
            _ => null,
        };
    }

    /// <summary>The LOCAL counterpart of <see cref="RemotePathOf"/>, or <c>null</c> when the operation has none.</summary>
    public static string? LocalPathOf(TransferStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);

        // This mirrors RemotePathOf arm for arm, so each operation yields a matching remote and
        // local pair. Both return null for the same operations.
        return status.Operation switch
        {
            TransferOperation.Upload => status.SourcePath,
            TransferOperation.Download => status.DestPath,
            TransferOperation.DeleteRemote => status.DestPath,
            TransferOperation.DeleteLocal => status.SourcePath,
            _ => null,
        };
    }

    /// <summary>
    /// Whether <paramref name="localPath"/> is exactly where the connection's sync folder keeps the item at
    /// <paramref name="remotePath"/>.
    /// </summary>
    /// <remarks>
    /// The mapping is taken from <see cref="SyncSession.TryLocalFolderFor"/> itself, so this answer and the session's
    /// own mapping cannot disagree. The remote root itself, and anything outside it, is never such an item.
    /// </remarks>
    public static bool IsWhereTheSyncFolderKeepsIt(
        string localFolderPath,
        string? remoteRootPath,
        string remotePath,
        string localPath)
    {
        // A blank folder or local path can never match, so the mapping is not attempted.
        if (string.IsNullOrWhiteSpace(localFolderPath) || string.IsNullOrWhiteSpace(localPath))
        {
            return false;
        }

        // The remote ROOT itself maps to the folder itself, and no transfer's destination is the root.
        var normalizedRoot = CachedStorageItemStore.NormalizeFolderPath(remoteRootPath);
        var normalizedRemote = CachedStorageItemStore.NormalizeFolderPath(remotePath);
        // The checks reject an empty remote path, the root itself, and anything outside a
        // non-empty root. For example, with root "/docs", "/docs/a.txt" passes, while "/docs" and
        // "/docsx/a" fail. The "/" suffix is what rejects the sibling prefix.
        if (normalizedRemote.Length == 0
            || string.Equals(normalizedRemote, normalizedRoot, StringComparison.Ordinal)
            || normalizedRoot.Length > 0
            && !normalizedRemote.StartsWith(normalizedRoot + "/", StringComparison.Ordinal))
        {
            return false;
        }

        var expectedLocal = SyncSession.TryLocalFolderFor(
            localFolderPath,
            remoteRootPath,
            normalizedRemote,
            out _);

        if (expectedLocal is null)
        {
            return false;
        }

        try
        {
            // Both paths go through GetFullPath, so relative segments or "." in either one do not
            // cause a false mismatch. Case sensitivity follows the platform's local path rules.
            return string.Equals(
                System.IO.Path.GetFullPath(expectedLocal),
                System.IO.Path.GetFullPath(localPath),
                LocalPathRules.Current.Comparison);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or System.IO.PathTooLongException)
        {
            // An unusable local folder path is no mapping to record under, so nothing is recorded.
            return false;
        }
    }

    /// <summary>
    /// Stops recording. Transfers that finish after this are not recorded by this instance.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            // Only the first Dispose unsubscribes; later calls return early.
            _disposed = true;
        }

        // This runs outside the lock. A TransferChanged event already in progress still sees
        // _disposed and adds nothing.
        _transfers.TransferChanged -= OnTransferChanged;
    }

    /// <summary>
    /// Adds items' remote version identifiers to their Sync baselines
    /// (<see cref="CachedStorageItemStore.AdoptRemoteVersionsAsync"/>).
    /// </summary>
    /// <remarks>
    /// Ordered behind every earlier write this recorder started, so a version seen after a move is adopted onto the
    /// record the move put in place.
    /// </remarks>
    public Task AdoptRemoteVersionsAsync(
        Guid connectionId,
        System.Collections.Generic.IReadOnlyCollection<RemoteVersionObservation> observations)
    {
        ArgumentNullException.ThrowIfNull(observations);

        // An empty batch is never queued, so it cannot delay later writes.
        if (observations.Count == 0)
        {
            return Task.CompletedTask;
        }

        return Chain(previous => AdoptAfterAsync(previous, connectionId, observations));
    }

    /// <summary>
    /// Moves a Sync Session's baseline to a file's new remote path, for a rename made on THIS computer, and records it
    /// against the remote state of the rename's target.
    /// </summary>
    public Task RecordLocalMoveAsync(
        Guid connectionId,
        string fromRemotePath,
        string toRemotePath,
        SyncFileState remoteTarget)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fromRemotePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(toRemotePath);
        ArgumentNullException.ThrowIfNull(remoteTarget);

        return Chain(previous => RecordLocalMoveAfterAsync(
            previous,
            connectionId,
            fromRemotePath,
            toRemotePath,
            remoteTarget));
    }

    /// <summary>
    /// Chains the recorder's work behind every earlier step, so the writes land in the order they were started.
    /// </summary>
    private Task Chain(Func<Task, Task> next)
    {
        lock (_sync)
        {
            if (_disposed)
            {
                // After Dispose, callers get a completed task and nothing is written.
                return Task.CompletedTask;
            }

            // next runs under the lock. Its async body must not await anything before it awaits
            // previous, or steps could overlap.
            _writes = next(_writes);
            return _writes;
        }
    }

    private async Task AdoptAfterAsync(
        Task previous,
        Guid connectionId,
        System.Collections.Generic.IReadOnlyCollection<RemoteVersionObservation> observations)
    {
        await AfterAsync(previous).ConfigureAwait(false);

        try
        {
            var adopted = await _cache
                .AdoptRemoteVersionsAsync(connectionId, observations)
                .ConfigureAwait(false);

            _logger.LogDebug(
                "{Adopted} sync records of connection {ConnectionId} took on the remote copy's version",
                adopted,
                connectionId);
        }
        catch (Exception ex)
        {
            // The baseline keeps what it had; only the remote version is not added.
            _logger.LogWarning(
                ex,
                "The remote versions seen for connection {ConnectionId} could not be added to its sync records",
                connectionId);
        }
    }

    /// <summary>
    /// Moves a Sync Session's baseline from the old remote path to the new one and records it with the target's
    /// remote size, modification time and version, keeping the content hash the former record carried.
    /// </summary>
    private async Task RecordLocalMoveAfterAsync(
        Task previous,
        Guid connectionId,
        string fromRemotePath,
        string toRemotePath,
        SyncFileState remoteTarget)
    {
        await AfterAsync(previous).ConfigureAwait(false);

        try
        {
            var former = await _cache
                .FindItemAsync(connectionId, fromRemotePath)
                .ConfigureAwait(false);

            await _cache
                .MoveSyncBaselineAsync(connectionId, fromRemotePath, toRemotePath, _clock)
                .ConfigureAwait(false);

            await _cache
                .RecordSyncedAsync(
                    connectionId,
                    toRemotePath,
                    null,
                    size: remoteTarget.Size ?? former?.SyncedSize,
                    modifiedAt: remoteTarget.ModifiedAt,
                    contentHash: former?.SyncedContentHash,
                    hashAlgorithm: former?.SyncedContentHash is null ? null : former.SyncedHashAlgorithm,
                    timeProvider: _clock,
                    cancellationToken: CancellationToken.None,
                    remoteTag: remoteTarget.VersionTag)
                .ConfigureAwait(false);

            _logger.LogInformation(
                "{FromPath} of connection {ConnectionId} was renamed to {ToPath} on this computer to follow the remote, and its sync record went with it",
                fromRemotePath,
                connectionId,
                toRemotePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "{FromPath} of connection {ConnectionId} was renamed to {ToPath}, but its sync record could not be moved with it",
                fromRemotePath,
                connectionId,
                toRemotePath);
        }
    }

    /// <summary>
    /// Moves a baseline along with a completed remote move, when both paths are kept by the connection's sync folder
    /// and the local file at the new place has exactly the recorded content.
    /// </summary>
    private async Task RecordRemoteMoveAfterAsync(Task previous, TransferStatus status)
    {
        string? hash = null;

        await AfterAsync(previous).ConfigureAwait(false);

        try
        {
            var connection = await _connections
                .FindConnectionAsync(status.ConnectionId)
                .ConfigureAwait(false);

            var localFolder = connection?.LocalFolderPath;

            string? localPath;

            // Both the source and the destination must be kept by the sync folder. A missing
            // source mapping falls back to an empty path, which never matches, so the move is
            // skipped.
            if (localFolder is null
                || (localPath = SyncSession.TryLocalFolderFor(localFolder, connection!.RootPath, status.DestPath, out _)) is null
                || !IsWhereTheSyncFolderKeepsIt(localFolder, connection.RootPath, status.DestPath, localPath!)
                || !IsWhereTheSyncFolderKeepsIt(localFolder, connection.RootPath, status.SourcePath, SyncSession.TryLocalFolderFor(localFolder, connection.RootPath, status.SourcePath, out _) ?? string.Empty))
            {
                return;
            }

            var former = await _cache
                .FindItemAsync(status.ConnectionId, status.SourcePath)
                .ConfigureAwait(false);

            // Without a sha256 content hash on the record there is no proof that the moved file is the recorded one.
            var recorded = former?.SyncedContentHash;

            // Only a sha256 hash is compared, because the new local file is hashed in that form.
            if (recorded is null || !string.Equals(former!.SyncedHashAlgorithm, "sha256", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Hashing is bounded by the recorded size. A null result means the hash could not be
            // taken, and the move is not carried over.
            hash = await LocalContentHash
                .TryComputeAsync(localPath!, former.SyncedSize)
                .ConfigureAwait(false);

            if (hash is null || !string.Equals(hash, recorded, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            await _cache
                .MoveSyncBaselineAsync(status.ConnectionId, status.SourcePath, status.DestPath, _clock)
                .ConfigureAwait(false);

            _logger.LogInformation(
                "Transfer {TransferId} renamed {FromPath} of connection {ConnectionId} to {ToPath}, so its sync record went with it",
                status.TransferId,
                status.SourcePath,
                status.ConnectionId,
                status.DestPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Transfer {TransferId} renamed {FromPath} of connection {ConnectionId}, but its sync record could not be moved with it",
                status.TransferId,
                status.SourcePath,
                status.ConnectionId);
        }
    }

    private static async Task AfterAsync(Task previous)
    {
        try
        {
            // If an earlier step failed, later steps still run instead of being dropped.
            await previous.ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A failure the caller of that step already saw; it must not poison the steps queued behind it.
        }
    }

    private void OnTransferChanged(object? sender, TransferEventArgs announced)
    {
        var status = announced.Status;

        // Only a transfer that actually completed is a baseline; a failed or cancelled one may have left nothing,
        // or only part of a file.
        if (status.RuntimeState != TransferRuntimeState.Completed)
        {
            return;
        }

        if (status.Operation == TransferOperation.Move)
        {
            // A move on the remote carries the existing record along instead of recording a new one.
            if (_ignore?.Invoke(status) != true)
            {
                // The returned task is discarded. Failures are logged inside
                // RecordRemoteMoveAfterAsync.
                Chain(previous => RecordRemoteMoveAfterAsync(previous, status));
            }

            return;
        }

        var remotePath = RemotePathOf(status);

        if (remotePath is null || _ignore?.Invoke(status) == true)
        {
            return;
        }

        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            // This chains directly rather than through Chain, but the ordering and disposal rules
            // are the same.
            _writes = RecordAfterAsync(_writes, status, remotePath);
        }
    }

    private async Task RecordAfterAsync(Task previous, TransferStatus status, string remotePath)
    {
        try
        {
            await previous.ConfigureAwait(false);
        }
        catch
        {
            // The previous step already reported its own failure.
        }

        // The mapping check also applies to deletes, so a delete outside the sync folder leaves
        // its record in place.
        if (!await BelongsToTheSyncFolderAsync(status, remotePath).ConfigureAwait(false))
        {
            return;
        }

        if (status.Operation is TransferOperation.DeleteRemote or TransferOperation.DeleteLocal)
        {
            await ForgetAsync(status, remotePath).ConfigureAwait(false);
            return;
        }

        try
        {
            // Hashed from the local copy the transfer read or wrote, so a later run can compare on content.
            // Best-effort: without a hash the record still carries the size.
            var localPath = LocalPathOf(status);
            var contentHash = localPath is not null
                ? await LocalContentHash
                    .TryComputeAsync(localPath, status.BytesTransferred)
                    .ConfigureAwait(false)
                : null;

            await _cache
                .RecordSyncedAsync(
                    status.ConnectionId,
                    remotePath,
                    null,
                    size: status.BytesTransferred,
                    modifiedAt: null,
                    contentHash: contentHash,
                    hashAlgorithm: contentHash is null ? null : "sha256",
                    timeProvider: _clock)
                .ConfigureAwait(false);

            _logger.LogInformation(
                "Transfer {TransferId} landed, so {RemotePath} of connection {ConnectionId} was recorded as synced",
                status.TransferId,
                remotePath,
                status.ConnectionId);
        }
        catch (Exception ex)
        {
            // The file arrived either way; the next Sync Session that sees it will plan it again.
            _logger.LogWarning(
                ex,
                "Transfer {TransferId} landed, but {RemotePath} of connection {ConnectionId} could not be recorded as synced, so the next Sync Session will plan it again",
                status.TransferId,
                remotePath,
                status.ConnectionId);
        }
    }

    /// <summary>
    /// Whether the transfer's local path is where the connection's sync folder keeps the item at its remote path
    /// (see <see cref="IsWhereTheSyncFolderKeepsIt"/>).
    /// </summary>
    private async Task<bool> BelongsToTheSyncFolderAsync(TransferStatus status, string remotePath)
    {
        var localPath = LocalPathOf(status);

        if (localPath is null)
        {
            return false;
        }

        Connection? connection;

        try
        {
            // A lookup failure means false. The transfer is then not recorded, rather than
            // faulting the chain.
            connection = await _connections
                .FindConnectionAsync(status.ConnectionId)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Transfer {TransferId} landed, but connection {ConnectionId} could not be read, so nothing was recorded as synced",
                status.TransferId,
                status.ConnectionId);

            return false;
        }

        var localFolderPath = connection?.LocalFolderPath;

        if (localFolderPath is not null
            && IsWhereTheSyncFolderKeepsIt(localFolderPath, connection!.RootPath, remotePath, localPath))
        {
            return true;
        }

        // A transfer outside the connection's sync folder, or a connection without one, leaves the records alone.
        _logger.LogDebug(
            "Transfer {TransferId} of connection {ConnectionId} did not move a file the connection's sync folder keeps in step, so its sync record was left alone",
            status.TransferId,
            status.ConnectionId);

        return false;
    }

    private async Task ForgetAsync(TransferStatus status, string remotePath)
    {
        try
        {
            await _cache
                .ForgetItemAsync(status.ConnectionId, remotePath)
                .ConfigureAwait(false);

            _logger.LogInformation(
                "Transfer {TransferId} deleted {RemotePath} of connection {ConnectionId}, so it is no longer remembered as synced",
                status.TransferId,
                remotePath,
                status.ConnectionId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Transfer {TransferId} deleted {RemotePath} of connection {ConnectionId}, but its sync record could not be forgotten",
                status.TransferId,
                remotePath,
                status.ConnectionId);
        }
    }
}
