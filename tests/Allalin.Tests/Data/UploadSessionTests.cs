/*
 * Checks UploadSessionRepository, which holds one session string per queued transfer and stamps
 * each save with its clock. The transfer must be queued first through TransferQueueRepository.
 * ListAbandonedAsync picks sessions saved before a cutoff whose transfer is no longer owed,
 * reporting the transfer id, its connection id and the stored value.
 */
using Allalin.Core;
using Allalin.Data;
using Xunit;

namespace Allalin.Tests.Data;

/// <summary>Resumable upload sessions kept beside their queued Transfer.</summary>
[Collection(DataCollection.Name)]
public sealed class UploadSessionTests : IDisposable
{
    private static readonly DateTimeOffset Start = new(2026, 3, 1, 8, 0, 0, TimeSpan.Zero);

    private readonly DataFolder _data = new();
    private readonly ManualClock _clock = new(Start);

    public void Dispose() => _data.Dispose();

    [Fact]
    public async Task A_session_is_saved_replaced_and_cleared_per_transfer()
    {
        var (_, connections) = await _data.WorkspaceWithAsync(DataFolder.Sftp());
        var queue = new TransferQueueRepository(_data.Contexts);
        var item = TransferQueueItem.Create(connections[0].Id, "/local/a", "/remote/a", _clock, TransferOperation.Upload);
        await queue.AddAsync(item);
        var sessions = new UploadSessionRepository(_data.Contexts, _clock);

        // A second save for the same transfer replaces the first.
        await sessions.SaveAsync(item.Id, "first");
        await sessions.SaveAsync(item.Id, "second");
        Assert.Equal("second", await sessions.LoadAsync(item.Id));

        await sessions.ClearAsync(item.Id);
        // Clearing leaves no session, so loading gives null.
        Assert.Null(await sessions.LoadAsync(item.Id));
    }

    [Fact]
    public async Task Only_stale_sessions_of_transfers_no_longer_owed_are_abandoned()
    {
        var (_, connections) = await _data.WorkspaceWithAsync(DataFolder.Sftp());
        var queue = new TransferQueueRepository(_data.Contexts);
        var sessions = new UploadSessionRepository(_data.Contexts, _clock);

        // Creates a queued upload, applies the given states in order, then saves a session stamped
        // with the clock's current time.
        async Task<Guid> WithSessionAsync(params TransferState[] states)
        {
            var item = TransferQueueItem.Create(connections[0].Id, "/local/" + states.Length, "/remote/x", _clock, TransferOperation.Upload);
            await queue.AddAsync(item);
            foreach (var state in states)
            {
                await queue.UpdateStateAsync(item.Id, state, _clock);
            }

            await sessions.SaveAsync(item.Id, "session");
            return item.Id;
        }

        // Cancelled straight from Queued: no longer owed and saved at Start, so stale.
        var cancelled = await WithSessionAsync(TransferState.Cancelled);
        // Left Queued: still owed.
        await WithSessionAsync();
        // Failed with a retry due an hour after Start: waiting for its retry, so still owed.
        var retrying = await WithSessionAsync(TransferState.Active);
        await queue.MarkFailedAsync(retrying, 1, Start.AddHours(1), _clock);
        // Two days later the completed item's session is saved, after the cutoff.
        _clock.Now = Start.AddDays(2);
        await WithSessionAsync(TransferState.Active, TransferState.Completed);

        // Cutoff one day after Start.
        var abandoned = await sessions.ListAbandonedAsync(Start.AddDays(1));

        // Only the cancelled transfer qualifies: two are still owed and the completed one's
        // session is newer than the cutoff.
        Assert.Equal(new AbandonedUploadSession(cancelled, connections[0].Id, "session"), Assert.Single(abandoned));
    }
}
