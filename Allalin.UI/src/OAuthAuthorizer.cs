using Allalin.Providers;

namespace Allalin.UI;

/// <summary>
/// Redeems the code a browser sign-in came back with at the service's token endpoint, proving it with the PKCE
/// verifier, for the account's tokens.
/// </summary>
public sealed class OAuthAuthorizer
{
    private static readonly HttpClient SharedHttp = new() { Timeout = OAuthTimeouts.Default.Response };

    private readonly HttpClient _http;

    public OAuthAuthorizer()
        : this(SharedHttp)
    {
    }

    public OAuthAuthorizer(HttpClient http)
    {
        ArgumentNullException.ThrowIfNull(http);
        _http = http;
    }

    /// <exception cref="OAuthException">The service refused the code or answered without an access token.</exception>
    public Task<OAuthTokenSet> ExchangeCodeAsync(
        OAuthServiceDefinition service,
        OAuthClientRegistration client,
        string code,
        Uri redirectUri,
        string codeVerifier,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(client);
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        ArgumentNullException.ThrowIfNull(redirectUri);
        ArgumentException.ThrowIfNullOrWhiteSpace(codeVerifier);

        return new OAuthTokenClient(_http, service, TimeProvider.System)
            .ExchangeCodeAsync(client.ClientId, client.ClientSecret, code, redirectUri, codeVerifier, cancellationToken);
    }
}
