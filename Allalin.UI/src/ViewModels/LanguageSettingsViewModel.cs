using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// One row of the language list: a language Allalin can be shown in.
/// </summary>
/// <remarks>
/// It carries the <see cref="LanguageInfo"/> rather than the enum member so the row can show the
/// name for itself -- in the language's own script with its translated name beside it, which is
/// how a user recognises their own language when Allalin is currently showing them another one.
/// </remarks>
public sealed class LanguageChoice
{
    public LanguageChoice(LanguageInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        Info = info;
    }

    /// <summary>Kept so the view model never has to rebuild a choice it was handed once.</summary>
    public LanguageInfo Info { get; }

    public Language Language => Info.Language;
    public string NativeName => Info.NativeName;
    public string EnglishName => Info.EnglishName;

    /// <summary>
    /// The language in its own script, then its name in the current language, or just the script
    /// when the two are the same ("日本語").
    /// </summary>
    public string Label
    {
        get
        {
            string english = Localized.Of(Info.EnglishName);
            // Compared ordinally, so the name is shown once only when the translated English name
            // is exactly the native script, as for "日本語" in Japanese.
            return string.Equals(english, Info.NativeName, StringComparison.Ordinal)
                ? Info.NativeName
                : $"{Info.NativeName} ({english})";
        }
    }

    public override string ToString() => Label;
}

/// <summary>
/// The Language tab of Settings: which language Allalin shows, and the notices that go with the
/// choice.
///
/// <para>
/// Redraw is the reason this view model subscribes: its properties are plain strings computed from
/// <see cref="Localized.Of"/>, so a new choice only looks like new text once they are reissued.
/// </para>
/// </summary>
public partial class LanguageSettingsViewModel : ViewModelBase, IDisposable
{
    private readonly StoredLanguagePreference _stored;
    private readonly ILogger<LanguageSettingsViewModel> _logger;

    // True while the combobox's initial value is being set. That assignment runs the property's
    // changed hook, and it must not turn into a pick: it would be a save, and it would clear
    // SaveFailureMessage.
    private bool _seeding;

    // Latched by Dispose. A late selection change must not run the save path.
    private bool _disposed;

    public LanguageSettingsViewModel(StoredLanguagePreference stored, ILogger<LanguageSettingsViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(stored);
        ArgumentNullException.ThrowIfNull(logger);

        _stored = stored;
        _logger = logger;

        // Built once, in LanguageInfo.All order; rows are never rebuilt, so the selected row keeps
        // its identity across redraws.
        Languages = new ReadOnlyCollection<LanguageChoice>([.. LanguageInfo.All.Select(info => new LanguageChoice(info))]);

        Seed(_stored.Current);
        RedrawWhenTheLanguageChanges();
    }

    public static string Heading => Localized.Of("Choose the language Allalin speaks.");
    public static string LanguageNotice => Localized.Of("The language of Allalin's menus, buttons and messages.");
    public static string LanguageLabel => Localized.Of("Language");
    public static string AppliesAtOnceNotice => Localized.Of("Your choice applies straight away, to every Allalin window, and is kept the next time Allalin starts.");
    public static string UntranslatedNotice => Localized.Of("Anything Allalin has not been translated into this language is shown in English.");
    public static string SaveFailureText => Localized.Of("Allalin could not remember this choice, so it may start in a different language next time. Your choice does apply for the rest of this session.");

    // The write chain. A later pick chains behind an earlier one so writes are serialised and the
    // last pick is the one saved last.
    private readonly object _sync = new();
    private Task _writes = Task.CompletedTask;

    /// <summary>Every language Allalin can be shown in, in <see cref="LanguageInfo.All"/> order.</summary>
    public IReadOnlyList<LanguageChoice> Languages { get; }

    public string TabHeading => Heading;
    public string LanguageHint => LanguageNotice;
    public string LanguageText => LanguageLabel;
    public string AppliesAtOnceText => AppliesAtOnceNotice;
    public string UntranslatedText => UntranslatedNotice;

    /// <summary>The row the list is showing.</summary>
    [ObservableProperty] public partial LanguageChoice? SelectedLanguage { get; set; }

    /// <summary>
    /// A notice shown only after the choice could not be written down. It is not "your language
    /// changed": the choice does apply, and hiding that would tell the user the opposite of what is
    /// true. Comes back to <see langword="null"/> on the next change.
    /// </summary>
    [ObservableProperty] public partial string? SaveFailureMessage { get; private set; }

    /// <summary>
    /// The language of the selected row. Falls back to English when nothing is selected.
    /// </summary>
    public Language Selected => SelectedLanguage?.Language ?? Language.English;

    /// <summary>
    /// The task the last pick's save is chained behind. It is never faulted:
    /// <see cref="SaveAfterAsync"/> catches the store's failure and reports it on the view model
    /// instead. Tests await it to know the save has finished.
    /// </summary>
    internal Task WritesInFlight { get { lock (_sync) return _writes; } }

    /// <summary>
    /// Chooses a language, as if the user had picked it. Throws
    /// <see cref="ArgumentOutOfRangeException"/> for a language that cannot be chosen.
    /// </summary>
    /// <remarks>
    /// The contract Avalonia binds a combobox to is a collection and a selected item, so the view
    /// cannot hand this an enum the way a native picker would -- hence a method rather than a
    /// property.
    /// </remarks>
    public void Choose(Language language)
    {
        if (!LanguagePreference.IsChoosable(language))
        {
            throw new ArgumentOutOfRangeException(nameof(language), language, "That is not a language Allalin speaks.");
        }

        // IsChoosable has already ruled out languages that cannot be chosen; this assumes every
        // choosable language also has a row, or First throws.
        SelectedLanguage = Languages.First(choice => choice.Language == language);
    }

    // The same instance may be disposed more than once. Unsubscribing twice is harmless;
    // spawning a save afterwards is not.
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Latched before unsubscribing so a selection change arriving during or after disposal
        // cannot start a save.
        _disposed = true;
        StopRedrawingWhenTheLanguageChanges();
    }

    // Persist and apply one pick. The preference goes in first, synchronously, so the windows
    // already open redraw at once rather than when the write finishes. The save is chained behind
    // the previous one.
    private void Picked(Language language)
    {
        // Picking the language already stored does nothing, so reselecting the current row neither
        // saves again nor clears a failure notice.
        if (_disposed || _stored.Current == language)
        {
            return;
        }

        SaveFailureMessage = null;
        // Setting the preference before the write starts is what makes open windows redraw at
        // once; a failed write later never undoes it.
        _stored.Preference.Set(language);

        lock (_sync)
        {
            // Each save awaits the one before, so two quick picks are written in pick order and
            // the last pick is the last one stored. The lock keeps two pickers from both chaining
            // behind the same earlier task.
            _writes = SaveAfterAsync(_writes, language);
        }
    }

    private async Task SaveAfterAsync(Task previousWrite, Language language)
    {
        // Awaiting the previous write first keeps the writes serialised; it cannot throw because
        // every earlier link catches its own failure.
        await previousWrite;

        try
        {
            await _stored.SetAsync(language, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Any failure is reported on the view model rather than left on the chain.
            _logger.LogWarning(ex, "The language choice could not be persisted");
            // Only the notice is set here, and it stays until the next real pick clears it; the
            // chain itself always completes normally.
            SaveFailureMessage = SaveFailureText;
        }
    }

    // Selects the row for the language we were opened with without treating it as a pick.
    private void Seed(Language language)
    {
        _seeding = true;
        try
        {
            // FirstOrDefault rather than First: a stored language with no row leaves nothing
            // selected, and Selected then reports English.
            SelectedLanguage = Languages.FirstOrDefault(choice => choice.Language == language);
        }
        finally
        {
            // Reset in finally so a throwing change handler cannot leave every later pick ignored.
            _seeding = false;
        }
    }

    partial void OnSelectedLanguageChanged(LanguageChoice? value)
    {
        // A null selection is not a pick, so clearing the combobox saves nothing.
        if (_seeding || value is null)
        {
            return;
        }

        Picked(value.Language);
    }
}
