/*
 * Keeps a filtered, sorted page of application log entries, together with totals, service health
 * and a live feed of new entries, in step with the log store. Filter and sort changes each call
 * Reload, which builds a query from the current selections and chains its read behind the previous
 * one. A generation counter discards any reading that a newer one has replaced. After each list
 * read, the totals are re-read through a loop that folds overlapping requests into one. Entries
 * recorded later reach Apply through the dispatcher. Apply inserts, counts or reloads them,
 * depending on whether the page is shown, the live stream is on and the list is sorted by time. A
 * _seeding flag lets many selections change at once while triggering only one reload.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.Data;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// Drives the Application Logs view: filtering, sorting, the live stream, the entry inspector, the
/// resizable details panel, the source, category and period pickers and the retention picker.
/// </summary>
public sealed partial class ApplicationLogsViewModel : ViewModelBase, System.IDisposable
{
    /// <summary>The value of the period choice that stands for the custom range.</summary>
    private static readonly System.TimeSpan CustomRange = System.TimeSpan.MinValue;

    private readonly ApplicationLog _log;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger<ApplicationLogsViewModel> _logger;
    private readonly ApplicationServiceHealth? _health;
    private readonly ApplicationLogPrompts _prompts;
    private readonly SystemClipboard? _clipboard;
    private readonly System.TimeProvider _time;
    /// <summary>
    /// Ordinal set of every source already in SourceChoices, so each source is inserted into the
    /// picker only once.
    /// </summary>
    private readonly HashSet<string> _knownSources = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Tail of the chain of reloads. Each new reload awaits this task before it reads, so readings
    /// finish in the order they were asked for.
    /// </summary>
    private System.Threading.Tasks.Task _reloads = System.Threading.Tasks.Task.CompletedTask;
    /// <summary>
    /// Bumped by every Reload. A reading whose number no longer matches stops before touching the
    /// list.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Set while RefreshSummaryAsync is looping. A request that arrives meanwhile sets
    /// _summaryAgain instead of starting a second loop.
    /// </summary>
    private bool _summaryRunning;
    private bool _summaryAgain;
    private bool _loadedOnce;
    private bool _disposed;
    private bool _isOnScreen;
    /// <summary>
    /// Starts true so that the first time the page is shown it loads even before any entry arrives.
    /// Apply and OnPruned set it again while the page is hidden.
    /// </summary>
    private bool _stale = true;
    /// <summary>
    /// True during construction, so the seeded selections below neither reload nor change the
    /// stored retention. The handlers check it through ReloadUnlessSeeding and
    /// OnSelectedRetentionChanged.
    /// </summary>
    private bool _seeding = true;

    public ApplicationLogsViewModel(
        ApplicationLog log,
        IUiDispatcher dispatcher,
        ILogger<ApplicationLogsViewModel> logger,
        ApplicationServiceHealth? health = null,
        ApplicationLogPrompts? prompts = null,
        SystemClipboard? clipboard = null)
    {
        // These non-nullable properties get a value before anything that could throw, so the
        // bindings never read null.
        Summary = ApplicationLogSummary.Empty;
        ServicesText = "0 / 0";
        ServicesCaption = string.Empty;
        ServicesHealthText = string.Empty;

        System.ArgumentNullException.ThrowIfNull(log);
        System.ArgumentNullException.ThrowIfNull(dispatcher);
        System.ArgumentNullException.ThrowIfNull(logger);
        _log = log;
        _dispatcher = dispatcher;
        _logger = logger;
        _health = health;
        // Without a prompt service a default one is made, so ExportAsync can call it
        // unconditionally.
        _prompts = prompts ?? new ApplicationLogPrompts();
        _clipboard = clipboard;
        // Taken from the log so that period windows, export file names and the custom-range
        // defaults use the same clock as the stored entries.
        _time = log.Time;

        // Index 0 is the "all sources" entry with a null value. AddSourceChoice inserts real
        // sources from index 1 on, so this entry stays first.
        SourceChoices =
        [
            new ActivityChoice<string?>(() => Localized.Of("All sources"), value: null),
        ];
        // Unknown is left out of the picker. Every other category value gets a choice after the
        // null "all categories" entry.
        CategoryChoices = new ReadOnlyCollection<ActivityChoice<ApplicationLogCategory?>>(
        [
            new ActivityChoice<ApplicationLogCategory?>(() => Localized.Of("All categories"), value: null),
            .. System.Enum.GetValues<ApplicationLogCategory>()
                .Where(category => category != ApplicationLogCategory.Unknown)
                .Select(category => new ActivityChoice<ApplicationLogCategory?>(() => ApplicationLogText.CategoryOf(category), category)),
        ]);
        // A null value means no lower bound. CustomRange, TimeSpan.MinValue, is a marker that
        // Window turns into the CustomFrom and CustomTo days rather than a length subtracted from
        // now.
        PeriodChoices = new ReadOnlyCollection<ActivityChoice<System.TimeSpan?>>(
        [
            new ActivityChoice<System.TimeSpan?>(() => Localized.Of("Last 15 minutes"), System.TimeSpan.FromMinutes(15)),
            new ActivityChoice<System.TimeSpan?>(() => Localized.Of("Last hour"), System.TimeSpan.FromHours(1)),
            new ActivityChoice<System.TimeSpan?>(() => Localized.Of("Last 24 hours"), System.TimeSpan.FromHours(24)),
            new ActivityChoice<System.TimeSpan?>(() => Localized.Of("Last 7 days"), System.TimeSpan.FromDays(7)),
            new ActivityChoice<System.TimeSpan?>(() => Localized.Of("Last 30 days"), System.TimeSpan.FromDays(30)),
            new ActivityChoice<System.TimeSpan?>(() => Localized.Of("All time"), value: null),
            new ActivityChoice<System.TimeSpan?>(() => Localized.Of("Custom range"), CustomRange),
        ]);
        // One choice per value in ApplicationLog.RetentionChoices, worded "1 day" for one and "{0}
        // days" otherwise.
        RetentionChoices = [.. ApplicationLog.RetentionChoices
            .Select(days => new ActivityChoice<int>(
                () => days == 1 ? Localized.Of("1 day") : Localized.Format("{0} days", days),
                days))];

        SelectedSource = SourceChoices[0];
        SelectedCategory = CategoryChoices[0];
        // Index 2 is the "Last 24 hours" choice, the default window.
        SelectedPeriod = PeriodChoices[2];
        // Uses the stored retention when it is one of the offered values and falls back to 30 days
        // otherwise. First throws if 30 is not among ApplicationLog.RetentionChoices.
        SelectedRetention = RetentionChoices.FirstOrDefault(choice => choice.Value == _log.RetentionDays)
            ?? RetentionChoices.First(choice => choice.Value == 30);

        // Cleared only after every selection above is seeded. From here on, each user change to a
        // filter reloads the list.
        _seeding = false;
        _log.EntriesRecorded += OnEntriesRecorded;
        _log.Pruned += OnPruned;
        if (_health is not null)
        {
            _health.Changed += OnServiceHealthChanged;
        }
        // Fills the service texts once. Later changes arrive through OnServiceHealthChanged.
        UpdateServices();
        RedrawWhenTheLanguageChanges();
    }

    /// <summary>
    /// Caps both the query Limit and the rows Apply keeps, and CountText reports a full page as a
    /// truncated list.
    /// </summary>
    public const int PageSize = 500;

    public static string PageTitle => Localized.Of("Application Logs");

    public static string PageSubtitle => Localized.Of(
        "Monitor application events, system activity, errors and background operations in one place.");

    public static string ExportText => Localized.Of("Export Logs");

    public static string ExportCsvText => Localized.Of("Export as CSV");

    public static string ExportJsonText => Localized.Of("Export as JSON");

    public static string RefreshText => Localized.Of("Refresh");

    public static string SearchPlaceholder => Localized.Of("Search logs by message, source, connection, target or event");

    public static string LiveStreamText => Localized.Of("Live stream");

    public static string LiveStreamHint => Localized.Of("Show new entries as they are recorded");

    public static string ResizeDetailsText => Localized.Of(
        "Drag to resize the log list and the details. Double-click to restore.");

    public static string RestoreDetailsText => Localized.Of("Restore the details panel size");

    public static string CollapseDetailsText => Localized.Of("Collapse the details panel");

    public static string ExpandDetailsText => Localized.Of("Expand the details panel");

    public static string OverviewLabel => Localized.Of("Overview");

    public static string NoExceptionText => Localized.Of("No exception or stack trace was recorded for this entry.");

    public static string SeverityLabel => Localized.Of("Severity");

    public static string SourceLabel => Localized.Of("Source");

    public static string CategoryLabel => Localized.Of("Category");

    public static string PeriodLabel => Localized.Of("Period");

    public static string FromLabel => Localized.Of("From");

    public static string ToLabel => Localized.Of("To");

    public static string RetentionLabel => Localized.Of("Keep logs for");

    public static string TimestampHeader => Localized.Of("Timestamp");

    public static string SeverityHeader => Localized.Of("Severity");

    public static string SourceHeader => Localized.Of("Source");

    public static string MessageHeader => Localized.Of("Event / Message");

    public static string DetailsHeader => Localized.Of("Details / Target");

    public static string TotalLogsLabel => Localized.Of("Total logs");

    public static string ErrorsLabel => Localized.Of("Errors");

    public static string WarningsLabel => Localized.Of("Warnings");

    public static string ActiveServicesLabel => Localized.Of("Active services");

    public static string AcknowledgeText => Localized.Of("Acknowledge");

    public static string AcknowledgeHint => Localized.Of("Mark every error recorded so far as seen");

    public static string InspectorTitle => Localized.Of("Log entry");

    public static string FullTimestampLabel => Localized.Of("Full timestamp");

    public static string LocalTimeLabel => Localized.Of("Local time");

    public static string SourceModuleLabel => Localized.Of("Source module");

    public static string ConnectionLabel => Localized.Of("Connection");

    public static string TargetLabel => Localized.Of("Target");

    public static string ProcessLabel => Localized.Of("Process / thread");

    public static string DescriptionLabel => Localized.Of("Description & details");

    public static string StackTraceLabel => Localized.Of("Stack trace & exception");

    public static string CopyText => Localized.Of("Copy");

    public static string CopyEntryHint => Localized.Of("Copy this entry as text");

    public static string CopyJsonText => Localized.Of("Copy JSON");

    public static string CopyStackTraceHint => Localized.Of("Copy the stack trace");

    public static string ShowRelatedText => Localized.Of("Show related");

    public static string ShowRelatedHint => Localized.Of("Show the entries about the same connection or module");

    public static string CloseInspectorText => Localized.Of("Close the log entry");

    public static string ClearFiltersText => Localized.Of("Clear filters");

    public static string DismissText => Localized.Of("Dismiss");

    public static string ResumeText => Localized.Of("Resume");

    public static string EmptyTitle => Localized.Of("No log entries yet");

    public static string EmptyText => Localized.Of(
        "Allalin records connections, transfers, sync, SSH, tunnels, settings and system events here as they happen.");

    public static string NoMatchText => Localized.Of("No log entries match these filters.");

    public static string LoadFailureText => Localized.Of(
        "Application logs could not be read. The reason is in the log file.");

    public static string RedactionNotice => Localized.Of(
        "Passwords, keys and tokens are removed before anything is recorded. Terminal input is never recorded.");

    public static string TableName => Localized.Of("Log entries");

    public static string SeverityFiltersName => Localized.Of("Severity filters");

    public ObservableCollection<ApplicationLogEntryViewModel> Entries { get; } = new();

    /// <summary>The source picker. Sources already stored are offered straight away; later ones join the list.</summary>
    public ObservableCollection<ActivityChoice<string?>> SourceChoices { get; }

    public IReadOnlyList<ActivityChoice<ApplicationLogCategory?>> CategoryChoices { get; }

    public IReadOnlyList<ActivityChoice<System.TimeSpan?>> PeriodChoices { get; }

    public IReadOnlyList<ActivityChoice<int>> RetentionChoices { get; }

    [ObservableProperty]
    private string? _searchText;

    [ObservableProperty]
    private ActivityChoice<string?> _selectedSource;

    [ObservableProperty]
    private ActivityChoice<ApplicationLogCategory?> _selectedCategory;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomRange))]
    private ActivityChoice<System.TimeSpan?> _selectedPeriod;

    [ObservableProperty]
    private System.DateTime? _customFrom;

    [ObservableProperty]
    private System.DateTime? _customTo;

    [ObservableProperty]
    private ActivityChoice<int>? _selectedRetention;

    /// <summary>The severity buttons. <see langword="null"/> shows every entry, including the day-to-day success ticks.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsShowingAll))]
    [NotifyPropertyChangedFor(nameof(IsShowingInformation))]
    [NotifyPropertyChangedFor(nameof(IsShowingSuccess))]
    [NotifyPropertyChangedFor(nameof(IsShowingWarnings))]
    [NotifyPropertyChangedFor(nameof(IsShowingErrors))]
    private ApplicationLogSeverity? _selectedSeverity;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TimestampSortGlyph))]
    [NotifyPropertyChangedFor(nameof(SeveritySortGlyph))]
    [NotifyPropertyChangedFor(nameof(SourceSortGlyph))]
    [NotifyPropertyChangedFor(nameof(MessageSortGlyph))]
    private ApplicationLogSortField _sortField = ApplicationLogSortField.Timestamp;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TimestampSortGlyph))]
    [NotifyPropertyChangedFor(nameof(SeveritySortGlyph))]
    [NotifyPropertyChangedFor(nameof(SourceSortGlyph))]
    [NotifyPropertyChangedFor(nameof(MessageSortGlyph))]
    private bool _sortDescending = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PausedText))]
    [NotifyPropertyChangedFor(nameof(IsPaused))]
    private bool _isLiveStream = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PausedText))]
    [NotifyPropertyChangedFor(nameof(IsPaused))]
    public partial int PendingCount { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInspectorOpen))]
    private ApplicationLogEntryViewModel? _selectedEntry;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ToggleDetailsText))]
    private bool _isDetailsCollapsed;

    /// <summary>Raised after the panel has been put back to its default size, so the view can resize its columns.</summary>
    public event System.EventHandler? DetailsRestoreRequested;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    [NotifyPropertyChangedFor(nameof(HasNoMatch))]
    public partial bool IsLoading { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFailure))]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    [NotifyPropertyChangedFor(nameof(HasNoMatch))]
    public partial string? FailureMessage { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotice))]
    public partial string? Notice { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalText))]
    [NotifyPropertyChangedFor(nameof(IngestRateText))]
    [NotifyPropertyChangedFor(nameof(ErrorsText))]
    [NotifyPropertyChangedFor(nameof(CriticalText))]
    [NotifyPropertyChangedFor(nameof(UnacknowledgedText))]
    [NotifyPropertyChangedFor(nameof(HasUnacknowledged))]
    [NotifyPropertyChangedFor(nameof(WarningsText))]
    [NotifyPropertyChangedFor(nameof(TopWarningSourceText))]
    [NotifyPropertyChangedFor(nameof(HasTopWarningSource))]
    [NotifyPropertyChangedFor(nameof(StorageText))]
    [NotifyPropertyChangedFor(nameof(AllCountText))]
    [NotifyPropertyChangedFor(nameof(InformationCountText))]
    [NotifyPropertyChangedFor(nameof(SuccessCountText))]
    [NotifyPropertyChangedFor(nameof(WarningCountText))]
    [NotifyPropertyChangedFor(nameof(ErrorCountText))]
    public partial ApplicationLogSummary Summary { get; private set; }

    [ObservableProperty]
    public partial string ServicesText { get; private set; }

    [ObservableProperty]
    public partial string ServicesCaption { get; private set; }

    [ObservableProperty]
    public partial string ServicesHealthText { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsServicesHealthy))]
    public partial int UnhealthyServices { get; private set; }

    /// <summary>Bound by the view, so the reload that triggers fires without any code behind.</summary>
    public bool IsOnScreen
    {
        // Setting it true loads when the page has never loaded or the log changed while it was
        // hidden. Setting it false only stops Apply and OnPruned from touching the list.
        get => _isOnScreen;
        set
        {
            if (_isOnScreen == value)
            {
                return;
            }
            _isOnScreen = value;
            if (value && (_stale || !_loadedOnce))
            {
                _ = LoadAsync();
            }
        }
    }

    /// <summary>
    /// Compares with the CustomRange marker. It is false while SelectedPeriod is null, because null
    /// never equals MinValue.
    /// </summary>
    public bool IsCustomRange => SelectedPeriod?.Value == CustomRange;

    public bool IsShowingAll => SelectedSeverity is null;

    public bool IsShowingInformation => SelectedSeverity == ApplicationLogSeverity.Information;

    public bool IsShowingSuccess => SelectedSeverity == ApplicationLogSeverity.Success;

    public bool IsShowingWarnings => SelectedSeverity == ApplicationLogSeverity.Warning;

    public bool IsShowingErrors => SelectedSeverity == ApplicationLogSeverity.Error;

    public bool IsInspectorOpen => SelectedEntry is not null;

    public string ToggleDetailsText => IsDetailsCollapsed ? ExpandDetailsText : CollapseDetailsText;

    public bool HasFailure => FailureMessage is not null;

    public bool HasNotice => Notice is not null;

    public bool IsPaused => !IsLiveStream;

    /// <summary>
    /// Zero, one and many pending entries get separate wording; for example 1234 reads "1,234 new
    /// entries" in an English culture.
    /// </summary>
    public string PausedText => PendingCount == 0
        ? Localized.Of("Live stream paused")
        : PendingCount == 1
            ? Localized.Of("Live stream paused: 1 new entry")
            : Localized.Format("Live stream paused: {0} new entries", PendingCount.ToString("N0", CultureInfo.CurrentCulture));

    /// <summary>
    /// Separates an empty store (Stored is 0) from filters that match nothing (HasNoMatch). Both
    /// wait until loading is over and no failure is shown.
    /// </summary>
    public bool IsEmpty => !IsLoading && FailureMessage is null && Entries.Count == 0 && Summary.Stored == 0;

    public bool HasNoMatch => !IsLoading && FailureMessage is null && Entries.Count == 0 && Summary.Stored > 0;

    public string TotalText => Number(Summary.Total);

    public string IngestRateText => Localized.Format("+{0}/min ingest rate", Number(Summary.LastMinute));

    public string ErrorsText => Number(Summary.ErrorsAndCritical);

    public string CriticalText => Summary.Critical > 0
        ? Localized.Format("{0} critical", Number(Summary.Critical))
        : Localized.Of("errors");

    public bool HasUnacknowledged => Summary.UnacknowledgedErrors > 0;

    public string UnacknowledgedText => Localized.Format("{0} unacknowledged", Number(Summary.UnacknowledgedErrors));

    public string WarningsText => Number(Summary.Warnings);

    public bool HasTopWarningSource => Summary.TopWarningSource is not null;

    public string TopWarningSourceText => Summary.TopWarningSource is { } source
        ? Localized.Format("Most from {0}", source)
        : string.Empty;

    /// <summary>
    /// Stored is shown as a share of a fixed 100,000 entries, with at most one decimal; for example
    /// 12,345 stored reads "12.3%".
    /// </summary>
    public string StorageText => Localized.Format(
        "Storage: {0}% of {1} entries",
        (Summary.Stored * 100.0 / 100_000).ToString("0.#", CultureInfo.CurrentCulture),
        Number(100_000));

    public bool IsServicesHealthy => UnhealthyServices == 0;

    public string AllCountText => Localized.Format("All ({0})", Number(Summary.Total));

    public string InformationCountText => Localized.Format("Info ({0})", Number(Summary.Information));

    public string SuccessCountText => Localized.Format("Success ({0})", Number(Summary.Successes));

    public string WarningCountText => Localized.Format("Warning ({0})", Number(Summary.Warnings));

    public string ErrorCountText => Localized.Format("Error ({0})", Number(Summary.ErrorsAndCritical));

    public string TimestampSortGlyph => GlyphFor(ApplicationLogSortField.Timestamp);

    public string SeveritySortGlyph => GlyphFor(ApplicationLogSortField.Severity);

    public string SourceSortGlyph => GlyphFor(ApplicationLogSortField.Source);

    public string MessageSortGlyph => GlyphFor(ApplicationLogSortField.Message);

    /// <summary>
    /// Below PageSize it counts the rows. At PageSize, for example 500, the wording says more
    /// entries may match than are shown.
    /// </summary>
    public string CountText => Entries.Count < PageSize
        ? Entries.Count == 1 ? Localized.Of("Showing 1 entry") : Localized.Format("Showing {0} entries", Number(Entries.Count))
        : Localized.Format("Showing the {0} entries that sort first. Narrow the filters to see others.", Number(Entries.Count));

    /// <summary>What the filters, sort and range amount to right now, ready to send to the database.</summary>
    public ApplicationLogQuery CurrentQuery()
    {
        (System.DateTimeOffset? since, System.DateTimeOffset? until) = Window();
        // Built fresh on each call from the current selections. Reload captures it when the reload
        // is asked for, not when the read starts.
        return new ApplicationLogQuery
        {
            Severities = SelectedSeverity switch
            {
                null => null,
                // An error filter also takes the critical ones - they are recorded as errors and
                // nothing else marks them - so they can never hide among warnings.
                ApplicationLogSeverity.Error => [ApplicationLogSeverity.Error, ApplicationLogSeverity.Critical],
                { } severity => [severity],
            },
            Categories = SelectedCategory?.Value is { } category ? [category] : null,
            Source = SelectedSource?.Value,
            Since = since,
            Until = until,
            Search = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim(),
            SortBy = SortField,
            Descending = SortDescending,
            Limit = PageSize,
        };
    }

    /// <summary>The same window, on its own, for the totals that must match the list.</summary>
    public ApplicationLogQuery SummaryWindow()
    {
        (System.DateTimeOffset? since, System.DateTimeOffset? until) = Window();
        // Only the time bounds go in. Severity, source, category, search and sort are left out, so
        // the totals describe the whole window.
        return new ApplicationLogQuery { Since = since, Until = until };
    }

    /// <summary>The reload in progress, so a test can wait for its results.</summary>
    internal System.Threading.Tasks.Task ReloadsInFlight => _reloads;

    /// <summary>
    /// Reads what the filters ask for. The first time the screen is shown does the same; showing it
    /// again later reloads only when the log changed while it was hidden.
    /// </summary>
    public System.Threading.Tasks.Task LoadAsync()
    {
        // Both flags are set before reading, so a later IsOnScreen change does not start a second
        // load for the same data.
        _loadedOnce = true;
        _stale = false;
        return Reload();
    }

    public void Dispose()
    {
        // A second call does nothing. Unsubscribing stops the log and health events from reaching
        // this model, and the _disposed checks drop any event already posted.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _log.EntriesRecorded -= OnEntriesRecorded;
        _log.Pruned -= OnPruned;
        if (_health is not null)
        {
            _health.Changed -= OnServiceHealthChanged;
        }
        StopRedrawingWhenTheLanguageChanges();
    }

    /// <summary>
    /// The periods, severities, sources, categories, sort glyphs and the details pane carry the
    /// current language in text this model chose. None of it may linger behind the sidebar.
    /// </summary>
    protected override void RedrawForLanguage()
    {
        // Each choice re-evaluates its label factory, so labels built from Localized.Of and Format
        // follow the new language. The service texts are rebuilt because they embed localized
        // words.
        base.RedrawForLanguage();
        foreach (ActivityChoice<string?> source in SourceChoices)
        {
            source.RefreshLocalizedText();
        }
        foreach (ActivityChoice<ApplicationLogCategory?> category in CategoryChoices)
        {
            category.RefreshLocalizedText();
        }
        foreach (ActivityChoice<System.TimeSpan?> period in PeriodChoices)
        {
            period.RefreshLocalizedText();
        }
        foreach (ActivityChoice<int> retention in RetentionChoices)
        {
            retention.RefreshLocalizedText();
        }
        foreach (ApplicationLogEntryViewModel entry in Entries)
        {
            entry.RefreshLocalizedText();
        }
        UpdateServices();
    }

    [RelayCommand]
    private System.Threading.Tasks.Task RefreshAsync()
    {
        // The pending counter is cleared because the reload reads those held-back entries anyway.
        PendingCount = 0;
        return Reload();
    }

    [RelayCommand]
    private void ShowSeverity(string? severity)
    {
        // A null or unparsable argument gives null, which shows every severity; for example
        // "Warning" parses to the warning filter.
        SelectedSeverity = System.Enum.TryParse(severity, out ApplicationLogSeverity parsed) ? parsed : null;
    }

    [RelayCommand]
    private void SortBy(string? field)
    {
        // An unparsable field name does nothing.
        if (!System.Enum.TryParse(field, out ApplicationLogSortField parsed))
        {
            return;
        }
        _seeding = true;
        // Clicking the current column flips the direction. A new column starts descending for
        // Timestamp and Severity and ascending for Source and Message.
        if (SortField == parsed)
        {
            SortDescending = !SortDescending;
        }
        else
        {
            SortField = parsed;
            SortDescending = parsed is ApplicationLogSortField.Timestamp or ApplicationLogSortField.Severity;
        }
        _seeding = false;
        // One reload follows the two assignments.
        _ = Reload();
    }

    [RelayCommand]
    private void ClearFilters()
    {
        // With _seeding raised, the five filter handlers do not each reload; the single Reload at
        // the end reads the cleared state. The period becomes the null "All time" choice rather
        // than the 24-hour default, and the sort is kept.
        _seeding = true;
        SearchText = null;
        SelectedSource = SourceChoices[0];
        SelectedCategory = CategoryChoices[0];
        SelectedSeverity = null;
        // Picks the choice whose value is null, "All time".
        SelectedPeriod = PeriodChoices.First(choice => choice.Value is null);
        _seeding = false;
        _ = Reload();
    }

    [RelayCommand]
    private void CloseInspector()
    {
        SelectedEntry = null;
    }

    [RelayCommand]
    private void ToggleDetails()
    {
        IsDetailsCollapsed = !IsDetailsCollapsed;
    }

    [RelayCommand]
    private void RestoreDetails()
    {
        // The panel is expanded before the event is raised, so handlers see it uncollapsed.
        IsDetailsCollapsed = false;
        DetailsRestoreRequested?.Invoke(this, System.EventArgs.Empty);
    }

    [RelayCommand]
    private void DismissNotice()
    {
        Notice = null;
    }

    [RelayCommand]
    private System.Threading.Tasks.Task AcknowledgeErrorsAsync() => AcknowledgeAsync();

    [RelayCommand]
    private System.Threading.Tasks.Task ExportCsvAsync() => ExportAsync(ApplicationLogExportFormat.Csv);

    [RelayCommand]
    private System.Threading.Tasks.Task ExportJsonAsync() => ExportAsync(ApplicationLogExportFormat.Json);

    [RelayCommand]
    private System.Threading.Tasks.Task CopyEntryAsync()
    {
        // Does nothing without a selection. Otherwise the underlying entry is formatted as text
        // and handed to CopyAsync.
        return SelectedEntry is { } entry ? CopyAsync(ApplicationLogExporter.ToText(entry.Entry)) : System.Threading.Tasks.Task.CompletedTask;
    }

    [RelayCommand]
    private System.Threading.Tasks.Task CopyJsonAsync()
    {
        return SelectedEntry is { } entry ? CopyAsync(ApplicationLogExporter.ToJson(entry.Entry)) : System.Threading.Tasks.Task.CompletedTask;
    }

    [RelayCommand]
    private System.Threading.Tasks.Task CopyStackTraceAsync()
    {
        // Only an entry that reports a stack trace is copied.
        return SelectedEntry is { HasStackTrace: true } entry ? CopyAsync(entry.StackTraceText) : System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>Switches to the entries written about the same connection or module as this one.</summary>
    [RelayCommand]
    private void ShowRelated()
    {
        if (SelectedEntry is not { } entry)
        {
            return;
        }
        // Severity and category are cleared, while period and sort stay. Seeding keeps the three
        // or four changes below to one reload.
        _seeding = true;
        SelectedSeverity = null;
        SelectedCategory = CategoryChoices[0];
        // An entry with a connection label is matched by searching that label across every source.
        // Otherwise the list narrows to the entry's own source, added to the picker if it is not
        // there yet.
        if (entry.Entry.ConnectionLabel is { } connection)
        {
            SelectedSource = SourceChoices[0];
            SearchText = connection;
        }
        else
        {
            SearchText = null;
            SelectedSource = SourceChoiceFor(entry.Entry.Source);
        }
        _seeding = false;
        _ = Reload();
    }

    /// <summary>
    /// Returns the time bounds for the list and for the totals. Custom range gives whole local
    /// days; a preset gives now minus its length with no upper bound; "All time" gives no bounds.
    /// </summary>
    private (System.DateTimeOffset? Since, System.DateTimeOffset? Until) Window()
    {
        if (IsCustomRange)
        {
            System.DateTimeOffset? since = CustomFrom is { } from ? LocalMidnight(from) : null;
            // The upper bound is the last tick of the To day: one day after its midnight, minus
            // one tick, so every entry on that day is included. A missing From or To leaves that
            // side open.
            System.DateTimeOffset? until = CustomTo is { } through
                ? LocalMidnight(through).AddDays(1).AddTicks(-1)
                : null;
            return (since, until);
        }
        // For example "Last hour" gives since = now minus one hour and until = null.
        return SelectedPeriod?.Value is { } period
            ? (_time.GetUtcNow() - period, null)
            : (null, null);
    }

    /// <summary>A date picked in the local calendar, as the start of that day in the local time zone.</summary>
    private System.DateTimeOffset LocalMidnight(System.DateTime date)
    {
        // Kind is made Unspecified because the DateTimeOffset constructor rejects a Local-kind
        // value whose offset differs from the machine's own zone. The offset is then looked up for
        // that wall-clock midnight in the log clock's zone, so daylight-saving days get their own
        // offset.
        var day = System.DateTime.SpecifyKind(date.Date, System.DateTimeKind.Unspecified);
        return new System.DateTimeOffset(day, _time.LocalTimeZone.GetUtcOffset(day));
    }

    private string GlyphFor(ApplicationLogSortField field)
        => SortField == field ? SortDescending ? "↓" : "↑" : string.Empty;

    /// <summary>
    /// Group separators follow the current culture, for example 12345 becomes "12,345" in English.
    /// </summary>
    private static string Number(int value) => value.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>The picker entry for a source that is not offered yet, added in step with the entry itself.</summary>
    private ActivityChoice<string?> SourceChoiceFor(string source)
    {
        // After AddSourceChoice the source is in the list, so First finds it.
        AddSourceChoice(source);
        return SourceChoices.First(choice => choice.Value == source);
    }

    private void AddSourceChoice(string source)
    {
        // Ordinal comparison keeps sources that differ only in case as separate choices.
        if (!_knownSources.Add(source))
        {
            return;
        }
        var choice = new ActivityChoice<string?>(() => source, source);
        var index = 1;
        // Walks past every source that sorts before the new one, starting after the "all" entry,
        // to keep the list in ordinal order. For example, adding "Beta" to [all, Alpha, Gamma]
        // stops at index 2 and gives [all, Alpha, Beta, Gamma].
        while (index < SourceChoices.Count && string.CompareOrdinal(SourceChoices[index].Value, source) < 0)
        {
            index++;
        }
        SourceChoices.Insert(index, choice);
    }

    private void ReloadUnlessSeeding()
    {
        // During seeding the caller is expected to call Reload once itself after it finishes
        // changing selections.
        if (!_seeding)
        {
            _ = Reload();
        }
    }

    private System.Threading.Tasks.Task Reload()
    {
        // The generation and query are captured now. A later Reload bumps _generation, so this
        // reading stops at its next check.
        var generation = ++_generation;
        System.Threading.Tasks.Task previous = _reloads;
        // Storing the new task as the tail makes the next Reload wait for this one.
        _reloads = ReloadAfterAsync(previous, generation, CurrentQuery());
        return _reloads;
    }

    private async System.Threading.Tasks.Task ReloadAfterAsync(
        System.Threading.Tasks.Task previous,
        int generation,
        ApplicationLogQuery query)
    {
        // Behind whatever the filters replaced, so the newest reading is the one left on screen.
        try
        {
            // An earlier failure is swallowed so it does not stop this reading, and the earlier
            // reading has already logged it.
            await previous;
        }
        catch (System.Exception)
        {
            // A reading that failed has already left its own trace.
        }
        // Superseded or disposed while waiting: this reading ends without touching the list or the
        // totals.
        if (_disposed || generation != _generation)
        {
            return;
        }

        IsLoading = true;
        try
        {
            System.Collections.Generic.IReadOnlyList<ApplicationLogEntry> entries;
            System.Collections.Generic.IReadOnlyList<string> sources;
            try
            {
                entries = await _log.QueryAsync(query);
                // Sources are listed from the whole store, so the picker also offers sources
                // outside the current filters.
                sources = await _log.ListSourcesAsync();
                // Abandoned while it was being read: the newer reload fills the table.
                if (_disposed || generation != _generation)
                {
                    return;
                }

                foreach (var source in sources)
                {
                    AddSourceChoice(source);
                }
                // The selected row is held across the clear, because clearing the rows does not by
                // itself reset SelectedEntry.
                ApplicationLogEntryViewModel? selected = SelectedEntry;
                Entries.Clear();
                foreach (ApplicationLogEntry entry in entries)
                {
                    Entries.Add(new ApplicationLogEntryViewModel(entry));
                }
                // The same row read again, so its exception and exact timestamp carry over.
                if (selected is not null)
                {
                    // If the entry no longer matches the filters, the old row model stays
                    // selected, so the inspector remains open on it.
                    SelectedEntry = Entries.FirstOrDefault(row => row.Id == selected.Id) ?? selected;
                }
                FailureMessage = null;
            }
            catch (System.Exception error)
            {
                // On a read failure the list empties and the failure text shows. The totals are
                // still re-read below.
                _logger.LogWarning(error, "Application logs could not be read");
                Entries.Clear();
                FailureMessage = LoadFailureText;
            }
        }
        finally
        {
            // Runs even when a superseded reading returns early, so the loading flag never stays
            // on. CountText is raised by hand because it reads Entries, which has no generated
            // notification.
            IsLoading = false;
            OnPropertyChanged(nameof(CountText));
        }

        // The totals are read after the list. Superseded readings skip this, because they return
        // inside the try.
        await RefreshSummaryAsync();
    }

    /// <summary>
    /// Recomputes the totals. They do not follow the severity buttons, which split them, and are
    /// read once the list has been read.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshSummaryAsync()
    {
        // For example, three requests during one read set the flag once, which leads to a single
        // extra read.
        if (_summaryRunning)
        {
            // Asked for while the totals are being read: the running loop reads them once more.
            _summaryAgain = true;
            return;
        }
        _summaryRunning = true;
        try
        {
            do
            {
                _summaryAgain = false;
                try
                {
                    // A failure keeps the previous Summary and is only logged.
                    Summary = await _log.SummarizeAsync(SummaryWindow());
                }
                catch (System.Exception error)
                {
                    _logger.LogWarning(error, "The Application Logs summary could not be read");
                }
            }
            while (_summaryAgain && !_disposed);
        }
        finally
        {
            _summaryRunning = false;
            // The empty state waits for these totals, so it appears only once the window is known empty.
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(HasNoMatch));
        }
    }

    private void OnEntriesRecorded(object? sender, ApplicationLogEntriesEventArgs args)
    {
        if (_disposed)
        {
            return;
        }
        // The log raises this event on its own terms. The work is posted through the dispatcher so
        // that Apply changes Entries and the pickers there.
        _dispatcher.Post(() => Apply(args.Entries));
    }

    private void OnPruned(object? sender, System.EventArgs args)
    {
        if (_disposed)
        {
            return;
        }
        _dispatcher.Post(() =>
        {
            // Pruning can remove rows now shown, so a visible page reloads and a hidden one is
            // marked stale for its next show.
            if (IsOnScreen)
            {
                _ = Reload();
            }
            else
            {
                _stale = true;
            }
        });
    }

    internal void Apply(System.Collections.Generic.IReadOnlyList<ApplicationLogEntry> arrived)
    {
        // Checked again because the posted call can run after Dispose.
        if (_disposed)
        {
            return;
        }
        if (!IsOnScreen)
        {
            // While hidden nothing is applied. The flag makes the next show reload everything
            // instead.
            _stale = true;
            return;
        }
        foreach (ApplicationLogEntry entry in arrived)
        {
            // Every arrived source joins the picker, including entries the current filters
            // exclude.
            AddSourceChoice(entry.Source);
        }
        // The totals cover the whole window, not what the list narrows down to, so they move even
        // while the live stream is paused.
        _ = RefreshSummaryAsync();

        ApplicationLogQuery query = CurrentQuery();
        // The same query the list was read with filters the batch in memory, so only entries the
        // list would show count.
        System.Collections.Generic.List<ApplicationLogEntry> matching = [.. arrived.Where(query.Matches)];
        if (matching.Count == 0)
        {
            return;
        }

        // While paused the entries are only counted. Resuming with a non-zero count reloads
        // through OnIsLiveStreamChanged.
        if (!IsLiveStream)
        {
            // Held back, so the entry on screen stays where the reader is looking at it.
            PendingCount += matching.Count;
            return;
        }

        // The row positions only mean something ordered by the time they were recorded.
        if (SortField != ApplicationLogSortField.Timestamp)
        {
            // Under another sort a new entry can belong anywhere, so the whole list is read again
            // instead.
            _ = Reload();
            return;
        }

        foreach (ApplicationLogEntry entry in matching)
        {
            var model = new ApplicationLogEntryViewModel(entry);
            // Descending: each entry goes to the top and the last rows are trimmed, keeping at
            // most PageSize rows; for example, at 500 rows every insert drops the bottom one.
            // Ascending: entries are appended only while there is room.
            if (SortDescending)
            {
                Entries.Insert(0, model);
                while (Entries.Count > PageSize)
                {
                    Entries.RemoveAt(Entries.Count - 1);
                }
            }
            // Beyond the end, the entry is there; it appears once the list is read again.
            else if (Entries.Count < PageSize)
            {
                Entries.Add(model);
            }
        }
        // Raised by hand because these read Entries, which has no generated notification.
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasNoMatch));
    }

    private void OnServiceHealthChanged(object? sender, ApplicationServiceStatus status)
    {
        if (!_disposed)
        {
            // Posted because the health event can fire outside the dispatcher. UpdateServices
            // reads the current list of services rather than the status passed in.
            _dispatcher.Post(UpdateServices);
        }
    }

    private void UpdateServices()
    {
        if (_health is null)
        {
            // Without a health source the card shows "0 / 0" and Unknown, and counts as healthy
            // because UnhealthyServices is 0.
            ServicesText = "0 / 0";
            ServicesHealthText = Localized.Of("Unknown");
            ServicesCaption = string.Empty;
            UnhealthyServices = 0;
            return;
        }
        System.Collections.Generic.IReadOnlyList<ApplicationServiceStatus> services = _health.Services;
        // For example 5 services with 1 not healthy give "4 / 5", "Attention" and a caption naming
        // that service.
        System.Collections.Generic.List<ApplicationServiceStatus> unhealthy = [.. services.Where(service => !service.IsHealthy)];
        UnhealthyServices = unhealthy.Count;
        ServicesText = $"{services.Count - unhealthy.Count} / {services.Count}";
        ServicesHealthText = unhealthy.Count == 0 ? Localized.Of("Healthy") : Localized.Of("Attention");
        ServicesCaption = unhealthy.Count == 0
            ? Localized.Of("All background services running")
            : Localized.Format("Not running: {0}", string.Join(", ", unhealthy.Select(service => service.Name)));
    }

    private async System.Threading.Tasks.Task AcknowledgeAsync()
    {
        try
        {
            // False means the store did not keep the acknowledgement, so a notice says it lasts
            // this session. True clears any earlier notice.
            bool remembered = await _log.AcknowledgeErrorsAsync();
            Notice = remembered ? null : Localized.Of("The acknowledgement could not be remembered, so it applies to this session only.");
        }
        catch (System.Exception error)
        {
            _logger.LogWarning(error, "Application Logs errors could not be acknowledged");
        }
        // The totals are re-read even after a failure, so the unacknowledged count shows what the
        // store now holds.
        await RefreshSummaryAsync();
    }

    private async System.Threading.Tasks.Task ApplyRetentionAsync(int days)
    {
        try
        {
            // The change is recorded in the log itself, under the Settings category, whether or
            // not it persisted.
            bool persisted = await _log.SetRetentionAsync(days);
            _log.Record(
                ApplicationLogSeverity.Information,
                ApplicationLogCategory.Settings,
                "Settings",
                "settings.logs.retention",
                $"Application Logs retention set to {days} day(s)");
            Notice = persisted
                ? null
                : Localized.Of("The retention could not be remembered, so it applies to this session only.");
        }
        catch (System.Exception error)
        {
            _logger.LogWarning(error, "The Application Logs retention could not be changed");
            // A throw also reports that the retention lasts this session only, and the reload
            // below still runs.
            Notice = Localized.Of("The retention could not be remembered, so it applies to this session only.");
        }
        // Awaited here, so the list reflects whatever the store now keeps before this task ends.
        await Reload();
    }

    private async System.Threading.Tasks.Task ExportAsync(ApplicationLogExportFormat format)
    {
        // The page size caps the list; an export is a deliberate copy of the whole filtered view.
        ApplicationLogQuery query = CurrentQuery() with { Limit = 100_000 };
        try
        {
            ApplicationLogExportTarget? target = await _prompts.AskWhereToExportAsync(
                format, ApplicationLogExporter.SuggestedFileName(format, _time.GetUtcNow()));
            // A null target means the user backed out, so nothing is recorded and no notice
            // changes.
            if (target is null)
            {
                return;
            }
            var count = 0;
            // The exporter's returned count is captured inside the callback that writes the
            // stream, so it is known once WriteAsync completes.
            await target.WriteAsync(async (stream, cancellationToken) =>
                count = await ApplicationLogExporter.WriteAsync(format, _log.StreamAsync(query, cancellationToken), stream, cancellationToken));
            // The export is recorded as a Success entry, which then reaches this page through
            // EntriesRecorded like any other entry.
            _log.Record(
                ApplicationLogSeverity.Success,
                ApplicationLogCategory.System,
                "Application Logs",
                "logs.exported",
                $"Exported {count} log entries as {format.ToString().ToUpperInvariant()}",
                target: target.DisplayName);
            Notice = count == 1
                ? Localized.Format("Exported 1 entry to {0}", target.DisplayName)
                : Localized.Format("Exported {0} entries to {1}", Number(count), target.DisplayName);
        }
        catch (System.Exception error)
        {
            _logger.LogWarning(error, "Application logs could not be exported");
            Notice = Localized.Of("The logs could not be exported. The reason is in the log file.");
        }
    }

    private async System.Threading.Tasks.Task CopyAsync(string text)
    {
        // Without a clipboard service the copy commands do nothing and show no notice.
        if (_clipboard is null)
        {
            return;
        }
        try
        {
            bool copied = await _clipboard.SetTextAsync(text);
            // False from the clipboard and a thrown error give the same notice.
            Notice = copied ? Localized.Of("Copied to the clipboard") : Localized.Of("The clipboard is not available.");
        }
        catch (System.Exception error)
        {
            _logger.LogWarning(error, "A log entry could not be copied");
            Notice = Localized.Of("The clipboard is not available.");
        }
    }

    partial void OnSearchTextChanged(string? value) => ReloadUnlessSeeding();

    partial void OnSelectedSourceChanged(ActivityChoice<string?> value) => ReloadUnlessSeeding();

    partial void OnSelectedCategoryChanged(ActivityChoice<ApplicationLogCategory?> value) => ReloadUnlessSeeding();

    partial void OnSelectedPeriodChanged(ActivityChoice<System.TimeSpan?> value)
    {
        // On the first switch to a custom range with neither bound set, the range is seeded to the
        // last seven days through today. Seeding suppresses the two date handlers, so only the
        // reload below runs.
        if (value?.Value == CustomRange && CustomFrom is null && CustomTo is null)
        {
            System.DateTime today = _time.GetLocalNow().Date;
            _seeding = true;
            CustomFrom = today.AddDays(-7);
            CustomTo = today;
            _seeding = false;
        }
        ReloadUnlessSeeding();
    }

    partial void OnCustomFromChanged(System.DateTime? value)
    {
        // Dates edited while a preset period is active only take effect once Custom range is
        // chosen.
        if (IsCustomRange)
        {
            ReloadUnlessSeeding();
        }
    }

    partial void OnCustomToChanged(System.DateTime? value)
    {
        if (IsCustomRange)
        {
            ReloadUnlessSeeding();
        }
    }

    partial void OnSelectedRetentionChanged(ActivityChoice<int>? value)
    {
        // Skips the seeded value set in the constructor and any value equal to what the log
        // already keeps, so choosing the current retention writes nothing.
        if (_seeding || value is null || value.Value == _log.RetentionDays)
        {
            return;
        }
        _ = ApplyRetentionAsync(value.Value);
    }

    partial void OnSelectedSeverityChanged(ApplicationLogSeverity? value) => ReloadUnlessSeeding();

    partial void OnIsLiveStreamChanged(bool value)
    {
        // Resuming with held-back entries reloads to place them correctly. With none pending, the
        // list is already current.
        if (value && PendingCount > 0)
        {
            PendingCount = 0;
            _ = Reload();
        }
    }
}
