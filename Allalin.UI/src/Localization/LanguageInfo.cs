using System.Collections.ObjectModel;

namespace Allalin.UI.Localization;

/// <summary>The display data Allalin needs about one <see cref="Language"/>.</summary>
/// <remarks>English, French, German, Spanish and Chinese can be chosen.</remarks>
public sealed class LanguageInfo
{
    /// <summary>
    /// Order matters: All promises English first, and TryParseTag and For return the first match,
    /// so each language and tag must appear exactly once.
    /// </summary>
    private static readonly IReadOnlyList<LanguageInfo> AllLanguages =
        new ReadOnlyCollection<LanguageInfo>(
        [
            new(Language.English, "en", "English", "English"),
            new(Language.French, "fr", "French", "Français"),
            new(Language.German, "de", "German", "Deutsch"),
            new(Language.Spanish, "es", "Spanish", "Español"),
            new(Language.Chinese, "zh", "Chinese", "中文"),
        ]);

    /// <summary>
    /// Private so that the five entries in AllLanguages are the only instances; For never builds a
    /// new one.
    /// </summary>
    private LanguageInfo(Language language, string tag, string englishName, string nativeName)
    {
        Language = language;
        Tag = tag;
        EnglishName = englishName;
        NativeName = nativeName;
    }

    /// <summary>Every language Allalin can display, with English always first.</summary>
    public static IReadOnlyList<LanguageInfo> All => AllLanguages;

    /// <summary>The language this describes.</summary>
    public Language Language { get; }

    /// <summary>The language tag <see cref="Language"/> is known by everywhere else.</summary>
    public string Tag { get; }

    /// <summary>The language's name in English.</summary>
    public string EnglishName { get; }

    /// <summary>The language's name as its own speakers spell it.</summary>
    public string NativeName { get; }

    /// <summary>Returns what Allalin knows about <paramref name="language"/>.</summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="language"/> is not one of the languages described here.
    /// </exception>
    public static LanguageInfo For(Language language) =>
        AllLanguages.FirstOrDefault(info => info.Language == language)
        ?? throw new ArgumentOutOfRangeException(
             nameof(language),
             language,
             "That is not a language Allalin speaks.");

    /// <summary>
    /// True when <paramref name="language"/> is one of the languages offered for
    /// choosing; false for any language that is not described here.
    /// </summary>
    public static bool IsChoosable(Language language) =>
        AllLanguages.Any(info => info.Language == language);

    /// <summary>Parses a language tag written anywhere a Allalin language is stored.</summary>
    /// <remarks>Any other tag is not a language Allalin speaks, and returns null rather than a language.</remarks>
    public static Language? TryParseTag(string? tag)
    {
        // Null, empty and all-blank tags all mean "no language stored" rather than a parse
        // failure.
        if (string.IsNullOrWhiteSpace(tag))
        {
            return null;
        }

        // Surrounding spaces are dropped and case is ignored, so " FR " and "fr" both give French;
        // "fr-CA" gives null because only the whole tag is compared.
        var value = tag.Trim();
        return AllLanguages
            .FirstOrDefault(info =>
                string.Equals(info.Tag, value, StringComparison.OrdinalIgnoreCase))
            ?.Language;
    }

    /// <inheritdoc />
    public override string ToString() => NativeName;
}
