/*
 * Tests the file pane's everyday jobs on a local SFTP folder: browsing, uploading and downloading
 * files and whole folders, deleting, renaming, and copying between two connections. Transfers and
 * deletes are queued, so those tests call DrainAsync before checking the server's disk (_disk) or
 * the local folder (_here); browsing and renaming call SettleAsync instead. Names sorts the listed
 * names, so checks do not depend on listing order.
 */
using Allalin.Core;
using Allalin.Data;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Xunit;

namespace Allalin.Tests.UI.Files;

/// <summary>
/// The file pane's jobs on an SFTP Connection to the local test server, the transfers going through the
/// queue as the program joins them.
/// </summary>
[Collection(DataCollection.Name)]
public sealed class SftpJobsTests : IAsyncLifetime
{
    private Pane _pane = null!;
    private ActiveConnection _sftp = null!;
    /// <summary>
    /// The server folder's path on local disk, read directly to check what uploads and edits left
    /// there.
    /// </summary>
    private string _disk = null!;
    private string _here = null!;

    public async ValueTask InitializeAsync()
    {
        _pane = Pane.Open();
        (_sftp, _disk) = await _pane.SftpFolderAsync();
        _here = _pane.LocalFolder("here");
    }

    public async ValueTask DisposeAsync()
    {
        await _pane.DisposeAsync();
        _pane.Data.Dispose();
    }

    private StorageItemViewModel Row(string name) => Assert.Single(_pane.FileList.Items, item => item.Name == name);

    private string[] Names() => [.. _pane.FileList.Items.Select(item => item.Name).Order()];

    [Fact]
    public async Task Folders_are_opened_and_left_again()
    {
        // Putting a file under "docs" also makes the folder the test opens.
        await _pane.PutAsync(_sftp, "/docs/a.txt", "a");
        await _pane.PutAsync(_sftp, "/top.txt", "t");

        await _pane.FileList.ShowAsync(_sftp);
        Assert.Equal(["docs", "top.txt"], Names());

        await _pane.FileList.OpenAsync(Row("docs"));
        // Settled before reading Names, so the listing of "docs" is in place.
        await _pane.SettleAsync();
        Assert.Equal(["a.txt"], Names());

        await _pane.FileList.GoUpAsync();
        await _pane.SettleAsync();
        Assert.Equal(["docs", "top.txt"], Names());
    }

    [Fact]
    public async Task Files_are_uploaded_through_the_queue()
    {
        await _pane.FileList.ShowAsync(_sftp);
        var file = Path.Combine(_here, "report.txt");
        File.WriteAllText(file, "quarterly");
        // The file picker's answer is queued before the Upload command asks for it.
        _pane.Prompts.Uploads.Enqueue([file]);

        await _pane.FileList.UploadCommand.ExecuteAsync(null);
        await _pane.DrainAsync();

        Assert.Equal("quarterly", File.ReadAllText(Path.Combine(_disk, "report.txt")));
        // The upload shows as a completed drawer row and in the listing, with no further ShowAsync
        // call.
        Assert.Contains(_pane.Drawer.Items, row => row.DisplayName == "report.txt" && row.IsCompleted);
        Assert.Equal(["report.txt"], Names());
    }

    [Fact]
    public async Task A_folder_is_uploaded_with_what_it_holds()
    {
        await _pane.FileList.ShowAsync(_sftp);
        var folder = Directory.CreateDirectory(Path.Combine(_here, "album")).FullName;
        File.WriteAllText(Path.Combine(folder, "one.txt"), "1");
        Directory.CreateDirectory(Path.Combine(folder, "inner"));
        File.WriteAllText(Path.Combine(folder, "inner", "two.txt"), "2");
        // The folder picker answer is the local folder itself, uploaded under its own name.
        _pane.Prompts.Folders.Enqueue(folder);

        await _pane.FileList.UploadFolderCommand.ExecuteAsync(null);
        await _pane.DrainAsync();

        Assert.Equal("1", File.ReadAllText(Path.Combine(_disk, "album", "one.txt")));
        Assert.Equal("2", File.ReadAllText(Path.Combine(_disk, "album", "inner", "two.txt")));
        // Contains, not an exact match.
        Assert.Contains("album", Names());
    }

    [Fact]
    public async Task A_file_and_a_folder_are_downloaded_through_the_queue()
    {
        await _pane.PutAsync(_sftp, "/paper.txt", "words");
        await _pane.PutAsync(_sftp, "/set/x.txt", "x");
        await _pane.PutAsync(_sftp, "/set/deeper/y.txt", "y");
        await _pane.FileList.ShowAsync(_sftp);

        // A file download is answered with the full target file path.
        _pane.Prompts.Folders.Enqueue(Path.Combine(_here, "paper.txt"));
        await _pane.FileList.DownloadAsync(Row("paper.txt"));
        // A folder download is answered with the parent folder, and the folder arrives beneath it
        // under its own name "set".
        _pane.Prompts.Folders.Enqueue(_here);
        await _pane.FileList.DownloadAsync(Row("set"));
        await _pane.DrainAsync();

        Assert.Equal("words", File.ReadAllText(Path.Combine(_here, "paper.txt")));
        Assert.Equal("x", File.ReadAllText(Path.Combine(_here, "set", "x.txt")));
        Assert.Equal("y", File.ReadAllText(Path.Combine(_here, "set", "deeper", "y.txt")));
    }

    [Fact]
    public async Task A_folder_is_deleted_through_the_queue_and_renamed_on_the_server()
    {
        await _pane.PutAsync(_sftp, "/old/a.txt", "a");
        await _pane.PutAsync(_sftp, "/gone/b.txt", "b");
        await _pane.PutAsync(_sftp, "/gone/c/d.txt", "d");
        await _pane.FileList.ShowAsync(_sftp);

        // The delete is queued, so it is drained before the rename.
        await _pane.FileList.DeleteAsync(Row("gone"));
        await _pane.DrainAsync();
        // The rename prompt's answer is queued before RenameAsync asks for it.
        _pane.Prompts.Texts.Enqueue("new");
        await _pane.FileList.RenameAsync(Row("old"));
        await _pane.SettleAsync();

        Assert.False(Directory.Exists(Path.Combine(_disk, "gone")));
        Assert.Equal("a", File.ReadAllText(Path.Combine(_disk, "new", "a.txt")));
        // Only "new" is left: "gone" deleted, "old" renamed.
        Assert.Equal(["new"], Names());
    }

    [Fact]
    public async Task A_file_is_copied_from_one_connection_to_another()
    {
        // A second SFTP folder gives a separate connection with its own disk folder.
        var other = await _pane.SftpFolderAsync();
        await _pane.PutAsync(_sftp, "/carry.txt", "cargo");
        await _pane.FileList.ShowAsync(_sftp);
        var payload = _pane.FileList.DragPayloadFor([Row("carry.txt")]);

        await _pane.FileList.ShowAsync(other.Connection);
        await _pane.FileList.DropStorageItemsAsync(payload);
        await _pane.DrainAsync();

        Assert.Equal("cargo", File.ReadAllText(Path.Combine(other.Disk, "carry.txt")));
        // The source file is still there, so the drop copied rather than moved.
        Assert.Equal("cargo", File.ReadAllText(Path.Combine(_disk, "carry.txt")));
        // The copy left no entries in the transfer staging directory.
        Assert.Empty(Directory.EnumerateFileSystemEntries(AppDataPaths.GetTransferStagingDirectory()));
    }
}
