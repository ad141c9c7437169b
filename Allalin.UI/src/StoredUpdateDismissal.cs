namespace Allalin.UI;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;

/// <summary>
/// Remembers which version of the installed build the user has dismissed
/// through the same state store that already holds the window size, the last
/// page, and the theme, so dismissing the banner holds after a restart.
/// </summary>
public class StoredUpdateDismissal
{
    /// <summary>The state key the dismissed version is stored under.</summary>
    public const string DismissedVersionKey = "update.dismissed.version";

    private readonly UiStateStore _uiState;
    private readonly ILogger<StoredUpdateDismissal> _logger;

    /// <summary>Creates the store.</summary>
    /// <exception cref="ArgumentNullException">A dependency is null.</exception>
    public StoredUpdateDismissal(UiStateStore uiState, ILogger<StoredUpdateDismissal> logger)
    {
        ArgumentNullException.ThrowIfNull(uiState);
        ArgumentNullException.ThrowIfNull(logger);

        _uiState = uiState;
        _logger = logger;
    }

    /// <summary>The version of the running build the user dismissed, or <c>null</c> when none is remembered.</summary>
    /// <remarks>
    /// A value that has gone wrong is read as invalid rather than as a match,
    /// so the banner comes back instead of a release being hidden for good.
    /// </remarks>
    public virtual async Task<AppVersion?> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Any failure other than cancellation reads as no dismissal, so the banner is shown
            // again rather than hidden.
            IReadOnlyDictionary<string, string> stored = await _uiState.LoadAsync(DismissedVersionKey, cancellationToken);
            if (stored.TryGetValue(DismissedVersionKey, out string? value) && AppVersion.TryParse(value, out AppVersion parsed))
            {
                return parsed;
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The dismissed update version could not be read, so the banner is offered again");
        }

        return null;
    }

    /// <summary>Remembers <paramref name="dismissed"/> so the banner stays away for it across restarts.</summary>
    /// <returns><c>true</c> when the version was stored.</returns>
    public virtual async Task<bool> SaveAsync(AppVersion dismissed, CancellationToken cancellationToken = default)
    {
        try
        {
            // Stored as the version's text form, which has to read back through
            // AppVersion.TryParse at load or the dismissal is lost.
            await _uiState.SetAsync(DismissedVersionKey, dismissed.ToString(), cancellationToken);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The dismissed update version could not be remembered for the next launch");
            return false;
        }
    }
}
