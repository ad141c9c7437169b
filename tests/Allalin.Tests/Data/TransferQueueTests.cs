/*
 * Covers the transfer queue's persistence: TransferQueueStateStore, reached through
 * ITransferStateStore, writes the engine's transitions into TransferQueueRepository, and the
 * repository handles retries, requeueing after restart, removal of a connection and retention. A
 * single ManualClock starting at Start serves item creation and every state change, and tests
 * advance it by setting Now. Rows move from Queued to Active before they become Failed or
 * Completed, which FinishAsync and the tests follow.
 */
using Allalin.Core;
using Allalin.Data;
using Xunit;

namespace Allalin.Tests.Data;

/// <summary>The transfer queue as the engine records it (ITransferStateStore over TransferQueueRepository) and as it is pruned.</summary>
[Collection(DataCollection.Name)]
public sealed class TransferQueueTests : IDisposable
{
    private static readonly DateTimeOffset Start = new(2026, 3, 1, 8, 0, 0, TimeSpan.Zero);

    private readonly DataFolder _data = new();
    /// <summary>
    /// Passed wherever a time provider is taken; setting Now moves time forward for the whole test.
    /// </summary>
    private readonly ManualClock _clock = new(Start);

    /// <summary>
    /// A new repository over the same Contexts on each access, so results come from storage rather
    /// than from a repository instance.
    /// </summary>
    private TransferQueueRepository Repository => new(_data.Contexts);

    public void Dispose() => _data.Dispose();

    /// <summary>
    /// Creates an item whose local and remote paths end in name, adds it to the queue, and returns
    /// it; followUp makes a download the first half of a copy.
    /// </summary>
    private async Task<TransferQueueItem> QueuedAsync(Guid connectionId, string name = "a.txt", TransferOperation operation = TransferOperation.Upload, CopyFollowUp? followUp = null)
    {
        var item = TransferQueueItem.Create(connectionId, "/local/" + name, "/remote/" + name, _clock, operation, followUp: followUp);
        await Repository.AddAsync(item);
        return item;
    }

    [Fact]
    public async Task A_transfer_fails_waits_for_its_retry_runs_again_completes_and_is_dismissed()
    {
        var (_, connections) = await _data.WorkspaceWithAsync(DataFolder.Sftp());
        ITransferStateStore store = new TransferQueueStateStore(Repository, _clock);
        var item = TransferQueueItem.Create(connections[0].Id, "/local/a.txt", "/remote/a.txt", _clock, TransferOperation.Upload);

        await store.AddQueuedAsync(item);
        await store.SaveTransitionAsync(item.Id, TransferState.Active);
        // First failed attempt, retry due one minute after Start, with an error message holding a
        // credential-like value.
        await store.SaveFailedAsync(item.Id, 1, Start.AddMinutes(1), reason: ErrorReason.NetworkFailure, errorMessage: "refused with password=hunter2");

        var failed = (await Repository.FindAsync(item.Id))!;
        Assert.True(failed.IsWaitingToBeRetried);
        // The stored message must not keep that value.
        Assert.DoesNotContain("hunter2", failed.LastErrorMessage);
        // The earliest retry due time is the one just saved.
        Assert.Equal(Start.AddMinutes(1), await Repository.NextRetryDueAtAsync());
        // Thirty seconds in, nothing is due; at exactly the due time the item is requeued, so the
        // due time counts as reached.
        Assert.Empty(await Repository.RequeueDueRetriesAsync(Start.AddSeconds(30)));
        Assert.Equal(item.Id, Assert.Single(await Repository.RequeueDueRetriesAsync(Start.AddMinutes(1))).Id);

        await store.SaveTransitionAsync(item.Id, TransferState.Active);
        await store.SaveFinishedAsync(item.Id, TransferState.Completed, new TransferOutcome(5, 5, null, null));
        // Once finished, the item appears in history, listed up to ten rows.
        Assert.Equal(item.Id, Assert.Single(await Repository.ListHistoryAsync(10)).Id);

        await store.SaveDismissedAsync(item.Id);
        // Dismissing hides it from history while the row stays, keeping an attempt count of 1 from
        // the single failure.
        Assert.Empty(await Repository.ListHistoryAsync(10));
        Assert.Equal(1, (await Repository.FindAsync(item.Id))!.AttemptCount);
    }

    [Fact]
    public async Task A_transition_of_a_transfer_that_was_never_queued_is_refused()
    {
        ITransferStateStore store = new TransferQueueStateStore(Repository, _clock);

        // An id never queued is refused with InvalidOperationException; AsTask turns the ValueTask
        // into a Task for ThrowsAsync.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveTransitionAsync(Guid.NewGuid(), TransferState.Active).AsTask());
    }

    [Fact]
    public async Task Transfers_left_running_by_the_last_shutdown_are_put_back_in_line()
    {
        var (_, connections) = await _data.WorkspaceWithAsync(DataFolder.Sftp());
        var running = await QueuedAsync(connections[0].Id, "a.txt");
        // A second apart, so the two items have distinct creation times and a fixed order.
        _clock.Now += TimeSpan.FromSeconds(1);
        var waiting = await QueuedAsync(connections[0].Id, "b.txt");
        await Repository.UpdateStateAsync(running.Id, TransferState.Active, _clock);

        // Reopens the data as after a shutdown; the Active row is still Active in storage.
        _data.Restart();

        // Only the Active row is requeued; the other was already Queued.
        var requeued = await Repository.RequeueInterruptedAsync(_clock);
        Assert.Equal(running.Id, Assert.Single(requeued).Id);
        Assert.All(await Repository.ListInterruptedAsync(), row => Assert.Equal(TransferState.Queued, row.State));
        // Listed by creation: running, created a second earlier, comes first.
        Assert.Equal([running.Id, waiting.Id], (await Repository.ListInterruptedAsync()).Select(row => row.Id));
    }

    [Fact]
    public async Task Settling_a_removed_connection_cancels_what_is_in_flight_and_abandons_waiting_retries_once()
    {
        var (_, connections) = await _data.WorkspaceWithAsync(DataFolder.Sftp());
        var queued = await QueuedAsync(connections[0].Id, "a.txt");
        var retrying = await QueuedAsync(connections[0].Id, "b.txt");
        // Three items on one connection: one left Queued, one failed with a retry due five minutes
        // after Start, one Completed.
        var done = await QueuedAsync(connections[0].Id, "c.txt");
        await Repository.UpdateStateAsync(retrying.Id, TransferState.Active, _clock);
        await Repository.MarkFailedAsync(retrying.Id, 1, Start.AddMinutes(5), _clock);
        await Repository.UpdateStateAsync(done.Id, TransferState.Active, _clock);
        await Repository.UpdateStateAsync(done.Id, TransferState.Completed, _clock);

        // Settles every transfer of the connection as though it were removed.
        var settled = await Repository.SettleTransfersOfAsync([connections[0].Id], timeProvider: _clock);

        // The Queued item is cancelled and the waiting retry abandoned; the completed one is left
        // alone.
        Assert.Equal([queued.Id], settled.Cancelled);
        Assert.Equal([retrying.Id], settled.RetriesAbandoned);
        Assert.Empty(await Repository.ListOutstandingAsync(connections[0].Id));
        // A second settle finds nothing and returns the shared None instance.
        Assert.Same(SettledTransfers.None, await Repository.SettleTransfersOfAsync([connections[0].Id], timeProvider: _clock));
    }

    [Fact]
    public async Task Finished_transfers_past_the_retention_window_are_evicted_unless_still_owed_or_half_of_a_kept_copy()
    {
        var (_, connections) = await _data.WorkspaceWithAsync(DataFolder.Sftp("/a"), DataFolder.Sftp("/b"));
        var source = connections[0].Id;
        var target = connections[1].Id;

        // These rows finish at Start; dismissed is then dismissed and orphaned belongs to a
        // connection id with no stored connection.
        var completed = await FinishAsync(await QueuedAsync(source, "completed"), TransferState.Completed);
        var failed = await FinishAsync(await QueuedAsync(source, "failed"), TransferState.Failed);
        var dismissed = await FinishAsync(await QueuedAsync(source, "dismissed"), TransferState.Failed);
        await Repository.DismissAsync(dismissed, _clock);
        var orphaned = await FinishAsync(await QueuedAsync(Guid.NewGuid(), "orphaned"), TransferState.Failed);
        var stillQueued = await QueuedAsync(source, "queued");
        // A copy between Connections: its staged download finished long ago, its upload only lately.
        var download = await FinishAsync(
            await QueuedAsync(source, "copy", TransferOperation.Download, CopyFollowUp.Create(target, "/remote/copied")),
            TransferState.Completed);

        // Day 29: recent completes, and the copy's upload half from the target fails.
        _clock.Now = Start.AddDays(29);
        var recent = await FinishAsync(await QueuedAsync(source, "recent"), TransferState.Completed);
        // The upload half of the copy, going from the staged remote file to the follow-up
        // destination on the target connection.
        var upload = TransferQueueItem.Create(target, "/remote/copy", "/remote/copied", _clock, TransferOperation.Upload);
        await Repository.AddAsync(upload);
        await FinishAsync(upload, TransferState.Failed);

        // Day 31 with a 30-day window: rows finished at Start are 31 days old, those finished on
        // day 29 only two.
        _clock.Now = Start.AddDays(31);
        var evicted = await Repository.EvictFinishedAsync(new TransferQueueRetention(TimeSpan.FromDays(30)), _clock);

        var kept = (await Repository.ListAsync()).Select(row => row.Id).ToHashSet();
        // Three go: completed, dismissed and orphaned; failed is kept undismissed, queued never
        // finished, and the download's upload half is recent.
        Assert.Equal(3, evicted);
        Assert.DoesNotContain(completed, kept);
        Assert.DoesNotContain(dismissed, kept);
        Assert.DoesNotContain(orphaned, kept);
        Assert.Superset(new HashSet<Guid> { failed, stillQueued.Id, download, recent, upload.Id }, kept);
    }

    /// <summary>
    /// Moves an item through Active to the given state, as the tests need, and returns its id.
    /// </summary>
    private async Task<Guid> FinishAsync(TransferQueueItem item, TransferState state)
    {
        await Repository.UpdateStateAsync(item.Id, TransferState.Active, _clock);
        await Repository.UpdateStateAsync(item.Id, state, _clock);
        return item.Id;
    }
}
