/*
 * Runs the rest of the file pane's jobs against the local test servers: an SFTP folder whose disk
 * path the test can read, moto S3 buckets, and Azure through ConnectionOfAsync. Before each test,
 * InitializeAsync makes a fresh pane, a new SFTP folder and a local folder; S3 tests make buckets
 * of their own. Each job that queues transfers is followed by DrainAsync, so transfers, copy
 * chains and row read-backs have finished before the disk or the server is checked.
 */
using Allalin.Core;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Xunit;

namespace Allalin.Tests.UI.Files;

/// <summary>
/// The rest of the pane's jobs on the local servers: search and sort, files dropped from this computer, rows
/// dragged out to it, a path copied, a cut pasted into another folder, a copy made on the server itself, and a
/// new folder of a bucket or container deleted.
/// </summary>
[Collection(DataCollection.Name)]
public sealed class MoreFileJobsTests : IAsyncLifetime
{
    private Pane _pane = null!;
    private ActiveConnection _sftp = null!;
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

    [Fact]
    public async Task The_list_is_searched_and_sorted()
    {
        await _pane.PutAsync(_sftp, "b-report.txt", "bb");
        // The contents are 2, 4 and 1 bytes long, so sorting by size descending gives a-report,
        // b-report, photo.
        await _pane.PutAsync(_sftp, "a-report.txt", "aaaa");
        await _pane.PutAsync(_sftp, "photo.jpg", "p");
        await _pane.FileList.ShowAsync(_sftp);

        // The uppercase term still matches the lowercase names, so the search ignores case.
        _pane.FileList.SearchTerm = "REPORT";
        Assert.Equal(["a-report.txt", "b-report.txt"], _pane.FileList.VisibleItems.Select(item => item.Name).Order());

        _pane.FileList.SearchTerm = null;
        _pane.FileList.Sorting.SortBy(FileListSortColumn.Size, FileListSortDirection.Descending);
        Assert.Equal(["a-report.txt", "b-report.txt", "photo.jpg"], _pane.FileList.VisibleItems.Select(item => item.Name));
    }

    [Fact]
    public async Task Files_dropped_from_this_computer_are_uploaded_into_the_folder_they_land_on()
    {
        // An empty marker file makes inbox exist on the server, so it shows as a folder row to
        // drop onto.
        await _pane.PutAsync(_sftp, "inbox/.keep", string.Empty);
        await _pane.FileList.ShowAsync(_sftp);
        File.WriteAllText(Path.Combine(_here, "dropped.txt"), "dropped");

        // The target is the inbox row's path, not the folder the pane shows, so the file must land
        // one level down.
        await _pane.FileList.DropLocalItemsAsync([Path.Combine(_here, "dropped.txt")], Row("inbox").Path);
        await _pane.DrainAsync();

        Assert.Equal("dropped", File.ReadAllText(Path.Combine(_disk, "inbox", "dropped.txt")));
    }

    [Fact]
    public async Task Rows_dragged_out_are_saved_on_this_computer()
    {
        await _pane.PutAsync(_sftp, "one.txt", "1");
        await _pane.PutAsync(_sftp, "two.txt", "2");
        await _pane.FileList.ShowAsync(_sftp);
        // One folder answer serves both rows dragged out together.
        _pane.Prompts.Folders.Enqueue(_here);

        await _pane.FileList.DragOutAsync([Row("one.txt"), Row("two.txt")]);
        await _pane.DrainAsync();

        Assert.Equal("1", File.ReadAllText(Path.Combine(_here, "one.txt")));
        Assert.Equal("2", File.ReadAllText(Path.Combine(_here, "two.txt")));
    }

    [Fact]
    public async Task A_folder_named_dot_dot_is_not_downloaded_beside_the_chosen_folder()
    {
        var s3 = await _pane.S3Async(versioned: false);
        // The key "../up.txt" makes the bucket list a folder named "..".
        await _pane.PutAsync(s3, "../up.txt", "up");
        await _pane.FileList.ShowAsync(s3);
        _pane.Prompts.Folders.Enqueue(_here);

        await _pane.FileList.DragOutAsync([Row("..")]);
        await _pane.DrainAsync();

        // Nothing may be written into the parent of _here, and the pane must report the refused
        // item.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(_here)!, "up.txt")));
        Assert.NotNull(_pane.FileList.ActionFailureMessage);
    }

    [Fact]
    public async Task A_cut_folder_is_pasted_into_another_folder_of_the_bucket_and_a_file_copied_on_the_server()
    {
        // Without versions, because the cut empties drafts, and the moto server would still list
        // an emptied folder of a versioned bucket.
        var s3 = await _pane.S3Async(versioned: false);
        await _pane.PutAsync(s3, "drafts/a.txt", "a");
        await _pane.PutAsync(s3, "drafts/b.txt", "b");
        await _pane.PutAsync(s3, "archive/.keep", string.Empty);
        await _pane.PutAsync(s3, "notes.txt", "notes");
        await _pane.FileList.ShowAsync(s3);

        await _pane.FileList.CutAsync([Row("drafts")]);
        await _pane.FileList.OpenAsync(Row("archive"));
        await _pane.SettleAsync();
        // Pasting inside archive moves the cut drafts folder there as archive/drafts.
        await _pane.FileList.PasteAsync();
        await _pane.DrainAsync();
        await _pane.FileList.GoUpAsync();
        await _pane.SettleAsync();
        await _pane.FileList.CopyAsync([Row("notes.txt")]);
        // Back at the root, notes.txt is copied and pasted beside itself on the server.
        await _pane.FileList.PasteAsync();
        await _pane.DrainAsync();

        Assert.Equal("a", await _pane.GetAsync(s3, "archive/drafts/a.txt"));
        Assert.Equal("b", await _pane.GetAsync(s3, "archive/drafts/b.txt"));
        Assert.Equal("notes", await _pane.GetAsync(s3, "notes (copy).txt"));
        // A forced refresh lists the bucket again, so drafts being absent shows that the cut
        // removed the source objects too.
        await _pane.FileList.ShowAsync(s3, forceRefresh: true);
        Assert.DoesNotContain(_pane.FileList.Items, item => item.Name == "drafts");
    }

    [Theory]
    [InlineData(ProviderType.AmazonS3)]
    [InlineData(ProviderType.AzureBlob)]
    public async Task A_new_folder_of_a_bucket_that_is_deleted_stays_gone_after_a_refresh(ProviderType kind)
    {
        // The theory runs once with an S3 bucket and once with an Azure container.
        var bucket = await _pane.ConnectionOfAsync(kind);
        await _pane.FileList.ShowAsync(bucket);
        _pane.Prompts.Texts.Enqueue("made");
        await _pane.FileList.NewFolderCommand.ExecuteAsync(null);
        await _pane.SettleAsync();

        await _pane.FileList.DeleteAsync(Row("made"));
        await _pane.DrainAsync();

        // The refresh lists the store afresh, where a folder's marker left behind shows as the folder.
        await _pane.FileList.ShowAsync(bucket, forceRefresh: true);
        Assert.DoesNotContain(_pane.FileList.Items, item => item.Name == "made");
    }

    [Fact]
    public async Task A_path_is_copied_to_the_system_clipboard()
    {
        await _pane.PutAsync(_sftp, "where.txt", "w");
        await _pane.FileList.ShowAsync(_sftp);

        await _pane.FileList.CopyPathAsync(Row("where.txt"));

        // The copied path is the Connection's root joined to the name without a leading slash, as
        // Below writes it.
        Assert.Equal(Pane.Below(_sftp, "where.txt"), _pane.Clipboard.Text);
    }
}
