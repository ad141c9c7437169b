/*
 * Drives the transfer drawer through real Avalonia controls in a headless main window, pressing
 * buttons the way assistive technology does and polling the view models until they catch up. Each
 * test opens a Pane on a fresh data folder and sets up files on the test SFTP server. A finally
 * block disposes the pane and its data folder, so a failing assertion still releases them. Click
 * and Until pump the dispatcher with RunJobs, so work posted to the interface thread has run
 * before a control is read or a condition is checked.
 */
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Allalin.Core;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;
using Xunit;

namespace Allalin.Tests.UI.Files;

/// <summary>The transfer drawer in a window: its buttons reach the commands the queue's view models generate.</summary>
[Collection(DataCollection.Name)]
public sealed class DrawerWindowTests
{
    [AvaloniaFact]
    public async Task A_failed_download_is_retried_and_cleared_from_the_drawer_window()
    {
        // The window's dispatcher is passed in so the pane and the drawer change their rows on the
        // thread the window draws on.
        var pane = Pane.Open(AvaloniaUiDispatcher.Instance);
        try
        {
            var (sftp, disk) = await pane.SftpFolderAsync();
            var here = pane.LocalFolder("here");
            await pane.PutAsync(sftp, "lost.txt", "lost");
            await pane.FileList.ShowAsync(sftp);
            // The row was listed while the file existed, so removing it from disk now makes the
            // later download fail.
            File.Delete(Path.Combine(disk, "lost.txt"));

            // The main window's own drawer, which the window draws and nobody else sets up.
            var drawer = pane.Drawer;
            var window = new MainWindow { DataContext = pane.Shell };
            window.Show();
            // Single fails the test unless the window drew exactly one drawer view.
            var view = window.GetVisualDescendants().OfType<TransferQueueDrawer>().Single();

            // This answer is dequeued by the download's question about where to save.
            pane.Prompts.Folders.Enqueue(Path.Combine(here, "lost.txt"));
            await pane.FileList.DownloadAsync(Assert.Single(pane.FileList.Items));
            await Until(() => drawer.FailureCount == 1);

            // Showing only failed transfers should leave exactly the one failed download visible,
            // which the next wait checks.
            Click(view.FindControl<Button>("ShowFailedButton")!);
            await Until(() => drawer.VisibleItems.Count == 1);
            // The file goes back on the server with new text, so a successful retry can be told
            // apart from a stale copy.
            await pane.PutAsync(sftp, "lost.txt", "found again");
            // The retry button is picked out of the first row's visible buttons by its content
            // matching RetryText.
            Click(ButtonsOfRow(view).Single(button => Equals(button.Content, TransferQueueViewModel.RetryText)));
            await Until(() => drawer.Items.Single().IsCompleted);
            Assert.Equal("found again", File.ReadAllText(Path.Combine(here, "lost.txt")));

            // Clearing completed rows should empty the drawer, and the wait also covers the
            // command that is still running.
            Click(view.FindControl<Button>("ClearCompletedButton")!);
            // The rows go at once; the command runs on until the stored queue has forgotten them too.
            await Until(() => drawer.Items.Count == 0 && !drawer.ClearCompletedCommand.IsRunning);
            window.Close();
        }
        finally
        {
            // Pane.DisposeAsync does not free the data folder; the next line frees it, and Reopen
            // can reuse it when it is kept.
            await pane.DisposeAsync();
            pane.Data.Dispose();
        }
    }

    [AvaloniaFact]
    public async Task A_download_a_shutdown_cut_off_is_resumed_from_the_dialog_at_the_next_start()
    {
        var pane = Pane.Open(AvaloniaUiDispatcher.Instance);
        try
        {
            var (sftp, _) = await pane.SftpFolderAsync();
            var here = pane.LocalFolder("here");
            // Too slow to finish in the grace period a shutdown gives running transfers.
            var bytes = new byte[1536 * 1024];
            Random.Shared.NextBytes(bytes);
            await using (var provider = await pane.Factory.ConnectAsync(sftp))
            {
                await provider.Provider.UploadAsync(new MemoryStream(bytes), Pane.Below(sftp, "film.bin"));
            }

            await pane.FileList.ShowAsync(sftp);
            // This throttles the transfer; the download must not finish before the shutdown cuts
            // it off.
            pane.Bandwidth.Set(null, 64 * 1024);
            pane.Prompts.Folders.Enqueue(Path.Combine(here, "film.bin"));
            await pane.FileList.DownloadAsync(Assert.Single(pane.FileList.Items));
            // Waiting for the first bytes makes sure the shutdown interrupts a download that has
            // started, not one still queued.
            await Until(() => pane.Transfers.GetStatuses().Single().BytesTransferred > 0);
            // The data folder is kept before disposal, because the pane variable is replaced and
            // the finally block disposes whichever pane is current.
            var data = pane.Data;
            await pane.DisposeAsync();
            var owner = new Window();
            owner.Show();
            // Reopen restarts the same data folder with new services, and ClickingResume answers
            // the startup question through the real dialog over owner.
            pane = Pane.Reopen(data, new ClickingResume(owner));

            Assert.Equal(InterruptedTransfersOutcome.Resumed, await pane.Service<InterruptedTransfersAtStartup>().AskAndApplyAsync());
            await Until(() => File.Exists(Path.Combine(here, "film.bin")));

            // Comparing every byte shows that the resumed download produced the whole random file
            // unchanged.
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(here, "film.bin")));
            owner.Close();
        }
        finally
        {
            await pane.DisposeAsync();
            pane.Data.Dispose();
        }
    }

    [AvaloniaFact]
    public async Task A_folder_delete_redraws_the_drawer_once_and_behind_input()
    {
        var pane = Pane.Open(AvaloniaUiDispatcher.Instance);
        try
        {
            var (sftp, _) = await pane.SftpFolderAsync();
            await using (var provider = await pane.Factory.ConnectAsync(sftp))
            {
                // Twenty one-byte files under many/ make the listing show a single folder row,
                // whose delete yields many per-file reports.
                for (var index = 0; index < 20; index++)
                {
                    await provider.Provider.UploadAsync(new MemoryStream([1]), Pane.Below(sftp, $"many/{index}.txt"));
                }
            }

            await pane.FileList.ShowAsync(sftp);
            // Confirm defaults to true, so the folder-delete confirmation is answered yes.
            await pane.FileList.DeleteAsync(Assert.Single(pane.FileList.Items));
            // The interface thread is held while the deletes run, so their reports pile up for it.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            // The loop stops after 30 seconds even if some deletes are still unfinished, and the
            // assertions then run on what has arrived.
            while (!pane.Transfers.GetStatuses().All(status => status.IsFinished) && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(20);
            }

            var before = pane.Drawer.RefreshCount;
            var redrawsAheadOfInput = -1;
            // The probe is posted at Input priority; any drawer redraw queued above input would
            // run first and leave a nonzero difference.
            Dispatcher.UIThread.Post(() => redrawsAheadOfInput = pane.Drawer.RefreshCount - before, DispatcherPriority.Input);
            Dispatcher.UIThread.RunJobs();

            Assert.Equal(0, redrawsAheadOfInput);
            // Once every job has run, the piled-up reports must have produced exactly one redraw.
            Assert.Equal(before + 1, pane.Drawer.RefreshCount);
        }
        finally
        {
            await pane.DisposeAsync();
            pane.Data.Dispose();
        }
    }

    /// <summary>Shows the program's own dialog over <paramref name="owner"/> and presses its Resume button.</summary>
    private sealed class ClickingResume(Window owner) : InterruptedTransferPrompts
    {
        /// <summary>
        /// The dialog is shown over owner, the dispatcher is pumped, the listed names are checked
        /// to be film.bin alone, and Resume is pressed; the result is the decision the dialog
        /// returns.
        /// </summary>
        public override async Task<InterruptedTransfersDecision> AskWhetherToResumeAsync(InterruptedTransfers interrupted, CancellationToken cancellationToken = default)
        {
            var dialog = InterruptedTransfersDialog.For(interrupted);
            var answered = dialog.ShowDialog<InterruptedTransfersDecision>(owner);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("film.bin", Assert.Single(InterruptedTransfersDialog.NamesFor(interrupted)));
            Click(dialog.FindControl<Button>("ResumeButton")!);
            return await answered;
        }
    }

    /// <summary>Clicks as assistive technology does, through the button's automation peer.</summary>
    internal static void Click(Button button)
    {
        // The failure message names the button by its Name, or by its content when it has no name.
        Assert.True(button.IsEffectivelyEnabled, $"{button.Name ?? button.Content?.ToString()} is not enabled");
        var peer = ControlAutomationPeer.CreatePeerForElement(button);
        // Invoking through IInvokeProvider presses the button as a screen reader would, instead of
        // raising Click directly.
        var invoke = peer.GetProvider<IInvokeProvider>();
        Assert.NotNull(invoke);
        invoke.Invoke();
        // Pumping here lets the work the press posted to the interface thread run before the
        // caller checks anything.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The visible buttons of the drawer's first row.</summary>
    private static IEnumerable<Button> ButtonsOfRow(TransferQueueDrawer view)
    {
        var rows = view.FindControl<ListBox>("QueueRows")!;
        // IsAssignableFrom fails the test if the first row has no realized container yet.
        var row = Assert.IsAssignableFrom<Control>(rows.ContainerFromIndex(0));
        // Only visible buttons are returned, so buttons a row hides in its current state are not
        // matched.
        return row.GetVisualDescendants().OfType<Button>().Where(button => button.IsEffectivelyVisible);
    }

    internal static async Task Until(Func<bool> condition)
    {
        // Polls at most 500 times at 20 ms, about 10 seconds, and pumps the dispatcher each round
        // so posted work can change the condition.
        for (var wait = 0; wait < 500 && !condition(); wait++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }

        Dispatcher.UIThread.RunJobs();
        // A final pump and assertion make a timeout fail the test, instead of letting it go on
        // quietly.
        Assert.True(condition());
    }
}
