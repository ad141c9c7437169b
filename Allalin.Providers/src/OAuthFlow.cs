using System.Net.Http.Json;
using System.Text.Json;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// One service's OAuth endpoints and the way its sign-in is run.
/// </summary>
/// <remarks>
/// Desktop clients are public clients: they cannot keep a secret, so their
/// security is PKCE plus a registered loopback redirect — never an embedded
/// client secret.
/// </remarks>
public sealed class OAuthServiceDefinition
{
    public OAuthServiceDefinition(
        string name,
        Uri authorizationEndpoint,
        Uri tokenEndpoint,
        IEnumerable<string> scopes,
        IReadOnlyDictionary<string, string>? extraAuthorizationParameters = null,
        int redirectPort = 0,
        string redirectHost = "127.0.0.1",
        bool sendsScopeOnRefresh = false,
        string redirectPath = "/")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(authorizationEndpoint);
        ArgumentNullException.ThrowIfNull(tokenEndpoint);
        ArgumentNullException.ThrowIfNull(scopes);
        ArgumentException.ThrowIfNullOrWhiteSpace(redirectHost);
        ArgumentException.ThrowIfNullOrWhiteSpace(redirectPath);
        // A path with a query or fragment would build a redirect URI the
        // provider match and the listener are never going to agree about.
        if (!redirectPath.StartsWith('/') || redirectPath.Contains('?') || redirectPath.Contains('#'))
        {
            throw new ArgumentException("A redirect path starts with / and carries no query or fragment.", nameof(redirectPath));
        }

        if (redirectPort is < 0 or > 65_535)
        {
            throw new ArgumentOutOfRangeException(nameof(redirectPort), redirectPort, "A port is 0 to 65535.");
        }

        // Only the provider endpoints have to be https; the loopback redirect stays plain http by
        // design.
        if (authorizationEndpoint.Scheme != Uri.UriSchemeHttps || tokenEndpoint.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("OAuth endpoints must be https.", nameof(authorizationEndpoint));
        }

        Name = name;
        AuthorizationEndpoint = authorizationEndpoint;
        TokenEndpoint = tokenEndpoint;
        // Scopes are copied, so later changes to the caller's sequence do not affect this
        // definition.
        Scopes = [.. scopes];
        // A missing dictionary becomes an empty one, so callers can enumerate it without null
        // checks.
        ExtraAuthorizationParameters = extraAuthorizationParameters ?? new Dictionary<string, string>(StringComparer.Ordinal);
        RedirectPort = redirectPort;
        RedirectHost = redirectHost;
        SendsScopeOnRefresh = sendsScopeOnRefresh;
        RedirectPath = redirectPath;
    }

    /// <summary>The provider's name — "Google Drive", "Dropbox", "OneDrive".</summary>
    public string Name { get; }

    /// <summary>The browser-facing consent endpoint.</summary>
    public Uri AuthorizationEndpoint { get; }

    /// <summary>The token endpoint sign-in and refresh both use.</summary>
    public Uri TokenEndpoint { get; }

    /// <summary>The scopes requested at sign-in.</summary>
    public IReadOnlyList<string> Scopes { get; }

    /// <summary>Provider-specific authorization parameters, e.g. offline access.</summary>
    public IReadOnlyDictionary<string, string> ExtraAuthorizationParameters { get; }

    /// <summary>
    /// 0 for a port the operating system picks. Dropbox requires a fixed one,
    /// because the registered loopback redirect URI is exact.
    /// </summary>
    public int RedirectPort { get; }

    /// <summary>
    /// "127.0.0.1" for Google and Dropbox, whose registrations accept the
    /// address form; "localhost" for OneDrive.
    /// </summary>
    public string RedirectHost { get; }

    /// <summary>
    /// Microsoft's v2.0 flow wants the scope on the refresh request as well;
    /// Google and Dropbox keep a refresh bound to its original grant.
    /// </summary>
    public bool SendsScopeOnRefresh { get; }

    /// <summary>
    /// The path redirects come back to, leading slash included. "/" for the
    /// services whose registrations take the bare loopback root.
    ///
    /// Dropbox's exact form is http://127.0.0.1:53682/oauth/callback. The
    /// redirect URI sent and the registered one have to agree exactly, and a
    /// listener on the wrong path would wait for a consent that never arrives
    /// there.
    /// </summary>
    public string RedirectPath { get; }

    /// <summary>The scope parameter value: space-separated, as OAuth 2.0 requires.</summary>
    public string ScopeParameter => string.Join(' ', Scopes);

    /// <summary>The redirect URI for a given listening port, matching the registered loopback form.</summary>
    public Uri RedirectUriFor(int port) => new($"http://{RedirectHost}:{port}{RedirectPath}");

    /// <summary>
    /// Only the host is included, so logged output does not carry query parameters.
    /// </summary>
    public override string ToString() => $"{Name} OAuth ({AuthorizationEndpoint.Host})";
}

/// <summary>
/// The OAuth endpoints for each cloud service Allalin can sign in to. These are
/// the providers' own published endpoints and carry no secrets.
/// </summary>
public static class OAuthServices
{
    /// <summary>The fixed loopback port Dropbox's registered redirect URI requires.</summary>
    public const int DropboxRedirectPort = 53_682;

    /// <summary>The registered Dropbox loopback redirect path.</summary>
    public const string DropboxRedirectPath = "/oauth/callback";

    /// <summary>
    /// Any other provider type gives null, meaning it has no OAuth sign-in, and callers must handle
    /// that.
    /// </summary>
    public static OAuthServiceDefinition? For(ProviderType providerType) => providerType switch
    {
        ProviderType.GoogleDrive => GoogleDrive,
        ProviderType.Dropbox => Dropbox,
        ProviderType.OneDrive => OneDrive,
        _ => null,
    };

    /// <summary>
    /// Google's installed-app flow, asking for offline access.
    /// </summary>
    public static OAuthServiceDefinition GoogleDrive { get; } = new(
        "Google Drive",
        new Uri("https://accounts.google.com/o/oauth2/v2/auth"),
        new Uri("https://oauth2.googleapis.com/token"),
        ["https://www.googleapis.com/auth/drive"],
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["access_type"] = "offline",
            ["prompt"] = "consent",
        });

    /// <summary>Dropbox's OAuth 2.0 app flow, with the app's chosen scopes.</summary>
    public static OAuthServiceDefinition Dropbox { get; } = new(
        "Dropbox",
        new Uri("https://www.dropbox.com/oauth2/authorize"),
        new Uri("https://api.dropboxapi.com/oauth2/token"),
        ["account_info.read", "files.metadata.read", "files.metadata.write", "files.content.read", "files.content.write"],
        new Dictionary<string, string>(StringComparer.Ordinal) { ["token_access_type"] = "offline" },
        redirectPort: DropboxRedirectPort,
        redirectPath: DropboxRedirectPath);

    /// <summary>Microsoft accounts through the /common issuer.</summary>
    public static OAuthServiceDefinition OneDrive { get; } = new(
        "OneDrive",
        new Uri("https://login.microsoftonline.com/common/oauth2/v2.0/authorize"),
        new Uri("https://login.microsoftonline.com/common/oauth2/v2.0/token"),
        ["offline_access", "Files.ReadWrite"],
        new Dictionary<string, string>(StringComparer.Ordinal) { ["prompt"] = "select_account" },
        redirectPort: 0,
        redirectHost: "localhost",
        sendsScopeOnRefresh: true);
}
