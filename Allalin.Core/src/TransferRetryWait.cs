namespace Allalin.Core;

/// <summary>
/// The state an upload or download is in while it waits for its next attempt, read from a <see cref="RetryDecision"/>: either waiting for the network to be reachable again, or waiting until a moment in time.
/// </summary>
public sealed record TransferRetryWait(bool WaitingForNetwork, DateTimeOffset? RetryAt, int AttemptsMade)
{
    /// <summary>
    /// The wait described by a decision, or <see langword="null"/> for a decision that does not retry. Waiting for the network carries no retry moment; waiting for a delay carries the moment the delay runs out, measured from <paramref name="now"/>. A negative delay counts as zero.
    /// </summary>
    public static TransferRetryWait? From(RetryDecision decision, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(decision);

        // Any other disposition gives null, meaning there is nothing to wait for.
        return decision.Disposition switch
        {
            RetryDisposition.RetryAfterDelay => new TransferRetryWait(
                false,
                (now + (decision.Delay < TimeSpan.Zero ? TimeSpan.Zero : decision.Delay)).ToUniversalTime(),
                decision.AttemptsMade),
            RetryDisposition.WaitForNetwork => new TransferRetryWait(true, null, decision.AttemptsMade),
            _ => null,
        };
    }
}
