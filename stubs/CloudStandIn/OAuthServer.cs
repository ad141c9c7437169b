// Part of the cloud stand-in (see Program.cs): the Google, Microsoft and Dropbox OAuth 2.0 authorize and token
// endpoints (authorization code with PKCE, refresh, and Google's service-account JWT grant), and the check of
// the bearer tokens they issued that every API of the stand-in makes.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace CloudStandIn;

internal sealed class OAuthServer
{
    public const string Google = "google";
    public const string Microsoft = "microsoft";
    public const string Dropbox = "dropbox";
    public const string GoogleTokenUri = "https://oauth2.googleapis.com/token";
    private const string JwtBearer = "urn:ietf:params:oauth:grant-type:jwt-bearer";

    private readonly Settings _settings;
    private readonly ConcurrentDictionary<string, CodeGrant> _codes = new();
    private readonly ConcurrentDictionary<string, Grant> _accessTokens = new();
    private readonly ConcurrentDictionary<string, Grant> _refreshTokens = new();
    private readonly ServiceAccount _serviceAccount;

    public OAuthServer(Settings settings)
    {
        _settings = settings;
        _serviceAccount = ServiceAccount.LoadOrCreate(Path.Combine(settings.DataDirectory, "service-account.json"));
    }

    /// <summary>What a token was issued for: the service family, the client, the scopes and when it stops.</summary>
    internal sealed record Grant(string Family, string ClientId, string Scope, DateTimeOffset Expires)
    {
        public bool Allows(string scopePrefix) => Scope.Split(' ').Any(scope => scope.StartsWith(scopePrefix, StringComparison.Ordinal));
    }

    private sealed record CodeGrant(string Family, string ClientId, string RedirectUri, string? Challenge, string Method, string Scope, DateTimeOffset Expires);

    public Task HandleAsync(HttpContext context)
    {
        var path = context.Request.Path.Value ?? "/";
        var host = context.Request.Host.Host.ToLowerInvariant();
        return (host, path) switch
        {
            (Hosts.GoogleAccounts, "/o/oauth2/v2/auth" or "/o/oauth2/auth") => AuthorizeAsync(context, Google),
            (Hosts.GoogleToken, "/token") => TokenAsync(context, Google),
            (Hosts.DropboxWeb, "/oauth2/authorize") => AuthorizeAsync(context, Dropbox),
            (Hosts.DropboxApi, "/oauth2/token") => TokenAsync(context, Dropbox),
            (Hosts.MicrosoftLogin, _) when path.EndsWith("/oauth2/v2.0/authorize", StringComparison.Ordinal) => AuthorizeAsync(context, Microsoft),
            (Hosts.MicrosoftLogin, _) when path.EndsWith("/oauth2/v2.0/token", StringComparison.Ordinal) => TokenAsync(context, Microsoft),
            _ => Reply.Text(context, 404, "Not found."),
        };
    }

    /// <summary>
    /// The sign-in page. Nobody is asked: a well-formed request is granted at once and redirected back with a
    /// code bound to its client, redirect and PKCE challenge; a bad one is redirected back with an error.
    /// </summary>
    private Task AuthorizeAsync(HttpContext context, string family)
    {
        if (context.Request.Method != "GET")
        {
            return Reply.Text(context, 405, "Method not allowed.");
        }

        var redirect = Reply.Query(context, "redirect_uri");
        // Only a loopback http address can be sent back to; anything else is shown as an error page.
        if (!Uri.TryCreate(redirect, UriKind.Absolute, out var redirectUri) || redirectUri.Scheme != Uri.UriSchemeHttp || !redirectUri.IsLoopback)
        {
            return Reply.Text(context, 400, "Error 400: redirect_uri_mismatch. The redirect URI is not a registered loopback address.");
        }

        var state = Reply.Query(context, "state");
        var clientId = Reply.Query(context, "client_id");
        var challenge = Reply.Query(context, "code_challenge");
        var method = Reply.Query(context, "code_challenge_method") ?? "plain";
        string? error = null;
        if (string.IsNullOrWhiteSpace(clientId))
        {
            error = "unauthorized_client";
        }
        else if (Reply.Query(context, "response_type") != "code")
        {
            error = "unsupported_response_type";
        }
        else if (challenge is not null && method is not ("S256" or "plain"))
        {
            error = "invalid_request";
        }

        var answer = new List<KeyValuePair<string, string?>>();
        if (error is not null)
        {
            answer.Add(new("error", error));
        }
        else
        {
            var code = Reply.NewId(32);
            var scope = Reply.Query(context, "scope") ?? string.Empty;
            _codes[code] = new CodeGrant(family, clientId!, redirect!, challenge, method, scope, DateTimeOffset.UtcNow.AddMinutes(10));
            answer.Add(new("code", code));
            if (family == Google)
            {
                answer.Add(new("scope", scope));
            }
        }

        if (state is not null)
        {
            answer.Add(new("state", state));
        }

        var query = string.Join('&', answer.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value ?? string.Empty)));
        context.Response.StatusCode = 302;
        context.Response.Headers.Location = redirect + (redirect!.Contains('?') ? "&" : "?") + query;
        return Task.CompletedTask;
    }

    private async Task TokenAsync(HttpContext context, string family)
    {
        if (context.Request.Method != "POST" || !context.Request.HasFormContentType)
        {
            await TokenError(context, 400, "invalid_request", "A token request is a POST of a form.");
            return;
        }

        var form = await context.Request.ReadFormAsync(context.RequestAborted);
        string? Field(string name) => form.TryGetValue(name, out var value) && value.ToString().Length > 0 ? value.ToString() : null;
        // No client secret is read or checked here, whereas Google's token endpoint requires the
        // client's secret from installed apps.
        var clientId = Field("client_id") ?? BasicClientId(context);
        var now = DateTimeOffset.UtcNow;

        switch (Field("grant_type"))
        {
            case "authorization_code":
            {
                // A code is good once, for the client and redirect it was issued to, with the verifier of its
                // challenge.
                if (Field("code") is not { } code || !_codes.TryRemove(code, out var granted) || granted.Family != family || granted.Expires < now)
                {
                    await TokenError(context, 400, "invalid_grant", "The authorization code is unknown, used or expired.");
                    return;
                }

                if (granted.ClientId != clientId || granted.RedirectUri != Field("redirect_uri"))
                {
                    await TokenError(context, 400, "invalid_grant", "The code was issued to another client or redirect URI.");
                    return;
                }

                if (granted.Challenge is not null && !VerifierMatches(granted, Field("code_verifier")))
                {
                    await TokenError(context, 400, "invalid_grant", "The code verifier does not match the challenge.");
                    return;
                }

                await IssueAsync(context, new Grant(family, granted.ClientId, granted.Scope, now + _settings.TokenLifetime), withRefresh: true);
                return;
            }

            case "refresh_token":
            {
                if (Field("refresh_token") is not { } refresh || !_refreshTokens.TryGetValue(refresh, out var granted) || granted.Family != family)
                {
                    await TokenError(context, 400, "invalid_grant", "The refresh token is unknown or revoked.");
                    return;
                }

                if (granted.ClientId != clientId)
                {
                    await TokenError(context, 400, "invalid_grant", "The refresh token was issued to another client.");
                    return;
                }

                var scope = granted.Scope;
                if (Field("scope") is { } asked)
                {
                    // A refresh may narrow the grant, never widen it.
                    if (asked.Split(' ', StringSplitOptions.RemoveEmptyEntries).Except(granted.Scope.Split(' ')).Any())
                    {
                        await TokenError(context, 400, "invalid_scope", "The scope asked for is wider than the grant.");
                        return;
                    }

                    scope = asked;
                }

                // Microsoft hands out a new refresh token with each refresh; Google and Dropbox keep the first.
                await IssueAsync(context, granted with { Scope = scope, Expires = now + _settings.TokenLifetime }, withRefresh: family == Microsoft);
                return;
            }

            case JwtBearer when family == Google:
            {
                if (_serviceAccount.Verify(Field("assertion"), now) is not { } claims || claims["aud"]?.ToString() != GoogleTokenUri
                    || claims["scope"]?.ToString() is not { Length: > 0 } scope)
                {
                    await TokenError(context, 400, "invalid_grant", "Invalid JWT signature, audience, scope or time.");
                    return;
                }

                await IssueAsync(context, new Grant(family, _serviceAccount.ClientEmail, scope, now + _settings.TokenLifetime), withRefresh: false);
                return;
            }

            default:
                await TokenError(context, 400, "unsupported_grant_type", "That grant type is not supported here.");
                return;
        }
    }

    private Task IssueAsync(HttpContext context, Grant grant, bool withRefresh)
    {
        var prefix = grant.Family switch { Google => "ya29.", Dropbox => "sl.", _ => "EwB" };
        var access = prefix + Reply.NewId(48);
        _accessTokens[access] = grant;
        var body = new JsonObject
        {
            ["access_token"] = access,
            ["token_type"] = grant.Family == Dropbox ? "bearer" : "Bearer",
            ["expires_in"] = (int)(grant.Expires - DateTimeOffset.UtcNow).TotalSeconds,
            ["scope"] = grant.Scope,
        };
        if (withRefresh)
        {
            var refresh = Reply.NewId(48);
            // Refresh tokens are stored with no expiry and stay good for the life of the program,
            // unlike Microsoft, whose refresh tokens lapse after a set lifetime.
            _refreshTokens[refresh] = grant with { Expires = DateTimeOffset.MaxValue };
            body["refresh_token"] = refresh;
        }

        if (grant.Family == Dropbox)
        {
            body["account_id"] = DropboxApi.AccountId;
            // The account id and uid are the same fixed values for every Dropbox token, where
            // Dropbox returns those of the account that signed in.
            body["uid"] = "12345";
        }

        context.Response.Headers.CacheControl = "no-store";
        return Reply.Json(context, 200, body);
    }

    private static Task TokenError(HttpContext context, int status, string error, string description) =>
        Reply.Json(context, status, new JsonObject { ["error"] = error, ["error_description"] = description });

    private static bool VerifierMatches(CodeGrant granted, string? verifier)
    {
        if (verifier is null)
        {
            return false;
        }

        var expected = granted.Method == "S256"
            ? Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_')
            : verifier;
        return expected == granted.Challenge;
    }

    private static string? BasicClientId(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim()));
        var colon = pair.IndexOf(':');
        return Uri.UnescapeDataString(colon < 0 ? pair : pair[..colon]);
    }

    /// <summary>
    /// The grant behind the request's bearer token when it is one this server issued for <paramref name="family"/>
    /// and it has not expired; otherwise null and why. A Google API also takes a JWT the stand-in's service account
    /// signed itself.
    /// </summary>
    public (Grant? Grant, string Problem) Check(HttpContext context, string family)
    {
        var token = Reply.Bearer(context);
        if (string.IsNullOrEmpty(token))
        {
            return (null, "missing");
        }

        var now = DateTimeOffset.UtcNow;
        if (_accessTokens.TryGetValue(token, out var grant) && grant.Family == family)
        {
            return grant.Expires > now ? (grant, "") : (null, "expired");
        }

        // A self-signed service-account JWT is taken in place of an access token, as Google APIs
        // do. Here it is granted for five minutes from now, whatever its own expiry.
        if (family == Google && token.Count(c => c == '.') == 2 && _serviceAccount.Verify(token, now) is { } claims)
        {
            var scope = claims["scope"]?.ToString() ?? claims["aud"]?.ToString() ?? string.Empty;
            return (new Grant(Google, _serviceAccount.ClientEmail, scope, now.AddMinutes(5)), "");
        }

        return (null, "invalid");
    }

    /// <summary>
    /// The one service account of the stand-in's Google project: a key file in the usual JSON form, made on the
    /// first start in the data folder, whose public half checks what a client signs with it.
    /// </summary>
    private sealed class ServiceAccount
    {
        private readonly RSA _key;

        private ServiceAccount(RSA key, string clientEmail)
        {
            _key = key;
            ClientEmail = clientEmail;
        }

        public string ClientEmail { get; }

        public static ServiceAccount LoadOrCreate(string file)
        {
            var key = RSA.Create(2048);
            if (File.Exists(file))
            {
                var existing = JsonNode.Parse(File.ReadAllText(file))!;
                key.ImportFromPem(existing["private_key"]!.ToString());
                return new ServiceAccount(key, existing["client_email"]!.ToString());
            }

            const string email = "allalin-tests@allalin-standin.iam.gserviceaccount.com";
            var document = new JsonObject
            {
                ["type"] = "service_account",
                ["project_id"] = "allalin-standin",
                ["private_key_id"] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(20)),
                ["private_key"] = key.ExportPkcs8PrivateKeyPem() + "\n",
                ["client_email"] = email,
                ["client_id"] = "100000000000000000001",
                ["auth_uri"] = "https://accounts.google.com/o/oauth2/auth",
                ["token_uri"] = GoogleTokenUri,
                ["universe_domain"] = "googleapis.com",
            };
            File.WriteAllText(file, document.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            return new ServiceAccount(key, email);
        }

        /// <summary>The claims of an RS256 JWT this account signed, issued by it and still in time; else null.</summary>
        public JsonObject? Verify(string? jwt, DateTimeOffset now)
        {
            var parts = jwt?.Split('.');
            if (parts is not { Length: 3 })
            {
                return null;
            }

            try
            {
                var header = JsonNode.Parse(FromBase64Url(parts[0]))!;
                var signature = FromBase64Url(parts[2]);
                if (header["alg"]?.ToString() != "RS256"
                    || !_key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    return null;
                }

                var claims = JsonNode.Parse(FromBase64Url(parts[1]))!.AsObject();
                var expires = DateTimeOffset.FromUnixTimeSeconds(claims["exp"]!.GetValue<long>());
                var issued = DateTimeOffset.FromUnixTimeSeconds(claims["iat"]!.GetValue<long>());
                // Any later expiry is accepted here, unlike Google, which refuses an assertion
                // whose expiry is more than an hour after its issue time. An issue time up to five
                // minutes ahead of now is allowed.
                return claims["iss"]?.ToString() == ClientEmail && expires > now && issued < now.AddMinutes(5) ? claims : null;
            }
            catch (Exception exception) when (exception is FormatException or System.Text.Json.JsonException or InvalidOperationException or NullReferenceException)
            {
                return null;
            }
        }

        private static byte[] FromBase64Url(string text)
        {
            var padded = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '='));
        }
    }
}
