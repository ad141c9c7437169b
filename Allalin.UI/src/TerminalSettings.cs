using System.Globalization;
using Avalonia.Media;

namespace Allalin.UI;

/// <summary>
/// The Terminal settings: the shell a new terminal starts, the text size and scrollback every
/// terminal uses, whether the tabs are reopened at launch, and the colours.
/// </summary>
/// <param name="ShellPath">The shell a new terminal starts, or null for this computer's own.</param>
/// <param name="TextSize">The text size in pixels, or null for the default.</param>
/// <param name="Scrollback">How many lines each terminal keeps.</param>
/// <param name="RestoresSessions">Whether the terminal tabs open at exit are reopened at launch.</param>
/// <param name="BackgroundColor">The background as #rrggbb, or null to follow the Allalin theme.</param>
/// <param name="TextColor">The text colour as #rrggbb, or null to follow the Allalin theme.</param>
/// <param name="ProgramColorsFollowText">Whether programs' coloured text is drawn in the text colour.</param>
public sealed record TerminalSettings(
    string? ShellPath,
    double? TextSize,
    int Scrollback,
    bool RestoresSessions,
    string? BackgroundColor,
    string? TextColor,
    bool ProgramColorsFollowText)
{
    public const double SmallestTextSize = 8;
    public const double LargestTextSize = 32;
    public const int FewestScrollbackLines = 100;
    public const int MostScrollbackLines = 100_000;
    public const int DefaultScrollback = 10_000;

    /// <summary>What is in force before anything is chosen.</summary>
    public static TerminalSettings Default { get; } = new(null, null, DefaultScrollback, true, null, null, false);

    /// <summary>The text sizes the settings page offers.</summary>
    public static IReadOnlyList<double> OfferedTextSizes { get; } = [10, 11, 12, 13, 14, 16, 18, 20, 24];

    /// <summary>The scrollback lengths the settings page offers.</summary>
    public static IReadOnlyList<int> OfferedScrollbacks { get; } = [1_000, 5_000, DefaultScrollback, 50_000, MostScrollbackLines];

    /// <summary>The same settings with every value inside its range and every colour in one form.</summary>
    public TerminalSettings Normalized() => this with
    {
        ShellPath = string.IsNullOrWhiteSpace(ShellPath) ? null : ShellPath.Trim(),
        TextSize = ClampTextSize(TextSize),
        Scrollback = ClampScrollback(Scrollback),
        BackgroundColor = NormalizeColor(BackgroundColor),
        TextColor = NormalizeColor(TextColor),
    };

    /// <summary>A text size inside the range, or null for the default.</summary>
    public static double? ClampTextSize(double? size) =>
        size is { } value && double.IsFinite(value) ? Math.Clamp(value, SmallestTextSize, LargestTextSize) : null;

    public static int ClampScrollback(int lines) => Math.Clamp(lines, FewestScrollbackLines, MostScrollbackLines);

    /// <summary>
    /// A colour written as six hexadecimal digits, with or without a leading #, as #rrggbb; null
    /// for anything else.
    /// </summary>
    public static string? NormalizeColor(string? color)
    {
        var digits = color?.Trim();
        if (digits is null)
        {
            return null;
        }

        digits = digits.StartsWith('#') ? digits[1..] : digits;
        return digits.Length == 6 && int.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _)
            ? "#" + digits.ToLowerInvariant()
            : null;
    }

    /// <summary>The colour to draw, or null when none is chosen.</summary>
    public static Color? ToColor(string? color) => NormalizeColor(color) is { } hex ? Color.Parse(hex) : null;
}
