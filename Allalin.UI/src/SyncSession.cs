using Allalin.Core;
using Allalin.Core.Paths;

namespace Allalin.Data;

/// <summary>
/// One walk of a Connection's folder against the local folder it is synced with: each file is
/// weighed against what was last agreed (<see cref="ConflictDetector"/>), and what has to be
/// done about it is put on the board as a <see cref="SyncSessionResult"/>. Nothing is moved
/// here; <c>SyncRuns</c> queues the plan.
/// </summary>
/// <remarks>
/// The walk follows the Connection's sync filter, stops at the item limit of its
/// <see cref="SyncSessionOptions"/>, and is held while this computer is offline. Every walk is
/// announced when it starts and when it ends, and each conflict it finds as it finds it.
/// </remarks>
public sealed class SyncSession
{
    private readonly CachedStorageItemStore _cache;
    private readonly IConnectivityProbe _connectivity;
    private readonly SyncSessionOptions _options;
    private readonly TimeProvider _clock;
    private int _running;

    public SyncSession(CachedStorageItemStore cache, IConnectivityProbe connectivity, SyncSessionOptions options, TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(cache);
        ArgumentNullException.ThrowIfNull(connectivity);
        ArgumentNullException.ThrowIfNull(options);
        _cache = cache;
        _connectivity = connectivity;
        _options = options;
        _clock = timeProvider ?? TimeProvider.System;
    }

    /// <summary>A walk has started.</summary>
    public event EventHandler<SyncSessionStartedEventArgs>? SyncSessionStarted;

    /// <summary>A walk has ended, however it ended.</summary>
    public event EventHandler<SyncSessionCompletedEventArgs>? SyncSessionCompleted;

    /// <summary>A walk found a file both sides changed since they last agreed.</summary>
    public event EventHandler<ConflictDetectedEventArgs>? ConflictDetected;

    /// <summary>Whether any walk is under way.</summary>
    public bool IsRunning => Volatile.Read(ref _running) > 0;

    /// <summary>
    /// Walks <paramref name="connection"/>'s folder on <paramref name="provider"/> against
    /// <paramref name="localFolder"/> and returns the plan.
    /// </summary>
    public async Task<SyncSessionResult> RunAsync(
        Connection connection,
        ICloudProvider provider,
        string localFolder,
        SyncFilter filter,
        SyncFilterSettings settings,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentException.ThrowIfNullOrWhiteSpace(localFolder);
        ArgumentNullException.ThrowIfNull(filter);
        ArgumentNullException.ThrowIfNull(settings);

        var started = new SyncSessionStartedEventArgs(Guid.NewGuid(), connection.Id, connection.RootPath, localFolder, _clock.GetUtcNow());
        Interlocked.Increment(ref _running);
        SyncSessionStarted?.Invoke(this, started);
        try
        {
            var connectivity = _connectivity.Probe();
            if (connectivity == ConnectivityState.Offline)
            {
                var held = SyncSessionResult.HeldBecauseOffline();
                Complete(started, SyncSessionOutcome.HeldBecauseOffline, held, null);
                return held;
            }

            var result = await new Walk(this, connection, provider, localFolder, filter, _options.WithRules(settings), connectivity)
                .RunAsync(cancellationToken).ConfigureAwait(false);
            Complete(started, SyncSessionOutcome.Completed, result, null);
            return result;
        }
        catch (OperationCanceledException)
        {
            Complete(started, SyncSessionOutcome.Cancelled, null, null);
            throw;
        }
        catch (Exception exception)
        {
            Complete(started, SyncSessionOutcome.Failed, null, exception);
            throw;
        }
    }

    /// <summary>
    /// <paramref name="itemPath"/> below <paramref name="rootPath"/>, both normalized as the cache keeps
    /// them; an item outside the root is returned as it is.
    /// </summary>
    public static string RelativeTo(string rootPath, string itemPath)
    {
        if (rootPath.Length == 0)
        {
            return itemPath;
        }

        if (string.Equals(itemPath, rootPath, StringComparison.Ordinal))
        {
            return string.Empty;
        }

        return itemPath.StartsWith(rootPath + "/", StringComparison.Ordinal) ? itemPath[(rootPath.Length + 1)..] : itemPath;
    }

    /// <summary>
    /// Where the sync folder keeps the item at <paramref name="remotePath"/>, or <see langword="null"/>
    /// (with the reason) when that place would not be safely inside it.
    /// </summary>
    public static string? TryLocalFolderFor(string localFolder, string? rootPath, string remotePath, out string? problem)
    {
        var relative = RelativeTo(
            CachedStorageItemStore.NormalizeFolderPath(rootPath ?? string.Empty),
            CachedStorageItemStore.NormalizeItemPath(remotePath));
        return SyncLocalPaths.TryResolve(localFolder, relative, out problem);
    }

    private void Complete(SyncSessionStartedEventArgs started, SyncSessionOutcome outcome, SyncSessionResult? result, Exception? failure)
    {
        Interlocked.Decrement(ref _running);
        SyncSessionCompleted?.Invoke(this, new SyncSessionCompletedEventArgs(started, outcome, result!, failure, _clock.GetUtcNow()));
    }

    /// <summary>The state of one walk, folder by folder from the Connection's root down.</summary>
    private sealed class Walk(
        SyncSession session,
        Connection connection,
        ICloudProvider provider,
        string localFolder,
        SyncFilter filter,
        SyncSessionOptions options,
        ConnectivityState connectivity)
    {
        private readonly string _root = CachedStorageItemStore.NormalizeFolderPath(connection.RootPath);
        private readonly List<string> _examined = [];
        private readonly List<ConflictDetectedEventArgs> _conflicts = [];
        private readonly List<string> _undecided = [];
        private readonly List<PendingSyncOperation> _operations = [];
        private readonly List<string> _visited = [];
        private readonly List<string> _skipped = [];
        private readonly List<string> _refusedLocally = [];
        private readonly List<string> _filteredOut = [];
        private readonly List<RemoteVersionObservation> _adopt = [];
        private bool _full;

        public async Task<SyncSessionResult> RunAsync(CancellationToken cancellationToken)
        {
            var folders = new Queue<(string RemotePath, int Depth)>();
            folders.Enqueue((connection.RootPath, 0));
            while (folders.Count > 0 && !_full)
            {
                var (remoteFolder, depth) = folders.Dequeue();
                await VisitAsync(remoteFolder, depth, folders, cancellationToken).ConfigureAwait(false);
            }

            if (options.DetectRenames)
            {
                PairRenames();
            }

            return new SyncSessionResult(true, connectivity, _examined, _conflicts, _undecided, _operations, _visited, _skipped, _full)
            {
                ItemsRefusedLocally = _refusedLocally,
                ItemsFilteredOut = _filteredOut,
                RemoteVersionsToAdopt = _adopt,
            };
        }

        private async Task VisitAsync(string remoteFolder, int depth, Queue<(string, int)> folders, CancellationToken cancellationToken)
        {
            _visited.Add(remoteFolder);
            var localDirectory = TryLocalFolderFor(localFolder, connection.RootPath, remoteFolder, out _);

            var remote = new Dictionary<string, StorageItem>(StringComparer.Ordinal);
            await foreach (var item in provider.ListAsync(remoteFolder, cancellationToken).ConfigureAwait(false))
            {
                remote[item.Name] = item;
            }

            var local = new Dictionary<string, FileSystemInfo>(StringComparer.Ordinal);
            if (localDirectory is not null && Directory.Exists(localDirectory))
            {
                foreach (var entry in new DirectoryInfo(localDirectory).EnumerateFileSystemInfos())
                {
                    local[entry.Name] = entry;
                }
            }

            var cached = (await session._cache.FindFolderItemsAsync(connection.Id, CachedStorageItemStore.NormalizeFolderPath(remoteFolder), cancellationToken)
                    .ConfigureAwait(false))
                .ToDictionary(item => item.Name, StringComparer.Ordinal);

            foreach (var name in remote.Keys.Union(local.Keys).Union(cached.Keys).Order(StringComparer.Ordinal))
            {
                cancellationToken.ThrowIfCancellationRequested();
                remote.TryGetValue(name, out var remoteItem);
                local.TryGetValue(name, out var localEntry);
                cached.TryGetValue(name, out var cachedItem);

                var remotePath = remoteItem?.Path ?? cachedItem?.Path ?? Join(remoteFolder, name);
                var relative = RelativeTo(_root, CachedStorageItemStore.NormalizeItemPath(remotePath));
                var isFolder = remoteItem?.Kind == StorageItemKind.Folder || localEntry is DirectoryInfo || (remoteItem is null && localEntry is null && cachedItem?.IsFolder == true);
                if (isFolder)
                {
                    if (filter.ExcludesFolder(relative))
                    {
                        _skipped.Add(remotePath);
                    }
                    else if (depth < options.EffectiveMaxDepth && (remoteItem is not null || localEntry is not null))
                    {
                        folders.Enqueue((remotePath, depth + 1));
                    }

                    continue;
                }

                if (filter.ExcludesFile(relative))
                {
                    (remoteItem is not null ? _refusedLocally : _filteredOut).Add(remotePath);
                    continue;
                }

                var localPath = TryLocalFolderFor(localFolder, connection.RootPath, remotePath, out _);
                if (localPath is null)
                {
                    _refusedLocally.Add(remotePath);
                    continue;
                }

                Weigh(remotePath, localPath, localEntry as FileInfo, remoteItem, cachedItem);
                if (_operations.Count >= options.MaxItemsPlanned)
                {
                    _full = true;
                    return;
                }
            }
        }

        /// <summary>Weighs one file and puts what it needs on the board.</summary>
        private void Weigh(string remotePath, string localPath, FileInfo? localFile, StorageItem? remoteItem, CachedStorageItem? cached)
        {
            _examined.Add(remotePath);
            var localState = localFile is null ? SyncFileState.Missing : SyncFileState.FromFile(localFile);
            var remoteState = remoteItem is null ? SyncFileState.Missing : SyncFileState.FromStorageItem(remoteItem);
            var finding = cached is not null
                ? ConflictDetector.Detect(cached, localState, remoteState, options.ConflictDetection)
                : ConflictDetector.DetectWithNothingCached(localState, remoteState);

            switch (finding.Verdict)
            {
                case ConflictVerdict.Conflict:
                    var conflict = new ConflictDetectedEventArgs(connection.Id, remotePath, finding, session._clock.GetUtcNow());
                    _conflicts.Add(conflict);
                    _operations.Add(PendingSyncOperation.Conflict(connection.Id, remotePath, localPath, finding));
                    session.ConflictDetected?.Invoke(session, conflict);
                    break;

                case ConflictVerdict.Unknown or ConflictVerdict.DivergedWithoutBaseline:
                    _undecided.Add(remotePath);
                    break;

                case ConflictVerdict.LocalChanged:
                    if (finding.Local == SyncSideChange.Deleted)
                    {
                        if (options.Deletions is SyncDeletionPolicy.BothWays or SyncDeletionPolicy.ToRemoteOnly)
                        {
                            _operations.Add(PendingSyncOperation.DeleteRemote(connection.Id, remotePath, localPath, finding));
                        }
                    }
                    else
                    {
                        _operations.Add(PendingSyncOperation.Upload(connection.Id, remotePath, localPath, finding));
                    }

                    break;

                case ConflictVerdict.RemoteChanged:
                    if (finding.Remote == SyncSideChange.Deleted)
                    {
                        if (options.Deletions is SyncDeletionPolicy.BothWays or SyncDeletionPolicy.ToLocalOnly)
                        {
                            _operations.Add(PendingSyncOperation.DeleteLocal(connection.Id, remotePath, localPath, finding));
                        }
                    }
                    else
                    {
                        _operations.Add(PendingSyncOperation.Download(connection.Id, remotePath, localPath, finding));
                    }

                    break;

                default:
                    // With nothing agreed yet, a file on one side only is brought to the other.
                    if (cached?.HasSyncBaseline != true && localState.Exists != remoteState.Exists)
                    {
                        _operations.Add(localState.Exists
                            ? PendingSyncOperation.Upload(connection.Id, remotePath, localPath, finding)
                            : PendingSyncOperation.Download(connection.Id, remotePath, localPath, finding));
                    }
                    else if (cached is { HasSyncBaseline: true, SyncedRemoteTag: null, LastSyncedAt: { } agreedAt }
                             && remoteState is { Exists: true, VersionTag: { } tag } && localState.Exists)
                    {
                        // Agreed on, but agreed before the storage named its versions: the version is
                        // remembered so the next walk can tell by it.
                        _adopt.Add(new RemoteVersionObservation(CachedStorageItemStore.NormalizeItemPath(remotePath), remoteState.ModifiedAt, tag, agreedAt));
                    }

                    break;
            }
        }

        /// <summary>
        /// A deletion and a new file of the same size on the same side are one rename: the other side
        /// follows it as a move rather than a deletion and a transfer.
        /// </summary>
        private void PairRenames()
        {
            Pair(SyncOperationKind.DeleteRemote, SyncOperationKind.Upload, SyncOperationKind.MoveRemote,
                gone => gone.Finding.Baseline?.Size, added => added.Finding.LocalState.Size);
            Pair(SyncOperationKind.DeleteLocal, SyncOperationKind.Download, SyncOperationKind.MoveLocal,
                gone => gone.Finding.Baseline?.Size, added => added.Finding.RemoteState.Size);
        }

        private void Pair(SyncOperationKind deletion, SyncOperationKind addition, SyncOperationKind move,
            Func<PendingSyncOperation, long?> goneSize, Func<PendingSyncOperation, long?> addedSize)
        {
            foreach (var gone in _operations.Where(operation => operation.Kind == deletion).ToList())
            {
                var candidates = _operations
                    .Where(operation => operation.Kind == addition && operation.Finding.Baseline is null
                                        && goneSize(gone) is { } size && addedSize(operation) == size)
                    .ToList();
                // Only a file that can be told apart from every other one is taken for the renamed one.
                if (candidates.Count != 1)
                {
                    continue;
                }

                var added = candidates[0];
                var index = _operations.IndexOf(gone);
                _operations[index] = PendingSyncOperation.Move(connection.Id, move, added.RemotePath, added.LocalPath, added.Finding,
                    gone.RemotePath, gone.LocalPath, gone.Finding);
                _operations.Remove(added);
            }
        }

        /// <summary>A name under a folder, keeping the folder's leading slash.</summary>
        private static string Join(string folder, string name)
        {
            var parent = folder.Trim().Trim('/');
            var joined = parent.Length == 0 ? name : parent + "/" + name;
            return folder.TrimStart().StartsWith('/') ? "/" + joined : joined;
        }
    }
}
