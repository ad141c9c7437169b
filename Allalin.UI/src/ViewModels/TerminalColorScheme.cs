using Avalonia.Media;

namespace Allalin.UI.ViewModels;

/// <summary>One "Colors" preset <c>Settings → Terminal</c> offers - a background/text pair and the
/// name shown on its swatch.</summary>
/// <remarks>
/// <see cref="Background"/> <b>and</b> <see cref="Text"/> both <c>null</c> is the "Theme" swatch: an
/// explicit no-override state rather than a hex string. A custom preset is this same shape, just with
/// its own name and colors.
/// </remarks>
public sealed class TerminalColorScheme : ViewModelBase
{
    /// <param name="label">Produces the name shown on this swatch - a function, for the same reason
    /// <see cref="TerminalChoice"/>'s <c>Label</c> is one: a built-in preset's name must be re-read every
    /// time it is drawn; a custom preset's is the user's own name - both are just "some text to show",
    /// which a function covers without differentiating them at construction.</param>
    public TerminalColorScheme(string? background, string? text, Func<string> label)
    {
        ArgumentNullException.ThrowIfNull(label);
        // Both go through the same normalization as stored settings. A null input stays null,
        // meaning no override.
        Background = TerminalSettings.NormalizeColor(background);
        Text = TerminalSettings.NormalizeColor(text);
        _label = label;
    }

    /// <inheritdoc cref="TerminalSettingsViewModel.Background"/>
    public string? Background { get; }

    /// <inheritdoc cref="TerminalSettingsViewModel.Text"/>
    public string? Text { get; }

    /// <summary>
    /// Recomputed on each read from the normalized hex. Null stays null, for the Theme swatch.
    /// </summary>
    public Color? BackgroundColor => TerminalSettings.ToColor(Background);
    public Color? TextColor => TerminalSettings.ToColor(Text);

    public string Label => _label();

    /// <summary>The hex pair this preset sets, or <see cref="TerminalSettingsViewModel.ThemeSchemeDetail">
    /// "Theme"</see> for a preset that sets no background - a letter's-worth of context under a swatch,
    /// not a separate line the user must hunt for.</summary>
    public string Detail => Background is null
        ? TerminalSettingsViewModel.ThemeSchemeDetail
        : $"{Background} / {Text}";

    /// <summary>True when this preset is <b>exactly</b> the given background/text pair - the "which
    /// preset, if any, is already in effect" check.</summary>
    public bool Matches(string? background, string? text) =>
        string.Equals(Background, background, StringComparison.Ordinal)
        && string.Equals(Text, text, StringComparison.Ordinal);

    public override string ToString() => Label;

    private readonly Func<string> _label;
}
