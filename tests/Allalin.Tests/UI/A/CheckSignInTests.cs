using Allalin.Core;
using Allalin.UI;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Allalin.Tests.UI.A;

/// <summary><c>--check-sign-in</c> against the cloud stand-in (.ci/services/cloud.sh), which answers the
/// OAuth authorize pages under their real host names.</summary>
public sealed class CheckSignInTests
{
    [Fact]
    public async Task Reaches_the_authorize_page_of_each_built_in_client_and_passes()
    {
        // The required clients are built in; Dropbox is left out, which only the report mentions.
        string[] builtIn =
        [
            BuiltInOAuthClients.EnvironmentNameFor(ProviderType.GoogleDrive, "CLIENT_ID"),
            BuiltInOAuthClients.EnvironmentNameFor(ProviderType.OneDrive, "CLIENT_ID"),
        ];
        var clients = new BuiltInOAuthClients(name => builtIn.Contains(name) ? "allalin-tests" : null, _ => null);
        var output = new StringWriter();

        var exitCode = await SignInSelfCheck.RunAsync(
            output, clients, NullLogger<BrowserConnectionSignIn>.Instance, cancellationToken: TestContext.Current.CancellationToken);

        Assert.True(exitCode == SignInSelfCheck.Passed, output.ToString());
        Assert.Contains("accounts.google.com accepted the sign-in request", output.ToString());
        Assert.Contains("login.microsoftonline.com accepted the sign-in request", output.ToString());
        Assert.Contains("Dropbox: not included in this build (optional)", output.ToString());
    }
}
