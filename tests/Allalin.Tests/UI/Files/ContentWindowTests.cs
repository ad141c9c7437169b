/*
 * Puts the file pane's ContentView in a real window over an SFTP folder and a local folder, and
 * drives it by clicking its buttons. The New folder button must create a folder on disk, and four
 * slow toolbar uploads keep a later delete queued so the Stop button on its queued-edit row can be
 * tested. Pane, Until and Click come from DrawerWindowTests through the static using. The pane and
 * its data folder are disposed in finally, whether or not the asserts pass.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;
using Xunit;
using static Allalin.Tests.UI.Files.DrawerWindowTests;

namespace Allalin.Tests.UI.Files;

/// <summary>The file pane in a window: its toolbar and its queued-edit row reach the pane's commands.</summary>
[Collection(DataCollection.Name)]
public sealed class ContentWindowTests
{
    /// <summary>
    /// Bandwidth limit of 64 × 1024 = 65,536, set before the uploads so the 1 MiB fillers stay
    /// active while the delete is queued.
    /// </summary>
    private const long Slow = 64 * 1024;

    [AvaloniaFact]
    public async Task A_folder_is_made_from_the_toolbar_and_a_queued_delete_is_stopped_from_its_row()
    {
        var pane = Pane.Open(AvaloniaUiDispatcher.Instance);
        try
        {
            var (sftp, disk) = await pane.SftpFolderAsync();
            var here = pane.LocalFolder("here");
            await pane.PutAsync(sftp, "keep/a.txt", "a");
            await pane.PutAsync(sftp, "keep/b.txt", "b");
            await pane.FileList.ShowAsync(sftp);
            var view = new ContentView { DataContext = pane.Content };
            var window = new Window { Content = view, Width = 1000, Height = 600 };
            window.Show();
            var rows = view.FindControl<ListBox>("FileRows")!;
            // Waits until the list has realized its first row, so the view is bound before any
            // button is clicked.
            await Until(() => rows.ContainerFromIndex(0) is not null);

            // The answer to the folder-name prompt is queued before the click that asks for it.
            pane.Prompts.Texts.Enqueue("Reports");
            Click(Button(view, ContentViewModel.NewFolderText));
            await Until(() => Directory.Exists(Path.Combine(disk, "Reports")) && pane.FileList.Items.Any(item => item.Name == "Reports"));

            // Four slow uploads from the toolbar take every worker, so the delete below waits its turn.
            pane.Bandwidth.Set(Slow, null);
            var fillers = Enumerable.Range(1, 4).Select(index => Path.Combine(here, $"f{index}.bin")).ToArray();
            foreach (var filler in fillers)
            {
                File.WriteAllBytes(filler, new byte[1024 * 1024]);
            }

            // The upload picker will answer with the four filler files.
            pane.Prompts.Uploads.Enqueue(fillers);
            Click(Button(view, ContentViewModel.UploadFileText));
            await Until(() => pane.Drawer.Items.Count(row => row.IsActive) == 4);

            await pane.FileList.DeleteAsync(pane.FileList.Items.Single(item => item.Name == "keep"));
            await Until(() => pane.FileList.QueuedEdits.Count == 1);
            // Stop is pressed on the queued row before the uploads are cancelled, so when workers
            // free up the delete must not run.
            Click(Button(view, QueuedEditProgressViewModel.StopText));
            await pane.Drawer.CancelAllCommand.ExecuteAsync(null);
            await Until(() => pane.FileList.QueuedEdits.Count == 0);

            // Both files in keep are still on disk, so the stopped delete removed nothing.
            Assert.True(File.Exists(Path.Combine(disk, "keep", "a.txt")));
            Assert.True(File.Exists(Path.Combine(disk, "keep", "b.txt")));
            window.Close();
        }
        finally
        {
            await pane.DisposeAsync();
            pane.Data.Dispose();
        }
    }

    /// <summary>
    /// Matches button content exactly, skips buttons that are not effectively visible, and takes
    /// the first match.
    /// </summary>
    private static Button Button(Control view, string text) =>
        view.GetVisualDescendants().OfType<Button>().First(button => button.IsEffectivelyVisible && Equals(button.Content, text));
}
