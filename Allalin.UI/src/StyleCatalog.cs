namespace Allalin.UI;

/// <summary>
/// The styles Allalin offers. A saved choice is matched here by its stored value.
/// </summary>
public static class StyleCatalog
{
    /// <summary>
    /// The stored values must differ from each other, because FindStored returns the first match.
    /// </summary>
    public static IReadOnlyList<StyleDefinition> All { get; } =
    [
        new StyleDefinition(AppearanceStyle.Light, storedValue: "light", englishName: "Light", baseVariant: AppearanceStyle.Light),
        new StyleDefinition(AppearanceStyle.Dark, storedValue: "dark", englishName: "Dark", baseVariant: AppearanceStyle.Dark),
    ];

    /// <summary>The one defined style, or nothing when it is not offered.</summary>
    public static StyleDefinition? Find(AppearanceStyle style) =>
        All.FirstOrDefault(definition => definition.Style == style);

    public static bool Offers(AppearanceStyle style) => Find(style) is not null;

    /// <summary>The style whose name was stored, matched without caring how it is cased; absent when the stored name
    /// names nothing defined or there was no stored name at all.</summary>
    public static StyleDefinition? FindStored(string? stored)
    {
        // A null, empty or blank value counts as no stored choice.
        if (string.IsNullOrWhiteSpace(stored))
        {
            return null;
        }

        // Spaces around the saved value and its casing are ignored, so " DARK " finds Dark.
        var value = stored.Trim();

        return All.FirstOrDefault(definition => string.Equals(definition.StoredValue, value, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// A visual style Allalin offers: the value it is stored under, what it is called on screen, and which base variant
/// it is drawn on.
/// </summary>
public sealed record StyleDefinition
{
    public StyleDefinition(AppearanceStyle style, string storedValue, string englishName, AppearanceStyle baseVariant)
    {
        // An undefined enum value is refused: it has no identity of its own.
        if (!Enum.IsDefined(style))
        {
            throw new ArgumentOutOfRangeException(nameof(style), style, "A style needs an identity of its own.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(storedValue);
        ArgumentException.ThrowIfNullOrWhiteSpace(englishName);

        // The base has to be Light or Dark, since those are the only two bases a style can be
        // drawn on.
        if (baseVariant is not (AppearanceStyle.Light or AppearanceStyle.Dark))
        {
            throw new ArgumentOutOfRangeException(nameof(baseVariant), baseVariant, "A style is drawn on a light or a dark base.");
        }

        Style = style;
        StoredValue = storedValue;
        EnglishName = englishName;
        BaseVariant = baseVariant;
    }

    public AppearanceStyle Style { get; }

    public string StoredValue { get; }

    public string EnglishName { get; }

    public AppearanceStyle BaseVariant { get; }
}
