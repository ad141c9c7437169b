namespace Allalin.UI.ViewModels;

/// <summary>The add-connection flow as stages of one dialog — not whether a stage is available, which is what navigation checks separately.</summary>
public enum AddConnectionStep
{
    /// <summary>
    /// Starts at one, so an unset step is none of these.
    /// </summary>
    ChooseProvider = 1,

    /// <summary>The provider's form: fields to fill in and, at the end of it, the test connection button.</summary>
    EnterDetails,
}
