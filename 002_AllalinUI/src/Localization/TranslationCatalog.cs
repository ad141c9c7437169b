namespace Allalin.UI.Localization;

/// <summary>The translated text of each language Allalin speaks, keyed by the English text.</summary>
public static class TranslationCatalog
{
    private static readonly IReadOnlyDictionary<string, string> NoTranslations =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// The catalog of <paramref name="language"/>; English, and a language with no
    /// catalog, have none, so <see cref="Localized.Of"/> passes the English text through.
    /// </summary>
    public static IReadOnlyDictionary<string, string> For(Language language) => language switch
    {
        Language.French => FrenchTranslations.Entries,
        Language.German => GermanTranslations.Entries,
        Language.Spanish => SpanishTranslations.Entries,
        Language.Chinese => ChineseTranslations.Entries,
        _ => NoTranslations,
    };
}
