using Allalin.Core;
using Allalin.Data;
using Allalin.Providers;
using Allalin.Resilience;
using Allalin.Security;
using Allalin.Tests.Data;
using Allalin.Tests.UI.B;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Microsoft.Extensions.Logging.Abstractions;

namespace Allalin.Tests.UI.C;

/// <summary>
/// A file pane and the transfer queue joined as AppServices joins them: the encrypted-file vault in a
/// temporary data folder, the shared, local and vault provider factories, the cached listings, the
/// TransferEngine behind its queue controller with the database's state store, upload sessions and the
/// retry runner, copies across Connections, recovery, share links and version history.
/// </summary>
internal sealed class Pane : IAsyncDisposable
{
    public const string SftpHost = "127.0.0.1";
    public const int SftpPort = 2222;

    private Pane(DataFolder data, TransferEngineOptions? options, IUiDispatcher? dispatcher)
    {
        Data = data;
        // One interface thread for the pane and the drawer, as in the window.
        dispatcher ??= new InlineDispatcher();
        Environment.SetEnvironmentVariable(CredentialVaultProbe.StoreOverrideVariable, CredentialVaultProbe.EncryptedFileStoreValue);
        Vault = CredentialVault.Open(AppDataPaths.GetCredentialVaultPath(), AppDataPaths.GetCredentialVaultKeyPath());
        Connections = new ConnectionRepository(data.Contexts);
        KnownHosts = new KnownHostsFile(AppDataPaths.GetKnownHostsPath());
        var trust = new SshHostKeyTrust(KnownHosts, new AnsweringHostKeyPrompts { Answer = HostKeyDecision.Trust }, NullLogger<SshHostKeyTrust>.Instance);
        Factory = new SharedConnectionProviderFactory(new LocalConnectionProviderFactory(
            new VaultConnectionProviderFactory(Vault.Store, NullLogger<VaultConnectionProviderFactory>.Instance, trust),
            Connections,
            NullLogger<LocalConnectionProviderFactory>.Instance));
        Listings = new CachedListingService(Factory, new CachedStorageItemStore(data.Contexts), NullLogger<CachedListingService>.Instance);
        Queue = new TransferQueueRepository(data.Contexts);
        Sessions = new UploadSessionRepository(data.Contexts);
        Protector = new UploadSessionProtector(Vault.Store);
        Files = new LocalTransferFileStore();
        Sources = new ConnectionTransferProviderSource(Connections, Factory.ForTransfers);
        var policy = new RetryPolicy(new ReachabilityAssessor(NetworkInterfaceConnectivityProbe.Instance));
        Engine = new TransferEngine(
            Sources,
            Files,
            options: options,
            stateStore: new TransferQueueStateStore(Queue),
            retryPolicy: policy,
            retryRunner: new PollyTransferRetryRunner(policy, new ConnectivityGate(NetworkInterfaceConnectivityProbe.Instance, policy.Options.OfflineRecheckInterval)),
            uploadSessions: new ProtectedUploadSessionStore(Sessions, Protector),
            bandwidth: Bandwidth);
        Transfers = new TransferEngineQueueController(Engine, queueRepository: Queue);
        Copies = new CrossConnectionTransfers(Transfers, AppDataPaths.GetTransferStagingDirectory(),
            NullLogger<CrossConnectionTransfers>.Instance, Listings, Queue);
        Janitor = new UploadSessionJanitor(Sessions, Protector, Sources, NullLogger<UploadSessionJanitor>.Instance);
        Recovery = new TransferRecovery(Queue, Engine, NullLogger<TransferRecovery>.Instance, crossConnection: Copies, files: Files);
        FileList = new FileListViewModel(Factory, Listings, Prompts, NullLogger<FileListViewModel>.Instance,
            transfers: Transfers, clipboard: new StorageClipboard(), crossConnection: Copies, dispatcher: dispatcher,
            shareLinks: new ShareLinks(Factory, NullLogger<ShareLinks>.Instance),
            versionHistory: new VersionHistory(Factory, NullLogger<VersionHistory>.Instance));
        StoredBandwidth = new StoredTransferBandwidth(Bandwidth, new UiStateStore(data.Contexts));
        Drawer = new TransferQueueViewModel(Transfers, dispatcher, NullLogger<TransferQueueViewModel>.Instance, copies: Copies);
        Drawer.Attach();
    }

    public DataFolder Data { get; }
    public CredentialVault Vault { get; }
    public ConnectionRepository Connections { get; }
    public KnownHostsFile KnownHosts { get; }
    public SharedConnectionProviderFactory Factory { get; }
    public CachedListingService Listings { get; }
    public TransferQueueRepository Queue { get; }
    public UploadSessionRepository Sessions { get; }
    public UploadSessionProtector Protector { get; }
    public UploadSessionJanitor Janitor { get; }
    public LocalTransferFileStore Files { get; }
    public ConnectionTransferProviderSource Sources { get; }
    public TransferBandwidth Bandwidth { get; } = new();
    public StoredTransferBandwidth StoredBandwidth { get; }
    public TransferEngine Engine { get; }
    public TransferEngineQueueController Transfers { get; }
    public CrossConnectionTransfers Copies { get; }
    public TransferRecovery Recovery { get; }
    public AnsweringFilePrompts Prompts { get; } = new();
    public FileListViewModel FileList { get; }
    public TransferQueueViewModel Drawer { get; }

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
    public static Pane Open(TransferEngineOptions? options = null, IUiDispatcher? dispatcher = null) => new(new DataFolder(), options, dispatcher);

    /// <summary>The same data folder as the program finds it at its next start: a new vault, engine and pane.</summary>
    public static Pane Reopen(DataFolder data, TransferEngineOptions? options = null)
    {
        data.Restart();
        return new Pane(data, options, null);
    }

    /// <summary>A Connection to the test sshd, its password in the vault, rooted in <paramref name="root"/> of the test account's home.</summary>
    public async Task<ActiveConnection> SftpAsync(string root)
    {
        var line = File.ReadAllText("/tmp/allalin-sshd/host_ed25519.pub").Split(' ');
        KnownHosts.Trust(SshHostKey.FromBase64(SftpHost, SftpPort, line[0], line[1]));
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
        var workspaces = await Connections.ListWorkspacesAsync();
        var workspace = workspaces.Count > 0 ? workspaces[0].Id : await Connections.AddWorkspaceAsync("Work");
        await Connections.AddConnectionAsync(workspace, connection);
        await Vault.Store.SaveAsync(connection.Id, values);
        return new ActiveConnection(connection.Id, connection.ProviderType, connection.RootPath, connection.ProviderType.ToString());
    }

    public async ValueTask DisposeAsync()
    {
        Drawer.Dispose();
        await FileList.DisposeAsync();
        Copies.Dispose();
        Transfers.Dispose();
        await Engine.DisposeAsync();
        Sources.Dispose();
        await Factory.DisposeAsync();
        Listings.Dispose();
        Vault.Dispose();
    }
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
