namespace Allalin.UI;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Allalin.Data;

/// <summary>
/// Remembers whether the background synchronization is scheduled and how often
/// it runs, through the same state store that already holds the window size,
/// so the choice survives a relaunch.
/// </summary>
/// <remarks>
/// Both values are stored as text because that is all the state store offers,
/// under the one key prefix the Settings area reads on its way in, so the whole
/// schedule is restored at startup rather than when the user first opens
/// Settings: both values decide what the sync queue does on its own, and the
/// default under either is the one that changes nothing.
/// </remarks>
public class StoredSyncSchedule
{
    /// <summary>
    /// The prefix every synchronization setting is stored under, read once at
    /// startup and handed to <see cref="LoadAsync"/> as one mapping.
    /// </summary>
    public const string KeyPrefix = "settings.sync.";

    /// <summary>The state key whether the schedule is on is stored under.</summary>
    public const string EnabledKey = "settings.sync.enabled";

    /// <summary>The state key how long the schedule waits between runs is stored under.</summary>
    public const string IntervalMinutesKey = "settings.sync.intervalMinutes";

    /// <summary>The stored value that turns the schedule on.</summary>
    public const string EnabledValue = "true";

    /// <summary>The stored value that turns the schedule off.</summary>
    public const string DisabledValue = "false";

    private readonly SyncSchedule _schedule;
    private readonly UiStateStore _uiState;

    /// <summary>Creates the store bound to the shared schedule and state store.</summary>
    /// <exception cref="ArgumentNullException">A dependency is null.</exception>
    public StoredSyncSchedule(SyncSchedule schedule, UiStateStore uiState)
    {
        ArgumentNullException.ThrowIfNull(schedule);
        ArgumentNullException.ThrowIfNull(uiState);

        _schedule = schedule;
        _uiState = uiState;
    }

    /// <summary>The shared schedule this store writes through.</summary>
    public SyncSchedule Schedule => _schedule;

    /// <summary>Gets whether the schedule is turned on.</summary>
    public bool IsEnabled => _schedule.IsEnabled;

    /// <summary>Gets how long the schedule waits between two passes.</summary>
    public TimeSpan Interval => _schedule.Interval;

    /// <summary>The stored form of a polling interval, in whole minutes.</summary>
    public static string Format(TimeSpan interval)
    {
        // The interval is clamped first and then cut to whole minutes, so 90 seconds is stored as
        // "1", and the text always parses back.
        return ((long)SyncSchedule.Clamp(interval).TotalMinutes).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads a stored polling interval back as a <see cref="TimeSpan"/> in whole
    /// minutes, or <c>null</c> when the stored text is not a whole number of
    /// minutes at least one minute long, so a bad value falls back to the default
    /// instead of setting the queue's wait to something absurd.
    /// </summary>
    public static TimeSpan? TryParseInterval(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
        {
            return null;
        }

        // NumberStyles.None rejects signs, spaces and separators, so "-5", "+5" and "1,000" fail;
        // zero is rejected here rather than clamped.
        if (!long.TryParse(stored.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out long minutes) || minutes <= 0)
        {
            return null;
        }

        // A value beyond the schedule's range is clamped rather than rejected, so a too-large
        // number still loads as the largest allowed wait.
        return SyncSchedule.Clamp(TimeSpan.FromMinutes(minutes));
    }

    /// <summary>
    /// Reads a stored on or off value back, or <c>null</c> when the stored text
    /// is neither, so a bad value falls back to the schedule's default instead
    /// of being reported as off.
    /// </summary>
    public static bool? TryParseEnabled(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
        {
            return null;
        }

        string value = stored.Trim();
        // Matching ignores case, so "TRUE" and "False" read back; anything else is null rather
        // than off.
        if (string.Equals(value, EnabledValue, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(value, DisabledValue, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return null;
    }

    /// <summary>
    /// Reads the schedule left last time, if there is one, and applies it. The
    /// returned task resolves once both values have been applied, so the schedule
    /// reports the state the user left it in rather than its defaults.
    /// </summary>
    public virtual async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // One read fetches every key under the prefix, so both values come from the same snapshot.
        IReadOnlyDictionary<string, string> stored = await _uiState.LoadAsync(KeyPrefix, cancellationToken).ConfigureAwait(false);

        // A missing or unreadable value keeps what the schedule already holds, so one bad key does
        // not reset the other.
        bool enabled = stored.TryGetValue(EnabledKey, out string? enabledValue) && TryParseEnabled(enabledValue) is { } wasEnabled
            ? wasEnabled
            : _schedule.IsEnabled;
        TimeSpan interval = stored.TryGetValue(IntervalMinutesKey, out string? intervalValue) && TryParseInterval(intervalValue) is { } wasInterval
            ? wasInterval
            : _schedule.Interval;

        // Both values are applied in one call, so the queue never sees the new state of one with
        // the old state of the other.
        _schedule.Set(enabled, interval);
    }

    /// <summary>Sets the whole schedule and remembers it for the next launch.</summary>
    public virtual async Task SetAsync(bool isEnabled, TimeSpan interval, CancellationToken cancellationToken = default)
    {
        _schedule.Set(isEnabled, interval);

        await _uiState.SetAsync(EnabledKey, isEnabled ? EnabledValue : DisabledValue, cancellationToken).ConfigureAwait(false);
        // The interval is read back from the schedule after Set, so the stored text is what the
        // schedule accepted, not the raw argument.
        await _uiState.SetAsync(IntervalMinutesKey, Format(_schedule.Interval), cancellationToken).ConfigureAwait(false);
    }
}
