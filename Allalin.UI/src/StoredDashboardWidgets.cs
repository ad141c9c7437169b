namespace Allalin.UI;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Allalin.Data;

/// <summary>
/// Remembers which of the Dashboard's widgets the user has chosen to show and
/// the order they chose, through the same state store that already holds the
/// window size and the last page.
/// </summary>
/// <remarks>
/// One value holds the whole arrangement so there is a single thing to read at
/// launch. The list is a separator joined string because the store keeps strings,
/// and no widget identifier can contain that separator.
/// </remarks>
public class StoredDashboardWidgets
{
    /// <summary>The state key the arrangement is stored under.</summary>
    public const string WidgetsKey = "dashboard.widgets";

    private const char Separator = ',';

    private readonly UiStateStore _uiState;
    private readonly ILogger<StoredDashboardWidgets> _logger;

    /// <summary>Creates the store.</summary>
    /// <exception cref="ArgumentNullException">A dependency is null.</exception>
    public StoredDashboardWidgets(UiStateStore uiState, ILogger<StoredDashboardWidgets> logger)
    {
        ArgumentNullException.ThrowIfNull(uiState);
        ArgumentNullException.ThrowIfNull(logger);

        _uiState = uiState;
        _logger = logger;
    }

    /// <summary>
    /// Reads the saved arrangement, dropping any identifier that no longer names
    /// a known widget, or <c>null</c> when the user has never chosen one.
    /// </summary>
    public virtual async Task<IReadOnlyList<string>?> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The store is asked by key and returns a mapping, so a missing entry and an empty one
            // differ: only a present value is parsed, and "" parses to an empty list, not null.
            IReadOnlyDictionary<string, string> stored = await _uiState.LoadAsync(WidgetsKey, cancellationToken).ConfigureAwait(false);
            if (stored.TryGetValue(WidgetsKey, out string? value))
            {
                return Parse(value);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on to the caller; every other failure becomes the same null
            // as never having chosen, so the Dashboard still opens.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The chosen Dashboard widgets could not be read, so the default widgets are shown");
        }

        return null;
    }

    /// <summary>Remembers an arrangement, keeping order and dropping unknown or repeated identifiers.</summary>
    /// <returns><c>true</c> when the arrangement was stored.</returns>
    public virtual async Task<bool> SaveAsync(IEnumerable<string> widgetIds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(widgetIds);

        try
        {
            await _uiState.SetAsync(WidgetsKey, Format(widgetIds), cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The chosen Dashboard widgets could not be remembered for the next launch");
            return false;
        }
    }

    /// <summary>Formats an arrangement for storage: order kept, unknown and repeated identifiers dropped.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="widgetIds"/> is null.</exception>
    public static string Format(IEnumerable<string> widgetIds)
    {
        ArgumentNullException.ThrowIfNull(widgetIds);

        // The joined text is filtered the same way Parse filters it, so a saved value always reads
        // back to the same list, for example "a,b" for a, b, a.
        return string.Join(Separator, Known(widgetIds));
    }

    /// <summary>Reads a stored arrangement, keeping order and dropping unknown or repeated identifiers.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="value"/> is null.</exception>
    public static IReadOnlyList<string> Parse(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // Empty pieces and surrounding spaces are dropped, so " a,,b " reads as a and b and a
        // trailing separator adds nothing.
        return Known(value.Split(Separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    private static List<string> Known(IEnumerable<string> widgetIds)
    {
        // Order of first appearance is kept; a later duplicate is dropped, and identifiers are
        // compared exactly, so case differences count as different widgets.
        return [.. widgetIds.Where(id => DashboardWidgetLibrary.Find(id) is not null).Distinct(StringComparer.Ordinal)];
    }
}
