/*
 * Checks the update path end to end against the release document served for
 * UpdateCheckOptions.Default. UpdateAvailability joins HttpUpdateCheck, which compares the served
 * version with this build's, and StoredUpdateDismissal, which keeps a dismissal in a UiStateStore
 * over the test's DataFolder. One test follows an offered release into the banner and About, and
 * checks that dismissing it still holds after the data folder restarts. The other points the check
 * at a document that isn't there and expects CouldNotCheck.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Allalin.Core;
using Allalin.Data;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Xunit;

namespace Allalin.Tests.UI.Services;

/// <summary>
/// The update check as AppServices wires it: HttpUpdateCheck on UpdateCheckOptions.Default, asked of the
/// release document the cloud stand-in serves under the real host name (.ci/services/cloud.sh).
/// </summary>
[Collection(ProcessWideCollection.Name)]
public sealed class UpdateCheckTests : IDisposable
{
    private readonly DataFolder _data = new();

    /// <summary>
    /// The version of the assembly that holds UpdateCheck. .Value assumes that assembly carries a
    /// version.
    /// </summary>
    private static AppVersion ThisBuild => AppVersion.OfAssembly(typeof(UpdateCheck).Assembly)!.Value;

    [Fact]
    public async Task The_release_on_offer_shows_in_the_banner_and_in_About_and_a_dismissal_outlasts_a_restart()
    {
        // The banner is created over the same availability before the check runs, so it shows the
        // result once CheckAsync finishes.
        var availability = Availability(UpdateCheckOptions.Default);
        using var banner = new UpdateBannerViewModel(availability, new PlatformDownloadPageLauncher(NullLogger<PlatformDownloadPageLauncher>.Instance), new InlineDispatcher(),
            NullLogger<UpdateBannerViewModel>.Instance);

        await availability.CheckAsync(TestContext.Current.CancellationToken);

        Assert.True(availability.Latest!.IsUpdateAvailable);
        // The served document offers 1.1.0, and the download page comes from the default options.
        Assert.Equal("1.1.0", availability.Latest.Available.ToString());
        Assert.Equal(UpdateCheckOptions.Default.DownloadPage, availability.Latest.DownloadPage);
        Assert.True(banner.IsVisible);
        Assert.Contains("1.1.0", banner.Message);
        using var about = new AboutViewModel(ThisBuild, availability, new PlatformDownloadPageLauncher(NullLogger<PlatformDownloadPageLauncher>.Instance),
            new InlineDispatcher(), NullLogger<AboutViewModel>.Instance);
        Assert.Equal(availability.Latest.Message, about.UpdateStatusText);
        Assert.True(about.DownloadCommand.CanExecute(null));

        // Dismissing hides the banner and stores the dismissal in the UI state store.
        await banner.DismissCommand.ExecuteAsync(null);
        Assert.False(banner.IsVisible);

        // After the restart a new availability still finds the update. ShouldAnnounce is false
        // because the dismissal was read back from the data folder.
        _data.Restart();
        var afterRestart = Availability(UpdateCheckOptions.Default);
        await afterRestart.CheckAsync(TestContext.Current.CancellationToken);
        Assert.True(afterRestart.Latest!.IsUpdateAvailable);
        Assert.False(afterRestart.ShouldAnnounce);
    }

    [Fact]
    public async Task A_version_document_that_is_not_there_is_no_answer()
    {
        // Keeps the default download page but asks for a release document that isn't served.
        var options = UpdateCheckOptions.Create(new Uri("https://downloads.product.example/releases/missing.json"),
            UpdateCheckOptions.Default.DownloadPage);

        var result = await new HttpUpdateCheck(ThisBuild, options, NullLogger<HttpUpdateCheck>.Instance)
            .CheckAsync(TestContext.Current.CancellationToken);

        Assert.Equal(UpdateCheckOutcome.CouldNotCheck, result.Outcome);
    }

    /// <summary>
    /// Each call builds new instances over the same data folder, so only stored state carries from
    /// one to the next.
    /// </summary>
    private UpdateAvailability Availability(UpdateCheckOptions options) => new(
        new HttpUpdateCheck(ThisBuild, options, NullLogger<HttpUpdateCheck>.Instance),
        new StoredUpdateDismissal(new UiStateStore(_data.Contexts), NullLogger<StoredUpdateDismissal>.Instance),
        NullLogger<UpdateAvailability>.Instance);

    public void Dispose() => _data.Dispose();
}
