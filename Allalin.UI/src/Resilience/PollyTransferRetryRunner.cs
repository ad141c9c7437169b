using Polly;
using Polly.Retry;
using Allalin.Core;

namespace Allalin.Resilience;

/// <summary>
/// Runs a transfer's attempts through a Polly retry pipeline whose every decision is
/// <see cref="RetryPolicy"/>'s: a failed attempt is diagnosed, counted on the transfer's
/// <see cref="TransferRetryContext"/> and reported, then run again after the policy's delay or,
/// while this computer is offline, once <see cref="ConnectivityGate"/> sees the network back.
/// </summary>
public sealed class PollyTransferRetryRunner : ITransferRetryRunner
{
    private readonly RetryPolicy _policy;
    private readonly ConnectivityGate _gate;

    public PollyTransferRetryRunner(RetryPolicy policy, ConnectivityGate gate)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(gate);
        _policy = policy;
        _gate = gate;
    }

    public async Task<TransferResult> RunAsync(
        TransferRetryContext context,
        Func<int, CancellationToken, Task<TransferResult>> attempt,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(attempt);

        // The decision taken on the last failure, read by the delay that follows it.
        RetryDecision? decision = null;
        var offlineWaits = 0;

        var pipeline = new ResiliencePipelineBuilder<TransferResult>()
            .AddRetry(new RetryStrategyOptions<TransferResult>
            {
                // The policy decides when to stop, so the pipeline itself never runs out.
                MaxRetryAttempts = int.MaxValue,
                ShouldHandle = async arguments =>
                {
                    // An attempt that throws is not a classified failure, so it is the caller's to handle.
                    if (arguments.Outcome.Result is not { IsFailure: true } failed)
                    {
                        return false;
                    }

                    var reason = failed.Reason ?? ErrorReason.Unknown;
                    decision = await _policy.DecideAsync(
                        reason,
                        new ProviderException(reason, failed.ErrorMessage ?? reason.ToString()),
                        context.AttemptsSpent + 1,
                        arguments.Context.CancellationToken).ConfigureAwait(false);
                    context.RecordDecision(decision);

                    if (!decision.ShouldRetry
                        || (decision.Disposition == RetryDisposition.WaitForNetwork
                            && offlineWaits >= _policy.Options.MaxOfflineWaits))
                    {
                        return false;
                    }

                    // Reported before the wait, so the transfer shows why it is waiting while it waits.
                    context.Report(decision);
                    return true;
                },
                DelayGenerator = async arguments =>
                {
                    if (decision!.Disposition != RetryDisposition.WaitForNetwork)
                    {
                        return decision.Delay;
                    }

                    offlineWaits++;
                    await _gate.WaitUntilOnlineAsync(arguments.Context.CancellationToken).ConfigureAwait(false);
                    return TimeSpan.Zero;
                },
            })
            .Build();

        return await pipeline.ExecuteAsync(
            async token =>
            {
                context.BeginAttempt();
                return await attempt(context.AttemptsStarted, token).ConfigureAwait(false);
            },
            cancellationToken).ConfigureAwait(false);
    }
}
