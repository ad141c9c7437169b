using System.Collections.Generic;

using CommunityToolkit.Mvvm.ComponentModel;

using Microsoft.Extensions.Logging;

using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// Backs the Sync tab of <see cref="SettingsTabs">Settings</see>: whether Allalin syncs each connection's
/// folder with its remote on its own, in the background, over a network Allalin already has - and, when
/// it does, how often.
/// </summary>
/// <remarks>
/// Every change takes effect where it is made, with no restart: the Sync <see cref="StatusFooterViewModel">sidebar
/// section</see> shows the choice at once, and - when automatic sync is off - names the way to run a
/// one-off pass by hand, because turning automatic sync off withdraws nothing else from Allalin.
/// <para/>
/// These choices are remembered between starts. A failure to remember one is reported on this tab,
/// rather than thrown into the interface.
/// </remarks>
public partial class SyncSettingsViewModel : ViewModelBase
{
    private readonly StoredSyncSchedule _stored;
    private readonly ILogger<SyncSettingsViewModel> _logger;
    private readonly object _sync = new();
    /// <summary>
    /// The tail of the chain of saves. Each new save awaits it, so the writes reach the store in
    /// the order the choices were made. Read and replaced only under _sync.
    /// </summary>
    private Task _writes = Task.CompletedTask;

    /// <summary>Guards the seed in <see cref="Seed"/>, which sets both properties below without each set
    /// re-saving what is already saved.</summary>
    private bool _seeding;

    public SyncSettingsViewModel(StoredSyncSchedule stored, ILogger<SyncSettingsViewModel> logger, SyncFilterSettingsViewModel? filters = null, TransferSpeedSettingsViewModel? speed = null)
    {
        ArgumentNullException.ThrowIfNull(stored);
        ArgumentNullException.ThrowIfNull(logger);

        _stored = stored;
        _logger = logger;
        Filters = filters;
        Speed = speed;

        // The picker keeps the stored interval offered on its own rather than resting on it being one of
        // the offered ones: a settings view that cannot display the value it was seeded with is a trap
        // sprung by an unrelated change.
        Intervals = ChoicesIncluding(stored.Interval);
        // This must run after Intervals is built, because SelectedInterval is looked up in that
        // list.
        Seed(stored.IsEnabled, stored.Interval);
        RedrawWhenTheLanguageChanges();
    }

    public static string TabName => Localized.Of("Sync");
    public string TabHeading => Heading;
    public static string Heading => Localized.Of("Allalin can keep each connection in step with the folder you chose for it, on its own, in the background.");
    public string ToggleText => ToggleLabel;
    public static string ToggleLabel => Localized.Of("Sync connections automatically");
    public string IntervalText => IntervalLabel;
    public static string IntervalLabel => Localized.Of("Check for changes");
    public string IntervalHint => IntervalNotice;
    public static string IntervalNotice => Localized.Of("A sweep only looks at connections you have given a local folder to. Nothing is synced while this computer is offline.");
    public string OffNotice => DisabledNotice;
    public static string DisabledNotice => Localized.Of("Automatic sync is off, so nothing is synced unless you use Sync now in the sidebar.");
    public string SaveFailureDescription => SaveFailureText;
    public static string SaveFailureText => Localized.Of("Allalin could not remember these choices, so they will be back to their usual settings the next time Allalin starts. They do apply for the rest of this session.");

    /// <summary>The durations the interval picker offers, shortest first.</summary>
    public IReadOnlyList<SyncIntervalChoice> Intervals { get; }

    /// <summary>
    /// This tab's per-folder choice surfaces, or <see langword="null"/> where there is no
    /// <see cref="SyncFilterSettingsViewModel"/> available.
    /// </summary>
    /// <remarks>
    /// Nested here rather than raised to the Settings dialog itself, like everything else on this tab.
    /// </remarks>
    public SyncFilterSettingsViewModel? Filters { get; }

    /// <summary>
    /// This tab's transfer-speed choice, or <see langword="null"/> where there is no
    /// <see cref="TransferSpeedSettingsViewModel"/> available.
    /// </summary>
    /// <remarks>
    /// Nested here rather than raised to the Settings dialog itself, like <see cref="Filters"/> above.
    /// </remarks>
    public TransferSpeedSettingsViewModel? Speed { get; }

    /// <inheritdoc cref="StoredSyncSchedule.IsEnabled"/>
    [ObservableProperty]
    public partial bool IsEnabled { get; set; }

    /// <summary>
    /// ShowsOffNotice is computed from IsEnabled, so its change is raised by hand here.
    /// </summary>
    partial void OnIsEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowsOffNotice));
        Remember();
    }

    /// <inheritdoc cref="StoredSyncSchedule.Interval"/>
    [ObservableProperty]
    public partial SyncIntervalChoice? SelectedInterval { get; set; }

    partial void OnSelectedIntervalChanged(SyncIntervalChoice? value) => Remember();

    /// <summary>
    /// The writes behind every choice made so far, chained in order, whose completion means those changes
    /// are remembered (or that remembering them failed and <see cref="SaveFailureMessage"/> says so).
    /// </summary>
    internal Task WritesInFlight
    {
        get
        {
            lock (_sync)
            {
                return _writes;
            }
        }
    }

    internal static IReadOnlyList<SyncIntervalChoice> ChoicesIncluding(TimeSpan interval)
    {
        // Clamped before it is appended, so the lookup in Seed, which clamps the same way, finds
        // it. Distinct drops it when it equals an offered interval, so it is never listed twice.
        var stored = SyncSchedule.Clamp(interval);

        return SyncSchedule.OfferedIntervals
            .Append(stored)
            .Distinct()
            .OrderBy(candidate => candidate)
            .Select(candidate => new SyncIntervalChoice(candidate))
            .ToList();
    }

    private void Seed(bool isEnabled, TimeSpan interval)
    {
        _seeding = true;

        try
        {
            IsEnabled = isEnabled;
            // The same clamp as in ChoicesIncluding. Without it a stored value outside the range
            // would match nothing and leave the picker empty.
            SelectedInterval = Intervals.FirstOrDefault(choice => choice.Interval == SyncSchedule.Clamp(interval));
        }
        finally
        {
            _seeding = false;
        }
    }

    private void Remember()
    {
        // While seeding, the values come from the store itself, so saving them again would only
        // repeat a write.
        if (_seeding)
        {
            return;
        }

        // Cleared as a new save is queued. A failure of that save sets it again.
        SaveFailureMessage = null;

        // Captured now, so the save writes the choices as they stood at this change, not as they
        // stand when the queued write finally runs.
        var enabled = IsEnabled;
        // With no interval selected, the stored one is written back, so IsEnabled can still be
        // saved on its own.
        var chosenInterval = SelectedInterval?.Interval ?? _stored.Interval;

        lock (_sync)
        {
            // The swap happens under the lock. Two quick changes then chain one after the other,
            // rather than both awaiting the same earlier write and racing.
            _writes = SaveAfterAsync(_writes, enabled, chosenInterval);
        }
    }

    private async Task SaveAfterAsync(Task previousWrite, bool isEnabled, TimeSpan interval)
    {
        // A previous save catches its own failure, so this await does not rethrow it. One failed
        // write never stops the later ones.
        await previousWrite;

        try
        {
            // Not cancellable: once a choice is queued, its write runs to the end.
            await _stored.SetAsync(isEnabled, interval, CancellationToken.None);
        }
        catch (Exception exc)
        {
            // The choice already applies for this session; only persisting it failed, so it is reported
            // on this tab rather than thrown.
            _logger.LogWarning(exc, "The automatic sync choices could not be persisted");
            SaveFailureMessage = SaveFailureText;
        }
    }

    /// <summary>Why the last choice could not be remembered, or <see langword="null"/> when it was.</summary>
    [ObservableProperty]
    public partial string? SaveFailureMessage { get; private set; }

    /// <summary>True while automatic sync is off, when the tab names the way to sync by hand.</summary>
    public bool ShowsOffNotice => !IsEnabled;
}
