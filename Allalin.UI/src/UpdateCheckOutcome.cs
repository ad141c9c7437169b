namespace Allalin.UI;

/// <summary>
///     How the Application-tab "Check now" link resolves. Deliberately vague about WHY it couldn't check — a privacy-first
///     app knows nothing about the user's network and shouldn't guess publicly.
/// </summary>
public enum UpdateCheckOutcome
{
    /// <summary>
    /// Zero means no check has finished, not that the app is up to date.
    /// </summary>
    Unknown = 0,
    UpToDate,
    UpdateAvailable,
    CouldNotCheck
}
