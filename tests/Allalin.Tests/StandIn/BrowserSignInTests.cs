using Allalin.Core;
using Allalin.Providers;
using Allalin.UI;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Allalin.Tests.StandIn;

/// <summary>
/// The browser sign-in and <c>--check-sign-in</c> against the cloud stand-in (.ci/services/cloud.sh), which answers
/// the services' authorize and token endpoints under their real host names; the browser is the xdg-open stand-in.
/// </summary>
public sealed class BrowserSignInTests
{
    private const string ClientId = "allalin-tests";

    static BrowserSignInTests()
    {
        // SystemBrowser starts xdg-open; the stand-in in stubs/ goes first on PATH, ahead of any desktop's.
        var folder = AppContext.BaseDirectory;
        // The search walks up from the test output folder until it finds a folder holding
        // stubs/xdg-open; at the filesystem root GetDirectoryName returns null and the search
        // throws.
        while (!File.Exists(Path.Combine(folder, "stubs", "xdg-open")))
        {
            folder = Path.GetDirectoryName(folder) ?? throw new InvalidOperationException("stubs/xdg-open was not found above the tests.");
        }

        // Prepending puts the stub folder ahead of every existing PATH entry, so the stub is found
        // first.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(folder, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>The clients as this build reads them from ALLALIN_OAUTH_&lt;PROVIDER&gt;_CLIENT_ID.</summary>
    private static BuiltInOAuthClients Clients() => new(
        name => name.StartsWith(BuiltInOAuthClients.EnvironmentPrefix, StringComparison.Ordinal) && name.EndsWith("_CLIENT_ID", StringComparison.Ordinal) ? ClientId : null,
        _ => null);

    [Theory]
    [InlineData(ProviderType.GoogleDrive)]
    [InlineData(ProviderType.OneDrive)]
    [InlineData(ProviderType.Dropbox)]
    public async Task A_browser_sign_in_gives_a_connection_that_signs_in(ProviderType providerType)
    {
        var token = TestContext.Current.CancellationToken;
        // The callback wait is capped at 30 seconds, so a sign-in that never completes fails
        // instead of hanging.
        var signIn = new BrowserConnectionSignIn(NullLogger<BrowserConnectionSignIn>.Instance, Clients(), callbackTimeout: TimeSpan.FromSeconds(30));

        var result = await signIn.SignInAsync(providerType, new Dictionary<string, string>(), token);

        Assert.True(result.IsSignedIn, result.Message);
        using OAuthDriveProvider provider = providerType switch
        {
            ProviderType.GoogleDrive => new GoogleDriveProvider(),
            ProviderType.OneDrive => new OneDriveProvider(),
            _ => new DropboxProvider(),
        };
        // The tokens from the sign-in become the new provider's credentials; if ConnectAsync
        // throws, the test fails.
        await provider.ConnectAsync(ProviderCredentials.Create(Guid.NewGuid(), providerType, null, result.TakeTokens()), token);
    }

    [Fact]
    public async Task The_sign_in_check_reports_each_service_it_asks()
    {
        using var output = new StringWriter();

        var exitCode = await SignInSelfCheck.RunAsync(output, Clients(), NullLogger<BrowserConnectionSignIn>.Instance,
            cancellationToken: TestContext.Current.CancellationToken);

        // The self check passes only as a whole; the report is then searched for one line per
        // service, each showing the HTTP 302 that service returned.
        Assert.Equal(SignInSelfCheck.Passed, exitCode);
        var report = output.ToString();
        Assert.Contains("Google Drive: built in; accounts.google.com accepted the sign-in request (HTTP 302)", report);
        Assert.Contains("Dropbox: built in; www.dropbox.com accepted the sign-in request (HTTP 302)", report);
        Assert.Contains("OneDrive: built in; login.microsoftonline.com accepted the sign-in request (HTTP 302)", report);
    }
}
