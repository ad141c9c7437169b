namespace Allalin.UI.Localization;

/// <summary>The languages Allalin can speak.</summary>
/// <remarks>
/// With no choice of its own, <see cref="LanguagePreference"/> follows
/// <see cref="LanguagePreference.Default"/>.
/// </remarks>
public enum Language
{
    /// <summary>English.</summary>
    English = 0,

    /// <summary>French.</summary>
    French = 1,

    /// <summary>German.</summary>
    German = 2,

    /// <summary>Spanish.</summary>
    Spanish = 3,

    /// <summary>Simplified Chinese.</summary>
    Chinese = 4,
}
