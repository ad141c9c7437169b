using Allalin.Core;
using Allalin.UI;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Allalin.Tests.StandIn;

/// <summary>
/// The update check as the application wires it (<see cref="UpdateCheckOptions.Default"/>), against the release
/// document the cloud stand-in (.ci/services/cloud.sh) serves at downloads.product.example: release 1.1.0 unless
/// CLOUD_STANDIN_RELEASE_VERSION says otherwise.
/// </summary>
public sealed class UpdateCheckTests
{
    [Theory]
    [InlineData(1, UpdateCheckOutcome.UpdateAvailable)]
    [InlineData(99, UpdateCheckOutcome.UpToDate)]
    public async Task The_check_compares_the_release_on_offer_with_the_running_build(int major, UpdateCheckOutcome expected)
    {
        var check = new HttpUpdateCheck(AppVersion.Create(major, 0, 0), UpdateCheckOptions.Default, NullLogger<HttpUpdateCheck>.Instance);

        var result = await check.CheckAsync(TestContext.Current.CancellationToken);

        Assert.Equal(expected, result.Outcome);
        Assert.Equal(expected == UpdateCheckOutcome.UpdateAvailable ? UpdateCheckOptions.Default.DownloadPage : null, result.DownloadPage);
    }
}
