using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.Logging;
using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>
/// The native save panel behind application-log export.
/// </summary>
public sealed class DialogApplicationLogPrompts : ApplicationLogPrompts
{
    private readonly ILogger<DialogApplicationLogPrompts> _logger;

    /// <summary>Creates the prompt; the logger writes this class's own diagnostics only.</summary>
    public DialogApplicationLogPrompts(ILogger<DialogApplicationLogPrompts> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
    }

    /// <summary>The save panel's title.</summary>
    public static string PickerTitle => Localized.Of("Export application logs");

    /// <inheritdoc />
    public override async Task<ApplicationLogExportTarget?> AskWhereToExportAsync(
        ApplicationLogExportFormat format, string suggestedFileName,
        CancellationToken cancellationToken = default)
    {
        // Checked before the owner, so an empty name throws even when no panel could be shown.
        ArgumentException.ThrowIfNullOrWhiteSpace(suggestedFileName);
        cancellationToken.ThrowIfCancellationRequested();

        var owner = OwnerWindow();
        if (owner == null)
        {
            _logger.LogWarning(
                "Application logs were not exported because there is no window to show the save dialog in");
            return null;
        }

        // The extension feeds the default extension and the file pattern alike, so the two always
        // agree.
        var extension = ApplicationLogExporter.ExtensionOf(format);
        var options = new FilePickerSaveOptions
        {
            Title = PickerTitle,
            SuggestedFileName = suggestedFileName,
            DefaultExtension = extension,
            // The picker's own prompt is what lets an export into an existing file look
            // like what it is.
            ShowOverwritePrompt = true,
            FileTypeChoices =
            [
                new FilePickerFileType(format == ApplicationLogExportFormat.Csv ? "CSV" : "JSON")
                {
                    // For example, an extension of "csv" gives the pattern "*.csv".
                    Patterns = [$"*.{extension}"],
                    MimeTypes = [ApplicationLogExporter.MimeTypeOf(format)],
                    AppleUniformTypeIdentifiers = [format == ApplicationLogExportFormat.Csv
                        ? "public.comma-separated-values-text" : "public.json"]
                }
            ]
        };
        // Null when the person cancels the panel; that is reported as null, the same as having no
        // owner.
        var file = await owner.StorageProvider.SaveFilePickerAsync(options);
        if (file == null)
            return null;

        // Desktop hosts already know the chosen path, so the file is written there directly.
        if (file.TryGetLocalPath() is { } path && !string.IsNullOrWhiteSpace(path))
        {
            // The handle is not needed once the path is known, so it is closed here rather than
            // held until the write.
            file.Dispose();
            return new LocalApplicationLogExportTarget(path);
        }

        // Otherwise the chosen file is written into, and its handle closed, through the
        // target below.
        return new StorageFileTarget(file);
    }

    /// <summary>
    /// The active window on a desktop host, falling back to the main window so a panel
    /// opened while focus is momentarily elsewhere still has a parent.
    /// </summary>
    private static Window? OwnerWindow()
    {
        var lifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        return lifetime?.Windows.FirstOrDefault(window => window.IsActive)
            ?? lifetime?.MainWindow;
    }

    /// <summary>
    /// The chosen place, as the open handle the platform's save dialog returns.
    /// </summary>
    private sealed class StorageFileTarget : ApplicationLogExportTarget
    {
        /// <summary>
        /// Owned by this target from construction; WriteAsync closes it, so a target is written
        /// only once.
        /// </summary>
        private IStorageFile _file;

        public StorageFileTarget(IStorageFile file) => _file = file;

        public override string DisplayName => _file.Name;

        // Truncated first where the stream allows it, so an overwrite leaves nothing of the
        // old file behind.
        public override async Task WriteAsync(
            Func<Stream, CancellationToken, Task> write, CancellationToken cancellationToken = default)
        {
            try
            {
                await using var stream = await _file.OpenWriteAsync();
                // A stream that cannot seek is written as it is, and whatever the platform leaves
                // of an older, longer file stays.
                if (stream.CanSeek)
                    stream.SetLength(0);
                await write(stream, cancellationToken);
                // Flushed before the stream is disposed, so a flush failure reaches the caller
                // rather than being lost.
                await stream.FlushAsync(cancellationToken);
            }
            finally
            {
                // Closed whether or not the write succeeded, including when the writer throws.
                _file.Dispose();
            }
        }
    }
}
