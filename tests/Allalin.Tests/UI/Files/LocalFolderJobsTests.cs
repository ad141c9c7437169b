/*
 * Runs the file pane's jobs on a folder of this computer, opened as the local side of an SFTP
 * Connection, and checks both the disk and the pane's rows. Before each test, InitializeAsync
 * builds a fresh pane and a folder holding notes.txt and a photos folder with two files;
 * DisposeAsync frees the pane and its data folder. Each answer a job asks for is queued on Prompts
 * before that job runs.
 */
using Allalin.Core;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Xunit;

namespace Allalin.Tests.UI.Files;

/// <summary>The file pane's jobs on a folder of this computer: the local side of a Connection.</summary>
[Collection(DataCollection.Name)]
public sealed class LocalFolderJobsTests : IAsyncLifetime
{
    private Pane _pane = null!;
    private string _folder = null!;

    public async ValueTask InitializeAsync()
    {
        _pane = Pane.Open();
        _folder = _pane.LocalFolder("pane");
        File.WriteAllText(Path.Combine(_folder, "notes.txt"), "first line\nsecond line\n");
        Directory.CreateDirectory(Path.Combine(_folder, "photos"));
        File.WriteAllBytes(Path.Combine(_folder, "photos", "a.bin"), new byte[3000]);
        File.WriteAllBytes(Path.Combine(_folder, "photos", "b.bin"), new byte[2000]);
        // The SFTP Connection gives LocalSideOf a Connection to pair with _folder, and the pane
        // then lists _folder.
        var remote = await _pane.SftpAsync("/home/allalintest");
        await _pane.FileList.ShowAsync(Pane.LocalSideOf(remote, _folder));
    }

    public async ValueTask DisposeAsync()
    {
        await _pane.DisposeAsync();
        _pane.Data.Dispose();
    }

    /// <summary>
    /// Fails the test unless exactly one row has the name.
    /// </summary>
    private StorageItemViewModel Row(string name) => Assert.Single(_pane.FileList.Items, item => item.Name == name);

    [Fact]
    public void The_folder_of_this_computer_lists_its_files_and_folders()
    {
        // Order sorts the names, so the check does not depend on the order of the listing.
        Assert.Equal(["notes.txt", "photos"], _pane.FileList.Items.Select(item => item.Name).Order());
        Assert.True(Row("photos").IsFolder);
    }

    [Fact]
    public async Task A_new_folder_is_made_and_shown()
    {
        _pane.Prompts.Texts.Enqueue("Reports");

        await _pane.FileList.NewFolderCommand.ExecuteAsync(null);
        // SettleAsync waits for the pane's browse, so the new row is listed before it is looked
        // up.
        await _pane.SettleAsync();

        Assert.True(Directory.Exists(Path.Combine(_folder, "Reports")));
        Assert.True(Row("Reports").IsFolder);
    }

    [Fact]
    public async Task A_file_is_renamed_and_moved_into_a_folder()
    {
        _pane.Prompts.Texts.Enqueue("todo.txt");
        await _pane.FileList.RenameAsync(Row("notes.txt"));
        _pane.Prompts.Texts.Enqueue("photos");
        await _pane.FileList.MoveAsync(Row("todo.txt"));

        Assert.Equal("first line\nsecond line\n", File.ReadAllText(Path.Combine(_folder, "photos", "todo.txt")));
        Assert.Equal(["photos"], _pane.FileList.Items.Select(item => item.Name));
    }

    [Fact]
    public async Task A_folder_is_deleted_with_what_it_holds()
    {
        await _pane.FileList.DeleteAsync(Row("photos"));

        Assert.False(Directory.Exists(Path.Combine(_folder, "photos")));
        Assert.DoesNotContain(_pane.FileList.Items, item => item.Name == "photos");
    }

    [Fact]
    public async Task A_copied_file_is_pasted_beside_itself_under_a_copy_name()
    {
        await _pane.FileList.CopyAsync([Row("notes.txt")]);
        await _pane.FileList.PasteAsync();

        // Pasting into the folder the file came from keeps the original and writes the copy under
        // the name with " (copy)" before the extension.
        Assert.Equal("first line\nsecond line\n", File.ReadAllText(Path.Combine(_folder, "notes (copy).txt")));
    }

    [Fact]
    public async Task Properties_give_a_folder_its_size_and_a_text_file_its_preview()
    {
        await _pane.FileList.ShowPropertiesAsync(Row("photos"));
        // photos holds a.bin and b.bin and no subfolders.
        Assert.Equal("2 files, 0 folders", _pane.FileList.Properties?.Value(StorageItemProperties.ContainsLabel));

        await _pane.FileList.ShowPropertiesAsync(Row("notes.txt"));
        var preview = Assert.IsType<TextPreviewViewModel>(_pane.FileList.DocumentPreview);
        // The file ends with a newline, yet the preview lists only the two lines of text.
        Assert.Equal(["first line", "second line"], preview.Lines.Select(line => line.Text));
    }
}
