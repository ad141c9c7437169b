using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// The unobtrusive announcement that a newer Allalin release exists
/// (<c>FEAT-UI-UPDATE-NOTIFICATION-001</c>).
/// </summary>
/// <remarks>
/// The download link is the contract's "UI offers the download link
/// explicitly" clause: it is a command, never a navigation, and nothing here
/// or in anything it calls downloads anything.
/// </remarks>
public partial class UpdateBannerViewModel : ViewModelBase, IDisposable
{
    private readonly UpdateAvailability _availability;
    private readonly DownloadPageLauncher _launcher;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger<UpdateBannerViewModel> _logger;

    private bool _disposed;

    /// <summary>The link action's wording, localizable like the rest of the chrome.</summary>
    public static string DownloadText => Localized.Of("Download");

    /// <summary>The acknowledgement's wording.</summary>
    public static string DismissText => Localized.Of("Dismiss");

    /// <summary>What the download link does once clicked, said out loud.</summary>
    public static string DownloadTooltip => Localized.Of(
        "Opens the download page in your browser. Allalin downloads nothing by itself.");

    /// <summary>Creates the banner's state.</summary>
    /// <param name="availability">The single seam the pipeline hands it.</param>
    /// <param name="launcher">The fixed-host link handler the action applies.</param>
    /// <param name="dispatcher">Marshaller for <see cref="UpdateAvailability.Changed"/>.</param>
    /// <param name="logger">The sink for the edges that can fail.</param>
    public UpdateBannerViewModel(
        UpdateAvailability availability,
        DownloadPageLauncher launcher,
        IUiDispatcher dispatcher,
        ILogger<UpdateBannerViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(availability);
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(logger);

        _availability = availability;
        _launcher = launcher;
        _dispatcher = dispatcher;
        _logger = logger;

        // Adopt runs before subscribing so the banner starts from the current state; a check
        // finishing earlier would otherwise leave it blank until the next publish.
        Adopt();
        _availability.Changed += OnAvailabilityChanged;
        // Subscription and language hook happen last, after every field is assigned, so no
        // callback can observe a half-built instance.
        RedrawWhenTheLanguageChanges();
    }

    /// <summary>The link action's label of the moment.</summary>
    public string DownloadLabel => DownloadText;

    /// <summary>The acknowledgement's label of the moment.</summary>
    public string DismissLabel => DismissText;

    /// <summary>The link action's tooltip of the moment.</summary>
    public string DownloadTooltipText => DownloadTooltip;

    /// <summary>Whether the banner renders; false whenever there is nothing new.</summary>
    [ObservableProperty]
    public partial bool IsVisible { get; private set; }

    /// <summary>The sentence the banner shows; empty whenever it is not visible.</summary>
    [ObservableProperty]
    public partial string Message { get; private set; } = string.Empty;

    /// <summary>Unwires the stream when the shell opens another database.</summary>
    public void Dispose()
    {
        // Dispose may run more than once when the shell swaps databases; the flag keeps the
        // unsubscribe a single step.
        if (_disposed)
        {
            return;
        }

        // Setting the flag before unsubscribing also silences callbacks already posted to the
        // dispatcher, which check it before adopting.
        _disposed = true;
        _availability.Changed -= OnAvailabilityChanged;
    }

    /// <summary>Opens the fixed, Allalin-managed download page in the system browser.</summary>
    [RelayCommand]
    private async Task DownloadAsync(CancellationToken cancellationToken)
    {
        // With no known release or no page there is nothing to open, so the command quietly does
        // nothing rather than failing.
        var page = _availability.Latest?.DownloadPage;
        if (page is null)
        {
            return;
        }

        try
        {
            await _launcher.OpenAsync(page, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // the shell is going away; nothing to report and nothing to revert
        }
        catch (Exception exception)
        {
            // A launcher failure is logged, not rethrown, so a broken browser hand-off never
            // faults the command or the shell.
            _logger.LogWarning(exception, "The download page could not be opened from the update banner");
        }
    }

    /// <summary>
    /// Acknowledges the release: the banner hides and the announcement is not
    /// repeated. The download page itself stays one click away — see
    /// <see cref="UpdateAvailability.DismissAsync"/> for why the link survives.
    /// </summary>
    [RelayCommand]
    private async Task DismissAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Dismissal only reaches the pipeline; the banner hides when the resulting change is
            // published and adopted, not here.
            await _availability.DismissAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // the shell is going away
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The update banner could not be dismissed");
        }
    }

    /// <summary>The pipeline finished a check: redraw on the UI thread.</summary>
    private void OnAvailabilityChanged(object? sender, UpdateCheckResult result)
        => _dispatcher.Post(() =>
        {
            // the shell may have opened another database between the publish and
            // this callback; the store that should operate now owns the state
            if (!_disposed)
            {
                Adopt();
            }
        });

    /// <summary>Mirrors the pipeline's current availability into the notifying properties.</summary>
    private void Adopt()
    {
        // Visibility follows the pipeline's announce rule, which can be false after a dismissal
        // even while a newer release is still known.
        IsVisible = _availability.ShouldAnnounce;

        var latest = _availability.Latest;
        // The message is cleared unless an update is actually available, keeping it empty whenever
        // the banner should not show.
        Message = latest is { IsUpdateAvailable: true } ? latest.Message : string.Empty;
    }
}
