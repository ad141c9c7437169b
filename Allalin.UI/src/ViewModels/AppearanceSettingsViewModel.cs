using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// The Appearance section of Settings: the style Allalin is drawn in, and, where the appearance
/// store was supplied, the text size, font and accent colour.
/// </summary>
/// <remarks>
/// Every pick applies at once through the shared preferences and is then saved; saves are chained so
/// the last pick is the one stored last. Until a style is chosen the list shows the one this
/// computer's theme asks for, and follows it.
/// </remarks>
public partial class AppearanceSettingsViewModel : ViewModelBase, IDisposable
{
    private readonly StoredStylePreference _style;
    private readonly StyleWatcher _watcher;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger<AppearanceSettingsViewModel> _logger;
    private readonly StoredAppearancePreference? _appearance;
    private readonly object _sync = new();
    private Task _writes = Task.CompletedTask;
    private bool _seeding;
    private bool _disposed;

    public AppearanceSettingsViewModel(
        StoredStylePreference style,
        StyleWatcher watcher,
        IUiDispatcher dispatcher,
        ILogger<AppearanceSettingsViewModel> logger,
        StoredAppearancePreference? appearance = null)
    {
        ArgumentNullException.ThrowIfNull(style);
        ArgumentNullException.ThrowIfNull(watcher);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(logger);
        _style = style;
        _watcher = watcher;
        _dispatcher = dispatcher;
        _logger = logger;
        _appearance = appearance;

        Styles = [.. StyleCatalog.All.Select(definition => new StyleChoice(definition))];
        Seed();
        _watcher.Changed += OnPlatformStyleChanged;
        RedrawWhenTheLanguageChanges();
    }

    public static string Heading => Localized.Of("Appearance");
    public static string StyleLabel => Localized.Of("Style");
    public static string TextSizeLabel => Localized.Of("Text size");
    public static string FontLabel => Localized.Of("Font");
    public static string AccentLabel => Localized.Of("Accent colour");
    public static string RestoreDefaultsLabel => Localized.Of("Restore defaults");
    public static string AppliesAtOnceNotice => Localized.Of("Your choice applies straight away, to every Allalin window, and is kept the next time Allalin starts.");
    public static string SaveFailureText => Localized.Of("Allalin could not remember this choice, so it may look different next time it starts. Your choice does apply for the rest of this session.");

    public string HeadingText => Heading;
    public string StyleText => StyleLabel;
    public string TextSizeText => TextSizeLabel;
    public string FontText => FontLabel;
    public string AccentText => AccentLabel;
    public string RestoreDefaultsText => RestoreDefaultsLabel;
    public string AppliesAtOnceText => AppliesAtOnceNotice;

    /// <summary>Every style Allalin offers.</summary>
    public IReadOnlyList<StyleChoice> Styles { get; }

    public IReadOnlyList<AppearanceOption> TextSizes => AppearanceCatalog.TextSizes;
    public IReadOnlyList<AppearanceOption> Fonts => AppearanceCatalog.Fonts;
    public IReadOnlyList<AppearanceOption> Accents => AppearanceCatalog.Accents;

    /// <summary>Whether text size, font and accent can be chosen here.</summary>
    public bool CanCustomize => _appearance is not null;

    [ObservableProperty] public partial StyleChoice? SelectedStyle { get; set; }
    [ObservableProperty] public partial AppearanceOption? SelectedTextSize { get; set; }
    [ObservableProperty] public partial AppearanceOption? SelectedFont { get; set; }
    [ObservableProperty] public partial AppearanceOption? SelectedAccent { get; set; }

    /// <summary>Shown only after a choice could not be saved; cleared by the next pick.</summary>
    [ObservableProperty] public partial string? SaveFailureMessage { get; private set; }

    /// <summary>The save the last pick is chained behind; never faulted.</summary>
    internal Task WritesInFlight { get { lock (_sync) return _writes; } }

    /// <summary>Puts text size, font and accent back to Allalin's own.</summary>
    [RelayCommand]
    private void RestoreDefaults()
    {
        if (_appearance is null)
        {
            return;
        }

        Customize(AppearanceCustomization.Default);
        Seed();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _watcher.Changed -= OnPlatformStyleChanged;
        StopRedrawingWhenTheLanguageChanges();
    }

    partial void OnSelectedStyleChanged(StyleChoice? value)
    {
        if (_seeding || _disposed || value is null || _style.Selected == value.Style)
        {
            return;
        }

        SaveFailureMessage = null;
        Chain(() => _style.SetAsync(value.Style, CancellationToken.None), "The style choice could not be saved");
    }

    partial void OnSelectedTextSizeChanged(AppearanceOption? value) => Picked();

    partial void OnSelectedFontChanged(AppearanceOption? value) => Picked();

    partial void OnSelectedAccentChanged(AppearanceOption? value) => Picked();

    private void Picked()
    {
        if (_seeding || _disposed || _appearance is null
            || SelectedTextSize?.Value is not AppearanceTextSize size
            || SelectedFont?.Value is not AppearanceFont font
            || SelectedAccent?.Value is not AppearanceAccent accent)
        {
            return;
        }

        var customization = new AppearanceCustomization(size, font, accent);
        if (customization != _appearance.Current)
        {
            Customize(customization);
        }
    }

    private void Customize(AppearanceCustomization customization)
    {
        SaveFailureMessage = null;
        // The shared preference is set at once, so open windows restyle before the write finishes.
        _appearance!.Preference.Set(customization);
        Chain(() => _appearance.SetAsync(customization, CancellationToken.None), "The appearance choice could not be saved");
    }

    private void Chain(Func<Task> save, string failure)
    {
        lock (_sync)
        {
            _writes = SaveAfterAsync(_writes, save, failure);
        }
    }

    private async Task SaveAfterAsync(Task previous, Func<Task> save, string failure)
    {
        await previous;
        try
        {
            await save();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, failure);
            SaveFailureMessage = SaveFailureText;
        }
    }

    /// <summary>Shows the stored choices, or this computer's style while none was chosen, without saving them.</summary>
    private void Seed()
    {
        _seeding = true;
        try
        {
            var style = _style.Selected ?? _watcher.Current;
            SelectedStyle = Styles.FirstOrDefault(choice => choice.Style == style);
            if (_appearance is not null)
            {
                var current = _appearance.Current;
                SelectedTextSize = AppearanceCatalog.Find(current.TextSize);
                SelectedFont = AppearanceCatalog.Find(current.Font);
                SelectedAccent = AppearanceCatalog.Find(current.Accent);
            }
        }
        finally
        {
            _seeding = false;
        }
    }

    private void OnPlatformStyleChanged(object? sender, EventArgs args) =>
        _dispatcher.Post(() =>
        {
            if (!_disposed && _style.Selected is null)
            {
                Seed();
            }
        });

    /// <inheritdoc />
    protected override void RedrawForLanguage()
    {
        base.RedrawForLanguage();
        foreach (var style in Styles)
        {
            style.RefreshLocalizedText();
        }
    }
}
