/*
 * Picks one file on this computer for a caller. It finds a window to own the platform's open-file
 * picker, tries to start the picker in the requested folder, and returns the picked file's local
 * path. No owner window, an empty pick, or a file without a local path all give null rather than
 * an exception.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.Logging;

namespace Allalin.UI;

/// <summary>
/// Lets the person pick one file on this computer through the platform's own file picker.
/// </summary>
public sealed class DialogLocalFilePicker : LocalFilePicker
{
    private readonly ILogger<DialogLocalFilePicker> _logger;

    public DialogLocalFilePicker(ILogger<DialogLocalFilePicker> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);

        _logger = logger;
    }

    public override async Task<string?> PickFileAsync(
        string title,
        string? startFolder,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        cancellationToken.ThrowIfCancellationRequested();

        var owner = OwnerWindow();
        if (owner is null)
        {
            _logger.LogWarning("A file could not be picked because there is no window to show the picker in");

            return null;
        }

        // This stays null when no start folder is given or the lookup fails, and the picker then
        // opens wherever the platform chooses.
        IStorageFolder? suggestedStartLocation = null;

        if (!string.IsNullOrWhiteSpace(startFolder))
        {
            // A start folder that cannot be resolved only costs the starting location, so the pick
            // still goes ahead; cancellation is the one exception let through.
            try
            {
                suggestedStartLocation = await owner.StorageProvider.TryGetFolderFromPathAsync(startFolder);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogDebug(ex, "The file picker could not start in the folder it was asked to");
            }
        }

        var picked = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = suggestedStartLocation,
        });

        if (picked.Count == 0)
        {
            return null;
        }

        // Only a file on this computer's own file system has a path the caller could do anything
        // with, so any other picked file is refused.
        var localPath = picked[0].TryGetLocalPath();

        if (string.IsNullOrWhiteSpace(localPath))
        {
            _logger.LogWarning("A picked file was refused because it is not on this computer's own file system");

            return null;
        }

        return localPath;
    }

    /// <summary>
    /// This prefers the window that is active now, so the picker opens over it, and falls back to
    /// the main window. It gives null outside a classic desktop lifetime.
    /// </summary>
    private static Window? OwnerWindow() =>
        Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime
            ? lifetime.Windows.FirstOrDefault(window => window.IsActive) ?? lifetime.MainWindow
            : null;
}
