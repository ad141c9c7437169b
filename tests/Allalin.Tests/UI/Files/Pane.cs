using Allalin.Core;
using Allalin.Data;
using Allalin.Providers;
using Allalin.Security;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Allalin.Tests.UI.Files;

/// <summary>
/// A file pane and the transfer drawer as the program has them: the services AppServices joins on a temporary data
/// folder with the encrypted-file vault, the drawer the main window's view model holds, and a pane made the way the
/// window makes one for each tab. Only the person is stood in for: the pane's questions are answered and the system
/// clipboard is a note.
/// </summary>
internal sealed class Pane : IAsyncDisposable
{
    public const string SftpHost = "127.0.0.1";
    public const int SftpPort = 2222;

    private Pane(DataFolder data, IUiDispatcher? dispatcher, InterruptedTransferPrompts? interrupted)
    {
        Data = data;
        Environment.SetEnvironmentVariable(CredentialVaultProbe.StoreOverrideVariable, CredentialVaultProbe.EncryptedFileStoreValue);
        var services = AppServices.AddAllalinServices(new ServiceCollection())
            // One interface thread for the pane and the drawer, as in the window.
            .AddSingleton<IUiDispatcher>(dispatcher ?? new InlineDispatcher())
            .AddSingleton<FileActionPrompts>(Prompts)
            .AddSingleton<SystemClipboard>(Clipboard);
        if (interrupted is not null)
        {
            services.AddSingleton(interrupted);
        }

        Services = services.BuildServiceProvider();
        Shell = Service<MainViewModel>();
        Content = Service<Func<ContentViewModel>>()();
    }

    public DataFolder Data { get; }
    public ServiceProvider Services { get; }
    public MainViewModel Shell { get; }
    public ContentViewModel Content { get; }
    public FileListViewModel FileList => Content.FileList;
    public TransferQueueViewModel Drawer => Shell.TransferQueue;
    public AnsweringFilePrompts Prompts { get; } = new();
    public RecordingClipboard Clipboard { get; } = new();
    public SharedConnectionProviderFactory Factory => Service<SharedConnectionProviderFactory>();
    public TransferBandwidth Bandwidth => Service<TransferBandwidth>();
    public StoredTransferBandwidth StoredBandwidth => Service<StoredTransferBandwidth>();
    public TransferEngine Engine => Service<TransferEngine>();
    public TransferQueueController Transfers => Service<TransferQueueController>();
    public CrossConnectionTransfers Copies => Service<CrossConnectionTransfers>();

    public T Service<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Waits for the pane's own background work: browses, row read-backs, removals and follow-ups.</summary>
    public async Task SettleAsync()
    {
        for (var round = 0; round < 3; round++)
        {
            await FileList.BrowsesInFlight;
            await FileList.RowUpdatesInFlight;
            await FileList.RemovalsInFlight;
            await FileList.EditFollowUpsInFlight;
            await FileList.FolderDetailsInFlight;
        }
    }

    /// <summary>
    /// Waits until every transfer in the queue has finished, one way or another, and what follows a finished one has
    /// run: the second leg of a copy across Connections, its staging clean-up, and the pane's read-back of the rows.
    /// A quiet queue must stay quiet for a moment, since a finished leg queues its follower from its own event.
    /// </summary>
    public async Task<IReadOnlyList<TransferStatus>> DrainAsync(TimeSpan? limit = null)
    {
        var deadline = DateTime.UtcNow + (limit ?? TimeSpan.FromSeconds(60));
        var quietSince = (DateTime?)null;
        while (true)
        {
            await Copies.ChainsInFlight;
            var statuses = Transfers.GetStatuses();
            var quiet = Copies.PendingCount == 0 && statuses.All(status => status.IsFinished && !status.IsWaitingToBeRetried);
            if (!quiet)
            {
                quietSince = null;
            }
            else if (quietSince is null)
            {
                quietSince = DateTime.UtcNow;
            }
            else if (DateTime.UtcNow - quietSince > TimeSpan.FromMilliseconds(150))
            {
                await SettleAsync();
                await Copies.ChainsInFlight;
                return statuses;
            }

            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("The queue did not finish: " + string.Join(", ", statuses.Select(status => $"{status.SourcePath} {status.RuntimeState}")));
            }

            await Task.Delay(25);
        }
    }

    /// <summary>Waits until <paramref name="condition"/> holds, or fails the test after <paramref name="limit"/>.</summary>
    public static async Task UntilAsync(Func<bool> condition, string what, TimeSpan? limit = null)
    {
        var deadline = DateTime.UtcNow + (limit ?? TimeSpan.FromSeconds(30));
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("Waited in vain for " + what);
            }

            await Task.Delay(20);
        }
    }

    /// <summary>The drawer's row of the transfer whose file is named <paramref name="name"/>.</summary>
    public TransferQueueItemViewModel Row(string name) => Drawer.Items.Single(row => row.DisplayName == name);

    /// <summary>A pane on a fresh data folder.</summary>
    /// <remarks>A pane shown in a window takes the window's dispatcher, so rows change on its thread.</remarks>
    public static Pane Open(IUiDispatcher? dispatcher = null) => new(new DataFolder(), dispatcher, null);

    /// <summary>
    /// The same data folder as the program finds it at its next start: new services and pane, the question about
    /// interrupted transfers answered by <paramref name="interrupted"/>.
    /// </summary>
    public static Pane Reopen(DataFolder data, InterruptedTransferPrompts? interrupted = null)
    {
        data.Restart();
        return new Pane(data, null, interrupted);
    }

    /// <summary>A Connection to the test sshd, its password in the vault, rooted in <paramref name="root"/> of the test account's home.</summary>
    public async Task<ActiveConnection> SftpAsync(string root)
    {
        var line = File.ReadAllText("/tmp/allalin-sshd/host_ed25519.pub").Split(' ');
        Service<KnownHostsFile>().Trust(SshHostKey.FromBase64(SftpHost, SftpPort, line[0], line[1]));
        return await AddAsync(Connection.Create(ProviderType.Sftp, "sftp", root), new()
        {
            ["Host"] = SftpHost, ["Port"] = SftpPort.ToString(), ["Username"] = "allalintest",
            ["AuthMethod"] = "Password", ["Password"] = "allalin-test-password",
        });
    }

    /// <summary>
    /// A Connection to a new folder of its own in the test account's home, and where that folder is on this
    /// computer's disk (the server runs here) so a test can look at what arrived. The root is given as the
    /// form's helper text asks, relative to the account's home: the pane keeps its paths without a leading
    /// slash, which the SFTP server reads from the home folder.
    /// </summary>
    public async Task<(ActiveConnection Connection, string Disk)> SftpFolderAsync()
    {
        var name = "c-" + Guid.NewGuid().ToString("N")[..10];
        var home = await SftpAsync(string.Empty);
        await using (var provider = await Factory.ConnectAsync(home))
        {
            var made = await provider.Provider.CreateFolderAsync(name);
            if (made.Outcome != FolderCreationOutcome.Created)
            {
                throw new InvalidOperationException("The test folder was not made: " + made.ErrorMessage);
            }
        }

        return (await SftpAsync(name), "/home/allalintest/" + name);
    }

    /// <summary>Puts <paramref name="text"/> at <paramref name="path"/> below <paramref name="connection"/>'s root, as another program would.</summary>
    public async Task PutAsync(ActiveConnection connection, string path, string text)
    {
        path = Below(connection, path);
        await using var provider = await Factory.ConnectAsync(connection);
        using var bytes = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text));
        var result = await provider.Provider.UploadAsync(bytes, path);
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException("Could not put " + path + ": " + result.ErrorMessage);
        }
    }

    /// <summary>What <paramref name="path"/> of <paramref name="connection"/> holds, read through its provider.</summary>
    public async Task<string> GetAsync(ActiveConnection connection, string path)
    {
        path = Below(connection, path);
        await using var provider = await Factory.ConnectAsync(connection);
        using var bytes = new MemoryStream();
        var result = await provider.Provider.DownloadAsync(path, bytes);
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException("Could not get " + path + ": " + result.ErrorMessage);
        }

        return System.Text.Encoding.UTF8.GetString(bytes.ToArray());
    }

    /// <summary>The bytes <paramref name="path"/> of <paramref name="connection"/> holds, read through its provider.</summary>
    public async Task<byte[]> GetBytesAsync(ActiveConnection connection, string path)
    {
        await using var provider = await Factory.ConnectAsync(connection);
        using var bytes = new MemoryStream();
        var result = await provider.Provider.DownloadAsync(Below(connection, path), bytes);
        if (!result.IsSuccess)
        {
            throw new InvalidOperationException("Could not get " + path + ": " + result.ErrorMessage);
        }

        return bytes.ToArray();
    }

    /// <summary><paramref name="path"/> below the root of <paramref name="connection"/>, as the pane writes paths.</summary>
    public static string Below(ActiveConnection connection, string path) =>
        string.Join('/', new[] { connection.RootPath.Trim('/'), path.Trim('/') }.Where(part => part.Length > 0));

    /// <summary>A Connection to a new bucket of the test moto server, versioned unless asked otherwise.</summary>
    /// <remarks>
    /// The moto server lists a folder whose objects were all deleted in a versioned bucket as still there (real S3
    /// does not), so a test that empties folders asks for a bucket without versions.
    /// </remarks>
    public async Task<ActiveConnection> S3Async(bool versioned = true)
    {
        Environment.SetEnvironmentVariable("AWS_EC2_METADATA_DISABLED", "true");
        var values = new Dictionary<string, string>
        {
            ["AccessKey"] = "testing", ["SecretKey"] = "testing", ["Bucket"] = "allalin-c-" + Guid.NewGuid().ToString("N")[..12],
            ["Region"] = "us-east-1", ["ServiceUrl"] = "http://127.0.0.1:5000",
        };
        using (var admin = S3ProviderConfig.FromCredentials(ProviderCredentials.Create(Guid.NewGuid(), ProviderType.AmazonS3, string.Empty, values)).CreateClient())
        {
            await admin.PutBucketAsync(values["Bucket"]);
            if (versioned)
            {
                await admin.PutBucketVersioningAsync(new Amazon.S3.Model.PutBucketVersioningRequest
                {
                    BucketName = values["Bucket"],
                    VersioningConfig = new Amazon.S3.Model.S3BucketVersioningConfig { Status = Amazon.S3.VersionStatus.Enabled },
                });
            }
        }

        var connection = await AddAsync(Connection.Create(ProviderType.AmazonS3, "s3", string.Empty), values);
        Buckets[connection.ConnectionId] = values;
        return connection;
    }

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, Dictionary<string, string>> Buckets = new();

    /// <summary>A Connection of <paramref name="kind"/> to the local servers, with what a person types into the wizard for it.</summary>
    public async Task<ActiveConnection> ConnectionOfAsync(ProviderType kind) =>
        await AddAsync(Connection.Create(kind, kind.ToString(), string.Empty), new(await Connections.AddConnectionJobsTests.ValuesForAsync(kind)));

    /// <summary>The multipart uploads the bucket of <paramref name="s3"/> holds open, each with how many parts it has stored.</summary>
    public static async Task<IReadOnlyList<int>> OpenUploadsAsync(ActiveConnection s3)
    {
        var values = Buckets[s3.ConnectionId];
        using var admin = S3ProviderConfig.FromCredentials(ProviderCredentials.Create(Guid.NewGuid(), ProviderType.AmazonS3, string.Empty, values)).CreateClient();
        var uploads = await admin.ListMultipartUploadsAsync(values["Bucket"]);
        var parts = new List<int>();
        foreach (var upload in uploads.MultipartUploads ?? [])
        {
            var listed = await admin.ListPartsAsync(values["Bucket"], upload.Key, upload.UploadId);
            parts.Add(listed.Parts?.Count ?? 0);
        }

        return parts;
    }

    /// <summary>The local side of <paramref name="connection"/>, opened at <paramref name="folder"/>.</summary>
    public static ActiveConnection LocalSideOf(ActiveConnection connection, string folder) =>
        LocalBrowsing.LocalSideOf(connection, folder);

    /// <summary>A folder on this computer of its own.</summary>
    public string LocalFolder(string name) => Directory.CreateDirectory(Path.Combine(Data.Path, "local-" + name)).FullName;

    private async Task<ActiveConnection> AddAsync(Connection connection, Dictionary<string, string> values)
    {
        var connections = Service<ConnectionRepository>();
        var workspaces = await connections.ListWorkspacesAsync();
        var workspace = workspaces.Count > 0 ? workspaces[0].Id : await connections.AddWorkspaceAsync("Work");
        await connections.AddConnectionAsync(workspace, connection);
        await Service<ICredentialStore>().SaveAsync(connection.Id, values);
        return new ActiveConnection(connection.Id, connection.ProviderType, connection.RootPath, connection.ProviderType.ToString());
    }

    public async ValueTask DisposeAsync()
    {
        Shell.Dispose();
        await Content.DisposeAsync();
        await Services.DisposeAsync();
    }
}

/// <summary>The system clipboard, kept as a note of the text last put on it.</summary>
internal sealed class RecordingClipboard : SystemClipboard
{
    public string? Text { get; private set; }

    public override Task<bool> SetTextAsync(string text, CancellationToken cancellationToken = default)
    {
        Text = text;
        return Task.FromResult(true);
    }

    public override Task<IReadOnlyList<string>> GetLocalFilePathsAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<string>>([]);
}

/// <summary>The file pane's questions, answered as a person would, in the order the test queues them.</summary>
internal sealed class AnsweringFilePrompts : FileActionPrompts
{
    public Queue<string?> Texts { get; } = new();
    public Queue<IReadOnlyList<string>?> Uploads { get; } = new();
    public Queue<string?> Folders { get; } = new();
    public bool Confirm { get; set; } = true;
    public ShareLinkViewModel? ShareLink { get; private set; }

    /// <summary>The link the share dialog showed, kept after the dialog forgets it on closing.</summary>
    public string? SharedLink { get; private set; }

    public VersionHistoryViewModel? Versions { get; private set; }

    /// <summary>How many versions the history dialog listed before one was restored.</summary>
    public int VersionsListed { get; private set; }

    public override Task<bool> ConfirmDeleteAsync(string name, string path, CancellationToken cancellationToken = default) => Task.FromResult(Confirm);

    public override Task<string?> AskForTextAsync(FileActionPromptRequest request, CancellationToken cancellationToken = default) => Task.FromResult(Texts.Dequeue());

    public override Task<string?> AskWhereToSaveAsync(string suggestedName, CancellationToken cancellationToken = default) => Task.FromResult(Folders.Dequeue());

    public override Task<IReadOnlyList<string>?> AskWhatToUploadAsync(string destinationFolder, CancellationToken cancellationToken = default) => Task.FromResult(Uploads.Dequeue());

    public override Task<string?> AskWhichFolderToUploadAsync(string destinationFolder, CancellationToken cancellationToken = default) => Task.FromResult(Folders.Dequeue());

    public override Task<string?> AskWhereToSaveFolderAsync(string folderName, CancellationToken cancellationToken = default) => Task.FromResult(Folders.Dequeue());

    public override Task<bool> ConfirmFolderDeleteAsync(string name, string path, int fileCount, bool stoppedAtTheLimit, CancellationToken cancellationToken = default) => Task.FromResult(Confirm);

    public override Task<bool> ConfirmOverwriteAsync(IReadOnlyList<string> names, string folder, CancellationToken cancellationToken = default) => Task.FromResult(Confirm);

    public override Task ShowShareLinkAsync(ShareLinkViewModel shareLink, CancellationToken cancellationToken = default)
    {
        ShareLink = shareLink;
        return CreateAsync();

        async Task CreateAsync()
        {
            await shareLink.CreateCommand.ExecuteAsync(null);
            SharedLink = shareLink.Link;
        }
    }

    public override async Task ShowVersionHistoryAsync(VersionHistoryViewModel versionHistory, CancellationToken cancellationToken = default)
    {
        Versions = versionHistory;
        // The pane starts reading the history as the dialog opens; the dialog waits for that read.
        await (versionHistory.LoadCommand.ExecutionTask ?? versionHistory.LoadCommand.ExecuteAsync(null));
        VersionsListed = versionHistory.Versions.Count;
        versionHistory.SelectedVersion = versionHistory.Versions.FirstOrDefault(version => !version.IsCurrent);
        await versionHistory.RestoreCommand.ExecuteAsync(null);
    }

    public override Task<bool> ConfirmVersionRestoreAsync(VersionRestoreRequest request, CancellationToken cancellationToken = default) => Task.FromResult(Confirm);
}
