using System.Text.Json;
using Microsoft.Extensions.Logging;
using Allalin.Core;

namespace Allalin.UI;

/// <summary>
/// Makes the update check over HTTP: fetches the version document at
/// <see cref="UpdateCheckOptions.VersionEndpoint"/>, a JSON object whose <c>version</c> names the release
/// on offer, and compares it with the running build.
/// </summary>
public sealed class HttpUpdateCheck : UpdateCheck
{
    private readonly AppVersion? _current;
    private readonly UpdateCheckOptions _options;
    private readonly ILogger<HttpUpdateCheck> _logger;
    private readonly HttpClient _http;

    /// <param name="current">The running build; without it no comparison can be made.</param>
    public HttpUpdateCheck(AppVersion? current, UpdateCheckOptions options, ILogger<HttpUpdateCheck> logger)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(logger);
        _current = current;
        _options = options;
        _logger = logger;
        _http = new HttpClient { Timeout = options.Timeout };
    }

    /// <inheritdoc />
    public override async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        if (_current is not { } current)
        {
            _logger.LogDebug("This build does not know its own version, so it cannot tell whether another is newer");
            return UpdateCheckResult.CouldNotCheck(null);
        }

        try
        {
            using var response = await _http.GetAsync(_options.VersionEndpoint, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(body, cancellationToken: cancellationToken).ConfigureAwait(false);

            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("version", out var version)
                || version.ValueKind != JsonValueKind.String
                || !AppVersion.TryParse(version.GetString(), out var available))
            {
                _logger.LogWarning("The version document at {Endpoint} names no version", _options.VersionEndpoint);
                return UpdateCheckResult.CouldNotCheck(current);
            }

            return available.IsNewerThan(current)
                ? UpdateCheckResult.UpdateAvailable(current, available, _options.DownloadPage)
                : UpdateCheckResult.UpToDate(current);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or TaskCanceledException
                                          && !cancellationToken.IsCancellationRequested)
        {
            // A timeout arrives as a cancellation the caller did not ask for, and is one more way of
            // going unanswered.
            _logger.LogInformation("The version document at {Endpoint} could not be read: {Reason}", _options.VersionEndpoint, exception.Message);
            return UpdateCheckResult.CouldNotCheck(current);
        }
    }
}
