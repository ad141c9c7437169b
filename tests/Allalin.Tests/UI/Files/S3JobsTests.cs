/*
 * Tests S3-only jobs on a versioned bucket of the local S3 server: share links, restoring an
 * earlier version, and copying a folder into the bucket from an SFTP folder. Each test puts
 * objects through Pane, drives the file list, and reads the result back from the bucket or from
 * what Pane's prompts recorded.
 */
using System.Net.Http;
using Allalin.Core;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Xunit;

namespace Allalin.Tests.UI.Files;

/// <summary>The jobs only an object storage offers, on a versioned bucket of the local S3 server.</summary>
[Collection(DataCollection.Name)]
public sealed class S3JobsTests : IAsyncLifetime
{
    private Pane _pane = null!;
    private ActiveConnection _s3 = null!;

    public async ValueTask InitializeAsync()
    {
        _pane = Pane.Open();
        _s3 = await _pane.S3Async();
    }

    public async ValueTask DisposeAsync()
    {
        await _pane.DisposeAsync();
        _pane.Data.Dispose();
    }

    private StorageItemViewModel Row(string name) => Assert.Single(_pane.FileList.Items, item => item.Name == name);

    [Fact]
    public async Task A_share_link_hands_the_file_to_anyone_who_has_it()
    {
        await _pane.PutAsync(_s3, "shared.txt", "for everyone");
        await _pane.FileList.ShowAsync(_s3);

        // The link produced is caught by the test prompts as SharedLink.
        await _pane.FileList.ShareLinkAsync(Row("shared.txt"));

        var link = _pane.Prompts.SharedLink;
        Assert.NotNull(link);
        // A new HttpClient carries no credentials, so getting the content back shows the link
        // alone grants access.
        using var http = new HttpClient();
        Assert.Equal("for everyone", await http.GetStringAsync(link, TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task An_earlier_version_is_restored()
    {
        // Two puts of the same key make two versions in the versioned bucket.
        await _pane.PutAsync(_s3, "draft.txt", "first");
        await _pane.PutAsync(_s3, "draft.txt", "second");
        await _pane.FileList.ShowAsync(_s3);

        await _pane.FileList.ShowVersionsAsync(Row("draft.txt"));
        // Drained before the checks, which read the restored content from the bucket.
        await _pane.DrainAsync();

        var versions = _pane.Prompts.Versions;
        Assert.NotNull(versions);
        Assert.Null(versions.FailureMessage);
        // Two listed versions match the two puts, and "first" being the content again shows the
        // older one was restored.
        Assert.Equal(2, _pane.Prompts.VersionsListed);
        Assert.True(versions.HasRestored);
        Assert.Equal("first", await _pane.GetAsync(_s3, "draft.txt"));
    }

    [Fact]
    public async Task A_folder_is_copied_from_an_sftp_server_into_the_bucket()
    {
        var sftp = await _pane.SftpFolderAsync();
        await _pane.PutAsync(sftp.Connection, "pack/one.txt", "1");
        await _pane.PutAsync(sftp.Connection, "pack/sub/two.txt", "2");
        await _pane.FileList.ShowAsync(sftp.Connection);
        // The payload is taken while the SFTP folder is shown and dropped after switching to the
        // bucket.
        var payload = _pane.FileList.DragPayloadFor([Row("pack")]);

        await _pane.FileList.ShowAsync(_s3);
        await _pane.FileList.DropStorageItemsAsync(payload);
        await _pane.DrainAsync();

        Assert.Equal("1", await _pane.GetAsync(_s3, "pack/one.txt"));
        Assert.Equal("2", await _pane.GetAsync(_s3, "pack/sub/two.txt"));
        // The bucket holds only keys under "pack/", yet the listing shows "pack" as a folder.
        Assert.Contains(_pane.FileList.Items, item => item.Name == "pack" && item.IsFolder);
    }
}
