/*
 * Tests CachedStorageItemStore on a migrated database in a temporary data folder, using a
 * ManualClock for the cache times. One case caches a folder listing and then replaces it. It
 * checks that a recorded sync baseline survives the replacement and that removing the connection
 * drops the cache. The other case moves a baseline to a new path, adopts a remote version exactly
 * once, and then clears the baseline.
 */
using Allalin.Core;
using Allalin.Data;
using Xunit;

namespace Allalin.Tests.Data;

/// <summary>Cached folder listings and the sync baselines recorded on them.</summary>
[Collection(DataCollection.Name)]
public sealed class CachedListingTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 8, 0, 0, TimeSpan.Zero);

    private readonly DataFolder _data = new();
    private readonly ManualClock _clock = new(Now);

    public void Dispose() => _data.Dispose();

    private static StorageItem File(string path, long size) => new(path, path.Split('/')[^1], StorageItemKind.File, size, Now);

    [Fact]
    public async Task A_folder_listing_is_cached_replaced_keeping_sync_baselines_and_dropped_with_its_connection()
    {
        var (_, connections) = await _data.WorkspaceWithAsync(DataFolder.Sftp());
        var connection = connections[0].Id;
        var cache = new CachedStorageItemStore(_data.Contexts);

        Assert.Null(await cache.GetFolderAsync(connection, "docs"));
        // The folder is given as /docs/ here but as docs elsewhere, so its path has to be
        // normalised. docs/sub/c.txt lies in a subfolder and is not counted, which leaves 2.
        Assert.Equal(2, await cache.ReplaceFolderAsync(connection, "/docs/",
            [File("docs/a.txt", 1), File("docs/b.txt", 2), File("docs/sub/c.txt", 3)], _clock));
        await cache.RecordSyncedAsync(connection, "docs/b.txt", size: 2, modifiedAt: Now, timeProvider: _clock);

        _clock.Now = Now.AddMinutes(5);
        // The new listing drops a.txt, adds d.txt and reports b.txt at size 20 while its baseline
        // still records 2, so b.txt compares as Changed since the sync.
        await cache.ReplaceFolderAsync(connection, "docs", [File("docs/b.txt", 20), File("docs/d.txt", 4)], _clock);

        var listing = (await cache.GetFolderAsync(connection, "docs"))!;
        Assert.Equal(["docs/b.txt", "docs/d.txt"], listing.Items.Select(item => item.Path));
        Assert.Equal(Now.AddMinutes(5), listing.CachedAt);
        var kept = (await cache.FindItemAsync(connection, "/docs/b.txt"))!;
        Assert.Equal(2, kept.Baseline!.Size);
        Assert.Equal(SyncBaselineComparison.Changed, kept.RemoteChangeSinceSync);

        // Removing the connection through the repository clears its cached listing as well.
        await new ConnectionRepository(_data.Contexts).RemoveConnectionAsync(connection);
        Assert.Null(await cache.GetFolderAsync(connection, "docs"));
    }

    [Fact]
    public async Task A_moved_file_takes_its_baseline_along_and_a_reconciled_remote_version_is_adopted_once()
    {
        var (_, connections) = await _data.WorkspaceWithAsync(DataFolder.Sftp());
        var connection = connections[0].Id;
        var cache = new CachedStorageItemStore(_data.Contexts);
        await cache.RecordSyncedAsync(connection, "a.txt", size: 7, contentHash: "abc", hashAlgorithm: "sha256", timeProvider: _clock, remoteTag: "v1");

        Assert.True(await cache.MoveSyncBaselineAsync(connection, "a.txt", "b.txt", _clock));
        Assert.Null(await cache.FindItemAsync(connection, "a.txt"));
        var moved = (await cache.FindItemAsync(connection, "b.txt"))!;
        Assert.Equal(("abc", 7L), (moved.SyncedContentHash, moved.SyncedSize));

        // The observation's BaselineRecordedAt equals the baseline's LastSyncedAt. It is adopted
        // once, a repeat changes nothing, and a copy carrying an earlier recorded time is ignored.
        var observation = new RemoteVersionObservation("b.txt", Now.AddMinutes(1), "v2", moved.LastSyncedAt!.Value);
        Assert.Equal(1, await cache.AdoptRemoteVersionsAsync(connection, [observation]));
        Assert.Equal(0, await cache.AdoptRemoteVersionsAsync(connection, [observation]));
        Assert.Equal(0, await cache.AdoptRemoteVersionsAsync(connection, [observation with { BaselineRecordedAt = Now.AddDays(-1) }]));

        var adopted = (await cache.FindItemAsync(connection, "b.txt"))!;
        Assert.Equal(("v2", Now.AddMinutes(1)), (adopted.SyncedRemoteTag, adopted.SyncedModifiedAt));
        Assert.True(await cache.ClearSyncBaselineAsync(connection, "b.txt"));
        Assert.False((await cache.FindItemAsync(connection, "b.txt"))!.HasSyncBaseline);
    }
}
