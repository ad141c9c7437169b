using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// How the tokens are kept alive: a token that is missing or about to expire is
/// renewed before a request goes out, and a 401 on a request that believed its
/// token was good is renewed once and sent again. A renewal is handed to
/// <see cref="Persist"/> so the account's stored credentials follow it.
/// </summary>
internal sealed class OAuthSession
{
    private readonly HttpClient _http;
    private readonly OAuthServiceDefinition _service;
    private readonly OAuthDriveConfig _config;
    private readonly TimeProvider _time;
    /// <summary>
    /// Replaced as a whole under _refreshing and read through Volatile, so readers never see a
    /// token set that is only half updated.
    /// </summary>
    private OAuthTokenSet _tokens;

    // Concurrent requests on one session — a sync's transfers and its browse
    // calls, for instance — must not each redeem the same refresh token, which
    // most providers reject and which would race the rotation.
    private readonly SemaphoreSlim _refreshing = new(1, 1);

    public OAuthSession(HttpClient http, OAuthServiceDefinition service, OAuthDriveConfig config, TimeProvider time)
    {
        _http = http;
        _service = service;
        _config = config;
        _time = time;
        _tokens = config.Tokens;
    }

    /// <summary>Records renewed tokens — wired to the account's stored credentials.</summary>
    public Func<IReadOnlyDictionary<string, string>, CancellationToken, Task>? Persist { get; set; }

    /// <summary>The HTTP client the session sends on.</summary>
    public HttpClient Http => _http;

    /// <summary>The session's current tokens.</summary>
    public OAuthTokenSet Tokens => Volatile.Read(ref _tokens);

    /// <summary>How many refresh-token exchanges this session has completed since
    /// it was constructed.</summary>
    public int Refreshes { get; private set; }

    /// <summary>
    /// Sends a request built by the caller with a current bearer token. A 401
    /// renews the token once and sends a freshly built request.
    /// </summary>
    /// <param name="build">Builds the request when called — twice if the 401 path is taken.</param>
    /// <param name="completion">
    /// Passed to the HTTP client; <c>ResponseHeadersRead</c> by default, so a body
    /// is read as it arrives rather than buffered first.
    /// </param>
    public async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> build, CancellationToken cancellationToken,
        HttpCompletionOption completion = HttpCompletionOption.ResponseHeadersRead)
    {
        var token = await AccessTokenAsync(cancellationToken).ConfigureAwait(false);
        var response = await SendWithAsync(build, token, completion, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.Unauthorized)
        {
            return response;
        }
        response.Dispose();

        // The failed token is passed along so that if a concurrent request has already renewed,
        // the 401 retry reuses that result instead of refreshing again.
        token = await RenewAsync(token, cancellationToken).ConfigureAwait(false);
        // The retry is sent once and returned whatever it gets, so a second 401 reaches the caller
        // rather than looping.
        return await SendWithAsync(build, token, completion, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The token the session holds, renewed first if it is missing or near expiry.</summary>
    public async Task<string> AccessTokenAsync(CancellationToken cancellationToken)
    {
        var tokens = Tokens;
        // An unusable token goes through the same renewal path, which is serialized and rechecked,
        // as the 401 retry does.
        return tokens.IsUsableAt(_time.GetUtcNow()) ? tokens.AccessToken! : await RenewAsync(tokens.AccessToken, cancellationToken).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendWithAsync(Func<HttpRequestMessage> build, string? token, HttpCompletionOption completion, CancellationToken cancellationToken)
    {
        using var request = build();
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        return await _http.SendAsync(request, completion, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Renews the access token unless another request already did since <paramref name="staleToken"/> was sent.</summary>
    private async Task<string> RenewAsync(string? staleToken, CancellationToken cancellationToken)
    {
        await _refreshing.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A concurrent caller on this session may already have renewed.
            var current = Tokens;
            // The token is reused only if it differs from the stale one and is still usable; a
            // different token that is already expiring is refreshed anyway.
            if (current.AccessToken is not null && !string.Equals(current.AccessToken, staleToken, StringComparison.Ordinal) && current.IsUsableAt(_time.GetUtcNow()))
            {
                return current.AccessToken;
            }

            var renewed = await new OAuthTokenClient(_http, _service, _time).RefreshAsync(
                _config.ClientId, _config.ClientSecret, current, cancellationToken).ConfigureAwait(false);
            // Memory is updated before persisting, so a failed write does not keep this session on
            // the old token.
            Volatile.Write(ref _tokens, renewed);
            // The counter changes only while the semaphore is held, so increments do not race.
            Refreshes++;
            await PersistAsync(renewed).ConfigureAwait(false);
            return renewed.AccessToken!;
        }
        finally
        {
            _refreshing.Release();
        }
    }

    private async Task PersistAsync(OAuthTokenSet renewed)
    {
        var persist = Persist;
        if (persist is null)
        {
            return;
        }
        // Best effort: a renewal that cannot be recorded still lets this attempt
        // proceed on the in-memory tokens; the next launch simply refreshes again.
        try
        {
            // CancellationToken.None lets a renewal that has already happened still be recorded
            // when the caller's request is cancelled.
            await persist(renewed.ToCredentialValues(), CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }
}
