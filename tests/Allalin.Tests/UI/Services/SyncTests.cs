/*
 * Runs sync end to end against a real S3 endpoint, using the services AppServices.Build joins.
 * Each test creates a bucket of its own and a connection whose local folder lies inside the test's
 * DataFolder, and stores the connection's secrets. It then changes files on one or both sides and
 * starts a run through SyncGestures, SyncRuns or SyncScheduler. FinishedAsync waits for every
 * transfer a run queued and for the baseline writes, so assertions read settled files and
 * baselines. PutAsync and GetAsync reach the bucket through a separate S3 client built from the
 * same secrets, outside the program's own sync path.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Allalin.Core;
using Allalin.Data;
using Allalin.Providers;
using Allalin.Security;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Xunit;

namespace Allalin.Tests.UI.Services;

/// <summary>
/// Sync as AppServices joins it: SyncGestures and the scheduler over SyncRuns, the SyncSession plan, the
/// transfer engine's queue and the baseline recorder, and conflicts settled through ConflictResolutions —
/// for an S3 connection on the local moto server (.ci/services/s3.sh) and a folder of the test's own.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public sealed class SyncTests : IAsyncDisposable
{
    /// <summary>
    /// The endpoint used both by the connection's ServiceUrl secret and by the admin client.
    /// </summary>
    private const string Endpoint = "http://127.0.0.1:5000";

    /// <summary>
    /// Field initializers run before the constructor body overwrites the variable, so this holds
    /// the earlier value for DisposeAsync to restore.
    /// </summary>
    private readonly string? _previousStore = Environment.GetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE");
    private readonly DataFolder _data = new();
    /// <summary>
    /// Each instance's bucket is "sync-" followed by twelve hex characters of a new Guid, so tests
    /// don't share remote objects.
    /// </summary>
    private readonly string _bucket = "sync-" + Guid.NewGuid().ToString("N")[..12];
    private readonly string _folder;
    private readonly ServiceProvider _services;
    private readonly Dictionary<string, string> _secrets;
    /// <summary>
    /// Set by ConnectionAsync, which each test calls before using it.
    /// </summary>
    private Connection _connection = null!;

    public SyncTests()
    {
        // Must come before AppServices.Build so the container picks the file credential store.
        Environment.SetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE", "file");
        _folder = Directory.CreateDirectory(Path.Combine(_data.Path, "synced")).FullName;
        _services = AppServices.Build();
        AppDatabase.Migrate(_services);
        // The same secrets are saved for the connection and used to build the admin client, so
        // both reach one bucket at one endpoint.
        _secrets = new()
        {
            ["AccessKey"] = "testing", ["SecretKey"] = "testing", ["Bucket"] = _bucket, ["Region"] = "us-east-1", ["ServiceUrl"] = Endpoint,
        };
    }

    private T Service<T>() where T : notnull => _services.GetRequiredService<T>();

    private static CancellationToken Token => TestContext.Current.CancellationToken;

    [Fact]
    public async Task Sync_now_brings_each_side_what_the_other_has_and_then_has_nothing_left_to_do()
    {
        await ConnectionAsync();
        await File.WriteAllTextAsync(Path.Combine(_folder, "local.txt"), "from this computer", Token);
        await PutAsync("remote.txt", "from the bucket");
        var gestures = Service<SyncGestures>();
        // Resolved only so that these services are constructed before the run. The returned
        // instances are discarded.
        _ = Service<OperationNotifications>();
        _ = Service<ActivityRecorder>();
        var announced = new List<string>();
        // Collects the title of every notification presented, so the sync-finished one can be
        // looked for afterwards.
        Service<SystemNotifications>().Presented += (_, args) => announced.Add(args.Summary.Title);
        Assert.NotNull(Service<SidebarViewModel>().SyncStatus);
        using var status = new SyncStatusViewModel(Service<SyncSession>(), new InlineDispatcher(), Service<SyncScheduler>());

        // The queued transfers and the notification and activity writes are each awaited before
        // any assertion, so nothing is read while still pending.
        var run = await gestures.SyncNowAsync(_connection.Id, Token);
        await FinishedAsync(run);
        await Service<SystemNotifications>().DeliveriesInFlight;
        await Service<ActivityLog>().WritesInFlight;

        Assert.Equal(SyncOutcome.Completed, run.Outcome);
        // After the run the indicator is back to idle and not syncing. The detail text must differ
        // from the idle detail, so it reports the finished run.
        Assert.Equal((SyncStatusViewModel.IdleText, false), (status.IndicatorText, status.IsSyncing));
        Assert.NotEqual(SyncStatusViewModel.IdleDetail, status.DetailText);
        Assert.Equal("from this computer", await GetAsync("local.txt"));
        Assert.Equal("from the bucket", await File.ReadAllTextAsync(Path.Combine(_folder, "remote.txt"), Token));
        // A baseline on the uploaded item is what lets the next run tell that nothing has changed
        // since.
        Assert.True((await Service<CachedStorageItemStore>().FindItemAsync(_connection.Id, "local.txt", Token))!.HasSyncBaseline);
        Assert.Contains(OperationNotifications.SyncFinishedTitle, announced);
        Assert.Contains(await Service<ActivityLog>().QueryAsync(new ActivityLogQuery(), Token),
            entry => entry.Kind == ActivityKind.Upload && entry.Outcome == ActivityOutcome.Success);

        // A second run straight away must find both sides in agreement and queue no transfers.
        var again = await gestures.SyncNowAsync(_connection.Id, Token);
        Assert.Equal(SyncOutcome.Completed, again.Outcome);
        Assert.Empty(again.QueuedTransferIds);
    }

    [Fact]
    public async Task A_file_changed_on_both_sides_is_settled_by_the_connections_rule_and_keeping_both_loses_neither()
    {
        await ConnectionAsync();
        // Saves BothWays deletion, KeepBoth conflicts and rename detection on the connection
        // before the first run, so both runs follow that rule.
        await Service<ConnectionRepository>().UpdateSyncFiltersAsync(_connection.Id,
            SyncFilterSettings.Default.WithBehaviour(SyncDeletionPolicy.BothWays, SyncConflictPolicy.KeepBoth, detectRenames: true), Token);
        await File.WriteAllTextAsync(Path.Combine(_folder, "notes.txt"), "agreed", Token);
        var runs = Service<SyncRuns>();
        // The first run uploads notes.txt and records its baseline. The edits below then count as
        // changes on both sides since that baseline.
        await FinishedAsync(await runs.RunAsync(_connection.Id, Token));

        await File.WriteAllTextAsync(Path.Combine(_folder, "notes.txt"), "mine, changed here", Token);
        await PutAsync("notes.txt", "theirs, changed there");
        var run = await runs.RunAsync(_connection.Id, Token);

        // Under KeepBoth no conflict is left for a person. The bucket's version takes the original
        // name, and the local edit survives beside it as "notes (local copy).txt".
        Assert.Equal(0, run.ConflictsPutToSomebody);
        Assert.Equal("theirs, changed there", await File.ReadAllTextAsync(Path.Combine(_folder, "notes.txt"), Token));
        Assert.Equal("mine, changed here", await File.ReadAllTextAsync(Path.Combine(_folder, "notes (local copy).txt"), Token));
    }

    [Fact]
    public async Task A_scheduled_sweep_syncs_what_the_saved_filters_leave_in_and_nothing_else()
    {
        await ConnectionAsync();
        await File.WriteAllTextAsync(Path.Combine(_folder, "keep.txt"), "wanted", Token);
        await File.WriteAllTextAsync(Path.Combine(_folder, "scratch.tmp"), "not wanted", Token);
        // The exclusion goes through the settings view model as a person would set it. It loads,
        // picks the only connection, waits for its filters, sets "*.tmp" and saves.
        var filters = new SyncFilterSettingsViewModel(Service<ConnectionRepository>(), NullLogger<SyncFilterSettingsViewModel>.Instance);
        await filters.LoadInFlight;
        filters.SelectedConnection = Assert.Single(filters.Connections);
        await filters.SelectionInFlight;
        filters.ExcludePatterns = "*.tmp";
        await filters.SaveCommand.ExecuteAsync(null);
        var schedule = Service<SyncSchedule>();
        // Turns scheduling on while keeping the current interval, so the sweep includes this
        // connection.
        await Service<StoredSyncSchedule>().SetAsync(true, schedule.Interval, Token);

        // With a single connection, the sweep must start exactly one run.
        var run = Assert.Single(await Service<SyncScheduler>().SweepAsync(Token));
        await FinishedAsync(run);

        Assert.Equal("wanted", await GetAsync("keep.txt"));
        // GetAsync returns null on a 404, so this shows the excluded file never reached the
        // bucket.
        Assert.Null(await GetAsync("scratch.tmp"));
    }

    [Fact]
    public async Task A_scheduled_run_that_times_out_leaves_the_scheduler_sweeping_at_the_next_interval()
    {
        await ConnectionAsync();
        var runs = new FirstRunTimesOut(_services);
        // A scheduler of its own over the failing runs, with a 100 ms interval and TimeSpan.Zero
        // as the second option, so the second attempt comes quickly.
        using var scheduler = new SyncScheduler(runs, Service<ConnectionRepository>(), NullLogger<SyncScheduler>.Instance,
            SyncScheduleOptions.Create(TimeSpan.FromMilliseconds(100), TimeSpan.Zero));
        var swept = new TaskCompletionSource();
        // TrySetResult completes the task once and ignores later sweeps.
        scheduler.SweepCompleted += (_, _) => swept.TrySetResult();

        scheduler.Start();

        // Waits at most 20 seconds. A count of 2 shows the failed first run was followed by
        // another instead of ending the schedule.
        await swept.Task.WaitAsync(TimeSpan.FromSeconds(20), Token);
        Assert.Equal(2, runs.Runs);
    }

    /// <summary>The program's runs, the first of which stops on a timeout of its own, as a request that never got an answer does.</summary>
    private sealed class FirstRunTimesOut(IServiceProvider services) : SyncRuns(
        services.GetRequiredService<ConnectionRepository>(), services.GetRequiredService<ConnectionProviderFactory>(),
        services.GetRequiredService<SyncSession>(), services.GetRequiredService<TransferQueueController>(),
        services.GetRequiredService<ConflictResolutions>(), services.GetRequiredService<PendingConflicts>(),
        new InlineDispatcher(), NullLogger<SyncRuns>.Instance)
    {
        /// <summary>
        /// Incremented atomically in RunAsync and read by the test once a sweep has completed.
        /// </summary>
        public int Runs;

        /// <summary>
        /// The first call throws TaskCanceledException at once, with HttpClient's timeout message.
        /// Every later call runs the real sync.
        /// </summary>
        public override Task<SyncRun> RunAsync(Guid connectionId, CancellationToken cancellationToken = default)
            => Interlocked.Increment(ref Runs) == 1
                ? throw new TaskCanceledException("The request was canceled due to the configured HttpClient.Timeout.")
                : base.RunAsync(connectionId, cancellationToken);
    }

    private async Task ConnectionAsync()
    {
        _connection = Connection.Create(ProviderType.AmazonS3, "vault:s3", string.Empty);
        _connection.ChangeLocalFolder(_folder);
        // The bucket is created, and the admin client disposed, before the connection is stored.
        using (var admin = Admin())
        {
            await admin.PutBucketAsync(new PutBucketRequest { BucketName = _bucket }, Token);
        }

        await _data.WorkspaceWithAsync(_connection);
        // The secrets are keyed by the connection's id, which is where the sync will look them up.
        await Service<ICredentialStore>().SaveAsync(_connection.Id, _secrets, Token);
    }

    /// <summary>Waits for the transfers the run queued, and for the baselines they leave.</summary>
    private async Task FinishedAsync(SyncRun run)
    {
        foreach (var transfer in run.QueuedTransferIds)
        {
            // Each queued transfer must end as Completed. The status is assumed non-null for an id
            // the run itself returned.
            var status = await Service<TransferQueueController>().WaitUntilFinishedAsync(transfer, Token);
            Assert.Equal(TransferRuntimeState.Completed, status!.RuntimeState);
        }

        // Baselines are written after the transfers finish, so they are awaited last.
        await Service<SyncBaselineRecorder>().WritesInFlight;
    }

    /// <summary>
    /// Built through the provider's own S3 config from the test's secrets, so it reaches the same
    /// endpoint and bucket as the sync. Callers dispose each client.
    /// </summary>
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

    public async ValueTask DisposeAsync()
    {
        // Services are disposed before the data folder is removed, and the credential variable is
        // restored last.
        await _services.DisposeAsync();
        _data.Dispose();
        Environment.SetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE", _previousStore);
    }
}
