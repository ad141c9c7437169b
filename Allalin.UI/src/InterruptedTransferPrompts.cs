namespace Allalin.UI;

/// <summary>
/// Asks what to do with the transfers the last shutdown interrupted.
/// </summary>
public abstract class InterruptedTransferPrompts
{
    /// <summary>
    /// The answer: resume them, cancel them, or <see cref="InterruptedTransfersDecision.Undecided"/> to ask again
    /// at the next launch.
    /// </summary>
    public abstract Task<InterruptedTransfersDecision> AskWhetherToResumeAsync(
        InterruptedTransfers interrupted,
        CancellationToken cancellationToken = default);
}
