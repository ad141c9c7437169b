namespace Allalin.Core;

/// <summary>
/// An answer to whether, and how long a wait it gets.
/// </summary>
public sealed record RetryDecision(RetryDisposition Disposition, int AttemptsMade, TimeSpan Delay, ReachabilityDiagnosis Diagnosis, string Explanation)
{
    /// <summary>Whether the failed work should be run again rather than reported.</summary>
    public bool ShouldRetry => Disposition != RetryDisposition.Stop;

    /// <summary>
    /// Whether this decision wants an attempt that failed to be counted. An offline wait
    /// does not: see <see cref="RetryDisposition.WaitForNetwork"/>.
    /// </summary>
    public bool ConsumedAnAttempt => Disposition != RetryDisposition.WaitForNetwork;
}
