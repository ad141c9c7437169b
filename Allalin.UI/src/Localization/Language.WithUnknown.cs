namespace Allalin.UI.Localization;

/// <summary>
///     The languages the interface can be shown in.
/// </summary>
public enum Language
{
    /// <summary>
    /// Zero means no language was chosen.
    /// </summary>
    Unknown = 0,
    English,
    French,
    German,
    Spanish,
    Chinese
}
