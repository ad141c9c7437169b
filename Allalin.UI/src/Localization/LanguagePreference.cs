namespace Allalin.UI.Localization;

/// <summary>
/// The language Allalin has been told to speak, if it has been told at all.
/// </summary>
/// <remarks>
/// The type only holds the choice - reading it from, and writing it to, the
/// shell's preference store is the caller's job, which keeps this type free of
/// every storage detail. <see cref="Selected"/> reports an explicit choice only,
/// so a caller can tell "the user chose English" apart from "nothing was chosen";
/// <see cref="Current"/> is the one to hand to <see cref="Localized.Speak"/>.
/// </remarks>
public sealed class LanguagePreference
{
    /// <summary>The language spoken while nothing has been chosen.</summary>
    public const Language Default = Language.English;

    private readonly object _sync = new();
    private Language? _selected;

    /// <summary>Raised when the chosen language changes.</summary>
    public event EventHandler? Changed;

    /// <summary>The language the user chose, or null while nothing has been chosen.</summary>
    public Language? Selected
    {
        get
        {
            lock (_sync)
            {
                return _selected;
            }
        }
    }

    /// <summary>The language Allalin speaks now - the choice, or <see cref="Default"/>.</summary>
    public Language Current => Selected ?? Default;

    /// <summary>
    /// True when <paramref name="language"/> is one of the languages offered for
    /// choosing, and so will survive <see cref="Set"/>.
    /// </summary>
    public static bool IsChoosable(Language language) =>
        LanguageInfo.IsChoosable(language);

    /// <summary>Records the choice; true when it differs from what was already recorded.</summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="language"/> is not a language offered for choosing.
    /// </exception>
    public bool Set(Language language)
    {
        // Checked before taking the lock, so an unknown value never reaches _selected and Current
        // can only ever be a choosable language or Default.
        if (!IsChoosable(language))
        {
            throw new ArgumentOutOfRangeException(
                nameof(language),
                language,
                "That is not a language Allalin speaks.");
        }

        lock (_sync)
        {
            // Setting the same language twice returns false and raises no Changed, so followers
            // are not asked to switch for nothing.
            if (_selected == language)
            {
                return false;
            }

            _selected = language;
        }

        // Raised outside the lock so a handler that reads Selected or Current, or calls Set again,
        // does not run while _sync is held.
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }
}
