using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.Logging;
using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>
/// The real <see cref="ConnectionImportPrompts"/> (ADR-0050): asks the user which file to import through an
/// Avalonia open-file dialog on the active window, as the export save dialog already does. It owns no path of
/// its own — which file is read stays the user's call rather than a hardcoded directory (ADR-0014). This type
/// is the only place allowed to know the open dialog exists.
/// </summary>
public sealed class DialogConnectionImportPrompts : ConnectionImportPrompts
{
    private readonly ILogger<DialogConnectionImportPrompts> _logger;

    /// <param name="logger">The prompt's own logger.</param>
    public DialogConnectionImportPrompts(ILogger<DialogConnectionImportPrompts> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);

        _logger = logger;
    }

    /// <summary>The title the open dialog opens with — what the user reads to know what they are choosing for.</summary>
    public static string PickerTitle => Localized.Of("Import connections");

    /// <inheritdoc />
    public override async Task<ConnectionImportSource?> AskWhichFileToImportAsync(CancellationToken cancellationToken = default)
    {
        // Checked only up front; the open dialog itself is not cancellable here.
        cancellationToken.ThrowIfCancellationRequested();

        var window = ActiveWindow();
        if (window is null)
        {
            _logger.LogWarning("Connections were not imported because there is no window to show the open dialog in");
            return null;
        }

        // Reuses the export's type name so both dialogs list the file type under the same label.
        var chosen = await window.StorageProvider.OpenFilePickerAsync(
            new FilePickerOpenOptions
            {
                Title = PickerTitle,
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType(DialogConnectionExportPrompts.FileTypeName)
                    {
                        Patterns = ["*.json"],
                        MimeTypes = ["application/json"],
                        AppleUniformTypeIdentifiers = ["public.json"]
                    }
                ]
            });

        // An empty result means the user dismissed the dialog, and that yields null without a
        // warning; AllowMultiple is false, so at most one file is expected.
        var file = chosen.FirstOrDefault();
        if (file is null)
        {
            return null;
        }

        // A local file is read through an ordinary file stream; a platform that hands back something else falls
        // back to asking the storage item for its own stream, so the import works on every platform.
        var localPath = file.TryGetLocalPath();
        // A whitespace path counts as none, so such an item is read through the storage-item
        // stream instead.
        if (!string.IsNullOrWhiteSpace(localPath))
        {
            // The picker hands back an open handle too; the source opens the file itself rather than be handed
            // one, so the handle is released here instead of left for a finalizer.
            file.Dispose();
            return new LocalFileImportSource(localPath);
        }

        // The source now owns the open handle and releases it after the one read.
        return new StorageFileImportSource(file);
    }

    /// <summary>
    /// The window the host's page lives in — the active one, with the main window as the fallback — so the open
    /// dialog opens over the screen the user is working in.
    /// </summary>
    private static Window? ActiveWindow()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
        {
            return null;
        }

        return lifetime.Windows.FirstOrDefault(window => window.IsActive) ?? lifetime.MainWindow;
    }

    /// <summary>
    /// A file the platform picked but does not expose at a local path: it reads through the item's own stream
    /// and closes the file once the read ends.
    /// </summary>
    private sealed class StorageFileImportSource : ConnectionImportSource
    {
        private readonly IStorageFile _file;

        /// <param name="file">The open file the platform picked. It is disposed once read.</param>
        public StorageFileImportSource(IStorageFile file)
        {
            _file = file;
        }

        /// <inheritdoc />
        public override string DisplayName => _file.Name;

        /// <inheritdoc />
        public override async Task<byte[]> ReadAsync(int maximumBytes, CancellationToken cancellationToken = default)
        {
            try
            {
                await using var stream = await _file.OpenReadAsync();
                // The read is capped at maximumBytes so a large file cannot be pulled into memory
                // whole.
                return await ConnectionImportReading.ReadBoundedAsync(stream, maximumBytes, cancellationToken);
            }
            finally
            {
                // Disposed whether or not the read succeeds, so each source supports a single
                // ReadAsync.
                _file.Dispose();
            }
        }
    }
}
