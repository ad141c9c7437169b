namespace Allalin.UI;

using System;
using System.Threading;
using System.Threading.Tasks;
using Allalin.Data;

/// <summary>
/// Remembers the application style through the same state store that already
/// holds the window size, so the choice survives a relaunch.
/// </summary>
/// <remarks>
/// The table of offered styles and their stored values lives in the core
/// <see cref="StyleCatalog"/>. The value stored under <c>settings.appearance.theme</c>
/// before the style library existed is still read, so a user who chose dark is
/// not loaded into light; that key and its value name a style and have to stay
/// what they are.
/// </remarks>
public class StoredStylePreference
{
    /// <summary>The state key the selected style is stored under.</summary>
    public const string StyleKey = "settings.appearance.style";

    /// <summary>The key the selection was stored under before the style library.</summary>
    public const string LegacyThemeKey = "settings.appearance.theme";

    /// <summary>The stored value that selects the light style.</summary>
    /// <remarks>
    /// Kept in this type because existing stored preferences name the light
    /// style this way and have to keep meaning what they did.
    /// </remarks>
    public const string LightValue = "light";

    /// <summary>The stored value that selects the dark style.</summary>
    public const string DarkValue = "dark";

    private readonly StylePreference _preference;
    private readonly UiStateStore _uiState;

    /// <summary>Creates the store bound to the shared preference and state store.</summary>
    /// <exception cref="ArgumentNullException">A dependency is null.</exception>
    public StoredStylePreference(StylePreference preference, UiStateStore uiState)
    {
        ArgumentNullException.ThrowIfNull(preference);
        ArgumentNullException.ThrowIfNull(uiState);

        _preference = preference;
        _uiState = uiState;
    }

    /// <summary>The shared preference this store writes through.</summary>
    public StylePreference Preference => _preference;

    /// <summary>The style currently selected, or <c>null</c> while following the platform.</summary>
    public AppearanceStyle? Selected => _preference.Selected;

    /// <summary>The stored value a style is saved under.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="style"/> is not one Allalin offers.</exception>
    public static string Format(AppearanceStyle style)
    {
        // A style without a catalog entry has no stored value, and storing one would write text no
        // later load can read back.
        string? value = StyleCatalog.Find(style)?.StoredValue;
        if (value is null)
        {
            throw new ArgumentOutOfRangeException(nameof(style), style, "Only a style Allalin offers can be stored.");
        }

        return value;
    }

    /// <summary>Reads a stored value, or <c>null</c> when it names none Allalin offers.</summary>
    public static AppearanceStyle? TryParse(string? stored)
    {
        // Both the new and the old key go through this, so any stored value the catalog no longer
        // knows reads as no choice rather than failing the load.
        return StyleCatalog.FindStored(stored)?.Style;
    }

    /// <summary>
    /// Reads the choice made last time, if there is one, and sets it as current.
    /// Nothing is set and nothing is saved when no choice has been made, so the
    /// application keeps following the platform and the choice waits for the
    /// user's first trip to Settings.
    /// </summary>
    public virtual async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // The first read has to finish before the fallback read starts: whether
        // a value under the old key still needs migrating depends on whether the
        // new one was there.
        if ((await _uiState.LoadAsync(StyleKey, cancellationToken).ConfigureAwait(false)).TryGetValue(StyleKey, out string? stored)
            && TryParse(stored) is { } selected)
        {
            // A readable value under the new key wins, and the old key is not consulted or
            // touched.
            _preference.Set(selected);
            return;
        }

        AppearanceStyle? legacy = (await _uiState.LoadAsync(LegacyThemeKey, cancellationToken).ConfigureAwait(false)).TryGetValue(LegacyThemeKey, out string? legacyValue)
            ? TryParse(legacyValue)
            : null;
        // Neither key holds a readable style, so the platform is followed and nothing is written.
        if (legacy is null)
        {
            return;
        }

        AppearanceStyle chosen = legacy.Value;
        _preference.Set(chosen);

        // Move the value across and let go of the key, so the selection lives in
        // one place and the legacy value is never read again. Only once the
        // migrated value is safely stored: deleting first loses a dark choice
        // whenever the write below does not land.
        await _uiState.SetAsync(StyleKey, Format(chosen), cancellationToken).ConfigureAwait(false);
        // Removing everything under the old key except an empty list removes the key itself; this
        // runs only after the write above returned, so a failed write leaves the old value to be
        // migrated next launch.
        await _uiState.RemoveAllExceptAsync(LegacyThemeKey, Array.Empty<string>(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Sets the application style and remembers it for the next launch.</summary>
    public virtual async Task SetAsync(AppearanceStyle style, CancellationToken cancellationToken = default)
    {
        _preference.Set(style);
        // The preference is set before the write, so a failing write still changes the running
        // style and only the next launch loses it.
        await _uiState.SetAsync(StyleKey, Format(style), cancellationToken).ConfigureAwait(false);
    }
}
