namespace Allalin.Core;

/// <summary>Runs a transfer's attempts, deciding between them whether and when to try again.</summary>
public interface ITransferRetryRunner
{
    /// <summary>
    /// Calls <paramref name="attempt"/> with the attempt number (from 1) until one succeeds or the runner gives up,
    /// and returns the last attempt's result.
    /// </summary>
    Task<TransferResult> RunAsync(
        TransferRetryContext context,
        Func<int, CancellationToken, Task<TransferResult>> attempt,
        CancellationToken cancellationToken = default);
}
