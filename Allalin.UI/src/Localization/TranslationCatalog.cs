namespace Allalin.UI.Localization;

/// <summary>The translations of each language Allalin speaks, keyed by the English text.</summary>
public static class TranslationCatalog
{
    /// <summary>English needs no translation: every string passes through as written.</summary>
    private static readonly IReadOnlyDictionary<string, string> NoTranslations =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>The English-keyed translations for <paramref name="language"/>.</summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="language"/> is not a language Allalin speaks.
    /// </exception>
    public static IReadOnlyDictionary<string, string> For(Language language) => language switch
    {
        Language.English => NoTranslations,
        Language.French => FrenchTranslations.Entries,
        Language.German => GermanTranslations.Entries,
        Language.Spanish => SpanishTranslations.Entries,
        Language.Chinese => ChineseTranslations.Entries,
        _ => throw new ArgumentOutOfRangeException(nameof(language), language, "That is not a language Allalin speaks."),
    };
}
