using System.Globalization;
using System.Net;
using System.Text.Json;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// The tokens one OAuth sign-in holds: the access token requests carry, when it runs out, and the
/// refresh token that buys the next one.
/// </summary>
public sealed record OAuthTokenSet(string? AccessToken, string? RefreshToken, DateTimeOffset? ExpiresAt)
{
    /// <summary>The credential key of the access token.</summary>
    public const string AccessTokenKey = "AccessToken";

    /// <summary>The credential key of the refresh token.</summary>
    public const string RefreshTokenKey = "RefreshToken";

    /// <summary>The credential key of the access token's expiry, in round-trip form.</summary>
    public const string ExpiresAtKey = "AccessTokenExpiresAt";

    /// <summary>How long before its expiry a token is renewed, so a request does not carry one that runs out on the way.</summary>
    public static readonly TimeSpan RenewalMargin = TimeSpan.FromMinutes(1);

    /// <summary>Whether the access token can still be sent at <paramref name="now"/>; one without an expiry is taken at its word.</summary>
    public bool IsUsableAt(DateTimeOffset now) =>
        !string.IsNullOrEmpty(AccessToken) && (ExpiresAt is not { } expiry || expiry - RenewalMargin > now);

    /// <summary>The tokens as the Connection's stored credentials name them.</summary>
    public IReadOnlyDictionary<string, string> ToCredentialValues()
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (AccessToken is not null) values[AccessTokenKey] = AccessToken;
        if (RefreshToken is not null) values[RefreshTokenKey] = RefreshToken;
        if (ExpiresAt is { } expiry) values[ExpiresAtKey] = expiry.ToString("O", CultureInfo.InvariantCulture);
        return values;
    }

    /// <summary>An expiry as stored, or null when there is none or it cannot be read.</summary>
    public static DateTimeOffset? ParseExpiry(string? value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var expiry)
            ? expiry
            : null;

    /// <summary>Never prints the tokens.</summary>
    public override string ToString() => $"OAuthTokenSet {{ ExpiresAt = {ExpiresAt:O}, Tokens = [redacted] }}";
}

/// <summary>What an OAuth drive connection signs in with: the app's client and the account's tokens.</summary>
public sealed class OAuthDriveConfig
{
    public const string ClientIdKey = "ClientId";
    public const string ClientSecretKey = "ClientSecret";

    private OAuthDriveConfig(string clientId, string? clientSecret, OAuthTokenSet tokens)
    {
        ClientId = clientId;
        ClientSecret = clientSecret;
        Tokens = tokens;
    }

    /// <summary>The app's OAuth client id.</summary>
    public string ClientId { get; }

    /// <summary>The client secret, for the services whose desktop clients still have one.</summary>
    public string? ClientSecret { get; }

    /// <summary>The tokens the sign-in left.</summary>
    public OAuthTokenSet Tokens { get; }

    /// <summary>Builds the configuration from a Connection's credentials.</summary>
    /// <exception cref="ArgumentException">The credentials are another kind's, or hold no client id or no token.</exception>
    public static OAuthDriveConfig FromCredentials(ProviderCredentials credentials, ProviderType providerType)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        if (credentials.ProviderType != providerType || OAuthServices.For(providerType) is null)
        {
            throw new ArgumentException(
                $"Expected {providerType} credentials but got {credentials.ProviderType}.", nameof(credentials));
        }

        var clientId = Value(credentials, ClientIdKey)
            ?? throw new ArgumentException(
                $"No OAuth client: credential '{ClientIdKey}' was not supplied. Sign in to the connection again.", nameof(credentials));
        var tokens = new OAuthTokenSet(
            Value(credentials, OAuthTokenSet.AccessTokenKey),
            Value(credentials, OAuthTokenSet.RefreshTokenKey),
            OAuthTokenSet.ParseExpiry(Value(credentials, OAuthTokenSet.ExpiresAtKey)));
        if (tokens.AccessToken is null && tokens.RefreshToken is null)
        {
            throw new ArgumentException("This connection holds no sign-in. Sign in to it again.", nameof(credentials));
        }

        return new OAuthDriveConfig(clientId, Value(credentials, ClientSecretKey), tokens);
    }

    public override string ToString() => $"OAuthDriveConfig {{ ClientId = {ClientId}, Secrets = [redacted] }}";

    private static string? Value(ProviderCredentials credentials, string key) =>
        credentials.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;
}

/// <summary>A refusal from a service's token endpoint, with what it means in Allalin's vocabulary.</summary>
public sealed class OAuthException(ErrorReason reason, string message, FailureScope scope = FailureScope.Provider, Exception? innerException = null)
    : Exception(message, innerException)
{
    public ErrorReason Reason { get; } = reason;

    public FailureScope Scope { get; } = scope;
}

/// <summary>Talks to a service's token endpoint: redeems a sign-in's code and renews access tokens.</summary>
public sealed class OAuthTokenClient(HttpClient http, OAuthServiceDefinition service, TimeProvider time)
{
    /// <summary>Redeems the code a sign-in came back with, proving it with the PKCE verifier.</summary>
    public Task<OAuthTokenSet> ExchangeCodeAsync(
        string clientId, string? clientSecret, string code, Uri redirectUri, string codeVerifier, CancellationToken cancellationToken)
    {
        var form = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = redirectUri.AbsoluteUri,
            ["client_id"] = clientId,
            ["code_verifier"] = codeVerifier,
        };
        return RequestAsync(form, clientSecret, previous: null, cancellationToken);
    }

    /// <summary>Buys a new access token with the refresh token of <paramref name="current"/>.</summary>
    public Task<OAuthTokenSet> RefreshAsync(string clientId, string? clientSecret, OAuthTokenSet current, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(current.RefreshToken))
        {
            throw new OAuthException(ErrorReason.AuthFailure,
                $"{service.Name} gave this connection no way to stay signed in. Sign in to it again.");
        }

        var form = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = current.RefreshToken,
            ["client_id"] = clientId,
        };
        if (service.SendsScopeOnRefresh)
        {
            form["scope"] = service.ScopeParameter;
        }

        return RequestAsync(form, clientSecret, current, cancellationToken);
    }

    private async Task<OAuthTokenSet> RequestAsync(
        Dictionary<string, string> form, string? clientSecret, OAuthTokenSet? previous, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrEmpty(clientSecret))
        {
            form["client_secret"] = clientSecret;
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, service.TokenEndpoint) { Content = new FormUrlEncodedContent(form) };
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(body);
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            root = default;
        }

        if (!response.IsSuccessStatusCode)
        {
            var error = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var code) && code.ValueKind == JsonValueKind.String
                ? code.GetString()
                : null;
            // invalid_grant is the one answer that says the sign-in itself is over.
            throw error is "invalid_grant" or "invalid_client" or "unauthorized_client"
                ? new OAuthException(ErrorReason.AuthFailure,
                    $"{service.Name} no longer accepts this connection's sign-in ({error}). Open the connection's Edit screen and use Sign in again.")
                : new OAuthException((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.TooManyRequests ? ErrorReason.NetworkFailure : ErrorReason.Unknown,
                    $"{service.Name} could not renew this connection's sign-in (HTTP {(int)response.StatusCode}{(error is null ? string.Empty : ", " + error)}).",
                    FailureScope.Endpoint);
        }

        var accessToken = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("access_token", out var access) ? access.GetString() : null;
        if (string.IsNullOrEmpty(accessToken))
        {
            throw new OAuthException(ErrorReason.Unknown, $"{service.Name}'s token endpoint answered without an access token.");
        }

        DateTimeOffset? expiresAt = root.TryGetProperty("expires_in", out var lifetime) && lifetime.TryGetInt64(out var seconds)
            ? time.GetUtcNow().AddSeconds(seconds)
            : null;
        // A renewal that hands out no new refresh token leaves the old one in force.
        var refreshToken = root.TryGetProperty("refresh_token", out var refresh) && refresh.ValueKind == JsonValueKind.String
            ? refresh.GetString()
            : previous?.RefreshToken;
        return new OAuthTokenSet(accessToken, refreshToken, expiresAt);
    }
}

/// <summary>A provider whose sign-in is renewed as it is used, and whose renewed tokens must be kept.</summary>
public interface ICredentialRefreshingProvider
{
    /// <summary>Reports every set of tokens a renewal issues to <paramref name="persist"/>, by credential key.</summary>
    void PersistRefreshedCredentialsWith(Func<IReadOnlyDictionary<string, string>, CancellationToken, Task> persist);
}

/// <summary>A service's refusal of one request: its HTTP status and the service's own code for it.</summary>
internal sealed class DriveRequestException(HttpStatusCode status, string? code)
    : Exception(code is null ? $"HTTP {(int)status}" : $"HTTP {(int)status}, {code}")
{
    public HttpStatusCode Status { get; } = status;

    public string? Code { get; } = code;
}
