namespace Allalin.UI;

/// <summary>
///     What the one remembered answer says to do. <see cref="Undecided" /> is the default the component starts from and
///     never what gets persisted — an undecided answer is no answer at all.
/// </summary>
public enum InterruptedTransfersDecision
{
    /// <summary>
    /// Undecided is zero and never persisted, so a stored answer is always Resume or Cancel.
    /// </summary>
    Undecided = 0,
    Resume,
    Cancel
}

/// <summary>
///     What one pass of the component ended with, so the status bar can say which of "nothing was interrupted" and
///     "you were asked and said no" and "it replayed them" happened.
/// </summary>
public enum InterruptedTransfersOutcome
{
    /// <summary>
    /// NothingInterrupted is zero, so a pass that found nothing reports it without setting
    /// anything.
    /// </summary>
    NothingInterrupted = 0,
    Resumed,
    Cancelled,
    LeftForTheNextLaunch,
    AlreadyAsked,
    Failed
}
