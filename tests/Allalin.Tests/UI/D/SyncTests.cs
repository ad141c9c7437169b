using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.Logging.Abstractions;
using Allalin.Core;
using Allalin.Data;
using Allalin.Providers;
using Allalin.Security;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Xunit;

namespace Allalin.Tests.UI.D;

/// <summary>
/// Sync as AppServices joins it: SyncGestures and the scheduler over SyncRuns, the SyncSession plan, the
/// transfer engine's queue and the baseline recorder, and conflicts through ConflictResolutions — here
/// for an S3 connection on the local moto server (.ci/services/s3.sh) and a folder of the test's own.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public sealed class SyncTests : IAsyncDisposable
{
    private const string Endpoint = "http://127.0.0.1:5000";

    private readonly string? _previousStore = Environment.GetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE");
    private readonly DataFolder _data = new();
    private readonly string _bucket = "sync-" + Guid.NewGuid().ToString("N")[..12];
    private readonly string _folder;
    private readonly CredentialVault _vault;
    private readonly ConnectionRepository _connections;
    private readonly CachedStorageItemStore _cache;
    private readonly TransferEngine _engine;
    private readonly TransferQueueController _transfers;
    private readonly SyncBaselineRecorder _recorder;
    private readonly AnsweringPrompts _prompts = new();
    private readonly ConflictResolutions _conflicts;
    private readonly SyncRuns _runs;
    private readonly Dictionary<string, string> _secrets;
    private Connection _connection = null!;

    public SyncTests()
    {
        Environment.SetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE", "file");
        _folder = Directory.CreateDirectory(Path.Combine(_data.Path, "synced")).FullName;
        _vault = CredentialVault.Open(AppDataPaths.GetCredentialVaultPath(), AppDataPaths.GetCredentialVaultKeyPath());
        _connections = new ConnectionRepository(_data.Contexts);
        _cache = new CachedStorageItemStore(_data.Contexts);
        var providers = new VaultConnectionProviderFactory(_vault.Store, NullLogger<VaultConnectionProviderFactory>.Instance);
        var queue = new TransferQueueRepository(_data.Contexts);
        _engine = new TransferEngine(new ConnectionTransferProviderSource(_connections, providers), new LocalTransferFileStore());
        _transfers = new TransferEngineQueueController(_engine, queueRepository: queue);
        _recorder = new SyncBaselineRecorder(_transfers, _cache, _connections, NullLogger<SyncBaselineRecorder>.Instance);
        _conflicts = new ConflictResolutions(_prompts,
            new ProviderConflictResolutionActions(_connections, providers, _cache, NullLogger<ProviderConflictResolutionActions>.Instance),
            NullLogger<ConflictResolutions>.Instance, queue);
        _runs = new SyncRuns(_connections, providers,
            new SyncSession(_cache, NetworkInterfaceConnectivityProbe.Instance, SyncSessionOptions.Default),
            _transfers, _conflicts, new PendingConflicts(), new InlineDispatcher(), NullLogger<SyncRuns>.Instance,
            transferRepository: queue, baselineRecorder: _recorder);
        _secrets = new()
        {
            ["AccessKey"] = "testing", ["SecretKey"] = "testing", ["Bucket"] = _bucket, ["Region"] = "us-east-1", ["ServiceUrl"] = Endpoint,
        };
    }

    private static CancellationToken Token => TestContext.Current.CancellationToken;

    [Fact]
    public async Task Sync_now_brings_each_side_what_the_other_has_and_then_has_nothing_left_to_do()
    {
        await ConnectionAsync();
        await File.WriteAllTextAsync(Path.Combine(_folder, "local.txt"), "from this computer", Token);
        await PutAsync("remote.txt", "from the bucket");
        var gestures = new SyncGestures(_runs, new DialogSyncPrompts(NullLogger<DialogSyncPrompts>.Instance), _connections,
            NullLogger<SyncGestures>.Instance);

        var run = await gestures.SyncNowAsync(_connection.Id, Token);
        await FinishedAsync(run);

        Assert.Equal(SyncOutcome.Completed, run.Outcome);
        Assert.Equal("from this computer", await GetAsync("local.txt"));
        Assert.Equal("from the bucket", await File.ReadAllTextAsync(Path.Combine(_folder, "remote.txt"), Token));
        Assert.True((await _cache.FindItemAsync(_connection.Id, "local.txt", Token))!.HasSyncBaseline);

        var again = await gestures.SyncNowAsync(_connection.Id, Token);
        Assert.Equal(SyncOutcome.Completed, again.Outcome);
        Assert.Empty(again.QueuedTransferIds);
    }

    [Fact]
    public async Task A_file_changed_on_both_sides_is_put_to_the_person_and_keeping_both_loses_neither()
    {
        await ConnectionAsync();
        await File.WriteAllTextAsync(Path.Combine(_folder, "notes.txt"), "agreed", Token);
        await FinishedAsync(await _runs.RunAsync(_connection.Id, Token));

        await File.WriteAllTextAsync(Path.Combine(_folder, "notes.txt"), "mine, changed here", Token);
        await PutAsync("notes.txt", "theirs, changed there");
        var resolved = new TaskCompletionSource<ConflictResolvedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        _conflicts.ConflictResolved += (_, args) => resolved.TrySetResult(args);
        _prompts.Answer = ConflictResolutionChoice.KeepBoth;

        var run = await _runs.RunAsync(_connection.Id, Token);
        await resolved.Task.WaitAsync(TimeSpan.FromSeconds(30), Token);

        Assert.Equal(1, run.ConflictsPutToSomebody);
        Assert.Equal("notes.txt", Path.GetFileName(Assert.Single(_prompts.Asked).Path));
        Assert.Equal("theirs, changed there", await File.ReadAllTextAsync(Path.Combine(_folder, "notes.txt"), Token));
        Assert.Equal("mine, changed here", await File.ReadAllTextAsync(Path.Combine(_folder, "notes (local copy).txt"), Token));
    }

    [Fact]
    public async Task A_scheduled_sweep_syncs_what_the_saved_filters_leave_in_and_nothing_else()
    {
        await ConnectionAsync();
        await File.WriteAllTextAsync(Path.Combine(_folder, "keep.txt"), "wanted", Token);
        await File.WriteAllTextAsync(Path.Combine(_folder, "scratch.tmp"), "not wanted", Token);
        var filters = new SyncFilterSettingsViewModel(_connections, NullLogger<SyncFilterSettingsViewModel>.Instance);
        await filters.LoadInFlight;
        filters.SelectedConnection = Assert.Single(filters.Connections);
        await filters.SelectionInFlight;
        filters.ExcludePatterns = "*.tmp";
        await filters.SaveCommand.ExecuteAsync(null);
        var schedule = new SyncSchedule();
        await new StoredSyncSchedule(schedule, new UiStateStore(_data.Contexts)).SetAsync(true, schedule.Interval, Token);
        using var scheduler = new SyncScheduler(_runs, _connections, NullLogger<SyncScheduler>.Instance, schedule);

        var run = Assert.Single(await scheduler.SweepAsync(Token));
        await FinishedAsync(run);

        Assert.Equal("wanted", await GetAsync("keep.txt"));
        Assert.Null(await GetAsync("scratch.tmp"));
    }

    private async Task ConnectionAsync()
    {
        _connection = Connection.Create(ProviderType.AmazonS3, "vault:s3", string.Empty);
        _connection.ChangeLocalFolder(_folder);
        using (var admin = Admin())
        {
            await admin.PutBucketAsync(new PutBucketRequest { BucketName = _bucket }, Token);
        }

        await _data.WorkspaceWithAsync(_connection);
        await _vault.Store.SaveAsync(_connection.Id, _secrets, Token);
    }

    /// <summary>Waits for the transfers the run queued, and for the baselines they leave.</summary>
    private async Task FinishedAsync(SyncRun run)
    {
        foreach (var transfer in run.QueuedTransferIds)
        {
            var status = await _transfers.WaitUntilFinishedAsync(transfer, Token);
            Assert.Equal(TransferRuntimeState.Completed, status!.RuntimeState);
        }

        await _recorder.WritesInFlight;
    }

    private IAmazonS3 Admin() =>
        S3ProviderConfig.FromCredentials(ProviderCredentials.Create(Guid.NewGuid(), ProviderType.AmazonS3, string.Empty, _secrets)).CreateClient();

    private async Task PutAsync(string key, string body)
    {
        using var admin = Admin();
        await admin.PutObjectAsync(new PutObjectRequest { BucketName = _bucket, Key = key, ContentBody = body }, Token);
    }

    private async Task<string?> GetAsync(string key)
    {
        using var admin = Admin();
        try
        {
            using var response = await admin.GetObjectAsync(_bucket, key, Token);
            using var reader = new StreamReader(response.ResponseStream);
            return await reader.ReadToEndAsync(Token);
        }
        catch (AmazonS3Exception exception) when (exception.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }
    }

    /// <summary>What the person answers in the conflict dialog.</summary>
    private sealed class AnsweringPrompts : ConflictResolutionPrompts
    {
        public ConflictResolutionChoice Answer { get; set; }

        public List<ConflictDetails> Asked { get; } = [];

        public override Task<ConflictResolutionChoice> ResolveAsync(ConflictDetails conflict, CancellationToken cancellationToken = default)
        {
            Asked.Add(conflict);
            return Task.FromResult(Answer);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _recorder.Dispose();
        await _engine.DisposeAsync();
        _vault.Dispose();
        _data.Dispose();
        Environment.SetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE", _previousStore);
    }
}
