/*
 * Tests the transfer drawer's jobs on transfers the file pane queues between a local "here" folder
 * and a local SFTP folder. Slow tests set a speed limit so a transfer is still running when it is
 * paused, cancelled or cut off by a shutdown. StartUploadAsync returns the upload that moved
 * first, and FailedDownloadAsync leaves one faulted row for tests to build on. Restart tests
 * dispose the pane, keep its Data and reopen with Pane.Reopen, then check what the startup
 * recovery brings back.
 */
using System.Diagnostics;
using Allalin.Core;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Xunit;

namespace Allalin.Tests.UI.Files;

/// <summary>
/// The transfer drawer's jobs on transfers the file pane put on the queue, against the local SFTP server:
/// pause and resume, cancel, retry, dismiss and clear, the speed limit, and carrying on after a restart.
/// </summary>
[Collection(DataCollection.Name)]
public sealed class QueueJobsTests : IAsyncLifetime
{
    /// <summary>
    /// Bytes per second; a 512 KiB test file takes about eight seconds at this pace, leaving time
    /// to act while it runs.
    /// </summary>
    private const long Slow = 64 * 1024;

    private Pane _pane = null!;
    private ActiveConnection _sftp = null!;
    /// <summary>
    /// The server folder's path on local disk, read and changed directly to check or disturb what
    /// the server holds.
    /// </summary>
    private string _disk = null!;
    private string _here = null!;

    public async ValueTask InitializeAsync()
    {
        _pane = Pane.Open();
        (_sftp, _disk) = await _pane.SftpFolderAsync();
        _here = _pane.LocalFolder("here");
        // Listed up front so Item finds rows and uploads go to the shown folder.
        await _pane.FileList.ShowAsync(_sftp);
    }

    public async ValueTask DisposeAsync()
    {
        await _pane.DisposeAsync();
        _pane.Data.Dispose();
    }

    private StorageItemViewModel Item(string name) => Assert.Single(_pane.FileList.Items, item => item.Name == name);

    /// <summary>
    /// Random content makes the byte-for-byte comparisons catch misplaced or missing chunks.
    /// </summary>
    private byte[] LocalFile(string name, int length)
    {
        var bytes = new byte[length];
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(Path.Combine(_here, name), bytes);
        return bytes;
    }

    /// <summary>
    /// Uploads through the pane's Upload command and returns the row whose first bytes go first: the uploads share
    /// one speed limit, which does not say which of them moves first.
    /// </summary>
    private async Task<TransferQueueItemViewModel> StartUploadAsync(params string[] names)
    {
        // The file picker's answer is queued before the command runs, so the command finds it
        // waiting.
        _pane.Prompts.Uploads.Enqueue([.. names.Select(name => Path.Combine(_here, name))]);
        await _pane.FileList.UploadCommand.ExecuteAsync(null);
        var rows = names.Select(_pane.Row).ToList();
        // Waits until any row has moved a byte, then returns that row.
        await Pane.UntilAsync(() => rows.Any(row => row.BytesTransferred > 0), "an upload to start");
        return rows.First(row => row.BytesTransferred > 0);
    }

    [Fact]
    public async Task A_transfer_is_paused_and_resumed()
    {
        // The first argument of Set is the upload limit; the download limit is left unset.
        _pane.Bandwidth.Set(Slow, null);
        var sent = LocalFile("big.bin", 512 * 1024);
        var row = await StartUploadAsync("big.bin");

        await row.PauseCommand.ExecuteAsync(null);
        await Pane.UntilAsync(() => row.IsPaused, "the row to show it is paused");
        var paused = row.BytesTransferred;
        await Task.Delay(600, TestContext.Current.CancellationToken);
        // Up to one limiter slice may still land after the pause, so only a gain above
        // BandwidthLimiter.SliceBytes counts as not paused.
        Assert.True(row.BytesTransferred - paused <= BandwidthLimiter.SliceBytes, "bytes kept going while paused");
        Assert.True(row.BytesTransferred < sent.Length);

        // The limit is lifted before resuming, so the rest of the 512 KiB does not take seconds
        // more.
        _pane.Bandwidth.Set(null, null);
        await row.ResumeCommand.ExecuteAsync(null);
        await _pane.DrainAsync();

        Assert.True(row.IsCompleted);
        Assert.Equal(sent, File.ReadAllBytes(Path.Combine(_disk, "big.bin")));
    }

    [Fact]
    public async Task A_transfer_is_cancelled_and_then_all_the_others()
    {
        _pane.Bandwidth.Set(Slow, null);
        LocalFile("one.bin", 512 * 1024);
        LocalFile("two.bin", 512 * 1024);
        LocalFile("three.bin", 512 * 1024);
        // Returns whichever of the three moved first; the others may still be queued or running.
        var one = await StartUploadAsync("one.bin", "two.bin", "three.bin");

        await one.CancelCommand.ExecuteAsync(null);
        // Waiting for this cancel to land before CancelAll keeps the single cancel and the
        // cancel-all apart.
        await Pane.UntilAsync(() => one.RuntimeState == TransferRuntimeState.Cancelled, "the row to be cancelled");
        await _pane.Drawer.CancelAllCommand.ExecuteAsync(null);
        await _pane.DrainAsync();

        // Order() sorts the rows alphabetically, so queue order does not matter.
        Assert.Equal(
            ["one.bin Cancelled", "three.bin Cancelled", "two.bin Cancelled"],
            _pane.Drawer.Items.Select(row => $"{row.DisplayName} {row.RuntimeState}").Order());
        // No file, partial or whole, is left on the server.
        Assert.Empty(Directory.EnumerateFiles(_disk));
    }

    [Fact]
    public async Task A_failed_download_is_retried_by_hand_and_finished_rows_are_cleared()
    {
        await _pane.PutAsync(_sftp, "kept.txt", "kept");
        await _pane.PutAsync(_sftp, "lost.txt", "lost");
        await _pane.FileList.ShowAsync(_sftp, forceRefresh: true);
        // Gone from the server behind the pane's back, so its download fails.
        File.Delete(Path.Combine(_disk, "lost.txt"));

        _pane.Prompts.Folders.Enqueue(Path.Combine(_here, "kept.txt"));
        // The folder prompt is answered with a full target file path for a single-file download.
        await _pane.FileList.DownloadAsync(Item("kept.txt"));
        _pane.Prompts.Folders.Enqueue(Path.Combine(_here, "lost.txt"));
        await _pane.FileList.DownloadAsync(Item("lost.txt"));
        await _pane.DrainAsync();

        var lost = _pane.Row("lost.txt");
        Assert.True(lost.IsFaulted);
        // Only the faulted row counts; the kept.txt download finished.
        Assert.Equal(1, _pane.Drawer.FailureCount);

        // The file is put back on the server, so retrying the same row succeeds.
        await _pane.PutAsync(_sftp, "lost.txt", "found again");
        await lost.RetryCommand.ExecuteAsync(null);
        await _pane.DrainAsync();
        Assert.Equal("found again", File.ReadAllText(Path.Combine(_here, "lost.txt")));
        Assert.All(_pane.Drawer.Items, row => Assert.True(row.IsCompleted));

        // Dismiss removes one finished row; ClearCompleted then removes the rest.
        await _pane.Row("kept.txt").DismissCommand.ExecuteAsync(null);
        Assert.DoesNotContain(_pane.Drawer.Items, row => row.DisplayName == "kept.txt");
        await _pane.Drawer.ClearCompletedCommand.ExecuteAsync(null);
        Assert.Empty(_pane.Drawer.Items);
    }

    /// <summary>A download of a file gone from the server behind the pane's back, so it fails.</summary>
    private async Task FailedDownloadAsync(string name)
    {
        // forceRefresh makes the listing include the new file, and deleting it afterwards leaves a
        // row whose server file is gone.
        await _pane.PutAsync(_sftp, name, "x");
        await _pane.FileList.ShowAsync(_sftp, forceRefresh: true);
        File.Delete(Path.Combine(_disk, name));
        _pane.Prompts.Folders.Enqueue(Path.Combine(_here, name));
        await _pane.FileList.DownloadAsync(Item(name));
        await _pane.DrainAsync();
    }

    [Fact]
    public async Task Failed_transfers_are_searched_and_cleared_in_the_failed_tab()
    {
        await FailedDownloadAsync("soon-gone.txt");
        _pane.Drawer.ShowTabCommand.Execute(TransferQueueTab.Failed);
        // "gone" matches "soon-gone.txt", the only failed row.
        _pane.Drawer.FailedSearchTerm = "gone";
        Assert.Single(_pane.Drawer.VisibleItems);
        _pane.Drawer.FailedSearchTerm = "nothing like it";
        Assert.Empty(_pane.Drawer.VisibleItems);
        _pane.Drawer.ClearFailedSearchCommand.Execute(null);
        Assert.Single(_pane.Drawer.VisibleItems);
        // Clearing is possible once a failed row exists.
        Assert.True(_pane.Drawer.ClearFailedCommand.CanExecute(null));

        await _pane.Drawer.ClearFailedCommand.ExecuteAsync(null);

        Assert.Empty(_pane.Drawer.Items);
        Assert.Equal(0, _pane.Drawer.FailureCount);
    }

    [Fact]
    public async Task A_failure_of_the_last_run_is_in_the_failed_tab_after_a_restart_and_not_announced_again()
    {
        await FailedDownloadAsync("went.txt");
        // The notice is raised in the run where the download failed.
        Assert.True(_pane.Drawer.HasFailureNotice);

        var data = _pane.Data;
        await _pane.DisposeAsync();
        _pane = Pane.Reopen(data);
        // Prepared is awaited so the recovery has run before either drawer is asked.
        await _pane.Service<InterruptedTransfersAtStartup>().Prepared;
        // The window's drawer is attached before or after the recovery brings the failure back; both are asked.
        using var later = _pane.Service<MainViewModel>();
        foreach (var drawer in new[] { _pane.Drawer, later.TransferQueue })
        {
            await drawer.RestoreHistoryAsync();
            // Already announced in the last run, so the restored failure raises no notice again.
            Assert.False(drawer.HasFailureNotice);
            drawer.ShowTabCommand.Execute(TransferQueueTab.Failed);
            Assert.Equal("went.txt", Assert.Single(drawer.VisibleItems).DisplayName);
        }
    }

    [Fact]
    public async Task The_speed_limit_holds_back_an_upload_and_is_kept_for_the_next_launch()
    {
        // Stored before the restart and loaded after it, so the limit has to come from saved data.
        await _pane.StoredBandwidth.SetAsync(Slow, null, TestContext.Current.CancellationToken);
        var data = _pane.Data;
        await _pane.DisposeAsync();
        _pane = Pane.Reopen(data);
        await _pane.StoredBandwidth.LoadAsync(TestContext.Current.CancellationToken);
        Assert.Equal(Slow, _pane.Bandwidth.UploadBytesPerSecond);
        await _pane.FileList.ShowAsync(_sftp);

        var sent = LocalFile("paced.bin", 192 * 1024);
        // The clock starts before the upload command, so it covers queueing and transfer.
        var clock = Stopwatch.StartNew();
        _pane.Prompts.Uploads.Enqueue([Path.Combine(_here, "paced.bin")]);
        await _pane.FileList.UploadCommand.ExecuteAsync(null);
        await _pane.DrainAsync();

        // 192 KiB at 64 KiB/s, less the first burst the limiter allows.
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(2), $"took only {clock.Elapsed}");
        Assert.Equal(sent, File.ReadAllBytes(Path.Combine(_disk, "paced.bin")));
    }

    [Fact]
    public async Task A_download_cut_off_by_a_shutdown_carries_on_after_the_next_start()
    {
        // A shutdown gives running transfers a grace period to finish; this one is too slow for it.
        var bytes = new byte[1536 * 1024];
        Random.Shared.NextBytes(bytes);
        await using (var provider = await _pane.Factory.ConnectAsync(_sftp))
        {
            await provider.Provider.UploadAsync(new MemoryStream(bytes), Pane.Below(_sftp, "movie.bin"));
        }

        await _pane.FileList.ShowAsync(_sftp, forceRefresh: true);
        // The second argument of Set is the download limit.
        _pane.Bandwidth.Set(null, Slow);
        _pane.Prompts.Folders.Enqueue(Path.Combine(_here, "movie.bin"));
        await _pane.FileList.DownloadAsync(Item("movie.bin"));
        var row = _pane.Row("movie.bin");
        // At least two slices have arrived before the shutdown.
        await Pane.UntilAsync(() => row.BytesTransferred >= 2 * BandwidthLimiter.SliceBytes, "the download to be under way");

        var data = _pane.Data;
        await _pane.DisposeAsync();
        // After the shutdown nothing is at the target path yet.
        Assert.False(File.Exists(Path.Combine(_here, "movie.bin")));

        var prompts = new AnsweringInterruptedPrompts(InterruptedTransfersDecision.Resume);
        _pane = Pane.Reopen(data, prompts);
        // AskAndApplyAsync puts the question to the prompts and acts on the answer they give.
        var outcome = await _pane.Service<InterruptedTransfersAtStartup>().AskAndApplyAsync(TestContext.Current.CancellationToken);
        await _pane.DrainAsync();

        Assert.Equal(InterruptedTransfersOutcome.Resumed, outcome);
        // Only movie.bin was interrupted and asked about.
        Assert.Equal(["movie.bin"], prompts.Asked);
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(_here, "movie.bin")));
        Assert.True(_pane.Row("movie.bin").IsCompleted);
    }

    [Fact]
    public async Task A_queued_folder_delete_is_stopped_before_it_runs()
    {
        await _pane.PutAsync(_sftp, "keep/a.txt", "a");
        await _pane.PutAsync(_sftp, "keep/b.txt", "b");
        await _pane.FileList.ShowAsync(_sftp, forceRefresh: true);
        // Four slow uploads take every worker the engine has, so the delete waits its turn.
        _pane.Bandwidth.Set(Slow, null);
        string[] fillers = ["f1.bin", "f2.bin", "f3.bin", "f4.bin"];
        foreach (var filler in fillers)
        {
            LocalFile(filler, 1024 * 1024);
        }

        // The row returned is not needed; the call only waits until the fillers are moving.
        await StartUploadAsync(fillers);
        await _pane.FileList.DeleteAsync(Item("keep"));
        // The delete is waiting, not running, so it shows as one queued edit.
        var edit = Assert.Single(_pane.FileList.QueuedEdits);

        // Stopping removes the delete before it runs; CancelAll then ends the fillers, which at
        // one shared 64 KiB/s limit would take about 64 seconds to drain.
        edit.StopCommand.Execute(null);
        await _pane.Drawer.CancelAllCommand.ExecuteAsync(null);
        await _pane.DrainAsync();

        Assert.True(File.Exists(Path.Combine(_disk, "keep", "a.txt")));
        Assert.True(File.Exists(Path.Combine(_disk, "keep", "b.txt")));
        Assert.Empty(_pane.FileList.QueuedEdits);
    }

    /// <summary>
    /// Answers the resume question without any UI, giving a fixed answer and recording the names it
    /// was asked about.
    /// </summary>
    private sealed class AnsweringInterruptedPrompts(InterruptedTransfersDecision answer) : InterruptedTransferPrompts
    {
        public List<string> Asked { get; } = [];

        public override Task<InterruptedTransfersDecision> AskWhetherToResumeAsync(InterruptedTransfers interrupted, CancellationToken cancellationToken = default)
        {
            Asked.AddRange(interrupted.All.Select(transfer => transfer.Name));
            return Task.FromResult(answer);
        }
    }
}
