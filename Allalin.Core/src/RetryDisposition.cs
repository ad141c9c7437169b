namespace Allalin.Core;

/// <summary>What a <see cref="RetryDecision"/> says to do with failed work.</summary>
public enum RetryDisposition
{
    /// <summary>Report the failure; the work is not run again on its own.</summary>
    Stop,

    /// <summary>Run the work again once <see cref="RetryDecision.Delay"/> has passed.</summary>
    RetryAfterDelay,

    /// <summary>
    /// This computer is offline: hold the work until the network is back. The failed attempt is not counted.
    /// </summary>
    WaitForNetwork,
}
