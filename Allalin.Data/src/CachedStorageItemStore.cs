using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using Allalin.Core;

namespace Allalin.Data;

/// <summary>
/// Persists the browse cache: folder listings fetched from a storage backend
/// for one connection, keyed by <see cref="CachedStorageItem"/> paths.
///
/// Replacing a folder's contents is a single transaction (drop the folder's
/// current children, insert the fresh ones), so a concurrent reader never
/// observes a half-written folder. Tracked <em>sync baselines</em> survive the
/// replacement: every row about to be dropped donates its baseline, so an
/// unchanged item keeps its identity across a refresh instead of reading as
/// newly appeared.
///
/// Time values are passed in (an optional <see cref="TimeProvider"/>) so tests
/// and deterministic sync runs control the clock; the oldest refresh time of a
/// listing is computed in C# rather than in SQL.
/// </summary>
public class CachedStorageItemStore
{
    private readonly IDbContextFactory<AppDbContext> _contextFactory;

    /// <exception cref="ArgumentNullException"><paramref name="contextFactory"/> is null.</exception>
    public CachedStorageItemStore(IDbContextFactory<AppDbContext> contextFactory)
    {
        // The factory is required, because every method creates and disposes its own context per
        // call.
        ArgumentNullException.ThrowIfNull(contextFactory);
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// The cached direct children of one folder, folders first then by path,
    /// or null when the folder holds no cached rows at all.
    ///
    /// <para>Returns null, not an empty listing, so a caller can tell "not
    /// cached, fetch the real thing" apart from "cached". The listing's
    /// <see cref="CachedFolderListing.LastRefreshedAt"/> is the oldest
    /// refresh time among the returned rows.</para>
    /// </summary>
    public virtual async Task<CachedFolderListing?> GetFolderAsync(Guid connectionId, string folderPath, CancellationToken cancellationToken = default)
    {
        RequireConnectionId(connectionId);

        await using var context = _contextFactory.CreateDbContext();
        // Rows are read without tracking, since this listing is never saved back.
        var rows = await DirectChildrenOf(context.CachedStorageItems.AsNoTracking(), connectionId, folderPath)
            .OrderBy(row => row.IsFolder ? 0 : 1)
            .ThenBy(row => row.Path)
            .Select(row => new
            {
                row.Path,
                row.Name,
                row.Size,
                row.ModifiedAt,
                row.IsFolder,
                row.LastRefreshedAt,
            })
            .ToListAsync(cancellationToken);

        // With no rows this returns null rather than an empty listing, so a folder that was cached
        // as truly empty cannot be told apart from one never cached.
        if (rows.Count == 0)
        {
            return null;
        }

        var items = rows
            .Select(row => new StorageItem(
                row.Path,
                row.Name,
                row.IsFolder ? StorageItemKind.Folder : StorageItemKind.File,
                row.Size,
                row.ModifiedAt))
            .ToList();
        // The listing is only as fresh as its stalest row. If the rows were refreshed at 10:00 and
        // 10:05, the listing reports 10:00.
        return new CachedFolderListing(items, rows.Min(row => row.LastRefreshedAt));
    }

    /// <summary>
    /// Replace the cached contents of a folder with a fresh listing, in one
    /// transaction. Only the items of <paramref name="items"/> that are direct
    /// children of <paramref name="folderPath"/> are stored, and only the
    /// folder's current direct children are dropped — rows at deeper levels
    /// are untouched. Returns the number of item rows cached.
    /// </summary>
    public virtual async Task<int> ReplaceFolderAsync(Guid connectionId, string folderPath, IReadOnlyCollection<StorageItem> items, TimeProvider? timeProvider = null, CancellationToken cancellationToken = default)
    {
        RequireConnectionId(connectionId);
        ArgumentNullException.ThrowIfNull(items);

        // A caller may hand back the same path twice; the last occurrence
        // wins. Done before opening the connection and transaction.
        var replacements = items
            .Where(item => IsDirectChild(item.Path, folderPath))
            .GroupBy(item => item.Path, StringComparer.Ordinal)
            .Select(group => group.Last())
            .ToList();

        await using var context = _contextFactory.CreateDbContext();
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);

        // Only rows with a recorded baseline donate anything.
        var baselines = await DirectChildrenOf(context.CachedStorageItems.AsNoTracking(), connectionId, folderPath)
            .Where(row => row.LastSyncedAt != null)
            .ToDictionaryAsync(row => row.Path, StringComparer.Ordinal, cancellationToken);

        // ExecuteDelete issues the statement immediately; the transaction
        // makes the pair (delete, then reinsert) atomic to other connections.
        await DirectChildrenOf(context.CachedStorageItems, connectionId, folderPath).ExecuteDeleteAsync(cancellationToken);

        foreach (var replacement in replacements)
        {
            var row = CachedStorageItem.FromStorageItem(connectionId, replacement, timeProvider);
            // Matching is by exact ordinal path, so "docs/A.txt" and "docs/a.txt" are different
            // items and do not share a baseline.
            if (baselines.TryGetValue(row.Path, out var previous))
            {
                row.AdoptSyncBaseline(previous);
            }

            context.CachedStorageItems.Add(row);
        }

        // The transaction is committed only after the inserts are saved. An exception before the
        // commit leaves the old children in place.
        await context.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        // This counts the filtered and de-duplicated replacements, not the input. For example,
        // folder "docs" with items "docs/a.txt", "docs/a.txt", "docs/b.txt" and "docs/sub/c.txt"
        // returns 2.
        return replacements.Count;
    }

    /// <summary>Drop the cached direct children of one folder; returns the number of rows removed.</summary>
    public virtual async Task<int> EvictFolderAsync(Guid connectionId, string folderPath, CancellationToken cancellationToken = default)
    {
        RequireConnectionId(connectionId);

        await using var context = _contextFactory.CreateDbContext();
        return await DirectChildrenOf(context.CachedStorageItems, connectionId, folderPath)
            .ExecuteDeleteAsync(cancellationToken);
    }

    /// <summary>
    /// Drop a folder's whole cached subtree — every item strictly below
    /// <paramref name="folderPath"/> — leaving the folder itself untouched.
    /// Returns the number of rows removed. An empty <paramref name="folderPath"/>
    /// is the whole connection, exactly as <see cref="EvictConnectionAsync"/>.
    /// </summary>
    public virtual async Task<int> EvictSubtreeAsync(Guid connectionId, string folderPath, CancellationToken cancellationToken = default)
    {
        RequireConnectionId(connectionId);
        var prefix = PrefixOf(folderPath);
        // An empty prefix would match every row of the connection, so this path goes straight to
        // the connection-wide delete.
        if (prefix.Length == 0)
        {
            return await EvictConnectionAsync(connectionId, cancellationToken);
        }

        await using var context = _contextFactory.CreateDbContext();
        // The prefix ends in "/", so evicting "docs" does not touch "docs2/x". The folder's own
        // row "docs" is also kept, because it lacks the slash.
        return await context.CachedStorageItems
            .Where(row => row.ConnectionId == connectionId && row.Path.StartsWith(prefix))
            .ExecuteDeleteAsync(cancellationToken);
    }

    /// <summary>Drop every cached row of one connection; returns the number removed.</summary>
    public virtual async Task<int> EvictConnectionAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        RequireConnectionId(connectionId);

        await using var context = _contextFactory.CreateDbContext();
        return await context.CachedStorageItems
            .Where(row => row.ConnectionId == connectionId)
            .ExecuteDeleteAsync(cancellationToken);
    }

    /// <summary>
    /// The recorded sync baseline for one item, or null when there is no
    /// cached row for it. <paramref name="path"/> is normalized exactly as the
    /// cache stores it.
    /// </summary>
    public virtual async Task<SyncBaseline?> GetBaselineAsync(Guid connectionId, string path, CancellationToken cancellationToken = default)
    {
        var item = await FindItemAsync(connectionId, path, cancellationToken);
        return item?.Baseline;
    }

    /// <summary>
    /// One cached item by path — baseline and all — or null when there is
    /// none. <paramref name="path"/> is normalized exactly as the cache stores
    /// it.
    /// </summary>
    public virtual async Task<CachedStorageItem?> FindItemAsync(Guid connectionId, string path, CancellationToken cancellationToken = default)
    {
        RequireConnectionId(connectionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The lookup uses the normalized key, so a caller may include leading or trailing slashes
        // and surrounding spaces.
        var key = NormalizeItemPath(path);

        await using var context = _contextFactory.CreateDbContext();
        return await context.CachedStorageItems
            .AsNoTracking()
            .SingleOrDefaultAsync(candidate => candidate.ConnectionId == connectionId && candidate.Path == key, cancellationToken);
    }

    /// <summary>
    /// Every cached row that is a direct child of <paramref name="folderPath"/>
    /// — baseline and all — ordered by path. Returns every directly nested
    /// row, not only those with a recorded baseline. Empty when the folder
    /// holds no cached rows.
    /// </summary>
    public virtual async Task<IReadOnlyList<CachedStorageItem>> FindFolderItemsAsync(Guid connectionId, string folderPath, CancellationToken cancellationToken = default)
    {
        RequireConnectionId(connectionId);

        await using var context = _contextFactory.CreateDbContext();
        return await DirectChildrenOf(context.CachedStorageItems.AsNoTracking(), connectionId, folderPath)
            .OrderBy(row => row.Path)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Remember that this item's local content is known to match the remote at
    /// the values just presented. Creates the row when the item has never been
    /// cached, so a synced item stays baseline-registered across later
    /// refreshes. <paramref name="name"/> is only used to create a missing row
    /// (defaulting to the path's last segment); an existing row keeps its own
    /// display fields. <paramref name="remoteTag"/> is passed through to the
    /// item's own sync record.
    /// </summary>
    public virtual async Task RecordSyncedAsync(Guid connectionId, string path, string? name = null, bool isFolder = false, long? size = null, DateTimeOffset? modifiedAt = null, string? contentHash = null, string? hashAlgorithm = null, TimeProvider? timeProvider = null, CancellationToken cancellationToken = default, string? remoteTag = null)
    {
        RequireConnectionId(connectionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var key = NormalizeItemPath(path);

        await using var context = _contextFactory.CreateDbContext();
        var item = await context.CachedStorageItems
            .SingleOrDefaultAsync(candidate => candidate.ConnectionId == connectionId && candidate.Path == key, cancellationToken);

        if (item is null)
        {
            // A blank or missing name falls back to the last segment of the normalized key, so a
            // new row always gets a non-empty name.
            item = CachedStorageItem.Create(connectionId, key, NullIfBlank(name) ?? LastSegmentOf(key), isFolder, size, modifiedAt, timeProvider);
            context.CachedStorageItems.Add(item);
        }

        // This runs for both a new row and an existing one. An existing row keeps its name and
        // folder flag and only gets its sync fields updated.
        item.RecordSynced(size, modifiedAt, contentHash, hashAlgorithm, timeProvider, remoteTag);
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Hands each observation to its cached row, but only when the row still
    /// exists and its <c>LastSyncedAt</c> equals the observation's
    /// <see cref="RemoteVersionObservation.BaselineRecordedAt"/>, so a row
    /// synced again since the observation was taken is left alone. Returns the
    /// number of rows for which <see cref="CachedStorageItem.AdoptRemoteVersion"/>
    /// reported a change; changes are saved only when there is at least one.
    /// </summary>
    public virtual async Task<int> AdoptRemoteVersionsAsync(Guid connectionId, IReadOnlyCollection<RemoteVersionObservation> observations, CancellationToken cancellationToken = default)
    {
        RequireConnectionId(connectionId);
        ArgumentNullException.ThrowIfNull(observations);
        if (observations.Count == 0)
        {
            return 0;
        }

        await using var context = _contextFactory.CreateDbContext();
        var adopted = 0;
        foreach (var observation in observations)
        {
            // Observation paths are normalized but not checked for blank. A blank path normalizes
            // to "" and simply finds no row.
            var key = NormalizeItemPath(observation.Path);
            var item = await context.CachedStorageItems
                .SingleOrDefaultAsync(candidate => candidate.ConnectionId == connectionId && candidate.Path == key, cancellationToken);

            // The conditions short-circuit, so AdoptRemoteVersion is only called, and can only
            // change a row, after the row is found and its LastSyncedAt still matches the
            // observation.
            if (item is not null
                && item.LastSyncedAt == observation.BaselineRecordedAt
                && item.AdoptRemoteVersion(observation.ModifiedAt, observation.VersionTag, observation.ExactTimeReadAt, observation.LocalContentHash))
            {
                adopted += 1;
            }
        }

        // When nothing changed, no save is issued, so a batch of stale observations costs only the
        // lookups.
        if (adopted > 0)
        {
            await context.SaveChangesAsync(cancellationToken);
        }

        return adopted;
    }

    /// <summary>
    /// Moves one file's sync baseline from <paramref name="fromPath"/> to
    /// <paramref name="toPath"/> — the cache side of a move. Creates a
    /// destination row when there is none yet, hands it the source's baseline
    /// and removes the source row. Returns false, touching nothing, when the
    /// two paths are the same, or the source row is missing, has no recorded
    /// baseline or is a folder.
    /// </summary>
    public virtual async Task<bool> MoveSyncBaselineAsync(Guid connectionId, string fromPath, string toPath, TimeProvider? timeProvider = null, CancellationToken cancellationToken = default)
    {
        RequireConnectionId(connectionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(fromPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(toPath);

        var from = NormalizeItemPath(fromPath);
        var to = NormalizeItemPath(toPath);
        // The comparison happens after normalization, so "/a.txt" and "a.txt" count as the same
        // path and return false.
        if (string.Equals(from, to, StringComparison.Ordinal))
        {
            return false;
        }

        await using var context = _contextFactory.CreateDbContext();
        var source = await context.CachedStorageItems
            .SingleOrDefaultAsync(candidate => candidate.ConnectionId == connectionId && candidate.Path == from, cancellationToken);
        // Folders are refused, so a folder's baseline is never moved. The created destination
        // below is always a file row.
        if (source is null || !source.HasSyncBaseline || source.IsFolder)
        {
            return false;
        }

        var destination = await context.CachedStorageItems
            .SingleOrDefaultAsync(candidate => candidate.ConnectionId == connectionId && candidate.Path == to, cancellationToken);
        if (destination is null)
        {
            // The new destination takes the source's size, but has no modified time and is marked
            // as a file. Its baseline comes only from the next call.
            destination = CachedStorageItem.Create(connectionId, to, LastSegmentOf(to), false, source.Size, null, timeProvider);
            context.CachedStorageItems.Add(destination);
        }

        // The baseline is copied before the source is removed, and a single SaveChanges writes the
        // insert or update together with the delete.
        destination.AdoptMovedBaseline(source, timeProvider);
        context.CachedStorageItems.Remove(source);
        await context.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Remove one item's cached row entirely, baseline and all. The next
    /// listing that still shows the item simply recreates it as an unsynced
    /// row. Returns false when there was no cached row to remove.
    /// </summary>
    public virtual async Task<bool> ForgetItemAsync(Guid connectionId, string path, CancellationToken cancellationToken = default)
    {
        RequireConnectionId(connectionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var key = NormalizeItemPath(path);

        await using var context = _contextFactory.CreateDbContext();
        var removed = await context.CachedStorageItems
            .Where(candidate => candidate.ConnectionId == connectionId && candidate.Path == key)
            .ExecuteDeleteAsync(cancellationToken);
        // The match is on the exact connection and key pair, and this returns false when no row
        // matched.
        return removed > 0;
    }

    /// <summary>
    /// Clear an item's sync baseline without deleting its cached row. Returns
    /// false when the row does not exist or holds no baseline to clear.
    /// </summary>
    public virtual async Task<bool> ClearSyncBaselineAsync(Guid connectionId, string path, CancellationToken cancellationToken = default)
    {
        RequireConnectionId(connectionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var key = NormalizeItemPath(path);

        await using var context = _contextFactory.CreateDbContext();
        var item = await context.CachedStorageItems
            .SingleOrDefaultAsync(candidate => candidate.ConnectionId == connectionId && candidate.Path == key, cancellationToken);
        // A row without a baseline returns false and is not saved, so nothing is written when
        // there is nothing to clear.
        if (item is null || !item.HasSyncBaseline)
        {
            return false;
        }

        item.ClearSyncBaseline();
        await context.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Cache keys are paths without surrounding whitespace or a leading or
    /// trailing <c>/</c> — so a caller passing &quot;/docs/a.txt&quot; still
    /// names the same item the cache stored as &quot;docs/a.txt&quot;.
    /// </summary>
    public static string NormalizeItemPath(string path) => path.Trim().Trim('/');

    /// <summary>Canonical cache key for a folder — the empty string is the connection root.</summary>
    public static string NormalizeFolderPath(string folderPath) => folderPath?.Trim().Trim('/') ?? string.Empty;

    /// <summary>
    /// True when <paramref name="path"/> names an immediate child of
    /// <paramref name="folderPath"/> — one segment below it, no nesting — by
    /// the same string-prefix rule the direct-children query uses.
    /// </summary>
    public static bool IsDirectChild(string path, string folderPath)
    {
        var prefix = PrefixOf(folderPath);
        var p = path.Trim('/');
        // The Length check excludes the folder itself. For folder "docs", "docs/a.txt" is a child,
        // while "docs/a/b" is not, because its remainder "a/b" holds a "/". Only slashes are
        // trimmed from path here, not whitespace.
        return p.Length > prefix.Length
            && p.StartsWith(prefix, StringComparison.Ordinal)
            && !p[prefix.Length..].Contains('/', StringComparison.Ordinal);
    }

    /// <summary>
    /// Rows of one connection directly inside a folder: at least one character
    /// below its prefix, and no further <c>/</c> in the remainder, so
    /// grandchildren (and anything nested under them) are excluded.
    /// </summary>
    private static IQueryable<CachedStorageItem> DirectChildrenOf(IQueryable<CachedStorageItem> rows, Guid connectionId, string folderPath)
    {
        var prefix = PrefixOf(folderPath);
        var prefixLength = prefix.Length;

        // This must stay the same rule as IsDirectChild. Otherwise ReplaceFolderAsync would store
        // items its delete never drops, or drop rows it never replaces.
        return rows.Where(row =>
            row.ConnectionId == connectionId
            && row.Path.Length > prefixLength
            && row.Path.StartsWith(prefix)
            && !row.Path.Substring(prefixLength).Contains("/"));
    }

    /// <summary>
    /// The key prefix a folder's direct children share: "" for the connection
    /// root, otherwise the folder's canonical path plus a trailing "/".
    /// </summary>
    private static string PrefixOf(string folderPath)
    {
        var folder = NormalizeFolderPath(folderPath);
        // For example, "/docs/" becomes "docs/", and both "" and "/" become "", which is the
        // connection root.
        return folder.Length == 0 ? string.Empty : folder + "/";
    }

    /// <summary>
    /// The path's final segment — the default display name for an item
    /// created without a known name.
    /// </summary>
    private static string LastSegmentOf(string path)
    {
        var separator = path.LastIndexOf('/');
        // For example, "docs/a.txt" gives "a.txt", and a path with no "/" is returned whole.
        return separator < 0 ? path : path[(separator + 1)..];
    }

    /// <summary>Null for null/whitespace, otherwise the trimmed value.</summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static void RequireConnectionId(Guid connectionId)
    {
        // An empty connection id is rejected up front, so no query ever runs against the empty id.
        if (connectionId == Guid.Empty)
        {
            throw new ArgumentException("Connection id must not be empty.", nameof(connectionId));
        }
    }
}
