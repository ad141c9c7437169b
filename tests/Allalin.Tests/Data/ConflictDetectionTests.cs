/*
 * Tests ConflictDetector on a cached item whose baseline records size 10, hash h1 and remote tag
 * v1. Local and remote states are compared against that baseline, and a separate case covers a
 * file with nothing cached.
 */
using Allalin.Data;
using Xunit;

namespace Allalin.Tests.Data;

/// <summary>Which side of a synced file changed since the last agreement, read from the cached baseline.</summary>
[Collection(DataCollection.Name)]
public sealed class ConflictDetectionTests : IDisposable
{
    private static readonly DateTimeOffset Synced = new(2026, 3, 1, 8, 0, 0, TimeSpan.Zero);

    private readonly DataFolder _data = new();

    public void Dispose() => _data.Dispose();

    private async Task<CachedStorageItem> SyncedItemAsync()
    {
        var (_, connections) = await _data.WorkspaceWithAsync(DataFolder.Sftp());
        var cache = new CachedStorageItemStore(_data.Contexts);
        await cache.RecordSyncedAsync(connections[0].Id, "a.txt", size: 10, modifiedAt: Synced,
            contentHash: "h1", hashAlgorithm: "sha256", timeProvider: new ManualClock(Synced), remoteTag: "v1");
        return (await cache.FindItemAsync(connections[0].Id, "a.txt"))!;
    }

    /// <summary>
    /// The local side is judged by its hash and the remote side by its version tag. A missing local
    /// file with an unchanged remote counts as a local change, but with a changed remote it counts
    /// as a conflict.
    /// </summary>
    [Theory]
    [InlineData("h1", "v1", ConflictVerdict.Unchanged)]
    [InlineData("h2", "v1", ConflictVerdict.LocalChanged)]
    [InlineData("h1", "v2", ConflictVerdict.RemoteChanged)]
    [InlineData("h2", "v2", ConflictVerdict.Conflict)]
    [InlineData(null, "v2", ConflictVerdict.Conflict)]
    [InlineData(null, "v1", ConflictVerdict.LocalChanged)]
    public async Task Each_side_is_measured_against_the_recorded_baseline(string? localHash, string remoteTag, ConflictVerdict expected)
    {
        var cached = await SyncedItemAsync();
        var local = localHash is null ? SyncFileState.Missing : SyncFileState.Present(10, Synced, localHash, "sha256");
        var remote = SyncFileState.Present(10, Synced) with { VersionTag = remoteTag };

        var found = ConflictDetector.Detect(cached, local, remote);

        Assert.Equal(expected, found.Verdict);
        // A one-sided deletion is expected only when the local file is gone and the verdict is
        // LocalChanged.
        Assert.Equal(localHash is null && expected == ConflictVerdict.LocalChanged, found.IsOneSidedDeletion);
    }

    [Fact]
    public void Without_a_baseline_two_copies_that_differ_are_a_conflict_someone_decides()
    {
        // Sizes 1 and 2 differ and there is no baseline to show which side moved, so the verdict
        // is Conflict. When one side is Missing, the verdict is Unchanged.
        var found = ConflictDetector.DetectWithNothingCached(SyncFileState.Present(1), SyncFileState.Present(2));

        Assert.Equal(ConflictVerdict.Conflict, found.Verdict);
        Assert.True(found.NeedsSomeoneToDecide);
        Assert.Equal(ConflictVerdict.Unchanged, ConflictDetector.DetectWithNothingCached(SyncFileState.Present(1), SyncFileState.Missing).Verdict);
    }
}
