/*
 * Calls the attempt delegate once with attempt number 1 and returns its task unchanged. The
 * context is only null-checked. The private constructor makes Instance the only object of this
 * type.
 */
namespace Allalin.Core;

/// <summary>Runs a transfer exactly once, without retries.</summary>
public sealed class SingleAttemptTransferRetryRunner : ITransferRetryRunner
{
    public static readonly SingleAttemptTransferRetryRunner Instance = new();
    private SingleAttemptTransferRetryRunner() { }

    public Task<TransferResult> RunAsync(
        TransferRetryContext context,
        Func<int, CancellationToken, Task<TransferResult>> attempt,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(attempt);
        return attempt(1, cancellationToken);
    }
}
