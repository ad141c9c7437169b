/*
 * Exercises RetryPolicy and ReachabilityAssessor with a stub connectivity probe that reports a
 * fixed state, and with the jitter held at 0.5. The cases cover how the error reason and the
 * network state choose a disposition, and how the delay grows with attempts and becomes a retry
 * time through TransferRetryWait. They also cover the stop after the maximum number of attempts
 * and the failure scope read from a wrapped ProviderException.
 */
using Allalin.Core;
using Xunit;

namespace Allalin.Tests.Core;

public class RetryPolicyTests
{
    private sealed class Network(ConnectivityState state) : IConnectivityProbe
    {
        public ConnectivityState Probe() => state;
    }

    /// <summary>Jitter pinned to the middle, so the wait is exactly the grown delay.</summary>
    private static RetryPolicy PolicyWhile(ConnectivityState state) =>
        new(new ReachabilityAssessor(new Network(state)), jitterSource: () => 0.5);

    [Theory]
    [InlineData(ErrorReason.NetworkFailure, ConnectivityState.Offline, RetryDisposition.WaitForNetwork)]
    [InlineData(ErrorReason.NetworkFailure, ConnectivityState.Online, RetryDisposition.RetryAfterDelay)]
    [InlineData(ErrorReason.NetworkFailure, ConnectivityState.Unknown, RetryDisposition.RetryAfterDelay)]
    [InlineData(ErrorReason.AuthFailure, ConnectivityState.Offline, RetryDisposition.Stop)]
    [InlineData(ErrorReason.NotFound, ConnectivityState.Online, RetryDisposition.Stop)]
    public async Task Decides_from_the_reason_and_the_network(ErrorReason reason, ConnectivityState network, RetryDisposition expected)
    {
        var decision = await PolicyWhile(network).DecideAsync(reason, new IOException("lost"), 1, TestContext.Current.CancellationToken);

        Assert.Equal(expected, decision.Disposition);
        // Waiting for the network is the only disposition expected not to use up an attempt; a
        // stop and a delayed retry both count as one.
        Assert.Equal(expected != RetryDisposition.WaitForNetwork, decision.ConsumedAnAttempt);
    }

    [Theory]
    [InlineData(1, 1000)]
    [InlineData(3, 4000)]
    public async Task Waits_grow_with_each_attempt(int attemptsMade, int milliseconds)
    {
        // With the jitter fixed, one attempt made gives 1000 ms and three give 4000 ms, which fits
        // a doubling from one second: 1000, 2000, 4000.
        var decision = await PolicyWhile(ConnectivityState.Online).DecideAsync(ErrorReason.Unknown, new IOException(), attemptsMade, TestContext.Current.CancellationToken);

        Assert.Equal(TimeSpan.FromMilliseconds(milliseconds), decision.Delay);
        Assert.Equal(new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero) + decision.Delay,
            TransferRetryWait.From(decision, new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero))!.RetryAt);
    }

    [Fact]
    public async Task Stops_after_the_last_attempt()
    {
        // Passing DefaultMaxAttempts as the attempts already made leaves none, so ShouldRetry is
        // false and From returns null instead of a wait.
        var decision = await PolicyWhile(ConnectivityState.Online).DecideAsync(ErrorReason.Unknown, new IOException(), RetryPolicyOptions.DefaultMaxAttempts, TestContext.Current.CancellationToken);

        Assert.False(decision.ShouldRetry);
        Assert.Null(TransferRetryWait.From(decision, DateTimeOffset.UtcNow));
    }

    [Fact]
    public async Task The_provider_tags_how_far_a_failure_reaches()
    {
        var assessor = new ReachabilityAssessor(new Network(ConnectivityState.Online));
        // The ProviderException is only the inner exception, so the assessor must look beneath the
        // outer wrapper to find its Endpoint scope.
        var failure = new InvalidOperationException("wrapped", new ProviderException(ErrorReason.NetworkFailure, "no route", scope: FailureScope.Endpoint));

        var diagnosis = await assessor.AssessAsync(ErrorReason.NetworkFailure, failure, TestContext.Current.CancellationToken);

        Assert.Equal(FailureScope.Endpoint, diagnosis.Scope);
    }
}
