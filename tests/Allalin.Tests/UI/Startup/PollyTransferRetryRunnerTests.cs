using Allalin.Core;
using Allalin.Resilience;
using Xunit;

namespace Allalin.Tests.UI.Startup;

/// <summary>The transfer engine's retry runner as AppServices wires it: RetryPolicy decides, the
/// connectivity gate holds work while offline.</summary>
public sealed class PollyTransferRetryRunnerTests
{
    private sealed class Network(params ConnectivityState[] answers) : IConnectivityProbe
    {
        private int _asked;

        public ConnectivityState Probe() => answers[Math.Min(_asked++, answers.Length - 1)];
    }

    [Theory]
    // Two temporary failures, then success: three attempts, two counted.
    [InlineData(ErrorReason.NetworkFailure, 2, true, 3, 2)]
    // A refused sign-in is never tried again.
    [InlineData(ErrorReason.AuthFailure, 2, false, 1, 1)]
    // The policy gives three attempts, so the third failure is the last.
    [InlineData(ErrorReason.NetworkFailure, 10, false, 3, 3)]
    public async Task Retries_what_the_policy_says_and_counts_each_attempt(
        ErrorReason reason, int failures, bool succeeds, int attempts, int spent)
    {
        var options = RetryPolicyOptions.Create(maxAttempts: 3, initialDelay: TimeSpan.FromMilliseconds(1), maxDelay: TimeSpan.FromMilliseconds(5));
        var network = new Network(ConnectivityState.Online);
        var policy = new RetryPolicy(new ReachabilityAssessor(network), options);
        var runner = new PollyTransferRetryRunner(policy, new ConnectivityGate(network, TimeSpan.FromMilliseconds(1)));
        var reported = new List<RetryDecision>();
        var context = new TransferRetryContext(Guid.NewGuid(), TransferOperation.Upload, reported.Add);

        var result = await runner.RunAsync(
            context,
            (attempt, _) => Task.FromResult(attempt > failures ? TransferResult.Completed(10) : TransferResult.Failed(reason, "lost")),
            TestContext.Current.CancellationToken);

        Assert.Equal(succeeds, result.IsSuccess);
        Assert.Equal(attempts, context.AttemptsStarted);
        Assert.Equal(spent, context.AttemptsSpent);
        Assert.Equal(attempts - 1, reported.Count);
    }

    [Fact]
    public async Task Offline_failures_wait_for_the_network_without_using_up_attempts()
    {
        // Offline for the failure's diagnosis and the gate's first look, then back.
        var network = new Network(ConnectivityState.Offline, ConnectivityState.Offline, ConnectivityState.Online);
        var policy = new RetryPolicy(new ReachabilityAssessor(network), RetryPolicyOptions.Create(maxAttempts: 1));
        var runner = new PollyTransferRetryRunner(policy, new ConnectivityGate(network, TimeSpan.FromMilliseconds(1)));
        var context = new TransferRetryContext(Guid.NewGuid(), TransferOperation.Download);

        var result = await runner.RunAsync(
            context,
            (attempt, _) => Task.FromResult(attempt == 1 ? TransferResult.Failed(ErrorReason.NetworkFailure, "offline") : TransferResult.Completed(1)),
            TestContext.Current.CancellationToken);

        Assert.True(result.IsSuccess);
        Assert.Equal(2, context.AttemptsStarted);
        Assert.Equal(0, context.AttemptsSpent);
    }
}
