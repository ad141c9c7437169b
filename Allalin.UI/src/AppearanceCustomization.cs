namespace Allalin.UI;

/// <summary>
/// How the product renders its text, from the user's Appearance settings: the
/// reading size, the typeface, and the accent colour.
///
/// Every choice is one of the offers in <see cref="AppearanceCatalog"/>.
/// </summary>
public readonly record struct AppearanceCustomization(
    AppearanceTextSize TextSize,
    AppearanceFont Font,
    AppearanceAccent Accent)
{
    /// <summary>The type scale's own sizes, the Inter typeface, and the system
    /// accent: the appearance before the user customized it.</summary>
    public static AppearanceCustomization Default { get; } = new(
        AppearanceTextSize.Default,
        AppearanceFont.Inter,
        AppearanceAccent.System);

    /// <summary>True when nothing differs from the built-in appearance.</summary>
    public bool IsDefault => this == Default;

    /// <summary><c>this</c> when every choice is one Allalin offers; a look built on
    /// another value is a programming error, not something to paint.</summary>
    public AppearanceCustomization Validated()
    {
        // The checks run in field order, so when several fields are invalid only the text size is
        // reported.
        if (!AppearanceCatalog.Offers(TextSize))
        {
            throw new ArgumentOutOfRangeException(nameof(TextSize), TextSize, "Only a text size Allalin offers can be chosen.");
        }
        if (!AppearanceCatalog.Offers(Font))
        {
            throw new ArgumentOutOfRangeException(nameof(Font), Font, "Only a font Allalin offers can be chosen.");
        }
        if (!AppearanceCatalog.Offers(Accent))
        {
            throw new ArgumentOutOfRangeException(nameof(Accent), Accent, "Only an accent colour Allalin offers can be chosen.");
        }
        // The result is the same value unchanged; validating never substitutes a default.
        return this;
    }
}
