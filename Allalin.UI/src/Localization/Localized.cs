using System.Globalization;

namespace Allalin.UI.Localization;

/// <summary>
/// Allalin's single source of translated text: the English-keyed catalog, the
/// language Allalin is currently speaking, and the formatting every screen agrees on.
/// </summary>
/// <remarks>
/// Switching language is one call - <see cref="Speak"/> - and every screen sees the
/// new set of text the next time it is laid out, because it asks here for each
/// string rather than holding its own translations. Text with no translation
/// passes through <see cref="Of"/> unchanged.
/// </remarks>
public static class Localized
{
    /// <summary>
    /// Guards _current and _catalog together, so a reader never sees one language's name with
    /// another's catalog.
    /// </summary>
    private static readonly object Sync = new();

    // English until something asks for another language.
    private static Language _current = Language.English;
    /// <summary>
    /// Loaded at type initialisation so Of works before Speak or Follow is ever called.
    /// </summary>
    private static IReadOnlyDictionary<string, string> _catalog =
        TranslationCatalog.For(Language.English);

    /// <summary>Raised, on the thread that called <see cref="Speak"/>, when the language changes.</summary>
    public static event EventHandler? Changed;

    /// <summary>The language Allalin is currently speaking.</summary>
    public static Language Current
    {
        get
        {
            lock (Sync)
            {
                return _current;
            }
        }
    }

    /// <summary>
    /// The <see cref="Current"/> language's translation of an English string, or
    /// the English string itself while that language has none for it.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="english"/> is null.</exception>
    public static string Of(string english)
    {
        ArgumentNullException.ThrowIfNull(english);

        IReadOnlyDictionary<string, string> catalog;
        lock (Sync)
        {
            // Only the reference is read under the lock; the lookup runs outside it on the catalog
            // that was current at that moment.
            catalog = _catalog;
        }

        // An empty translation counts as missing, so a catalog entry left blank shows the English
        // text instead of nothing.
        return catalog.TryGetValue(english, out var translated) && !string.IsNullOrEmpty(translated)
            ? translated
            : english;
    }

    /// <summary>
    /// A translated string's holes filled in - the translation of the English text
    /// is used as the format, so a translation keeps its own word order.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="english"/> or <paramref name="arguments"/> is null.
    /// </exception>
    /// <exception cref="FormatException">
    /// The translated text is not a valid composite format string.
    /// </exception>
    public static string Format(string english, params object[] arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        // Numbers and dates follow the thread's CurrentCulture, not the Allalin language, so the
        // two can differ.
        return string.Format(CultureInfo.CurrentCulture, Of(english), arguments);
    }

    /// <summary>
    /// Starts speaking <paramref name="language"/>.
    /// </summary>
    /// <returns>
    /// True when the language actually changed; speaking the language already in
    /// use is a no-op, so no screen is asked to redraw for nothing.
    /// </returns>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="language"/> is not a language Allalin offers for choosing.
    /// </exception>
    public static bool Speak(Language language)
    {
        // Rejected before the lock, so _current and _catalog only ever hold a choosable language.
        if (!LanguageInfo.IsChoosable(language))
        {
            throw new ArgumentOutOfRangeException(
                nameof(language),
                language,
                "That is not a language Allalin speaks.");
        }

        lock (Sync)
        {
            if (_current == language)
            {
                return false;
            }

            _current = language;
            // Swapped together with _current; every later Of sees the whole new catalog.
            _catalog = TranslationCatalog.For(language);
        }

        // Raised outside the lock so redraws that call Of or Current do not wait on themselves;
        // the sender is null because this class is static.
        Changed?.Invoke(null, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Starts speaking whatever <paramref name="preference"/> chooses, and again
    /// each time the choice changes - the one call a shell needs at startup and on
    /// every settings change.
    /// </summary>
    /// <remarks>
    /// Following replaces any earlier follow: the previously followed preference
    /// is unhooked.
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="preference"/> is null.</exception>
    public static void Follow(LanguagePreference preference)
    {
        ArgumentNullException.ThrowIfNull(preference);

        lock (Sync)
        {
            // Following the same preference again neither re-subscribes nor re-speaks, so its
            // handler is never attached twice.
            if (_followed == preference)
            {
                return;
            }

            if (_followed is not null)
            {
                // The old preference is unhooked so its later changes stop switching the language.
                _followed.Changed -= OnPreferenceChanged;
            }

            _followed = preference;
            _followed.Changed += OnPreferenceChanged;
        }

        // Speak is called outside the lock because it takes Sync itself and raises Changed; for a
        // preference with no choice this speaks English.
        Speak(preference.Current);
    }

    private static LanguagePreference? _followed;

    private static void OnPreferenceChanged(object? sender, EventArgs args)
    {
        LanguagePreference? preference;
        lock (Sync)
        {
            // Reads the currently followed preference rather than the sender, so a late event from
            // an unhooked preference still speaks the current choice.
            preference = _followed;
        }

        if (preference is not null)
        {
            Speak(preference.Current);
        }
    }
}
