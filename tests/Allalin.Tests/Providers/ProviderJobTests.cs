/*
 * Defines the provider-independent job tests that every concrete suite inherits, and MemoryJournal
 * for session uploads. xUnit builds a new instance for each test. It calls InitializeAsync first,
 * which connects through the subclass's ConnectAsync and names a folder from a fresh GUID, and
 * calls DisposeAsync afterwards to dispose the provider. The helpers wrap upload, download and
 * listing with UTF-8 text and the test's cancellation token. That lets each fact read as a short
 * script against Provider and Folder.
 */
using System.Text;
using Allalin.Core;
using Allalin.Providers;
using Xunit;

namespace Allalin.Tests.Providers;

/// <summary>
/// The jobs every storage does, run against each provider on its local server: folders, uploads,
/// listings, ranged downloads, moves, deletes and details. Each test works in a folder of its own.
/// </summary>
public abstract class ProviderJobTests : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync; null! only quiets the nullable warning until then.
    /// </summary>
    protected ICloudProvider Provider { get; private set; } = null!;

    /// <summary>A folder no other test uses.</summary>
    protected string Folder { get; private set; } = null!;

    /// <summary>
    /// The current test's cancellation token, passed to every provider call.
    /// </summary>
    protected static CancellationToken Token => TestContext.Current.CancellationToken;

    protected abstract Task<ICloudProvider> ConnectAsync();

    /// <summary>Where a test's own folder goes; the server's test account's home unless a provider says otherwise.</summary>
    protected virtual string FolderFor(string name) => name;

    public async ValueTask InitializeAsync()
    {
        Provider = await ConnectAsync();
        // The name is "t" plus the first 10 hex digits of a GUID, for example t3f2a9c41d0. It is
        // unique per test, short, and starts with a letter.
        Folder = FolderFor("t" + Guid.NewGuid().ToString("N")[..10]);
    }

    public async ValueTask DisposeAsync()
    {
        GC.SuppressFinalize(this);
        await Provider.DisposeAsync();
    }

    /// <summary>
    /// Each call makes a new connection id. The empty default root is what ServerProviderJobTests
    /// passes to mean the account's home.
    /// </summary>
    protected static ProviderCredentials Credentials(ProviderType type, IReadOnlyDictionary<string, string> values, string root = "") =>
        ProviderCredentials.Create(Guid.NewGuid(), type, root, values);

    /// <summary>
    /// The result is returned unchecked, so a test can assert on it or ignore it.
    /// </summary>
    protected async Task<TransferResult> UploadTextAsync(string path, string text) =>
        await Provider.UploadAsync(new MemoryStream(Encoding.UTF8.GetBytes(text)), path, cancellationToken: Token);

    protected async Task<string> DownloadTextAsync(string path, long offset = 0)
    {
        var into = new MemoryStream();
        // A nonzero offset asks the provider for the bytes from that position on. A failed
        // download fails the test here with the provider's message.
        var result = await Provider.DownloadAsync(path, into, offset, cancellationToken: Token);
        Assert.True(result.IsSuccess, result.ErrorMessage);
        return Encoding.UTF8.GetString(into.ToArray());
    }

    protected async Task<List<StorageItem>> ListAsync(string path)
    {
        var items = new List<StorageItem>();
        await foreach (var item in Provider.ListAsync(path, Token))
        {
            items.Add(item);
        }

        return items;
    }

    [Fact]
    public async Task A_file_uploaded_into_a_new_folder_is_listed_there()
    {
        Assert.Equal(FolderCreationOutcome.Created, (await Provider.CreateFolderAsync(Folder, Token)).Outcome);
        // Creating the same folder a second time must report AlreadyExists instead of failing.
        Assert.Equal(FolderCreationOutcome.AlreadyExists, (await Provider.CreateFolderAsync(Folder, Token)).Outcome);

        var upload = await UploadTextAsync(Folder + "/notes.txt", "hello storage");

        Assert.True(upload.IsSuccess, upload.ErrorMessage);
        // "hello storage" is 13 UTF-8 bytes, and both the transfer count and the listed size must
        // show it. A missing size becomes -1, so the tuple comparison fails instead of throwing.
        Assert.Equal(13, upload.BytesTransferred);
        var listed = Assert.Single(await ListAsync(Folder));
        Assert.Equal(("notes.txt", StorageItemKind.File, 13L), (listed.Name, listed.Kind, listed.SizeInBytes ?? -1));
        // FolderFor("") lists the parent of the test folder, and the folder's last path segment
        // must appear there as a folder item.
        Assert.Contains(await ListAsync(FolderFor("")), item => item.Name == Folder.Split('/')[^1] && item.Kind == StorageItemKind.Folder);
    }

    [Fact]
    public async Task A_download_from_an_offset_brings_only_the_rest()
    {
        await UploadTextAsync(Folder + "/digits.txt", "0123456789");

        Assert.Equal("0123456789", await DownloadTextAsync(Folder + "/digits.txt"));
        // Offset 6 of "0123456789" skips "012345" and leaves "6789".
        Assert.Equal("6789", await DownloadTextAsync(Folder + "/digits.txt", 6));
    }

    [Fact]
    public async Task A_moved_file_is_only_at_its_new_path_and_a_deleted_one_is_gone()
    {
        await UploadTextAsync(Folder + "/before.txt", "moving");

        var moved = await Provider.MoveAsync(Folder + "/before.txt", Folder + "/after.txt", Token);
        Assert.True(moved.IsSuccess, moved.ErrorMessage);
        // After the move the folder holds exactly one name, so the file was moved, not copied.
        Assert.Equal(["after.txt"], (await ListAsync(Folder)).Select(item => item.Name));
        Assert.Equal("moving", await DownloadTextAsync(Folder + "/after.txt"));

        var deleted = await Provider.DeleteAsync(Folder + "/after.txt", Token);
        Assert.True(deleted.IsSuccess, deleted.ErrorMessage);
        Assert.DoesNotContain(await ListAsync(Folder), item => item.Name == "after.txt");
    }

    [Fact]
    public async Task Details_give_a_file_its_size_and_a_missing_path_is_not_found()
    {
        await UploadTextAsync(Folder + "/sized.txt", "twelve bytes");

        var metadata = await Provider.GetMetadataAsync(Folder + "/sized.txt", Token);

        // "twelve bytes" is 12 UTF-8 bytes, and a missing size becomes -1 as above.
        Assert.Equal((StorageItemKind.File, 12L, "sized.txt"), (metadata.Kind, metadata.SizeInBytes ?? -1, metadata.Name));
        // A missing path must surface as FileNotFoundException, whatever the provider's own error
        // looks like.
        await Assert.ThrowsAsync<FileNotFoundException>(() => Provider.GetMetadataAsync(Folder + "/missing.txt", Token));
    }
}

/// <summary>A journal held in memory, as the transfer engine's store would hold it for one transfer.</summary>
internal sealed class MemoryJournal : IUploadSessionJournal
{
    public string? State { get; set; }

    /// <summary>
    /// Saved keeps every state in the order it was saved, while State holds only the last one and
    /// ClearAsync resets it to null.
    /// </summary>
    public List<string> Saved { get; } = [];

    public Task<string?> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(State);

    public Task SaveAsync(string state, CancellationToken cancellationToken = default)
    {
        State = state;
        Saved.Add(state);
        return Task.CompletedTask;
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        State = null;
        return Task.CompletedTask;
    }
}
