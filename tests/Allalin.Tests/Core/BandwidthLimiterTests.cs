using System.Diagnostics;
using Allalin.Core;
using Xunit;

namespace Allalin.Tests.Core;

public class BandwidthLimiterTests
{
    [Fact]
    public async Task A_ceiling_paces_the_slices_after_the_first()
    {
        // 200 KB/s: the first 100 KB go at once and leave the bucket 100 KB in debt, half a second.
        var limiter = new BandwidthLimiter(200_000);
        var clock = Stopwatch.StartNew();

        await limiter.WaitAsync(100_000, TestContext.Current.CancellationToken);
        var first = clock.Elapsed;
        await limiter.WaitAsync(1, TestContext.Current.CancellationToken);

        Assert.True(first < TimeSpan.FromMilliseconds(100), $"first took {first}");
        Assert.True(clock.Elapsed >= TimeSpan.FromMilliseconds(450), $"second came after {clock.Elapsed}");
    }

    [Fact]
    public async Task Lifting_the_ceiling_releases_a_waiting_transfer()
    {
        var limiter = new BandwidthLimiter(16_384);
        await limiter.WaitAsync(BandwidthLimiter.SliceBytes, TestContext.Current.CancellationToken);
        var waiting = limiter.WaitAsync(1, TestContext.Current.CancellationToken).AsTask();
        Assert.False(waiting.IsCompleted);

        Assert.True(limiter.SetRate(0));

        await waiting.WaitAsync(TimeSpan.FromSeconds(1), TestContext.Current.CancellationToken);
        Assert.False(limiter.IsLimited);
        Assert.Equal(100_000, limiter.SliceFor(100_000));
    }
}
