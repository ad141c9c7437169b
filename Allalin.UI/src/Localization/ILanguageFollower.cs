namespace Allalin.UI.Localization;

/// <summary>Something that redraws its text when the interface language changes.</summary>
public interface ILanguageFollower
{
    /// <summary>
    /// Called when the interface language changes; each follower redraws its own text.
    /// </summary>
    void RedrawForLanguage();
}
