using System.Collections.Generic;

using CommunityToolkit.Mvvm.ComponentModel;

using Microsoft.Extensions.Logging;

using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// Backs the Privacy tab of the Settings dialog: whether anonymous usage statistics are collected,
/// off by default.
/// </summary>
/// <remarks>
/// The change takes effect at once, where it is made - the Privacy tab is not a preference the user
/// restarts Allalin to apply. The choice itself is remembered between starts, and a failure to remember
/// it is reported on this tab.
/// </remarks>
public partial class TelemetrySettingsViewModel : ViewModelBase
{
    private readonly StoredTelemetryPreference _stored;
    private readonly ILogger<TelemetrySettingsViewModel> _logger;
    private readonly object _sync = new();
    /// <summary>
    /// The tail of the chain of saves. Each new save awaits it, so writes reach the store in the
    /// order the toggle changed. Guarded by _sync.
    /// </summary>
    private Task _writes = Task.CompletedTask;

    /// <summary>Guards the seed in <see cref="Seed"/>, which sets <see cref="IsEnabled"/> without
    /// re-saving what is already saved.</summary>
    private bool _seeding;

    public TelemetrySettingsViewModel(StoredTelemetryPreference stored, ILogger<TelemetrySettingsViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(stored);
        ArgumentNullException.ThrowIfNull(logger);

        _stored = stored;
        _logger = logger;
        // Seeded from the store, so the initial value does not trigger a save.
        Seed(stored.IsEnabled);
        RedrawWhenTheLanguageChanges();
    }

    /// <inheritdoc cref="TelemetryDisclosure.Heading"/>
    public string Heading => TelemetryDisclosure.Heading;

    /// <inheritdoc cref="TelemetryDisclosure.ToggleLabel"/>
    public string ToggleLabel => TelemetryDisclosure.ToggleLabel;

    /// <inheritdoc cref="TelemetryDisclosure.OffByDefaultNotice"/>
    public string OffByDefaultNotice => TelemetryDisclosure.OffByDefaultNotice;

    /// <inheritdoc cref="TelemetryDisclosure.StopsImmediatelyNotice"/>
    public string StopsImmediatelyNotice => TelemetryDisclosure.StopsImmediatelyNotice;

    /// <inheritdoc cref="TelemetryDisclosure.CollectedHeading"/>
    public string CollectedHeading => TelemetryDisclosure.CollectedHeading;

    /// <inheritdoc cref="TelemetryDisclosure.NeverCollectedHeading"/>
    public string NeverCollectedHeading => TelemetryDisclosure.NeverCollectedHeading;

    /// <inheritdoc cref="TelemetryDisclosure.Collected"/>
    public IReadOnlyList<string> Collected => TelemetryDisclosure.Collected;

    /// <inheritdoc cref="TelemetryDisclosure.NeverCollected"/>
    public IReadOnlyList<string> NeverCollected => TelemetryDisclosure.NeverCollected;

    /// <inheritdoc cref="StoredTelemetryPreference.IsEnabled"/>
    [ObservableProperty]
    public partial bool IsEnabled { get; set; }

    partial void OnIsEnabledChanged(bool value)
    {
        if (_seeding)
        {
            // The seed itself, from the value being loaded: not a choice this session has made, so
            // nothing to persist and nothing to clear a remembered failure over.
            return;
        }

        // Cleared as a new save is queued. Only that save's failure sets it again.
        SaveFailureMessage = null;

        // The swap happens under the lock, so rapid toggles queue one behind another. Each write
        // carries the value it was made with, so the last toggle is the last write.
        lock (_sync)
        {
            _writes = SaveAfterAsync(_writes, value);
        }
    }

    /// <summary>The writes behind every choice made so far, chained in order, whose completion means
    /// those choices are remembered (or that remembering them failed and <see cref="SaveFailureMessage"/>
    /// says so).</summary>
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

    private void Seed(bool isEnabled)
    {
        _seeding = true;

        try
        {
            IsEnabled = isEnabled;
        }
        finally
        {
            _seeding = false;
        }
    }

    private async Task SaveAfterAsync(Task previousWrite, bool isEnabled)
    {
        // The previous save catches its own failure, so this await never rethrows it. One failure
        // does not stop later writes.
        await previousWrite;

        try
        {
            // Not cancellable: a queued choice is always written through.
            await _stored.SetAsync(isEnabled, CancellationToken.None);
        }
        catch (Exception exc)
        {
            // The choice already applies for this session; only persisting it failed, so it is reported
            // on this tab rather than thrown.
            _logger.LogWarning(exc, "The telemetry choice could not be persisted");
            SaveFailureMessage = SaveFailureText;
        }
    }

    /// <summary>Why the choice could not be remembered, or <see langword="null"/> when it was.</summary>
    [ObservableProperty]
    public partial string? SaveFailureMessage { get; private set; }

    /// <summary>
    /// This names "off" as the value on the next start because telemetry is off by default.
    /// </summary>
    public static string SaveFailureText => Localized.Of("Allalin could not remember this choice, so it will be off again the next time Allalin starts. Your choice does apply for the rest of this session.");
}
