using Allalin.Core;
using Allalin.Providers;

namespace Allalin.UI;

/// <summary>Diagnostics launched with the <c>--check-sign-in</c> switch: for
/// each sign-in method this build knows, drives the real sign-in flow up to
/// the browser step and asks the provider's authorisation endpoint whether the
/// request is accepted, so no browser opens and no tokens are cached.</summary>
public static class SignInSelfCheck
{
    /// <summary>The command-line switch that selects this diagnostic.</summary>
    public const string Switch = "--check-sign-in";

    /// <summary>Every supported method signs in this build.</summary>
    public const int Passed = 0;

    /// <summary>A method the app depends on is missing from this build, or a
    /// provider refused the sign-in request.</summary>
    public const int ConfigurationMissingOrRefused = 1;

    /// <summary>A configured method's sign-in endpoint could not be reached,
    /// which says nothing about this build's configuration.</summary>
    public const int ProviderUnreachable = 2;

    /// <summary>The methods whose sign-in this build must carry.</summary>
    public static IReadOnlyList<ProviderType> Required { get; } =
    [
        ProviderType.GoogleDrive, ProviderType.OneDrive,
    ];

    /// <summary>Runs the self-check into <paramref name="output"/>. The handler
    /// is a test seam; the real run asks the providers directly.</summary>
    public static async Task<int> RunAsync(
        TextWriter output,
        BuiltInOAuthClients clients,
        Microsoft.Extensions.Logging.ILogger<BrowserConnectionSignIn> logger,
        HttpMessageHandler? handler = null,
        CancellationToken cancellationToken = default)
    {
        // Null arguments fail here, before the client is built or anything is written to the
        // output.
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(clients);
        ArgumentNullException.ThrowIfNull(logger);

        // Redirects stay off: the refusal is read from the provider's own
        // answer, not from wherever that answer points.
        using HttpClient http = new(handler ?? new SocketsHttpHandler { AllowAutoRedirect = false }, handler is null)
        {
            // One slow provider cannot hold up the whole run for longer than twenty seconds on its
            // request.
            Timeout = TimeSpan.FromSeconds(20),
        };

        // Problems in the configuration are written out first; by themselves they never change the
        // exit code.
        foreach (string problem in clients.Problems)
        {
            await output.WriteLineAsync("Configuration: " + problem);
        }

        bool configurationMissing = false;
        bool providerUnreachable = false;
        foreach (ProviderType providerType in BuiltInOAuthClients.Providers)
        {
            OAuthServiceDefinition service = OAuthServices.For(providerType);
            // A method is required only if it appears in Required; any other method counts as
            // optional.
            bool required = Required.Contains(providerType);
            if (!clients.Has(providerType))
            {
                await output.WriteLineAsync(service.Name + ": not included in this build"
                    + (required ? " (REQUIRED)" : " (optional)"));
                // A missing optional method is reported but leaves the exit code alone.
                configurationMissing |= required;
                continue;
            }

            (int verdict, string explanation) =
                await CheckAsync(providerType, clients, logger, http, cancellationToken);
            await output.WriteLineAsync(service.Name + ": built in; " + explanation);

            configurationMissing |= verdict == ConfigurationMissingOrRefused;
            // An unreachable optional provider is written out but never changes the exit code. A
            // refusal fails the run whether or not the method is required.
            providerUnreachable |= required && verdict == ProviderUnreachable;
        }

        // Missing or refused outranks unreachable, so the run returns 1 even when another required
        // provider also timed out.
        return configurationMissing
            ? ConfigurationMissingOrRefused
            : providerUnreachable ? ProviderUnreachable : Passed;
    }

    private static async Task<(int Verdict, string Explanation)> CheckAsync(
        ProviderType providerType,
        BuiltInOAuthClients clients,
        Microsoft.Extensions.Logging.ILogger<BrowserConnectionSignIn> logger,
        HttpClient http,
        CancellationToken cancellationToken)
    {
        using CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        (int Verdict, string Explanation)? verdict = null;

        // The sign-in flow calls launchBrowser with the authorisation URL it built. That call
        // becomes the probe, in place of opening a browser.
        BrowserConnectionSignIn signIn = new(
            logger,
            launchBrowser: async (authorization, token) =>
            {
                // The linked token goes to the probe, so an outside cancellation also stops its
                // request.
                verdict = await AskAsync(http, authorization, token);
                // The verdict is all this run came for, so the flow stops here
                // rather than waiting out the grant.
                await stop.CancelAsync();
            },
            authorizerFactory: () => new OAuthAuthorizer(), // cancelled before any network call
            callbackTimeout: TimeSpan.FromMinutes(1),
            clients: clients);

        try
        {
            ConnectionSignInResult result = await signIn.SignInAsync(providerType, new Dictionary<string, string>(), stop.Token);

            // The flow ended without ever reaching the browser step this check
            // is about.
            return verdict ?? (1, "the sign-in did not reach the browser step: " + result.Message);
        }
        catch (OperationCanceledException) when (verdict is not null && !cancellationToken.IsCancellationRequested)
        {
            // The deliberate stop above.
        }

        // This line is reached only after the stop the launchBrowser callback asked for, so the
        // verdict is set by then.
        return verdict ?? (1, "the sign-in did not reach the browser step");
    }

    /// <summary>Asks the provider's authorisation endpoint whether this build's
    /// client id and redirect are registered, without opening a browser and
    /// without following the answer.</summary>
    private static async Task<(int Verdict, string Explanation)> AskAsync(
        HttpClient http,
        Uri authorization,
        CancellationToken token)
    {
        try
        {
            using HttpResponseMessage response = await http.GetAsync(
                authorization, HttpCompletionOption.ResponseHeadersRead, token);

            // A provider can refuse by redirecting to a URL whose query names the error, instead
            // of answering with a 4xx status.
            Uri? refusal = response.Headers.Location;
            int status = (int)response.StatusCode;
            // The check is a plain substring match, so any Location containing "error" in any case
            // counts as a refusal. So does any status of 400 or more.
            if (status >= 400 || (refusal is not null
                && refusal.OriginalString.Contains("error", StringComparison.OrdinalIgnoreCase)))
            {
                return (ConfigurationMissingOrRefused,
                    $"{authorization.Host} REFUSED the sign-in request (HTTP {status}); "
                    + "the app registration or its redirect is wrong");
            }

            // A 2xx or 3xx answer with no error in it passes. The response body is never read.
            return (Passed, $"{authorization.Host} accepted the sign-in request (HTTP {status})");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !token.IsCancellationRequested)
        {
            return (ProviderUnreachable, authorization.Host + " could not be reached (" + ex.GetType().Name
                + "); check the network");
        }
    }
}
