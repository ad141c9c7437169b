using Allalin.Core;
using Allalin.Tests.Data;
using Allalin.UI;
using Xunit;

namespace Allalin.Tests.UI.Files;

/// <summary>
/// Resumable upload sessions on the local S3 server: an upload a shutdown cut off carries on from the parts the
/// bucket already holds, or, cancelled at the next start, leaves no session open behind it.
/// </summary>
[Collection(DataCollection.Name)]
public sealed class UploadSessionTests : IAsyncLifetime
{
    private const int Length = 12 * 1024 * 1024;

    private Pane _pane = null!;
    private ActiveConnection _s3 = null!;
    private string _here = null!;
    private byte[] _sent = null!;

    public async ValueTask InitializeAsync()
    {
        _pane = Pane.Open();
        _s3 = await _pane.S3Async();
        _here = _pane.LocalFolder("here");
        _sent = new byte[Length];
        Random.Shared.NextBytes(_sent);
        File.WriteAllBytes(Path.Combine(_here, "backup.bin"), _sent);
    }

    public async ValueTask DisposeAsync()
    {
        await _pane.DisposeAsync();
        _pane.Data.Dispose();
    }

    /// <summary>
    /// Uploads through the pane, slowly, and shuts down once the bucket holds the first part, too slow by then to
    /// finish in the grace period a shutdown gives. The next start's question is answered <paramref name="answer"/>.
    /// </summary>
    private async Task UploadUntilTheFirstPartIsStoredThenShutDownAsync(InterruptedTransfersDecision answer)
    {
        await _pane.FileList.ShowAsync(_s3);
        _pane.Bandwidth.Set(2 * 1024 * 1024, null);
        _pane.Prompts.Uploads.Enqueue([Path.Combine(_here, "backup.bin")]);
        await _pane.FileList.UploadCommand.ExecuteAsync(null);
        await Pane.UntilAsync(() => Pane.OpenUploadsAsync(_s3).GetAwaiter().GetResult() is [> 0], "the first part to be stored");
        _pane.Bandwidth.Set(64 * 1024, null);

        var data = _pane.Data;
        await _pane.DisposeAsync();
        _pane = Pane.Reopen(data, new Answering(answer));
    }

    private Task<InterruptedTransfersOutcome> AnswerAtStartupAsync() =>
        _pane.Service<InterruptedTransfersAtStartup>().AskAndApplyAsync(TestContext.Current.CancellationToken);

    [Fact]
    public async Task An_upload_cut_off_by_a_shutdown_carries_on_from_the_parts_already_stored()
    {
        await UploadUntilTheFirstPartIsStoredThenShutDownAsync(InterruptedTransfersDecision.Resume);
        Assert.Single(await Pane.OpenUploadsAsync(_s3));
        // Paced at 1 MiB/s again, so an upload started over would count no more than a part's worth of bytes for
        // eight seconds; carrying on, it counts the part the bucket holds from the start.
        _pane.Bandwidth.Set(1024 * 1024, null);
        var firstCounted = new TaskCompletionSource<long>();
        _pane.Engine.TransferProgressed += (_, changed) =>
        {
            if (changed.Status.BytesTransferred > 0)
            {
                firstCounted.TrySetResult(changed.Status.BytesTransferred);
            }
        };

        Assert.Equal(InterruptedTransfersOutcome.Resumed, await AnswerAtStartupAsync());
        var counted = await firstCounted.Task.WaitAsync(TimeSpan.FromSeconds(2), TestContext.Current.CancellationToken);
        await _pane.DrainAsync();

        Assert.True(counted >= 8 * 1024 * 1024, $"the resumed upload counted {counted} bytes first");
        Assert.Equal(_sent, await _pane.GetBytesAsync(_s3, "backup.bin"));
        Assert.Empty(await Pane.OpenUploadsAsync(_s3));
    }

    [Fact]
    public async Task An_upload_cancelled_at_the_next_start_leaves_no_session_open()
    {
        await UploadUntilTheFirstPartIsStoredThenShutDownAsync(InterruptedTransfersDecision.Cancel);

        Assert.Equal(InterruptedTransfersOutcome.Cancelled, await AnswerAtStartupAsync());

        Assert.Empty(await Pane.OpenUploadsAsync(_s3));
        await _pane.FileList.ShowAsync(_s3, forceRefresh: true);
        Assert.Empty(_pane.FileList.Items);
    }

    private sealed class Answering(InterruptedTransfersDecision answer) : InterruptedTransferPrompts
    {
        public override Task<InterruptedTransfersDecision> AskWhetherToResumeAsync(InterruptedTransfers interrupted, CancellationToken cancellationToken = default) =>
            Task.FromResult(answer);
    }
}
