/*
 * Checks the Application Logs page and the Activity window over the database stores of a test data
 * folder: what each lists, how a filter narrows it, export and copy through a prompt that answers
 * at once and a clipboard that records, and what is kept for a later start. Each test records
 * through the ledger and waits for its writes (FlushAsync or WritesInFlight) before a view model
 * loads. After each filter change it waits on ReloadsInFlight before reading the entries.
 * NewApplicationLog and NewActivityLog build a new ledger over the same contexts on each call,
 * which lets the retention test act out a later start.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.Logging.Abstractions;
using Allalin.Data;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;
using Xunit;

namespace Allalin.Tests.UI.Services;

/// <summary>
/// The Application Logs page and the Activity window, over the ledgers AppServices builds on the database.
/// </summary>
[Collection(ProcessWideCollection.Name)]
public sealed class LogsAndActivityTests : IDisposable
{
    private readonly DataFolder _data = new();

    [AvaloniaFact]
    public async Task Recorded_events_show_on_the_logs_page_and_the_entry_opens_in_the_inspector()
    {
        await using var log = NewApplicationLog();
        log.Record(ApplicationLogSeverity.Error, ApplicationLogCategory.Transfers, ApplicationLogSources.TransferEngine,
            "transfer.failed", "report.pdf could not be uploaded", target: "/docs/report.pdf");
        log.Record(ApplicationLogSeverity.Information, ApplicationLogCategory.Settings, ApplicationLogSources.Settings,
            "settings.changed", "The style changed to Dark");
        // Records are queued; flushing writes them so LoadAsync finds both.
        await log.FlushAsync();

        using var page = new ApplicationLogsViewModel(log, new InlineDispatcher(), NullLogger<ApplicationLogsViewModel>.Instance);
        var view = new ApplicationLogsView { DataContext = page };
        var window = new Window { Content = view };
        window.Show();
        await page.LoadAsync();

        Assert.Equal(2, page.Entries.Count);
        // The ListBox in the view shows as many rows as the page has entries.
        Assert.Equal(2, view.FindControl<ListBox>("LogRows")!.ItemCount);

        // The filter takes the severity's name as a string; the reload it starts is awaited before
        // Entries is read.
        page.ShowSeverityCommand.Execute(nameof(ApplicationLogSeverity.Error));
        await page.ReloadsInFlight;
        var error = Assert.Single(page.Entries);
        Assert.Equal("report.pdf could not be uploaded", error.Message);

        // Selecting an entry is what opens the inspector.
        page.SelectedEntry = error;
        Assert.True(page.IsInspectorOpen);
        window.Close();
    }

    [Fact]
    public async Task The_filtered_logs_export_to_a_file_and_an_entry_copies_as_text()
    {
        await using var log = NewApplicationLog();
        log.Record(ApplicationLogSeverity.Warning, ApplicationLogCategory.Sync, ApplicationLogSources.SyncEngine,
            "sync.conflict", "notes.txt changed on both sides");
        await log.FlushAsync();
        var file = Path.Combine(_data.Path, "logs.csv");
        var clipboard = new RecordingClipboard();
        using var page = new ApplicationLogsViewModel(log, new InlineDispatcher(), NullLogger<ApplicationLogsViewModel>.Instance,
            prompts: new AnswerPrompts(new LocalApplicationLogExportTarget(file)), clipboard: clipboard);
        await page.LoadAsync();

        // Exports the entries the page holds, here the one warning.
        await page.ExportCsvCommand.ExecuteAsync(null);
        Assert.Contains("notes.txt changed on both sides", await File.ReadAllTextAsync(file, TestContext.Current.CancellationToken));

        page.SelectedEntry = Assert.Single(page.Entries);
        await page.CopyEntryCommand.ExecuteAsync(null);
        // The clipboard got exactly one text, the selected entry's.
        Assert.Contains("notes.txt changed on both sides", Assert.Single(clipboard.Texts));
    }

    [Fact]
    public async Task Setting_changes_reach_the_logs_only_once_the_stored_ones_have_been_restored()
    {
        await using var log = NewApplicationLog();
        var style = new StylePreference();
        // The recorder watches the style through its feeds but writes setting changes only after
        // StartRecordingSettingChanges.
        using var recorder = new ApplicationLogRecorder(log, new ApplicationLogFeeds { Style = style });

        // Acts out the restore of a stored style at start: set before recording starts, it must
        // not reach the log.
        style.Set(AppearanceStyle.Dark);
        recorder.StartRecordingSettingChanges();
        style.Set(AppearanceStyle.Light);
        await log.FlushAsync();

        // Only the change made after recording started is there: Light, not Dark.
        var entry = Assert.Single(await log.QueryAsync(ApplicationLogQuery.Everything, TestContext.Current.CancellationToken));
        Assert.Equal("The style is now Light", entry.Message);
        Assert.Equal(ApplicationLogCategory.Settings, entry.Category);
    }

    [AvaloniaFact]
    public async Task The_activity_window_lists_what_was_done_filters_it_and_keeps_the_retention_chosen()
    {
        var activity = NewActivityLog();
        activity.Record(ActivityKind.Upload, ActivityOutcome.Success, "Uploaded report.pdf", subject: "report.pdf");
        activity.Record(ActivityKind.Deletion, ActivityOutcome.Failure, "old.txt could not be deleted", subject: "old.txt");
        // Awaiting the writes Record started lets the window's load see both rows.
        await activity.WritesInFlight;

        using var viewModel = new ActivityViewModel(activity, new InlineDispatcher(), NullLogger<ActivityViewModel>.Instance);
        var window = ActivityWindow.For(viewModel);
        window.Show();
        await viewModel.LoadAsync();
        Assert.Equal(2, window.FindControl<ListBox>("ActivityRows")!.ItemCount);

        // Choosing the Upload kind reloads, leaving only the upload entry.
        viewModel.SelectedKind = viewModel.KindChoices.Single(choice => choice.Value == ActivityKind.Upload);
        await viewModel.ReloadsInFlight;
        Assert.Equal("Uploaded report.pdf", Assert.Single(viewModel.Entries).MessageText);

        // Choosing 30 days sets the ledger's retention and stores it in the UI state.
        viewModel.SelectedRetention = viewModel.RetentionChoices.Single(choice => choice.Value == 30);
        await viewModel.ReloadsInFlight;
        Assert.Equal(30, activity.RetentionDays);
        window.Close();

        // A new ActivityLog over the same database acts out the next start and reads the kept
        // retention back.
        var afterRestart = NewActivityLog();
        await afterRestart.LoadRetentionAsync(TestContext.Current.CancellationToken);
        Assert.Equal(30, afterRestart.RetentionDays);
    }

    /// <summary>
    /// A new ledger over the test database on each call, with a UI state store over the same
    /// contexts.
    /// </summary>
    private ApplicationLog NewApplicationLog() => new(new ApplicationLogStore(_data.Contexts), NullLogger<ApplicationLog>.Instance,
        new UiStateStore(_data.Contexts));

    private ActivityLog NewActivityLog() => new(new ActivityLogStore(_data.Contexts), NullLogger<ActivityLog>.Instance,
        new UiStateStore(_data.Contexts));

    private sealed class AnswerPrompts(ApplicationLogExportTarget target) : ApplicationLogPrompts
    {
        /// <summary>
        /// Returns the given target for any format and suggested name, without asking.
        /// </summary>
        public override Task<ApplicationLogExportTarget?> AskWhereToExportAsync(ApplicationLogExportFormat format, string suggestedFileName,
            CancellationToken cancellationToken = default) => Task.FromResult<ApplicationLogExportTarget?>(target);
    }

    private sealed class RecordingClipboard : SystemClipboard
    {
        public List<string> Texts { get; } = [];

        public override Task<bool> SetTextAsync(string text, CancellationToken cancellationToken = default)
        {
            Texts.Add(text);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Reports no files on the clipboard.
        /// </summary>
        public override Task<IReadOnlyList<string>> GetLocalFilePathsAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<string>>([]);
    }

    public void Dispose() => _data.Dispose();
}
