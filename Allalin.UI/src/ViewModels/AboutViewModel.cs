using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.UI.Drives;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// About tab. Updating never happens automatically: the only related
/// action is "Download", which opens the download page in the user's
/// browser. Allalin never downloads or installs anything itself.
/// </summary>
public partial class AboutViewModel : ViewModelBase, IDisposable
{
    private readonly UpdateAvailability _availability;
    private readonly DownloadPageLauncher _launcher;
    private readonly IUiDispatcher _dispatcher;
    private readonly ILogger<AboutViewModel> _logger;
    private bool _disposed;

    /// <summary>Name of the tab shown in the main window.</summary>
    public static string TabName => Localized.Of("About");

    /// <summary>Product name.</summary>
    public static string ProductName => Localized.Of("Allalin");

    /// <summary>
    /// Text shown in place of the version number on a build that does not
    /// identify which release it is (a plain development build).
    /// </summary>
    public static string UnknownVersionText =>
        Localized.Of("Allalin could not tell which version this is.");

    /// <summary>Shown until the first check of this session has finished.</summary>
    public static string CheckingText => Localized.Of("Allalin is checking for updates.");

    /// <summary>Label of the download button.</summary>
    public static string DownloadText => Localized.Of("Open the download page");

    /// <summary>Notice about Mount as a drive on macOS.</summary>
    public static string MacOsDriveSupportNotice =>
        Localized.Of("Mount as a drive uses rclone, which comes with Allalin, and the NFS client built into macOS, so nothing else has to be installed. Only a change to a file's contents is uploaded; a change of its date alone is not.");

    /// <summary>States that updating is left to the user.</summary>
    public static string ManualDownloadNotice =>
        Localized.Of("Allalin never downloads or installs an update by itself. The link opens the download page in your browser.");

    public AboutViewModel(
        AppVersion? current,
        UpdateAvailability availability,
        DownloadPageLauncher launcher,
        IUiDispatcher dispatcher,
        ILogger<AboutViewModel> logger,
        DrivePlatform? platform = null)
    {
        ArgumentNullException.ThrowIfNull(availability);
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(logger);

        _availability = availability;
        _launcher = launcher;
        _dispatcher = dispatcher;
        _logger = logger;

        // With no platform passed in, the running build's own platform decides whether the macOS
        // drive notice is shown.
        Platform = platform ?? DrivePlatforms.Current;
        Current = current;
        // A null version shows the fixed unknown-version text, so VersionText is never null and
        // never shows an empty version.
        VersionText = current is { } version ? $"{ProductName} {version}" : UnknownVersionText;

        // Adopt runs before the handler is attached, so the first text already shows any result
        // the service read before this tab existed; the handler then takes every later change.
        Adopt();
        // The service keeps this handler until Dispose removes it, so a tab that is never disposed
        // keeps receiving results.
        _availability.Changed += OnAvailabilityChanged;
        RedrawWhenTheLanguageChanges();
    }

    /// <summary>The running build, or null when it cannot look up its own version.</summary>
    public AppVersion? Current { get; }

    /// <summary>Version line for the window. Never null.</summary>
    public string VersionText { get; }

    /// <summary>Update state, passed through from the service's own messages.</summary>
    [ObservableProperty] public partial string UpdateStatusText { get; private set; } = CheckingText;

    /// <summary>
    /// Every change reevaluates DownloadCommand, so the button turns on and off along with this
    /// value.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DownloadCommand))]
    public partial bool CanDownload { get; private set; }

    /// <summary>The platform the running build can mount a drive on.</summary>
    public DrivePlatform Platform { get; }

    /// <summary>
    /// The support notice for Mount as a drive on macOS, or
    /// null on the other platforms.
    /// </summary>
    /// <remarks>
    /// The drive is served through rclone and the NFS client built into
    /// macOS, and a change of a file's date alone is not seen as a change
    /// of its contents.
    /// </remarks>
    public string? DriveSupportText =>
        Platform == DrivePlatform.MacOs ? MacOsDriveSupportNotice : null;

    /// <summary>True when there is a notice to show.</summary>
    public bool ShowsDriveSupport => DriveSupportText is not null;

    /// <summary>States that updating is left to the user, directly under the button.</summary>
    public string ManualDownloadText => ManualDownloadNotice;

    /// <summary>Label of the download button.</summary>
    public string DownloadButtonText => DownloadText;

    /// <summary>Defensive: the button is disabled exactly when it should not run.</summary>
    [RelayCommand(CanExecute = nameof(CanDownload))]
    private async Task DownloadAsync(CancellationToken cancellationToken)
    {
        // The latest result is read again here, not taken from the time CanDownload was set, so a
        // result that has since lost its page makes the command do nothing.
        if (_availability.Latest?.DownloadPage is not { } page)
        {
            return;
        }

        try
        {
            // Cancelling the command cancels this token; the cancellation is caught below and is
            // not logged.
            await _launcher.OpenAsync(page, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Nothing is left open that would need undoing.
        }
        catch (Exception ex)
        {
            // Anything that escapes must not take the window down with it.
            _logger.LogWarning(ex, "The download page could not be opened from the About tab");
        }
    }

    /// <summary>
    /// The checker may report on a worker, so the fields are only ever written
    /// on the UI thread.
    /// </summary>
    private void OnAvailabilityChanged(object? sender, UpdateCheckResult result) =>
        _dispatcher.Post(() => { if (!_disposed) Adopt(); });

    /// <summary>
    /// Adopts the service's own reading and leaves its wording untouched.
    /// </summary>
    private void Adopt()
    {
        var latest = _availability.Latest;
        // Until the service has a result, the checking text stays; after that its own message is
        // shown word for word.
        UpdateStatusText = latest?.Message ?? CheckingText;
        // The button needs both an available update and a page to open; an update reported without
        // a page leaves it disabled.
        CanDownload = latest is { IsUpdateAvailable: true } && latest.DownloadPage is not null;
    }

    /// <inheritdoc />
    /// <remarks>Re-reads the update state as well.</remarks>
    protected override void RedrawForLanguage()
    {
        // The base redraw runs first, then Adopt re-reads the state, because the checking text
        // used when there is no result comes from Localized and depends on the language.
        base.RedrawForLanguage();
        Adopt();
    }

    public void Dispose()
    {
        // A second Dispose does nothing, so the handler is never removed twice.
        if (_disposed)
        {
            return;
        }

        // The flag is set before unsubscribing, so a result already queued on the dispatcher sees
        // it and skips Adopt.
        _disposed = true;
        _availability.Changed -= OnAvailabilityChanged;
    }
}
