namespace Allalin.UI;

using System;
using System.Threading;
using System.Threading.Tasks;
using Allalin.Core;
using Allalin.Data;

/// <summary>
/// Remembers whether usage statistics are turned on, through the same state
/// store that already holds the window size, so the choice survives a relaunch.
/// </summary>
/// <remarks>
/// The value is stored as text because that is all the state store offers. It
/// is read once at startup, before anything that records an event: from then on
/// the shared <see cref="TelemetryPreference"/> has the answer and nothing else
/// touches the store, so recording an event is never a store read.
/// </remarks>
public class StoredTelemetryPreference
{
    /// <summary>The state key the choice is stored under.</summary>
    public const string StorageKey = "settings.telemetry.enabled";

    /// <summary>The stored value that turns statistics on.</summary>
    public const string EnabledValue = "true";

    /// <summary>The stored value that turns statistics off.</summary>
    public const string DisabledValue = "false";

    private readonly TelemetryPreference _preference;
    private readonly UiStateStore _uiState;
    private readonly TaskCompletionSource _loaded = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Creates the store bound to the shared preference and state store.</summary>
    /// <exception cref="ArgumentNullException">A dependency is null.</exception>
    public StoredTelemetryPreference(TelemetryPreference preference, UiStateStore uiState)
    {
        ArgumentNullException.ThrowIfNull(preference);
        ArgumentNullException.ThrowIfNull(uiState);

        _preference = preference;
        _uiState = uiState;
    }

    /// <summary>The shared preference this store writes through.</summary>
    public TelemetryPreference Preference => _preference;

    /// <summary>Gets whether statistics are currently turned on.</summary>
    public bool IsEnabled => _preference.IsEnabled;

    /// <summary>Completes once <see cref="LoadAsync"/> has run, whether or not it could read the choice.</summary>
    public Task Loaded => _loaded.Task;

    /// <summary>
    /// Reads the choice made last time, if there is one, and applies it. Nothing
    /// is saved when no choice has been made, so the first session still has no
    /// value to hand it. Returns whether statistics are now on.
    /// </summary>
    public virtual async Task<bool> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Only a value reading "true", ignoring case and spaces, turns statistics on; a missing,
            // unreadable or "false" value all give off.
            bool enabled = (await _uiState.LoadAsync(StorageKey, cancellationToken).ConfigureAwait(false)).TryGetValue(StorageKey, out string? stored)
                && string.Equals(stored.Trim(), EnabledValue, StringComparison.OrdinalIgnoreCase);

            // The preference is always set, even to off, so nothing that records an event has to wait
            // on or ask the store.
            _preference.Set(enabled);
            return enabled;
        }
        finally
        {
            _loaded.TrySetResult();
        }
    }

    /// <summary>Turns statistics on or off and remembers it for the next launch.</summary>
    public virtual async Task SetAsync(bool isEnabled, CancellationToken cancellationToken = default)
    {
        // Set before storing, so a failed write still stops events this session.
        _preference.Set(isEnabled);
        await _uiState.SetAsync(StorageKey, isEnabled ? EnabledValue : DisabledValue, cancellationToken).ConfigureAwait(false);
    }
}
