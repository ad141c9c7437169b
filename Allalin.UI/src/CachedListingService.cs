using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;

namespace Allalin.UI;

/// <summary>
/// <para>The cache that folder listings of remote connections are read
/// from.</para>
///
/// <para>A listing is fetched from the remote end just as it used to be, and
/// written into the local cache once it has been read in full. Once a
/// folder's listing has been cached it is served from the cache, and
/// refetched off the UI thread when the cached copy is older than
/// <see cref="CacheLifetime"/>, so opening a listed folder never waits on the
/// remote end.</para>
///
/// <para>Only the listing is affected. This cache stores nothing but the
/// items a folder lists, so a file's content is never served from
/// here.</para>
/// </summary>
public sealed class CachedListingService : IDisposable
{
    public const int DefaultMaxCachedItemsPerFolder = 5000;

    public static readonly TimeSpan DefaultCacheLifetime = TimeSpan.FromMinutes(5);

    private readonly ConnectionProviderFactory _providerFactory;
    private readonly CachedStorageItemStore _cache;
    private readonly ILogger<CachedListingService> _logger;
    private readonly TimeProvider _timeProvider;
    private readonly CancellationTokenSource _teardown = new();
    private readonly ConcurrentDictionary<(Guid ConnectionId, string Path), Task> _refreshes = new();

    // The revision of each folder of each connection, bumped whenever it is
    // evicted, so a listing that was in flight meanwhile does not write its
    // stale copy into the cache.
    private readonly ConcurrentDictionary<(Guid ConnectionId, string Path), long> _changes = new();
    private long _changeCounter;

    // What has been acted on already, so a remote end reporting a removal a
    // second time does not bring anything out of the cache twice.
    private readonly object _announcedLock = new();
    private readonly HashSet<Guid> _announced = [];
    private readonly Queue<Guid> _announcedOrder = [];
    internal const int MostAnnouncementsRemembered = 4096;

    // Every backgrounded write, kept so a test can wait for them.
    private readonly object _trackingLock = new();
    private Task _tracked = Task.CompletedTask;

    private bool _disposed;

    /// <summary>
    /// Whether a cached listing older than <see cref="CacheLifetime"/> is
    /// refetched from the remote end in the background when it is served.
    /// </summary>
    public bool RefreshCachedListingsInBackground { get; set; } = true;

    /// <summary>
    /// How old a cached copy may be before it is refetched in the background
    /// rather than served once more as it is.
    /// </summary>
    public TimeSpan CacheLifetime { get; set; } = DefaultCacheLifetime;

    /// <summary>
    /// The most items a single folder keeps cached. A folder with more entries
    /// than this is left uncached, and any cached copy of it is evicted, which
    /// keeps the cache from growing with the largest folders.
    /// </summary>
    public int MaxCachedItemsPerFolder { get; set; } = DefaultMaxCachedItemsPerFolder;

    public CachedListingService(
        ConnectionProviderFactory providerFactory,
        CachedStorageItemStore cache,
        ILogger<CachedListingService> logger,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(providerFactory);
        ArgumentNullException.ThrowIfNull(cache);
        ArgumentNullException.ThrowIfNull(logger);

        _providerFactory = providerFactory;
        _cache = cache;
        _logger = logger;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Raised once a background refresh has replaced a folder's cached
    /// listing, which is what tells the screen that is showing it to list it
    /// again.
    /// </summary>
    public event EventHandler<FolderRefreshedEventArgs>? FolderRefreshed;

    /// <summary>
    /// Raised once the cache has been told that an item is gone from the
    /// remote end, and what it had cached of it has been taken out.
    /// </summary>
    public event EventHandler<RemoteItemRemovedEventArgs>? ItemsRemoved;

    /// <summary>
    /// Everything that has been handed off to finish on its own: the
    /// backgrounded refreshes, the write-through of live listings, and the
    /// eviction of folders too large to cache. Tests await this before they
    /// assert on what that work wrote.
    /// </summary>
    internal Task RefreshesInFlight
    {
        get
        {
            lock (_trackingLock)
            {
                return _tracked;
            }
        }
    }

    /// <summary>
    /// Opens a listing of <paramref name="folderPath"/> for display: from the
    /// cache without waiting on the remote end when it holds a listing of it,
    /// from the remote end otherwise, which is written to the cache once it
    /// has been read in full.
    /// </summary>
    /// <remarks>
    /// <paramref name="forceRefresh"/> lists the folder from the remote end
    /// even when it is cached, and replaces what was cached.
    /// </remarks>
    public async Task<FolderListingHandle> OpenAsync(
        ActiveConnection connection,
        string folderPath,
        bool forceRefresh = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);

        var folder = CachedStorageItemStore.NormalizeFolderPath(folderPath);

        // A local connection is listed directly and never cached.
        if (connection.IsLocal)
        {
            return await OpenLiveAsync(connection, folder, cacheWhatIsListed: false, cancellationToken);
        }

        if (forceRefresh)
        {
            _logger.LogDebug("Cached listing is refetching {Path} of connection {ConnectionId} at the user's request", folder, connection.ConnectionId);
            return await OpenLiveAsync(connection, folder, cacheWhatIsListed: true, cancellationToken);
        }

        var cached = await ReadCacheAsync(connection.ConnectionId, folder, cancellationToken);

        if (cached is null)
        {
            return await OpenLiveAsync(connection, folder, cacheWhatIsListed: true, cancellationToken);
        }

        var refreshing = StartBackgroundRefresh(connection, folder, cached.CachedAt);

        _logger.LogDebug(
            "Cached listing served {ItemCount} cached items of {Path} of connection {ConnectionId} from {CachedAt}, refreshing {Refreshing}",
            cached.Items.Count, folder, connection.ConnectionId, cached.CachedAt, refreshing);

        return new FolderListingHandle(
            FolderListingSource.Cache,
            Enumerate(cached.Items).GetAsyncEnumerator(cancellationToken),
            null,
            cached.CachedAt,
            refreshing);
    }

    /// <summary>
    /// Takes the cached listing of a folder out of the cache, and marks the
    /// folder changed so that a listing already in flight does not write its
    /// stale copy back. Returns what the store reports as evicted, or 0 when
    /// the eviction failed or was cancelled.
    /// </summary>
    public async Task<int> EvictAsync(Guid connectionId, string? folderPath, CancellationToken cancellationToken = default)
    {
        var folder = CachedStorageItemStore.NormalizeFolderPath(folderPath);
        // The folder is marked changed before the store is touched, so a listing that finishes
        // while this eviction is still running already sees a different stamp and does not write.
        MarkChanged(connectionId, folder);

        try
        {
            return await OffTheUiThread(() => _cache.EvictFolderAsync(connectionId, folder, cancellationToken));
        }
        catch (OperationCanceledException)
        {
            return 0;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cached listing could not evict {Path} of connection {ConnectionId}", folderPath, connectionId);
            return 0;
        }
    }

    /// <summary>
    /// A remote end reported that <paramref name="path"/> is gone. The cached
    /// listings of its parent and of the item itself are taken out, and so is
    /// whatever was cached under it; <see cref="ItemsRemoved"/> then tells the
    /// screens showing those folders. An empty path or an empty connection id
    /// does nothing.
    /// </summary>
    /// <param name="announcementId">
    /// What the remote end stamped its announcement with. An announcement
    /// delivered more than once is acted on once; the most recent
    /// <see cref="MostAnnouncementsRemembered"/> are remembered.
    /// <see langword="null"/> for a caller that cannot tell, in which case
    /// every call acts.
    /// </param>
    public async Task ForgetRemovedAsync(Guid connectionId, string path, Guid? announcementId = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);

        var removed = CachedStorageItemStore.NormalizeFolderPath(path);

        // The root normalises to an empty path, and removing it is ignored rather than evicting
        // everything.
        if (removed.Length == 0 || connectionId == Guid.Empty || !FirstAnnouncement(announcementId))
        {
            return;
        }

        // The parent's listing still holds the removed item.
        await EvictAsync(connectionId, ParentOf(removed), cancellationToken);

        // So does the removed item's own listing, if it was a folder.
        await EvictAsync(connectionId, removed, cancellationToken);

        try
        {
            // Failure here is logged but does not stop ItemsRemoved, so screens are still told
            // even when the subtree could not be dropped.
            await OffTheUiThread(() => _cache.EvictSubtreeAsync(connectionId, removed, cancellationToken));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cached listing could not drop what it held under {Path} of connection {ConnectionId}", removed, connectionId);
        }

        _logger.LogDebug("Cached listing forgot {Path} of connection {ConnectionId}, which is gone from the remote end", removed, connectionId);

        try
        {
            ItemsRemoved?.Invoke(this, new RemoteItemRemovedEventArgs(connectionId, removed));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "A listener for a removed item failed");
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The teardown token is cancelled before disposal, so background refreshes and writes stop
        // with OperationCanceledException, which they swallow.
        _disposed = true;
        _teardown.Cancel();
        _teardown.Dispose();
    }

    private async Task<FolderListingHandle> OpenLiveAsync(
        ActiveConnection connection,
        string folder,
        bool cacheWhatIsListed,
        CancellationToken cancellationToken)
    {
        // Connecting runs on the thread pool so the UI thread does not wait on it.
        var provider = await Task.Run(() => _providerFactory.ConnectAsync(connection, cancellationToken), cancellationToken);

        try
        {
            var inner = provider.Provider.ListAsync(folder, cancellationToken).GetAsyncEnumerator(cancellationToken);

            // A Connection shared with this device is not cached: the cache keys on this device's own Connections.
            return new FolderListingHandle(
                FolderListingSource.Provider,
                cacheWhatIsListed && provider.Provider is not SharedConnectionClientProvider
                    ? new WriteThroughEnumerator(this, connection.ConnectionId, folder, inner, StampOf(connection.ConnectionId, folder))
                    : inner,
                provider);
        }
        catch
        {
            await provider.DisposeAsync();
            throw;
        }
    }

    private async Task<CachedFolderListing?> ReadCacheAsync(Guid connectionId, string folder, CancellationToken cancellationToken)
    {
        try
        {
            return await Task.Run(() => _cache.GetFolderAsync(connectionId, folder, cancellationToken), cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed up; any other failure to read the cache falls back to listing
            // the folder live.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cached listing could not read the cached rows of {Path} of connection {ConnectionId}, listing it live instead", folder, connectionId);

            return null;
        }
    }

    private bool StartBackgroundRefresh(ActiveConnection connection, string folder, DateTimeOffset cachedAt)
    {
        if (!RefreshCachedListingsInBackground || _disposed)
        {
            return false;
        }

        // A fresh enough copy is served as it is with no refetch; the result tells the handle
        // whether a refresh is under way.
        if (_timeProvider.GetUtcNow() - cachedAt < CacheLifetime)
        {
            return false;
        }

        var key = (connection.ConnectionId, folder);
        var claim = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        if (!_refreshes.TryAdd(key, claim.Task))
        {
            // A refresh of this folder is already in flight.
            return true;
        }

        Track(Task.Run(() => RefreshAsync(connection, folder, key, claim)));

        return true;
    }

    private async Task RefreshAsync(ActiveConnection connection, string folder, (Guid, string) key, TaskCompletionSource claim)
    {
        var stamp = StampOf(connection.ConnectionId, folder);

        try
        {
            // Refreshes run on the teardown token rather than the caller's, so closing the folder
            // does not cancel them, and only Dispose does.
            await using var handle = await _providerFactory.ConnectAsync(connection, _teardown.Token);

            var items = new List<StorageItem>();

            await foreach (var item in handle.Provider.ListAsync(folder, _teardown.Token))
            {
                // Checked before adding, so the listing is abandoned on the item after the limit:
                // with the default 5000, a folder of exactly 5000 items is cached and one of 5001
                // is not.
                if (items.Count == MaxCachedItemsPerFolder)
                {
                    // Too large to cache: stop listing and evict any cached
                    // copy of it.
                    _logger.LogDebug(
                        "Cached listing left {Path} of connection {ConnectionId} uncached because it holds more than {MaxItems} items",
                        folder, connection.ConnectionId, MaxCachedItemsPerFolder);

                    await EvictAsync(connection.ConnectionId, folder, _teardown.Token);

                    return;
                }

                items.Add(item);
            }

            if (!await ReplaceUnlessChangedAsync(connection.ConnectionId, folder, items, stamp))
            {
                return;
            }

            _logger.LogDebug("Cached listing refreshed {ItemCount} items of {Path} of connection {ConnectionId} in the background", items.Count, folder, connection.ConnectionId);

            FolderRefreshed?.Invoke(this, new FolderRefreshedEventArgs(connection.ConnectionId, folder, items.Count));
        }
        catch (OperationCanceledException)
        {
            // The service was disposed before the refresh finished.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cached listing could not refresh {Path} of connection {ConnectionId} in the background", folder, connection.ConnectionId);
        }
        finally
        {
            _refreshes.TryRemove(key, out _);
            claim.TrySetResult();
        }
    }

    /// <summary>
    /// Writes a live listing that has been read in full into the cache, unless
    /// the folder changed while it was listed. Failures are logged rather than
    /// thrown.
    /// </summary>
    private async Task WriteThroughAsync(Guid connectionId, string folder, List<StorageItem> items, long stamp)
    {
        try
        {
            if (!await ReplaceUnlessChangedAsync(connectionId, folder, items, stamp))
            {
                return;
            }

            _logger.LogDebug("Cached listing cached {ItemCount} items of {Path} of connection {ConnectionId}", items.Count, folder, connectionId);
        }
        catch (OperationCanceledException)
        {
            // Disposed before the replacement finished.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cached listing could not cache {Path} of connection {ConnectionId}", folder, connectionId);
        }
    }

    /// <summary>
    /// Writes a folder's listing unless the folder changed since
    /// <paramref name="stamp"/> was taken, and evicts it again when the folder
    /// changed while it was being written.
    /// </summary>
    private async Task<bool> ReplaceUnlessChangedAsync(Guid connectionId, string folder, List<StorageItem> items, long stamp)
    {
        // A stamp taken before listing began must still match: any EvictAsync or MarkChanged since
        // then bumps the folder's revision, and the listing that was in flight is dropped instead
        // of overwriting the eviction.
        if (StampOf(connectionId, folder) != stamp)
        {
            _logger.LogDebug("Cached listing did not cache {Path} of connection {ConnectionId}, because it changed while it was being listed", folder, connectionId);

            return false;
        }

        await _cache.ReplaceFolderAsync(connectionId, folder, items, _timeProvider, _teardown.Token);

        // The folder changed while this was being written: what was written
        // is stale.
        if (StampOf(connectionId, folder) != stamp)
        {
            await _cache.EvictFolderAsync(connectionId, folder, _teardown.Token);

            return false;
        }

        return true;
    }

    internal long StampOf(Guid connectionId, string folder) =>
        _changes.TryGetValue((connectionId, folder), out var stamp) ? stamp : 0;

    /// <summary>
    /// Revisions come from one counter shared by all folders, so a new value is always above any
    /// stamp taken before, and a folder never returns to an old revision. Folders never marked read
    /// as 0.
    /// </summary>
    private void MarkChanged(Guid connectionId, string folder) =>
        _changes[(connectionId, folder)] = Interlocked.Increment(ref _changeCounter);

    private bool FirstAnnouncement(Guid? announcementId)
    {
        // A null id cannot be matched against earlier deliveries, so every such call acts.
        if (announcementId is not { } id)
        {
            return true;
        }

        // Ids are remembered in arrival order and the oldest is forgotten once more than
        // MostAnnouncementsRemembered are held, so a duplicate arriving after 4096 newer
        // announcements is acted on again.
        lock (_announcedLock)
        {
            if (!_announced.Add(id))
            {
                return false;
            }

            _announcedOrder.Enqueue(id);

            if (_announcedOrder.Count > MostAnnouncementsRemembered)
            {
                _announced.Remove(_announcedOrder.Dequeue());
            }

            return true;
        }
    }

    /// <summary>
    /// The folder above a normalised path, or the empty path for a path at the
    /// top of everything.
    /// </summary>
    private static string ParentOf(string path)
    {
        var slash = path.LastIndexOf('/');

        // Example: "a/b/c" gives "a/b", and "a" gives the empty path.
        return slash < 0 ? string.Empty : path[..slash];
    }

    private async Task DropOversizedFolderAsync(Guid connectionId, string folder)
    {
        _logger.LogDebug(
            "Cached listing left {Path} of connection {ConnectionId} uncached because it holds more than {MaxItems} items",
            folder, connectionId, MaxCachedItemsPerFolder);

        await EvictAsync(connectionId, folder, _teardown.Token);
    }

    /// <summary>
    /// Runs work on the thread pool when it is called under a synchronization
    /// context, such as the UI thread's, and in place otherwise.
    /// </summary>
#pragma warning disable VSTHRD100
    private static Task OffTheUiThread(Func<Task> work)
        => SynchronizationContext.Current is null ? work() : Task.Run(work);

    private static Task<T> OffTheUiThread<T>(Func<Task<T>> work)
        => SynchronizationContext.Current is null ? work() : Task.Run(work);
#pragma warning restore VSTHRD100

    private void Track(Task work)
    {
        lock (_trackingLock)
        {
            // Each piece of work is chained after all earlier ones, so RefreshesInFlight completes
            // only when everything handed off so far has finished. A failure in earlier work would
            // fault the chain, though the tracked methods log their own failures instead of
            // throwing.
            _tracked = Chain(_tracked, work);
        }
    }

    private static async IAsyncEnumerable<StorageItem> Enumerate(IReadOnlyList<StorageItem> items)
    {
        foreach (var item in items)
        {
            yield return item;
        }

        // Only there to make the method asynchronous; the items come from memory.
        await Task.CompletedTask;
    }

    internal static async Task Chain(Task previous, Task next)
    {
        await previous.ConfigureAwait(false);
        await next.ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps the live listing of a folder, writing what it yields through to
    /// the cache once it has been listed in full. A listing that fails partway
    /// throws out of <see cref="MoveNextAsync"/>, so what was listed up to that
    /// point is not written.
    /// </summary>
    private sealed class WriteThroughEnumerator : IAsyncEnumerator<StorageItem>
    {
        private readonly CachedListingService _owner;
        private readonly Guid _connectionId;
        private readonly string _folder;
        private readonly IAsyncEnumerator<StorageItem> _inner;
        private readonly long _stamp;
        private readonly List<StorageItem> _seen;
        private bool _oversized;
        private bool _written;

        public WriteThroughEnumerator(CachedListingService owner, Guid connectionId, string folder, IAsyncEnumerator<StorageItem> inner, long stamp)
        {
            _owner = owner;
            _connectionId = connectionId;
            _folder = folder;
            _inner = inner;
            _stamp = stamp;
            _seen = [];
        }

        public StorageItem Current => _inner.Current;

        public async ValueTask<bool> MoveNextAsync()
        {
            if (!await _inner.MoveNextAsync())
            {
                // Only a listing that reached its end is written: a failure partway throws out of
                // the inner MoveNextAsync before this point.
                WriteThrough();

                return false;
            }

            if (_oversized)
            {
                return true;
            }

            // The listing stays on screen past the limit; only caching stops. The collected items
            // are cleared, and every further item is passed through without being kept.
            if (_seen.Count == _owner.MaxCachedItemsPerFolder)
            {
                _oversized = true;
                _seen.Clear();

                // The eviction is tracked rather than awaited, so the caller's enumeration is not
                // held up by the store.
                _owner.Track(_owner.DropOversizedFolderAsync(_connectionId, _folder));

                return true;
            }

            _seen.Add(_inner.Current);

            return true;
        }

        public ValueTask DisposeAsync() => _inner.DisposeAsync();

        private void WriteThrough()
        {
            // End of listing can be reported more than once, and an oversized folder has already
            // been evicted; either way nothing more is written.
            if (_written || _oversized)
            {
                return;
            }

            _written = true;

            // The list is captured in a local so the write goes ahead with what was read even if
            // the enumerator is moved on or disposed after this returns.
            var seen = _seen;

            _owner.Track(OffTheUiThread(() => _owner.WriteThroughAsync(_connectionId, _folder, seen, _stamp)));
        }
    }
}
