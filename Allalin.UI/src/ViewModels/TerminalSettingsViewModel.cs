using System.Collections.Concurrent;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>The Terminal tab inside Settings: which shell a new terminal starts, how large the text in
/// every terminal is drawn, how much scrollback each keeps, and whether the tabs open when Allalin
/// starts are reopened.</summary>
public partial class TerminalSettingsViewModel : ViewModelBase, IDisposable
{
    /// <summary>The green the sample prompt is drawn in while programs keep their own colours.</summary>
    public const string DefaultPromptColor = "#00FF00";

    /// <summary>The blue folder names listings are drawn with by default.</summary>
    public const string DefaultFolderColor = "#5C5CFF";

    /// <summary>The contrast ratio under which text and its background are close enough to warn about.</summary>
    public const double MinimumReadableContrast = 3.0;

    private readonly StoredTerminalPreferences _stored;
    private readonly ILogger<TerminalSettingsViewModel> _logger;
    private readonly object _sync = new();
    private Task _writes = Task.CompletedTask;
    private bool _seeding;

    /// <summary>The background colour chosen, or null while it follows the Allalin theme.</summary>
    private string? _background;

    /// <summary>The text colour chosen, likewise.</summary>
    private string? _text;
    /// <summary>
    /// Set while the swatches, scheme and entry boxes are being aligned with the stored colours.
    /// Their change handlers check it, so that alignment does not feed back into ChangeColors or
    /// TakeEntry.
    /// </summary>
    private bool _syncingColors;

    public TerminalSettingsViewModel(
        StoredTerminalPreferences stored,
        ILogger<TerminalSettingsViewModel> logger,
        IReadOnlyList<TerminalShellChoice>? shells = null)
    {
        ArgumentNullException.ThrowIfNull(stored);
        ArgumentNullException.ThrowIfNull(logger);
        _stored = stored;
        _logger = logger;

        var current = stored.Current;
        Shells = ShellChoicesFor(shells ?? AvailableShells(), current.ShellPath);
        TextSizes = TextSizeChoicesFor(current.TextSize);
        Scrollbacks = ScrollbackChoicesFor(current.Scrollback);
        Schemes = SchemeChoices();
        BackgroundSwatches = BackgroundSwatchChoices();
        TextSwatches = TextSwatchChoices();

        _background = current.BackgroundColor;
        _text = current.TextColor;

        // Assigning the selected values below fires their change handlers, which call Remember;
        // this flag keeps the values just read from storage from being written straight back.
        _seeding = true;
        try
        {
            // Shells[0] and TextSizes[0] are always the "default" entry, and Scrollbacks always
            // holds at least the clamped stored value, so none of these fallbacks can index an
            // empty list.
            SelectedShell = Shells.FirstOrDefault(choice => Equals(choice.Value, current.ShellPath)) ?? Shells[0];
            SelectedTextSize = TextSizes.FirstOrDefault(choice => Equals(choice.Value, current.TextSize)) ?? TextSizes[0];
            SelectedScrollback = Scrollbacks.FirstOrDefault(choice => Equals(choice.Value, current.Scrollback)) ?? Scrollbacks[0];
            RestoresSessions = current.RestoresSessions;
            ProgramColorsFollowText = current.ProgramColorsFollowText;
            // The entry boxes are filled here too, because the page opens showing the stored
            // colours rather than blank boxes.
            SyncColorSelections(updateEntries: true);
        }
        finally
        {
            _seeding = false;
        }

        RedrawWhenTheLanguageChanges();
    }

    // Words the view shows, so the page re-reads in the visitor's language like the rest of Settings.
    public static string TabName => Localized.Of("Terminal");
    public static string Heading => Localized.Of("How the terminal tabs inside Allalin look and behave.");
    public static string TextSizeNotice => Localized.Of("How large the text in every terminal is drawn.");

    public static string ShellLabel => Localized.Of("Shell for new terminals");
    public static string DefaultShellLabel => Localized.Of("This computer's default");
    public static string ShellNotice => Localized.Of("Only shells this computer offers are listed. A new terminal uses the one chosen here; terminals already open keep theirs.");

    public static string TextSizeLabel => Localized.Of("Text size");
    public static string DefaultTextSizeLabel => Localized.Of("Default");

    public static string ScrollbackLabel => Localized.Of("Lines of scrollback");
    public static string ScrollbackNotice => Localized.Of("How many lines each terminal keeps to scroll back through. A larger number uses more memory.");

    public static string RestoreLabel => Localized.Of("Reopen terminal tabs when Allalin starts");
    public static string RestoreNotice => Localized.Of("Allalin remembers which terminal tabs were open and starts a new shell in each one. Nothing you typed or saw in a terminal is kept.");

    public static string BehaviourHeading => Localized.Of("Behaviour");
    public static string ColorsHeading => Localized.Of("Terminal colours");
    public static string ColorsNotice => Localized.Of("Pick a scheme, or your own background and text colours. A change reaches every open terminal at once and is kept the next time Allalin starts.");
    public static string SchemesLabel => Localized.Of("Colour scheme");
    public static string BackgroundLabel => Localized.Of("Background colour");
    public static string TextColorLabel => Localized.Of("Text colour");
    public static string CustomBackgroundLabel => Localized.Of("Custom background colour");
    public static string CustomTextColorLabel => Localized.Of("Custom text colour");
    public static string ThemeColorLabel => Localized.Of("Allalin theme");
    public static string ThemeSchemeDetail => Localized.Of("Follows Light or Dark");
    public static string UseThemeColorsLabel => Localized.Of("Use the Allalin theme colours");

    public static string PreviewLabel => Localized.Of("Preview");
    public static string InvalidColorText => Localized.Of("Type a colour as # and six hexadecimal digits, such as #1E293B.");
    public static string LowContrastText => Localized.Of("These two colours are close, so text in a terminal may be hard to read.");

    public static string ProgramColorsLabel => Localized.Of("Draw programs' coloured text in the text colour too");
    public static string ProgramColorsNotice => Localized.Of("Your prompt, ls, git and many other programs colour some of their text themselves. While this is on, that text follows your text colour. Turn it off to keep each program's own colours.");

    public static string SaveFailureText => Localized.Of("Allalin could not remember these choices, so they will be back to their usual settings the next time Allalin starts. They do apply for the rest of this session.");

    /// <summary>The words the tab sits under.</summary>
    public string TabHeading => Heading;

    public string TextSizeHint => TextSizeNotice;
    public string ShellText => ShellLabel;
    public string ShellHint => ShellNotice;
    public string TextSizeText => TextSizeLabel;
    public string ScrollbackText => ScrollbackLabel;
    public string ScrollbackHint => ScrollbackNotice;
    public string RestoreText => RestoreLabel;
    public string RestoreHint => RestoreNotice;
    public string BehaviourText => BehaviourHeading;
    public string ColorsText => ColorsHeading;
    public string ColorsHint => ColorsNotice;
    public string SchemesText => SchemesLabel;
    public string BackgroundText => BackgroundLabel;
    public string TextColorText => TextColorLabel;
    public string CustomBackgroundText => CustomBackgroundLabel;
    public string CustomTextColorText => CustomTextColorLabel;
    public string ThemeColorText => ThemeColorLabel;
    public string UseThemeColorsText => UseThemeColorsLabel;
    public string PreviewText => PreviewLabel;
    public string LowContrastWarning => LowContrastText;
    public string ProgramColorsText => ProgramColorsLabel;
    public string ProgramColorsHint => ProgramColorsNotice;

    public bool HasTextColor => _text is not null;

    /// <summary>The colour the tab draws its sample prompt in right now: the text colour while programs follow it,
    /// the green Allalin keeps otherwise.</summary>
    public Color PreviewPromptColor => ProgramTextColor(DefaultPromptColor);

    /// <summary>The colour the tab draws its sample folder name in right now, likewise.</summary>
    public Color PreviewFolderColor => ProgramTextColor(DefaultFolderColor);

    public IReadOnlyList<TerminalColorScheme> Schemes { get; }
    public IReadOnlyList<TerminalColorChoice> BackgroundSwatches { get; }
    public IReadOnlyList<TerminalColorChoice> TextSwatches { get; }

    /// <summary>The background colour as it will be drawn, or null while the terminal keeps the Allalin theme's.</summary>
    public Color? BackgroundColor => TerminalSettings.ToColor(_background);

    /// <summary>The text colour as it will be drawn, or null while it follows the Allalin theme.</summary>
    public Color? TextColor => TerminalSettings.ToColor(_text);

    public bool HasCustomColors => _background is not null || _text is not null;

    /// <summary>Whether the two colours are close enough together for a terminal's text to be hard to read.</summary>
    public bool ShowsLowContrastWarning
    {
        get
        {
            // The warning needs both colours chosen. While either one follows the theme, no ratio
            // is computed.
            return BackgroundColor is { } background && TextColor is { } text
                && ContrastRatio(background, text) < MinimumReadableContrast;
        }
    }

    [ObservableProperty]
    public partial TerminalChoice SelectedShell { get; set; }

    [ObservableProperty]
    public partial TerminalChoice SelectedTextSize { get; set; }

    [ObservableProperty]
    public partial TerminalChoice SelectedScrollback { get; set; }

    [ObservableProperty]
    public partial bool RestoresSessions { get; set; }

    /// <summary>The scheme the two colours match, or null once they fit none.</summary>
    [ObservableProperty]
    public partial TerminalColorScheme? SelectedScheme { get; set; }

    [ObservableProperty]
    public partial TerminalColorChoice? SelectedBackgroundSwatch { get; set; }

    [ObservableProperty]
    public partial TerminalColorChoice? SelectedTextSwatch { get; set; }

    /// <summary>The background colour as typed; a valid one takes effect.</summary>
    [ObservableProperty]
    public partial string? BackgroundEntry { get; set; }

    [ObservableProperty]
    public partial string? TextEntry { get; set; }

    [ObservableProperty]
    public partial string? ColorEntryProblem { get; private set; }

    [ObservableProperty]
    public partial bool ProgramColorsFollowText { get; set; }

    /// <summary>The shown reason the choices are not kept, or null while they will be next time.</summary>
    [ObservableProperty]
    public partial string? SaveFailureMessage { get; private set; }

    /// <summary>The shells this computer offers, plus the current default and any not on the list, so the box
    /// always shows what is in force.</summary>
    public IReadOnlyList<TerminalChoice> Shells { get; }

    public IReadOnlyList<TerminalChoice> TextSizes { get; }

    public IReadOnlyList<TerminalChoice> Scrollbacks { get; }

    /// <summary>The chain of saves started by changing a setting, which finishes once the last of them has.</summary>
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

    internal static IReadOnlyList<TerminalChoice> ShellChoicesFor(
        IReadOnlyList<TerminalShellChoice> available, string? chosen)
    {
        // The null entry always comes first, which the constructor's Shells[0] fallback relies on.
        var choices = new List<TerminalChoice>
        {
            new(null, () => DefaultShellLabel),
        };
        foreach (var shell in available)
        {
            // The shell's name and path are fixed text and are not translated.
            var detail = $"{shell.Name} ({shell.Path})";
            choices.Add(new TerminalChoice(shell.Path, () => detail));
        }

        // A shell the settings file names that this computer does not offer still appears, so the
        // box shows what is in force.
        if (chosen is not null && choices.All(choice => !Equals(choice.Value, chosen)))
        {
            // The label is the raw stored path, since there is no name to show for a shell this
            // computer does not list.
            choices.Add(new TerminalChoice(chosen, () => chosen));
        }

        return choices;
    }

    internal static IReadOnlyList<TerminalChoice> TextSizeChoicesFor(double? chosen)
    {
        var sizes = TerminalSettings.OfferedTextSizes.Cast<double?>().ToList();

        // A size the settings file names that is not on the list still appears, so choosing again
        // reads back honestly; it is clamped to the offered range first.
        if (TerminalSettings.ClampTextSize(chosen) is { } size && !sizes.Contains(size))
        {
            sizes.Add(size);
        }

        var choices = new List<TerminalChoice> { new(null, () => DefaultTextSizeLabel) };
        choices.AddRange(sizes.OrderBy(value => value).Select(
            value => new TerminalChoice(value!.Value, () => ((int)value.Value).ToString(System.Globalization.CultureInfo.InvariantCulture))));
        return choices;
    }

    internal static IReadOnlyList<TerminalChoice> ScrollbackChoicesFor(int chosen)
    {
        // The stored line count is appended after clamping, and Distinct keeps it from appearing
        // twice when it is already one of the offered values.
        return TerminalSettings.OfferedScrollbacks
            .Append(TerminalSettings.ClampScrollback(chosen))
            .Distinct()
            .OrderBy(lines => lines)
            .Select(lines => new TerminalChoice(lines, () => lines.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)))
            .ToList();
    }

    /// <summary>The presets a visitor can pick, the Allalin theme (both colours follow it) first.</summary>
    internal static IReadOnlyList<TerminalColorScheme> SchemeChoices()
    {
        return new[]
        {
            new TerminalColorScheme(null, null, () => ThemeColorLabel),
            new TerminalColorScheme("#1E293B", "#E2E8F0", () => Localized.Of("Slate")),
            new TerminalColorScheme("#0B1220", "#C9D1D9", () => Localized.Of("Midnight")),
            new TerminalColorScheme("#1E1E1E", "#D4D4D4", () => Localized.Of("Graphite")),
            new TerminalColorScheme("#002B36", "#93A1A1", () => Localized.Of("Deep teal")),
            new TerminalColorScheme("#0C0C0C", "#33FF66", () => Localized.Of("Phosphor")),
            new TerminalColorScheme("#FFFFFF", "#1F2328", () => Localized.Of("Paper")),
            new TerminalColorScheme("#F4ECD8", "#433422", () => Localized.Of("Sepia")),
        };
    }

    internal static IReadOnlyList<TerminalColorChoice> BackgroundSwatchChoices()
    {
        return new[]
        {
            new TerminalColorChoice("#000000", () => Localized.Of("Black")),
            new TerminalColorChoice("#0B1220", () => Localized.Of("Midnight")),
            new TerminalColorChoice("#1E293B", () => Localized.Of("Slate")),
            new TerminalColorChoice("#1E1E1E", () => Localized.Of("Graphite")),
            new TerminalColorChoice("#002B36", () => Localized.Of("Deep teal")),
            new TerminalColorChoice("#2B1E2F", () => Localized.Of("Aubergine")),
            new TerminalColorChoice("#F4ECD8", () => Localized.Of("Sepia")),
            new TerminalColorChoice("#FFFFFF", () => Localized.Of("White")),
        };
    }

    internal static IReadOnlyList<TerminalColorChoice> TextSwatchChoices()
    {
        return new[]
        {
            new TerminalColorChoice("#FFFFFF", () => Localized.Of("White")),
            new TerminalColorChoice("#D4D4D4", () => Localized.Of("Light grey")),
            new TerminalColorChoice("#33FF66", () => Localized.Of("Green")),
            new TerminalColorChoice("#FFB000", () => Localized.Of("Amber")),
            new TerminalColorChoice("#67E8F9", () => Localized.Of("Cyan")),
            new TerminalColorChoice("#1F2328", () => Localized.Of("Ink")),
            new TerminalColorChoice("#433422", () => Localized.Of("Brown")),
            new TerminalColorChoice("#000000", () => Localized.Of("Black")),
        };
    }

    /// <summary>The WCAG contrast ratio between the two colours, 1 (none) to 21 (black on white).</summary>
    internal static double ContrastRatio(Color first, Color second)
    {
        var lighter = Math.Max(RelativeLuminance(first), RelativeLuminance(second));
        var darker = Math.Min(RelativeLuminance(first), RelativeLuminance(second));
        // The 0.05 offsets keep black from dividing by zero. Black on white gives (1 + 0.05) / (0
        // + 0.05) = 21, and two equal colours give 1.
        return (lighter + 0.05) / (darker + 0.05);
    }

    private static double RelativeLuminance(Color color) =>
        (0.2126 * Linear(color.R)) + (0.7152 * Linear(color.G)) + (0.0722 * Linear(color.B));

    private static double Linear(byte channel)
    {
        var value = channel / 255.0;
        // Converts an sRGB channel to linear light. For example, 128 gives 0.502, which is above
        // the 0.03928 threshold and becomes about 0.216.
        return value <= 0.03928 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
    }

    private Color ProgramTextColor(string programDefault)
    {
        // While the text colour follows the theme there is no colour to follow, so the program's
        // own default is shown even when the switch is on.
        return ProgramColorsFollowText && TextColor is { } text ? text : Color.Parse(programDefault);
    }

    [RelayCommand]
    private void UseThemeColors() => ChangeColors(null, null, fromEntry: false);

    /// <summary>A colour typed into one of the boxes: a valid one takes effect; one that is not yet a
    /// finished six-digit hex keeps nothing changed while it is typed; anything else is flagged so the
    /// visitor knows why nothing happened.</summary>
    private void TakeEntry(string? value, bool isBackground)
    {
        if (_syncingColors)
        {
            return;
        }

        string? normalized = null;
        // An empty or whitespace box leaves normalized null, which returns that one colour to
        // following the Allalin theme.
        if (!string.IsNullOrWhiteSpace(value))
        {
            normalized = TerminalSettings.NormalizeColor(value);
            if (normalized is null)
            {
                // Partial hex such as "#1E2" gets no message while it is typed. Something like
                // "#12GG" or "blue" is flagged instead.
                ColorEntryProblem = IsUnfinishedHex(value) ? null : InvalidColorText;
                return;
            }
        }

        ColorEntryProblem = null;
        // Only the edited side changes; the other colour is passed through as it stands.
        ChangeColors(isBackground ? normalized : _background, isBackground ? _text : normalized, fromEntry: true);
    }

    /// <summary>A hex colour still being typed, which must not be flagged as invalid.</summary>
    private static bool IsUnfinishedHex(string value)
    {
        var digits = value.Trim();
        digits = digits.StartsWith('#') ? digits[1..] : digits;
        // Six or more characters, or any non-hex character, count as finished. Once NormalizeColor
        // has rejected such a value, it is reported as invalid.
        return digits.Length < 6 && digits.All(Uri.IsHexDigit);
    }

    private void ChangeColors(string? background, string? text, bool fromEntry)
    {
        // Scheme and swatch values are normalized too, so the swatch and scheme matching in
        // SyncColorSelections compares like with like.
        _background = TerminalSettings.NormalizeColor(background);
        _text = TerminalSettings.NormalizeColor(text);
        if (!fromEntry)
        {
            // A typed-entry problem no longer applies once a scheme, swatch or theme reset has
            // replaced the colours.
            ColorEntryProblem = null;
        }

        // When the change came from typing, the boxes are left alone so the visitor's text is not
        // replaced by its normalized form mid-edit; scheme and swatch picks do rewrite them.
        SyncColorSelections(updateEntries: !fromEntry);
        OnPropertyChanged(nameof(BackgroundColor));
        OnPropertyChanged(nameof(TextColor));
        OnPropertyChanged(nameof(HasCustomColors));
        OnPropertyChanged(nameof(HasTextColor));
        OnPropertyChanged(nameof(PreviewPromptColor));
        OnPropertyChanged(nameof(PreviewFolderColor));
        OnPropertyChanged(nameof(ShowsLowContrastWarning));
        Remember();
    }

    /// <summary>Makes the picture, the swatches and the entry boxes agree with the two stored colours.</summary>
    private void SyncColorSelections(bool updateEntries)
    {
        // Setting SelectedScheme, the swatches or the entries raises their change handlers.
        // Without the flag, each would call ChangeColors again and save once per property.
        _syncingColors = true;
        try
        {
            // Becomes null when the pair fits no preset. The null-check in OnSelectedSchemeChanged
            // keeps that from clearing the colours.
            SelectedScheme = Schemes.FirstOrDefault(scheme => scheme.Matches(_background, _text));
            SelectedBackgroundSwatch = BackgroundSwatches.FirstOrDefault(swatch => swatch.Hex == _background);
            SelectedTextSwatch = TextSwatches.FirstOrDefault(swatch => swatch.Hex == _text);
            if (updateEntries)
            {
                BackgroundEntry = _background;
                TextEntry = _text;
            }
        }
        finally
        {
            _syncingColors = false;
        }
    }

    /// <summary>What this computer offers, or nothing rather than failing the page.</summary>
    private IReadOnlyList<TerminalShellChoice> AvailableShells()
    {
        try
        {
            // Any failure is logged and treated as an empty list, so the page still opens with the
            // default entry and the stored shell.
            return TerminalShell.AvailableOnThisPlatform();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The shells this computer offers could not be listed");
            return Array.Empty<TerminalShellChoice>();
        }
    }

    /// <summary>Saves the visitor's choices in the background, so the page never waits on the disk and a
    /// choice made quickly - or on two changes at once - cannot be lost.</summary>
    private void Remember()
    {
        if (_seeding)
        {
            return;
        }

        // A new attempt hides the previous failure; it reappears only if this save also fails.
        SaveFailureMessage = null;
        var current = _stored.Current;
        // Copying from the stored settings keeps any fields this page does not edit.
        var settings = current with
        {
            ShellPath = SelectedShell is null ? current.ShellPath : SelectedShell.Value as string,
            TextSize = SelectedTextSize is null ? current.TextSize : SelectedTextSize.Value as double?,
            Scrollback = SelectedScrollback?.Value as int? ?? current.Scrollback,
            RestoresSessions = RestoresSessions,
            BackgroundColor = _background,
            TextColor = _text,
            ProgramColorsFollowText = ProgramColorsFollowText,
        };

        lock (_sync)
        {
            // Each save waits for the one before it, so they reach storage in the order the
            // choices were made, and the last choice is the one left. The lock keeps two quick
            // changes from both chaining onto the same earlier task.
            _writes = SaveAfterAsync(_writes, settings);
        }
    }

    private async Task SaveAfterAsync(Task previousWrite, TerminalSettings settings)
    {
        // The earlier save catches its own storage failure, so one failed write does not stop the
        // later ones from running.
        await previousWrite;
        try
        {
            await _stored.SetAsync(settings);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The terminal choices could not be persisted");
            // The choices already apply for this session; only keeping them for next time failed,
            // and the message says so.
            SaveFailureMessage = SaveFailureText;
        }
    }

    /// <summary>
    /// Stops the language subscription started in the constructor, so a closed page no longer
    /// redraws.
    /// </summary>
    public void Dispose() => StopRedrawingWhenTheLanguageChanges();

    protected override void RedrawForLanguage()
    {
        base.RedrawForLanguage();
        foreach (var choice in Shells)
        {
            choice.RefreshLocalizedText();
        }

        foreach (var choice in TextSizes)
        {
            choice.RefreshLocalizedText();
        }

        foreach (var choice in Scrollbacks)
        {
            choice.RefreshLocalizedText();
        }

        foreach (var scheme in Schemes)
        {
            scheme.RefreshLocalizedText();
        }

        foreach (var swatch in BackgroundSwatches.Concat(TextSwatches))
        {
            swatch.RefreshLocalizedText();
        }
    }

    partial void OnSelectedShellChanged(TerminalChoice value) => Remember();

    partial void OnSelectedTextSizeChanged(TerminalChoice value) => Remember();

    partial void OnSelectedScrollbackChanged(TerminalChoice value) => Remember();

    partial void OnRestoresSessionsChanged(bool value) => Remember();

    partial void OnSelectedSchemeChanged(TerminalColorScheme? value)
    {
        // Null is ignored, because the scheme is cleared whenever the colours fit no preset, and
        // that must not undo the visitor's own colours.
        if (!_syncingColors && value is not null)
        {
            ChangeColors(value.Background, value.Text, fromEntry: false);
        }
    }

    partial void OnSelectedBackgroundSwatchChanged(TerminalColorChoice? value)
    {
        if (!_syncingColors && value is not null)
        {
            ChangeColors(value.Hex, _text, fromEntry: false);
        }
    }

    partial void OnSelectedTextSwatchChanged(TerminalColorChoice? value)
    {
        if (!_syncingColors && value is not null)
        {
            ChangeColors(_background, value.Hex, fromEntry: false);
        }
    }

    /// <summary>
    /// Every keystroke arrives here; TakeEntry decides whether it is complete enough to apply.
    /// </summary>
    partial void OnBackgroundEntryChanged(string? value) => TakeEntry(value, isBackground: true);

    partial void OnTextEntryChanged(string? value) => TakeEntry(value, isBackground: false);

    partial void OnProgramColorsFollowTextChanged(bool value)
    {
        // Both preview colours depend on this switch as well as on the text colour.
        OnPropertyChanged(nameof(PreviewPromptColor));
        OnPropertyChanged(nameof(PreviewFolderColor));
        Remember();
    }
}
