using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.Logging;

namespace Allalin.UI;

/// <summary>Opens a download page through Avalonia's platform shell adapter.</summary>
public sealed class PlatformDownloadPageLauncher(ILogger<PlatformDownloadPageLauncher> logger) : DownloadPageLauncher
{
    private readonly ILogger<PlatformDownloadPageLauncher> _logger =
        logger ?? throw new ArgumentNullException(nameof(logger));

    /// <summary>Rejects an address that `IsOpenablePage` does not allow before asking the platform to open it.</summary>
    public override async Task<bool> OpenAsync(Uri downloadPage, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(downloadPage);
        // Checked once up front; the launch itself is not given the token.
        cancellationToken.ThrowIfCancellationRequested();

        // Checked before looking for a window, so a disallowed address is refused even when one
        // exists.
        if (!IsOpenablePage(downloadPage))
        {
            // Only the scheme is logged, never the whole address.
            _logger.LogWarning("A download page was not opened because {Scheme} is not an address Allalin will open", downloadPage.Scheme);
            return false;
        }

        if (OwnerWindow() is not { } owner)
        {
            _logger.LogWarning("The download page was not opened because there is no window to open it from");
            return false;
        }

        try
        {
            // The launcher's own false result is passed through as not opened.
            return await owner.Launcher.LaunchUriAsync(downloadPage);
        }
        catch (Exception exception)
        {
            // A missing browser or rejected launch is a user-visible unavailability, not an unobserved UI exception.
            _logger.LogWarning(exception, "The download page could not be opened");
            return false;
        }
    }

    /// <summary>The active classic-desktop window when one exists; otherwise its ordinary main window, if any.</summary>
    private static Window? OwnerWindow()
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            return null;
        }

        // Falls back to the main window when none is active, for example while the app is in the
        // background.
        return desktop.Windows.FirstOrDefault(window => window.IsActive) ?? desktop.MainWindow;
    }
}
