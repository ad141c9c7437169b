using Avalonia.Media;

namespace Allalin.UI;

/// <summary>
/// What the sixteen ANSI colours answer to when the user has not chosen a theme.
///
/// <em>Black</em> is the background, <em>BrightBlack</em> is half way between the
/// foreground and that background, and every other colour is the foreground.
/// </summary>
public static class TerminalProgramColors
{
    public const int AnsiColorCount = 16;

    /// <summary>The colour-slot index of <c>black</c> in <see cref="TerminalPalette"/>.</summary>
    public const int Black = 0;

    /// <summary>The colour-slot index of <c>BrightBlack</c> in <see cref="TerminalPalette"/>.</summary>
    public const int BrightBlack = AnsiColorCount / 2;

    /// <summary>24-bit <c>0xRRGGBB</c> value the ANSI colours a program didn't set itself get.</summary>
    public static int[] Palette(Color text, Color background)
    {
        var result = new int[AnsiColorCount];

        var @default = Rgb(text);
        // Each channel is the midpoint rounded down: text 255 and background 0 give 127.
        var muted = Rgb(Color.FromRgb(
            Halfway(text.R, background.R),
            Halfway(text.G, background.G),
            Halfway(text.B, background.B)));

        for (var index = 0; index < AnsiColorCount; index++)
        {
            result[index] = index switch
            {
                Black => Rgb(background),
                BrightBlack => muted,
                _ => @default
            };
        }

        return result;
    }

    /// <summary>
    /// The colour as the terminal layer writes it: red, green and blue, eight bits each,
    /// from the high end.
    /// </summary>
    public static int Rgb(Color color) => (color.R << 16) | (color.G << 8) | color.B;

    /// <summary>
    /// The midpoint of two channel values, rounded down.
    /// </summary>
    private static byte Halfway(byte from, byte to) => (byte)((from + to) / 2);
}
