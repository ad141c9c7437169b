using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// Drives the activity log window: a searchable, filterable history of what Allalin did -
/// uploads, downloads, deletions, sync conflicts, connection changes, sign-in refusals and
/// transfer errors. New work lands at the top while the window is open.
/// </summary>
public sealed partial class ActivityViewModel : ViewModelBase, IDisposable
{
    private readonly ActivityLog _log;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger<ActivityViewModel> _logger;
    private readonly TimeProvider _time;

    private readonly Func<System.Threading.CancellationToken, Task<IReadOnlyDictionary<Guid, ProviderType>>>? _connectionProviders;

    private readonly object _sync = new();
    private Task _reloads = Task.CompletedTask;
    private int _generation;
    /// <summary>
    /// True only while the constructor sets the first selections, so those assignments do not each
    /// start a reload or try to store a retention.
    /// </summary>
    private bool _seeding = true;
    private bool _disposed;

    /// <summary>Creates the view model the activity log window binds to.</summary>
    public ActivityViewModel(
        ActivityLog log,
        IUiDispatcher dispatcher,
        ILogger<ActivityViewModel> logger,
        TimeProvider? timeProvider = null,
        Func<System.Threading.CancellationToken, Task<IReadOnlyDictionary<Guid, ProviderType>>>? connectionProviders = null)
    {
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(logger);

        _log = log;
        _dispatcher = dispatcher;
        _logger = logger;
        _time = timeProvider ?? TimeProvider.System;
        _connectionProviders = connectionProviders;

        // The null-valued "All activity" choice comes first, and Unknown is left out so it is
        // never offered as a filter.
        KindChoices = new List<ActivityChoice<ActivityKind?>>
        {
            new(() => Localized.Of("All activity"), null),
        }.Concat(((ActivityKind[])Enum.GetValues(typeof(ActivityKind)))
            .Where(kind => kind != ActivityKind.Unknown)
            .Select(kind => new ActivityChoice<ActivityKind?>(() => ActivityText.KindsOf(kind), kind)))
            .ToArray();

        OutcomeChoices = new List<ActivityChoice<ActivityOutcome?>>
        {
            new(() => Localized.Of("Any outcome"), null),
        }.Concat(((ActivityOutcome[])Enum.GetValues(typeof(ActivityOutcome)))
            .Where(outcome => outcome != ActivityOutcome.Unknown)
            .Select(outcome => new ActivityChoice<ActivityOutcome?>(() => ActivityText.OutcomeOf(outcome), outcome)))
            .ToArray();

        PeriodChoices = new ActivityChoice<TimeSpan?>[]
        {
            new(() => Localized.Of("Last 24 hours"), TimeSpan.FromHours(24)),
            new(() => Localized.Of("Last 7 days"), TimeSpan.FromDays(7)),
            new(() => Localized.Of("Last 30 days"), TimeSpan.FromDays(30)),
            new(() => Localized.Of("All time"), null),
        };

        RetentionChoices = ActivityLog.RetentionChoices
            .Select(days => new ActivityChoice<int>(() => Localized.Format("{0} days", days), days))
            .ToArray();

        SelectedKind = KindChoices[0];
        SelectedOutcome = OutcomeChoices[0];
        // The last period choice is "All time", so the window opens unfiltered by date.
        SelectedPeriod = PeriodChoices[^1];
        // Falls back to the 90-day choice when the stored retention is not one of the offered
        // values; First throws if RetentionChoices has no 90.
        SelectedRetention = RetentionChoices.FirstOrDefault(choice => choice.Value == _log.RetentionDays)
            ?? RetentionChoices.First(choice => choice.Value == 90);
        _seeding = false;

        _log.Recorded += OnRecorded;
        RedrawWhenTheLanguageChanges();
    }

    /// <summary>The title shown in the window title bar and the window menu.</summary>
    public static string Title => Localized.Of("Activity");

    /// <summary>Same as <see cref="Title"/>; the binding shape the dialogs' other ViewModels use.</summary>
    public string TitleText => Title;

    /// <summary>The one-line explanation of what this window is and where the log lives.</summary>
    public string ExplanationText => Localized.Of(
        "Allalin records uploads, downloads, deletions, sync conflicts, connection changes, "
        + "sign-in refusals and transfer errors here, with credentials and tokens removed. "
        + "Entries older than the retention you choose are deleted.");

    /// <summary>The heading above the list of entries.</summary>
    public string BadgeText => Localized.Of("Real-time activity log");

    /// <summary>Reminds the user that nothing credential-bearing is recorded or exported.</summary>
    public string RedactionNoticeText => Localized.Of("Credentials and tokens are redacted automatically");

    /// <summary>The placeholder shown in the empty search box.</summary>
    public string SearchPlaceholderText => Localized.Of("Search activity by file name, path or details");

    /// <summary>The label of the kind filter.</summary>
    public string KindLabelText => Localized.Of("Kind");

    /// <summary>The label of the outcome filter.</summary>
    public string OutcomeLabelText => Localized.Of("Outcome");

    /// <summary>The label of the period filter.</summary>
    public string PeriodLabelText => Localized.Of("Period");

    /// <summary>The label above the retention choices.</summary>
    public string RetentionLabelText => Localized.Of("Keep activity for");

    /// <summary>The label of the Refresh button.</summary>
    public string RefreshText => Localized.Of("Refresh");

    /// <summary>The label of the Close button.</summary>
    public string CloseText => Localized.Of("Close");

    /// <summary>Header of the Time column of the results grid.</summary>
    public string TimeHeaderText => Localized.Of("Time");

    /// <summary>
    /// Header of the Connection column of the results grid - which account each entry belongs to.
    /// </summary>
    public string ConnectionHeaderText => Localized.Of("Connection");

    /// <summary>Header of the Item column of the results grid.</summary>
    public string SubjectHeaderText => Localized.Of("Item");

    /// <summary>Header of the Details column of the results grid.</summary>
    public string MessageHeaderText => Localized.Of("Details");

    /// <summary>The empty state shown when the filters match nothing.</summary>
    public string NothingMatchesText => Localized.Of("No activity matches these filters.");

    /// <summary>The notice shown when the log is unreadable.</summary>
    public string LoadFailureText => Localized.Of("The activity log could not be read. The reason is in the log.");

    /// <summary>The notice shown when a new retention could not be remembered.</summary>
    public string RetentionNotRememberedText => Localized.Of(
        "The retention could not be remembered, so it applies to this session only.");

    /// <summary>The kind filter choices: all kinds, then every kind the log records.</summary>
    public IReadOnlyList<ActivityChoice<ActivityKind?>> KindChoices { get; }

    /// <summary>The outcome filter choices: all outcomes, then every outcome the log records.</summary>
    public IReadOnlyList<ActivityChoice<ActivityOutcome?>> OutcomeChoices { get; }

    /// <summary>The period filter choices, from a day back to everything.</summary>
    public IReadOnlyList<ActivityChoice<TimeSpan?>> PeriodChoices { get; }

    /// <summary>The retention choices the combo box offers.</summary>
    public IReadOnlyList<ActivityChoice<int>> RetentionChoices { get; }

    /// <summary>The entries currently shown, newest first.</summary>
    public ObservableCollection<ActivityEntryViewModel> Entries { get; } = new();

    /// <summary>What the user typed into the search box.</summary>
    [ObservableProperty]
    private string? _searchText;

    /// <summary>The kind the filter is set to; null is all of them.</summary>
    [ObservableProperty]
    private ActivityChoice<ActivityKind?>? _selectedKind;

    /// <summary>The outcome the filter is set to; null is any outcome.</summary>
    [ObservableProperty]
    private ActivityChoice<ActivityOutcome?>? _selectedOutcome;

    /// <summary>The period the filter is set to; null is all of history.</summary>
    [ObservableProperty]
    private ActivityChoice<TimeSpan?>? _selectedPeriod;

    /// <summary>The retention the log keys itself by; changing it applies and remembers it.</summary>
    [ObservableProperty]
    private ActivityChoice<int>? _selectedRetention;

    /// <summary>True while the entries are being read from the database.</summary>
    [ObservableProperty]
    public partial bool IsLoading { get; private set; }

    /// <summary>The notice shown when the log cannot be read.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFailure))]
    public partial string? FailureMessage { get; private set; }

    /// <summary>A one-line notice shown at the bottom of the window, for instance that a new retention could not be remembered.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotice))]
    public partial string? NoticeMessage { get; private set; }

    /// <summary>True when the log could not be read, so the window can say why it is blank.</summary>
    public bool HasFailure => FailureMessage is not null;

    /// <summary>True when there is a notice to show at the bottom of the window.</summary>
    public bool HasNotice => NoticeMessage is not null;

    /// <summary>True when a finished read produced nothing, so the empty state can say so.</summary>
    public bool IsEmpty => !IsLoading && FailureMessage is null && Entries.Count == 0;

    /// <summary>
    /// How many entries the window is showing, or that there are none - which also tells the
    /// user whether the query had to cap the list, which it does so an enormous log cannot
    /// fill the window.
    /// </summary>
    public string CountText => Entries.Count switch
    {
        0 => string.Empty,
        < 500 => Entries.Count == 1
            ? Localized.Of("Showing 1 entry")
            : Localized.Format("Showing {0} entries", Entries.Count),
        _ => Localized.Format(
            "Showing the newest {0} entries. Narrow the filters to see older ones.",
            Entries.Count),
    };

    /// <summary>
    /// Every load that has been asked for and has not finished, ending in the newest one.
    /// Awaiting it waits for what the user has asked for, not for the read that happened to
    /// be in flight when they asked; the tests await it rather than guessing with a delay.
    /// </summary>
    internal Task ReloadsInFlight
    {
        get
        {
            lock (_sync)
            {
                return _reloads;
            }
        }
    }

    /// <summary>The query the current filters describe, as the log would run it.</summary>
    public ActivityLogQuery CurrentQuery()
    {
        // The period is measured back from the injected clock, so "Last 24 hours" at 12:00 UTC
        // asks for entries since 12:00 UTC the day before.
        var now = _time.GetUtcNow();
        return new ActivityLogQuery
        {
            Kinds = SelectedKind?.Value is { } kind ? new[] { kind } : [],
            Outcomes = SelectedOutcome?.Value is { } outcome ? new[] { outcome } : [],
            Since = SelectedPeriod?.Value is { } period ? now - period : null,
            Search = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim(),
            Limit = 500,
        };
    }

    /// <summary>Loads the entries the current filters select. Exposed for the tests.</summary>
    public Task LoadAsync() => Reload();

    /// <summary>Stops listening for new entries once the window closes.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before unsubscribing, so a Recorded event already on its way is ignored and queued
        // reloads end without reading.
        _disposed = true;
        _log.Recorded -= OnRecorded;
        StopRedrawingWhenTheLanguageChanges();
    }

    /// <remarks>
    /// Each filter and retention choice, and each shown entry, owns its localized text, so
    /// each is asked to read it again when the language changes.
    /// </remarks>
    protected override void RedrawForLanguage()
    {
        base.RedrawForLanguage();
        // Each list is refreshed in place; the choice objects are not recreated, so the current
        // selections stay bound.
        foreach (var choice in KindChoices)
        {
            choice.RefreshLocalizedText();
        }

        foreach (var choice in OutcomeChoices)
        {
            choice.RefreshLocalizedText();
        }

        foreach (var choice in PeriodChoices)
        {
            choice.RefreshLocalizedText();
        }

        foreach (var choice in RetentionChoices)
        {
            choice.RefreshLocalizedText();
        }

        foreach (var entry in Entries)
        {
            entry.RefreshLocalizedText();
        }
    }

    [RelayCommand]
    private Task RefreshAsync() => Reload();

    private async Task ApplyRetentionAsync(int days)
    {
        try
        {
            var remembered = await _log.SetRetentionAsync(days);
            // SetRetentionAsync returning false means the retention took effect but could not be
            // stored, so the notice says it lasts this session only; a true result clears any
            // earlier notice.
            NoticeMessage = remembered ? null : RetentionNotRememberedText;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The activity log retention could not be changed");
            NoticeMessage = RetentionNotRememberedText;
        }

        // Reloads even after a failure, since a shorter retention may already have removed entries
        // from the log.
        await Reload();
    }

    private void ReloadUnlessSeeding()
    {
        if (!_seeding)
        {
            // The task is discarded on purpose; ReloadAfterAsync catches its own read failures,
            // and ReloadsInFlight lets tests wait on it.
            _ = Reload();
        }
    }

    partial void OnSearchTextChanged(string? value) => ReloadUnlessSeeding();

    partial void OnSelectedKindChanged(ActivityChoice<ActivityKind?>? value) => ReloadUnlessSeeding();

    partial void OnSelectedOutcomeChanged(ActivityChoice<ActivityOutcome?>? value) => ReloadUnlessSeeding();

    partial void OnSelectedPeriodChanged(ActivityChoice<TimeSpan?>? value) => ReloadUnlessSeeding();

    partial void OnSelectedRetentionChanged(ActivityChoice<int>? value)
    {
        // Skips reselecting the retention already in force, so picking the current value neither
        // writes it again nor reloads.
        if (_seeding || value is null || value.Value == _log.RetentionDays)
        {
            return;
        }

        _ = ApplyRetentionAsync(value.Value);
    }

    private void OnRecorded(object? sender, EventArgs args)
    {
        if (_disposed)
        {
            return;
        }

        // The log may record from a worker thread; the view model lives on the UI thread.
        _dispatcher.Post(() => _ = Reload());
    }

    /// <summary>
    /// Asks for the entries again. Each call queues behind the read before it and is
    /// abandoned if another is asked for by the time it reaches its turn, so fast typing
    /// settles on the final filter instead of racing and reading back through overlapping
    /// reads, and the task this hands back belongs to the read that actually ran.
    /// </summary>
    private Task Reload()
    {
        lock (_sync)
        {
            // The generation is taken and the chain extended under one lock, so two callers on
            // different threads cannot both see themselves as newest or chain onto the same
            // previous task.
            var generation = ++_generation;
            var previous = _reloads;
            // The query is captured now, from the filters as they stand at the request, not when
            // the read finally runs behind earlier ones.
            _reloads = ReloadAfterAsync(previous, generation, CurrentQuery());
            return _reloads;
        }
    }

    private async Task ReloadAfterAsync(Task previous, int generation, ActivityLogQuery query)
    {
        try
        {
            // Awaiting the previous read keeps reads strictly one at a time; without it two
            // QueryAsync calls could finish out of order and fill Entries twice.
            await previous;
        }
        catch (Exception)
        {
            // A read that failed has already left its own mark; it must not stop this one.
        }

        // Reload bumps _generation before chaining, so if any newer reload was asked for while
        // this one waited, it returns without reading; only the newest request reaches the
        // database.
        if (_disposed || generation != _generation)
        {
            return;
        }

        IsLoading = true;
        try
        {
            var entries = await _log.QueryAsync(query);
            var providers = await ProvidersOfConnectionsAsync();
            // Checked again after the awaits: a reload asked for, or a Dispose, during the query
            // must win, so this stale result is dropped instead of overwriting the newer list.
            if (_disposed || generation != _generation)
            {
                return;
            }

            Entries.Clear();
            foreach (var entry in entries)
            {
                // Entries with no connection, or whose connection is missing from the map, get a
                // null provider rather than failing the row.
                var connectionProvider = entry.ConnectionId is { } connectionId && providers.TryGetValue(connectionId, out var provider)
                    ? (ProviderType?)provider
                    : null;
                Entries.Add(new ActivityEntryViewModel(entry, connectionProvider));
            }

            FailureMessage = null;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The activity log could not be read");
            // On failure the list is emptied so stale rows are not shown under the failure notice.
            Entries.Clear();
            FailureMessage = LoadFailureText;
        }
        finally
        {
            IsLoading = false;
            // IsEmpty and CountText are computed from Entries and IsLoading, which raise no change
            // of their own for these, so both are announced after every read, failed or not.
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(CountText));
        }
    }

    /// <summary>
    /// Which provider each shown Connection belongs to, so its Connection column can say so.
    /// An empty map when the connections could not be read: the Connection column falls back
    /// rather than failing the whole reload over it.
    /// </summary>
    private async Task<IReadOnlyDictionary<Guid, ProviderType>> ProvidersOfConnectionsAsync()
    {
        if (_connectionProviders is null)
        {
            // With no connection lookup supplied, the Connection column has no provider for any
            // entry.
            return new Dictionary<Guid, ProviderType>();
        }

        try
        {
            // Not cancellable: the reload has no token of its own to pass on.
            return await _connectionProviders(System.Threading.CancellationToken.None);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The provider of each Connection could not be read for the activity log");
            // An empty map keeps the reload going, so entries still appear when only the provider
            // lookup fails.
            return new Dictionary<Guid, ProviderType>();
        }
    }
}
