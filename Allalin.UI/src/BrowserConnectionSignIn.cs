using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Providers;
using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>
/// Signs in to a cloud drive through the system browser: an authorisation address with PKCE, a loopback listener
/// that the browser's redirect comes back to, and the code redeemed for the account's tokens.
/// </summary>
/// <remarks>
/// The tokens handed back carry the client they were granted to, so the connection's provider signs in as the same
/// client when it renews them.
/// </remarks>
public sealed class BrowserConnectionSignIn : ConnectionSignIn
{
    /// <summary>How long the browser is given before the sign-in is given up.</summary>
    public static readonly TimeSpan DefaultCallbackTimeout = TimeSpan.FromMinutes(5);

    private readonly ILogger<BrowserConnectionSignIn> _logger;
    private readonly BuiltInOAuthClients _clients;
    private readonly Func<Uri, CancellationToken, Task> _launchBrowser;
    private readonly Func<OAuthAuthorizer> _authorizerFactory;
    private readonly TimeSpan _callbackTimeout;

    public static string UnexpectedFailureText => Localized.Of("Signing in failed unexpectedly. The reason is in the log.");

    /// <summary>What to say about a provider this build has no client to sign in to.</summary>
    public static string NotSetUpTextFor(string providerName) =>
        Localized.Format("This build of Allalin has no way to sign in to {0}.", providerName);

    /// <param name="logger">Where failures are written.</param>
    /// <param name="clients">The clients Allalin signs in as when the form names none.</param>
    /// <param name="launchBrowser">Opens the authorisation address; the system browser unless a caller drives it.</param>
    /// <param name="authorizerFactory">Makes the authorizer that redeems the code.</param>
    /// <param name="callbackTimeout">How long the browser is given.</param>
    public BrowserConnectionSignIn(
        ILogger<BrowserConnectionSignIn> logger,
        BuiltInOAuthClients? clients = null,
        Func<Uri, CancellationToken, Task>? launchBrowser = null,
        Func<OAuthAuthorizer>? authorizerFactory = null,
        TimeSpan? callbackTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
        _clients = clients ?? BuiltInOAuthClients.None;
        _launchBrowser = launchBrowser ?? SystemBrowser.OpenAsync;
        _authorizerFactory = authorizerFactory ?? (() => new OAuthAuthorizer());
        _callbackTimeout = callbackTimeout ?? DefaultCallbackTimeout;
    }

    /// <inheritdoc />
    public override bool SignsIn(ProviderType providerType) => OAuthServices.For(providerType) is not null;

    /// <inheritdoc />
    public override bool HasBuiltInClient(ProviderType providerType) => _clients.Has(providerType);

    /// <inheritdoc />
    public override async Task<ConnectionSignInResult> SignInAsync(
        ProviderType providerType,
        IReadOnlyDictionary<string, string> formValues,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(formValues);

        if (OAuthServices.For(providerType) is not { } service)
        {
            return ConnectionSignInResult.NotSignedIn(Localized.Format("Allalin cannot sign in to {0} through a browser.", providerType));
        }

        // A client the form names wins over the one built into Allalin.
        var client = formValues.TryGetValue(OAuthDriveConfig.ClientIdKey, out var clientId) && !string.IsNullOrWhiteSpace(clientId)
            ? new OAuthClientRegistration(clientId, formValues.GetValueOrDefault(OAuthDriveConfig.ClientSecretKey))
            : _clients.For(providerType);
        if (client is null)
        {
            return ConnectionSignInResult.NotSignedIn(NotSetUpTextFor(service.Name));
        }

        OAuthLoopbackListener listener;
        try
        {
            listener = OAuthLoopbackListener.Start(service.RedirectPort);
        }
        catch (SocketException exception)
        {
            _logger.LogWarning(exception, "The loopback listener for the {Service} sign-in could not start", service.Name);
            return ConnectionSignInResult.NotSignedIn(Localized.Format(
                "Allalin could not wait for the {0} sign-in on this computer; port {1} may be in use by another program.",
                service.Name, service.RedirectPort));
        }

        using (listener)
        {
            var redirectUri = service.RedirectUriFor(listener.Port);
            var verifier = OAuthPkce.CreateVerifier();
            var state = OAuthPkce.CreateState();
            var authorization = AuthorizationAddress(service, client, redirectUri, state, OAuthPkce.ChallengeFor(verifier));

            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            wait.CancelAfter(_callbackTimeout);
            // Listening starts before the browser opens, so a redirect that comes back at once is not missed.
            var redirect = listener.WaitForRedirectAsync(wait.Token);

            try
            {
                await _launchBrowser(authorization, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogWarning(exception, "The browser could not be opened for the {Service} sign-in", service.Name);
                return ConnectionSignInResult.NotSignedIn(Localized.Format("Allalin could not open your web browser for the {0} sign-in.", service.Name));
            }

            IReadOnlyDictionary<string, string> query;
            try
            {
                query = await redirect.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return ConnectionSignInResult.NotSignedIn(Localized.Format(
                    "Allalin did not hear back from the {0} sign-in within {1} minutes. Try signing in again.",
                    service.Name, (int)_callbackTimeout.TotalMinutes));
            }

            // A redirect that carries no code, or another sign-in's state, grants nothing.
            if (!OAuthPkce.SameState(state, query.GetValueOrDefault("state"))
                || query.ContainsKey("error")
                || !query.TryGetValue("code", out var code)
                || string.IsNullOrEmpty(code))
            {
                _logger.LogInformation("The {Service} sign-in came back without access ({Error})", service.Name, query.GetValueOrDefault("error") ?? "no code");
                return ConnectionSignInResult.NotSignedIn(Localized.Format("The {0} sign-in was cancelled or access was not granted.", service.Name));
            }

            OAuthTokenSet tokens;
            try
            {
                tokens = await _authorizerFactory().ExchangeCodeAsync(service, client, code, redirectUri, verifier, cancellationToken).ConfigureAwait(false);
            }
            catch (OAuthException exception)
            {
                _logger.LogWarning(exception, "{Service} refused the sign-in's code", service.Name);
                return ConnectionSignInResult.NotSignedIn(exception.Message);
            }

            var granted = new Dictionary<string, string>(tokens.ToCredentialValues(), StringComparer.Ordinal)
            {
                [OAuthDriveConfig.ClientIdKey] = client.ClientId,
            };
            if (client.ClientSecret is not null)
            {
                granted[OAuthDriveConfig.ClientSecretKey] = client.ClientSecret;
            }

            _logger.LogInformation("Signed in to {Service}", service.Name);
            return ConnectionSignInResult.SignedIn(granted);
        }
    }

    private static Uri AuthorizationAddress(OAuthServiceDefinition service, OAuthClientRegistration client, Uri redirectUri, string state, string challenge)
    {
        var parameters = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["response_type"] = "code",
            ["client_id"] = client.ClientId,
            ["redirect_uri"] = redirectUri.AbsoluteUri,
            ["scope"] = service.ScopeParameter,
            ["state"] = state,
            ["code_challenge"] = challenge,
            ["code_challenge_method"] = OAuthPkce.ChallengeMethod,
        };
        foreach (var (key, value) in service.ExtraAuthorizationParameters)
        {
            parameters[key] = value;
        }

        var query = string.Join('&', parameters.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
        return new UriBuilder(service.AuthorizationEndpoint) { Query = query }.Uri;
    }
}
