namespace Allalin.UI;

/// <summary>
/// The conversation shown the first time the application opens — the person answers
/// questions, the application creates the connection and a workspace, and they land on a
/// working file list rather than an empty screen.
/// </summary>
public abstract class OnboardingPrompts
{
    /// <summary>
    /// Shows the conversation and creates whatever was chosen through it.
    /// </summary>
    /// <param name="cancellationToken">Cancels the onboarding.</param>
    public abstract Task<OnboardingResult> RunOnboardingAsync(CancellationToken cancellationToken = default);
}
