namespace Allalin.UI;

using System;
using System.Threading;
using System.Threading.Tasks;
using Allalin.Data;
using Allalin.UI.Localization;

/// <summary>
/// Remembers the interface language through the same state store that already
/// holds the window size, so the choice survives a relaunch.
/// </summary>
/// <remarks>
/// The language is stored by its tag (<see cref="LanguageInfo.Tag"/>). A stored tag
/// Allalin no longer speaks reads as no choice, so the application starts in
/// <see cref="LanguagePreference.Default"/>.
/// </remarks>
public class StoredLanguagePreference
{
    /// <summary>The state key the chosen language is stored under.</summary>
    public const string LanguageKey = "settings.appearance.language";

    private readonly LanguagePreference _preference;
    private readonly UiStateStore _uiState;

    /// <summary>Creates the store bound to the shared preference and state store.</summary>
    /// <exception cref="ArgumentNullException">A dependency is null.</exception>
    public StoredLanguagePreference(LanguagePreference preference, UiStateStore uiState)
    {
        ArgumentNullException.ThrowIfNull(preference);
        ArgumentNullException.ThrowIfNull(uiState);

        _preference = preference;
        _uiState = uiState;
    }

    /// <summary>The shared preference this store writes through.</summary>
    public LanguagePreference Preference => _preference;

    /// <summary>The language chosen, or <c>null</c> while none has been.</summary>
    public Language? Selected => _preference.Selected;

    /// <summary>The language Allalin speaks now.</summary>
    public Language Current => _preference.Current;

    /// <summary>
    /// Reads the choice made last time, if there is one, and sets it as current.
    /// Nothing is set when no choice has been made.
    /// </summary>
    public virtual async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        if ((await _uiState.LoadAsync(LanguageKey, cancellationToken).ConfigureAwait(false)).TryGetValue(LanguageKey, out string? stored)
            && LanguageInfo.TryParseTag(stored) is { } language)
        {
            _preference.Set(language);
        }
    }

    /// <summary>Sets the language and remembers it for the next launch.</summary>
    public virtual async Task SetAsync(Language language, CancellationToken cancellationToken = default)
    {
        _preference.Set(language);
        // The preference is set before the write, so a failing write still changes the running
        // language and only the next launch loses it.
        await _uiState.SetAsync(LanguageKey, LanguageInfo.For(language).Tag, cancellationToken).ConfigureAwait(false);
    }
}
