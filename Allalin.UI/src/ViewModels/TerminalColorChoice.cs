using Avalonia.Media;

namespace Allalin.UI.ViewModels;

/// <summary>One of the color swatches <see cref="TerminalSettingsViewModel"/>'s per-profile background
/// / text color pickers show - a color the user can pick and a function producing the label under it.</summary>
/// <remarks>See <see cref="TerminalChoice"/> for why the label is a function rather than a fixed
/// string.</remarks>
public sealed class TerminalColorChoice : ViewModelBase
{
    /// <summary><paramref name="hex"/> is validated as a #RRGGBB value here, once, through the same
    /// <see cref="TerminalSettings.NormalizeColor"/> the stored value itself goes through - so holding
    /// a <see cref="TerminalColorChoice"/> is proof the hex is parseable, not a claim it is.</summary>
    public TerminalColorChoice(string hex, Func<string> label)
    {
        ArgumentNullException.ThrowIfNull(label);
        // A value that NormalizeColor rejects fails here, at construction. It cannot surface later
        // when a binding reads it.
        Hex = TerminalSettings.NormalizeColor(hex)
            ?? throw new ArgumentException("Not an opaque #RRGGBB colour.", nameof(hex));
        // Parsed once from the normalized hex. Color and Hex therefore always describe the same
        // value.
        Color = Avalonia.Media.Color.Parse(Hex);
        _label = label;
    }

    /// <summary>The color as stored: a normalized #RRGGBB value, never null.</summary>
    public string Hex { get; }

    /// <summary><see cref="Hex"/> already parsed, exposed alongside the hex rather than recomputed per
    /// binding.</summary>
    public Color Color { get; }

    public string Label => _label();

    /// <summary>The label plus the hex itself: a swatch's only other identifier is its color, which a
    /// colour-vision-impaired user may not be able to read off it - the hex is the screen-readable
    /// backstop.</summary>
    public string AccessibleName => $"{Label} ({Hex})";

    /// <summary>
    /// ToString gives the accessible name, so anything falling back to it still carries the hex
    /// alongside the label.
    /// </summary>
    public override string ToString() => AccessibleName;

    private readonly Func<string> _label;
}
