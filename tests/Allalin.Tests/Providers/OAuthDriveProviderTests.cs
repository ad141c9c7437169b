/*
 * Runs the shared provider jobs against the three OAuth drive providers, each connected with
 * tokens won from a local sign-in. StandInSignIn plays the browser: it asks the authorize endpoint
 * for a code with a PKCE challenge and a fresh state, checks the state that comes back, and
 * redeems the code. The resulting token values feed ConnectAsync. Two drive-specific cases are
 * added, a resumed session upload and the renewal of an expired token. Each subclass only picks
 * the service, the provider kind and the upload chunk size.
 */
using System.Web;
using Allalin.Core;
using Allalin.Providers;
using Xunit;

namespace Allalin.Tests.Providers;

/// <summary>
/// Signs in to the cloud stand-in (.ci/services/cloud.sh) as the browser step would: the authorize page
/// is asked for a code, which is redeemed with the PKCE verifier.
/// </summary>
internal static class StandInSignIn
{
    /// <summary>
    /// The same id goes into the authorize request and the code exchange, because the code is
    /// redeemed for the client that asked for it.
    /// </summary>
    public const string ClientId = "allalin-tests";

    public static async Task<Dictionary<string, string>> SignInAsync(OAuthServiceDefinition service)
    {
        var token = TestContext.Current.CancellationToken;
        var verifier = OAuthPkce.CreateVerifier();
        var state = OAuthPkce.CreateState();
        // A service whose RedirectPort is 0 gets 53999 here. The same redirect URI is passed again
        // to ExchangeCodeAsync, where it has to match the one used at authorization.
        var redirect = service.RedirectUriFor(service.RedirectPort == 0 ? 53999 : service.RedirectPort);
        var query = HttpUtility.ParseQueryString(string.Empty);
        query["response_type"] = "code";
        query["client_id"] = ClientId;
        query["redirect_uri"] = redirect.AbsoluteUri;
        query["scope"] = service.ScopeParameter;
        query["state"] = state;
        query["code_challenge"] = OAuthPkce.ChallengeFor(verifier);
        query["code_challenge_method"] = OAuthPkce.ChallengeMethod;

        // Redirects are not followed, so the endpoint's redirect response stays in hand and its
        // Location query carries the code and state.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var consent = await browser.GetAsync(new UriBuilder(service.AuthorizationEndpoint) { Query = query.ToString() }.Uri, token);
        var back = HttpUtility.ParseQueryString(consent.Headers.Location!.Query);
        // A state that differs from the one sent means the reply belongs to another request, so
        // the sign-in stops before any code is redeemed.
        Assert.True(OAuthPkce.SameState(state, back["state"]));

        using var http = new HttpClient();
        // The client secret is null, so the exchange relies on the verifier. ToCredentialValues
        // turns the token set into the string pairs that credentials hold.
        var tokens = await new OAuthTokenClient(http, service, TimeProvider.System)
            .ExchangeCodeAsync(ClientId, null, back["code"]!, redirect, verifier, token);
        return new Dictionary<string, string>(tokens.ToCredentialValues()) { [OAuthDriveConfig.ClientIdKey] = ClientId };
    }
}

public abstract class OAuthDriveProviderTests : ProviderJobTests
{
    protected abstract OAuthServiceDefinition Service { get; }

    protected abstract ProviderType Kind { get; }

    protected abstract OAuthDriveProvider Create();

    protected override async Task<ICloudProvider> ConnectAsync()
    {
        var provider = Create();
        // Every test signs in afresh, so no tokens are shared between tests.
        await provider.ConnectAsync(Credentials(Kind, await StandInSignIn.SignInAsync(Service)), Token);
        return provider;
    }

    [Fact]
    public async Task An_interrupted_session_upload_carries_on_in_the_same_session()
    {
        // 700 KiB is more than two 256 KiB chunks and more than two 320 KiB chunks, so every
        // subclass uploads it in several parts. The 400 KiB argument falls between chunk
        // boundaries for both sizes.
        var file = SessionUploads.WriteFile(700 * 1024);
        var journal = new MemoryJournal();

        var (broken, resumed) = await SessionUploads.BreakAndResumeAsync((OAuthDriveProvider)Provider, file, Folder + "/big.bin", journal, 400 * 1024);

        Assert.False(broken.IsSuccess);
        Assert.True(resumed.IsSuccess, resumed.ErrorMessage);
        // Once the resumed upload finishes, the journal holds no session state.
        Assert.Null(journal.State);
        var into = new MemoryStream();
        await Provider.DownloadAsync(Folder + "/big.bin", into, cancellationToken: Token);
        Assert.Equal(File.ReadAllBytes(file), into.ToArray());
    }

    [Fact]
    public async Task An_expired_access_token_is_renewed_and_the_renewal_kept()
    {
        var signedIn = await StandInSignIn.SignInAsync(Service);
        // Backdating the expiry by an hour, in round-trip format, makes the token expired at
        // connect time, so connecting has to renew it.
        signedIn[OAuthTokenSet.ExpiresAtKey] = DateTimeOffset.UtcNow.AddHours(-1).ToString("O");
        using var provider = Create();
        IReadOnlyDictionary<string, string>? kept = null;
        // The callback records the values the provider hands over to persist. It stays null unless
        // a renewal happened, and the renewed access token must differ from the signed-in one.
        provider.PersistRefreshedCredentialsWith((values, _) => { kept = values; return Task.CompletedTask; });

        await provider.ConnectAsync(Credentials(Kind, signedIn), Token);

        Assert.NotNull(kept);
        Assert.NotEqual(signedIn[OAuthTokenSet.AccessTokenKey], kept[OAuthTokenSet.AccessTokenKey]);
    }
}

public class GoogleDriveProviderTests : OAuthDriveProviderTests
{
    protected override OAuthServiceDefinition Service => OAuthServices.GoogleDrive;
    protected override ProviderType Kind => ProviderType.GoogleDrive;
    protected override OAuthDriveProvider Create() => new GoogleDriveProvider(null, uploadChunkBytes: 256 * 1024);
}

public class OneDriveProviderTests : OAuthDriveProviderTests
{
    protected override OAuthServiceDefinition Service => OAuthServices.OneDrive;
    protected override ProviderType Kind => ProviderType.OneDrive;
    /// <summary>
    /// OneDrive uploads in 320 KiB chunks, while the other two use 256 KiB.
    /// </summary>
    protected override OAuthDriveProvider Create() => new OneDriveProvider(null, uploadChunkBytes: 320 * 1024);
}

public class DropboxProviderTests : OAuthDriveProviderTests
{
    protected override OAuthServiceDefinition Service => OAuthServices.Dropbox;
    protected override ProviderType Kind => ProviderType.Dropbox;
    protected override OAuthDriveProvider Create() => new DropboxProvider(null, uploadChunkBytes: 256 * 1024);
}
