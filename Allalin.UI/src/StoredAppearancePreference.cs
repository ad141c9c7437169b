using Allalin.Data;

namespace Allalin.UI;

/// <summary>
/// The Settings > Appearance choice — text size, font, and accent — kept in
/// the catalog and loaded back into the shared <see cref="AppearancePreference"/>.
/// </summary>
/// <remarks>
/// An unknown value in the store — written by a later build, or left by a fault
/// — opens the app with its default rather than failing, because appearance is
/// not worth the window never appearing.
/// </remarks>
public class StoredAppearancePreference
{
    /// <summary>The catalog key for the chosen text size, beside the other <c>settings.appearance.*</c> choices.</summary>
    public const string TextSizeKey = "settings.appearance.textSize";

    /// <summary>The catalog key for the chosen font.</summary>
    public const string FontKey = "settings.appearance.font";

    /// <summary>The catalog key for the chosen accent colour.</summary>
    public const string AccentKey = "settings.appearance.accent";

    private readonly AppearancePreference _preference;
    private readonly UiStateStore _uiState;

    /// <summary>
    /// Creates the coordinator over the <paramref name="preference"/> every
    /// screen observes and the <paramref name="uiState"/> catalog it persists
    /// to. The app must <see cref="LoadAsync"/> once at start-up so the saved
    /// choices are in force before the first window appears.
    /// </summary>
    /// <param name="preference">The in-memory choice, shared with the rest of the app.</param>
    /// <param name="uiState">The catalog the choice is persisted to and loaded from.</param>
    public StoredAppearancePreference(AppearancePreference preference, UiStateStore uiState)
    {
        ArgumentNullException.ThrowIfNull(preference);
        ArgumentNullException.ThrowIfNull(uiState);

        _preference = preference;
        _uiState = uiState;
    }

    /// <summary>The live choice every screen reads and watches for changes.</summary>
    public AppearancePreference Preference => _preference;

    /// <summary>The customization in force right now.</summary>
    public AppearanceCustomization Current => _preference.Current;

    /// <summary>
    /// Loads the saved choice from the catalog into <see cref="Preference"/>,
    /// falling back to each choice's default wherever the catalog said something
    /// this build does not recognise — a later build's entry, or a leftover a
    /// fault wrote.
    /// </summary>
    /// <param name="cancellationToken">Aborts the catalog read.</param>
    public virtual async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // Only keys under the settings.appearance. prefix are read, so the three key constants
        // must keep that prefix or their saved values are never found again.
        IReadOnlyDictionary<string, string> stored = await _uiState.LoadAsync("settings.appearance.", cancellationToken).ConfigureAwait(false);

        AppearanceCustomization defaults = AppearanceCustomization.Default;
        // Each choice falls back on its own, so one unrecognised entry resets only that choice and
        // the other two keep their saved values.
        var saved = new AppearanceCustomization(
            Read(stored, TextSizeKey, defaults.TextSize),
            Read(stored, FontKey, defaults.Font),
            Read(stored, AccentKey, defaults.Accent));

        // Set runs only after the read completes; a failed or cancelled catalog read throws before
        // this point and leaves the preference as it was.
        _preference.Set(saved);
    }

    /// <summary>
    /// Makes <paramref name="customization"/>, once validated, the appearance
    /// and writes each choice to the catalog under its own key beside the other
    /// <c>settings.appearance.*</c> choices.
    /// </summary>
    /// <param name="customization">The appearance to make permanent.</param>
    /// <param name="cancellationToken">Aborts the catalog write.</param>
    public virtual async Task SetAsync(AppearanceCustomization customization, CancellationToken cancellationToken = default)
    {
        // The validated value is what gets applied and stored, so the catalog never holds a choice
        // this build would reject on the next load.
        AppearanceCustomization settled = customization.Validated();
        // The live preference changes before any write, so screens update at once even if a
        // catalog write then fails or is cancelled.
        _preference.Set(settled);

        // The three keys are written one after another with no rollback. A failure part way leaves
        // the earlier keys saved and the later ones at their old values, and the next LoadAsync
        // reads that mixture.
        await _uiState.SetAsync(TextSizeKey, AppearanceCatalog.StoredValueFor(settled.TextSize), cancellationToken).ConfigureAwait(false);
        await _uiState.SetAsync(FontKey, AppearanceCatalog.StoredValueFor(settled.Font), cancellationToken).ConfigureAwait(false);
        await _uiState.SetAsync(AccentKey, AppearanceCatalog.StoredValueFor(settled.Accent), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The saved choice under one key, or the default when the catalog holds
    /// nothing recognised under it.
    /// </summary>
    /// <typeparam name="T">The enum the key's value belongs to.</typeparam>
    /// <param name="stored">The catalog's <c>settings.appearance.*</c> entries.</param>
    /// <param name="key">The full catalog key.</param>
    /// <param name="fallback">The default used when the key is absent or unrecognised.</param>
    /// <returns>The saved choice, or <paramref name="fallback"/>.</returns>
    private static T Read<T>(IReadOnlyDictionary<string, string> stored, string key, T fallback)
        where T : struct, Enum
    {
        // A key that is present but not recognised is treated like a missing key, so a later
        // build's value falls back to the default instead of throwing.
        if (stored.TryGetValue(key, out string? value) && AppearanceCatalog.FindStored<T>(value) is { } found)
        {
            return found;
        }

        return fallback;
    }
}
