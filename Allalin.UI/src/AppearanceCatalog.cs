using Avalonia.Media;
using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>
/// The appearance choices Allalin offers.
///
/// Everything a picker can offer and the look it produces lives here, next to its
/// stored value, so the picker can never offer a choice the look does not
/// recognise, nor the other way round.
/// </summary>
public static class AppearanceCatalog
{
    /// <summary>Text scale factors over the type scale's default (1.0).</summary>
    public static IReadOnlyList<AppearanceOption> TextSizes { get; } =
    [
        new(AppearanceTextSize.Default, "default", () => Localized.Of("Default")),
        new(AppearanceTextSize.Large, "large", () => Localized.Of("Large"), scale: 1.15),
        new(AppearanceTextSize.Larger, "larger", () => Localized.Of("Larger"), scale: 1.30),
        new(AppearanceTextSize.Largest, "largest", () => Localized.Of("Largest"), scale: 1.50),
    ];

    /// <summary>Fonts Allalin offers.</summary>
    public static IReadOnlyList<AppearanceOption> Fonts { get; } =
    [
        new(AppearanceFont.Inter, "inter", () => Localized.Of("Inter (Allalin default)")),
        new(AppearanceFont.System, "system", () => Localized.Of("This computer's own font")),
        new(AppearanceFont.Monospaced, "monospaced", () => Localized.Of("JetBrains Mono (monospaced)")),
    ];

    /// <summary>Accent colours; the system accent carries no colour of its own.</summary>
    public static IReadOnlyList<AppearanceOption> Accents { get; } =
    [
        new(AppearanceAccent.System, "system", () => Localized.Of("This computer's accent")),
        new(AppearanceAccent.Blue, "blue", () => Localized.Of("Blue"), color: Color.Parse("#0063B1")),
        new(AppearanceAccent.Teal, "teal", () => Localized.Of("Teal"), color: Color.Parse("#00777A")),
        new(AppearanceAccent.Green, "green", () => Localized.Of("Green"), color: Color.Parse("#107C10")),
        new(AppearanceAccent.Purple, "purple", () => Localized.Of("Purple"), color: Color.Parse("#744DA9")),
        new(AppearanceAccent.Pink, "pink", () => Localized.Of("Pink"), color: Color.Parse("#BF0077")),
        new(AppearanceAccent.Orange, "orange", () => Localized.Of("Orange"), color: Color.Parse("#C24E00")),
        new(AppearanceAccent.Red, "red", () => Localized.Of("Red"), color: Color.Parse("#C42B1C")),
    ];

    /// <summary>
    /// Each overload searches only its own list, so a text size is never looked up among fonts or
    /// accents.
    /// </summary>
    public static AppearanceOption Find(AppearanceTextSize size) => Find(TextSizes, size);
    public static AppearanceOption Find(AppearanceFont font) => Find(Fonts, font);
    public static AppearanceOption Find(AppearanceAccent accent) => Find(Accents, accent);

    /// <summary>
    /// Offers is false for any value missing from the lists, such as a number cast to the enum or
    /// an enum member added without an entry here.
    /// </summary>
    public static bool Offers(AppearanceTextSize size) => Find(size) is not null;
    public static bool Offers(AppearanceFont font) => Find(font) is not null;
    public static bool Offers(AppearanceAccent accent) => Find(accent) is not null;

    /// <summary>The scale the look applies for a choice (1.0, the type scale's own
    /// size, for a value Allalin does not offer).</summary>
    public static double ScaleFor(AppearanceTextSize size) => Find(size)?.Scale ?? 1;

    /// <summary>The look's own recolour for a choice (<c>null</c> when the choice
    /// carries no colour).</summary>
    public static Color? ColorFor(AppearanceAccent accent) => Find(accent)?.Color;

    /// <summary>The choice a string from the settings file stands for in
    /// <typeparamref name="T"/>'s own vocabulary, <c>null</c> for any string it does
    /// not speak or when there is none at all.</summary>
    public static T? FindStored<T>(string? stored) where T : struct, Enum
    {
        // An empty or blank setting means nothing has been stored yet; callers fall back on their
        // own default.
        if (string.IsNullOrWhiteSpace(stored))
        {
            return null;
        }
        // Trimming plus the case-insensitive match below lets " Large " and "LARGE" both read back
        // as the "large" offer.
        var value = stored.Trim();
        // The first match wins, so two offers sharing a stored string would make the second one
        // unreachable from the settings file.
        var option = ListFor<T>().FirstOrDefault(candidate =>
            string.Equals(candidate.StoredValue, value, StringComparison.OrdinalIgnoreCase));
        // The pattern test also guards the type: the list for T only holds T values, but the
        // result is still unwrapped only when it really is a T.
        return option?.Value is T chosen ? chosen : null;
    }

    /// <summary>The stable identifier <see cref="FindStored{T}"/> reads back. A value
    /// Allalin does not offer is a programming error.</summary>
    public static string StoredValueFor<T>(T value) where T : struct, Enum =>
        ListFor<T>().FirstOrDefault(option => option.Value.Equals(value))?.StoredValue
        ?? throw new ArgumentOutOfRangeException(nameof(value), value, "Only a choice Allalin offers can be stored.");

    /// <summary>
    /// T selects the list by exact type, so FindStored and StoredValueFor agree on one vocabulary
    /// per enum.
    /// </summary>
    private static IReadOnlyList<AppearanceOption> ListFor<T>() where T : struct, Enum
    {
        if (typeof(T) == typeof(AppearanceTextSize)) return TextSizes;
        if (typeof(T) == typeof(AppearanceFont)) return Fonts;
        if (typeof(T) == typeof(AppearanceAccent)) return Accents;
        // Any other enum type is rejected outright rather than given an empty list.
        throw new ArgumentException($"{typeof(T).Name} is not an appearance choice.");
    }

    /// <summary>
    /// Value holds a boxed enum, and Equals on it compares both type and number, so Fonts and
    /// Accents entries that share a number never match each other.
    /// </summary>
    private static AppearanceOption? Find<T>(IReadOnlyList<AppearanceOption> options, T value)
        where T : struct, Enum =>
        options.FirstOrDefault(option => option.Value.Equals(value));
}
