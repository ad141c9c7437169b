using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.Logging;
using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>
/// The real <see cref="ConnectionExportPrompts"/> (ADR-0049): asks the user where to save the export through an
/// Avalonia save-file dialog on the active window. It owns no path of its own — where the file goes stays the
/// user's call rather than a hardcoded directory (ADR-0014). This type is the only place allowed to know the
/// save dialog exists.
/// </summary>
public sealed class DialogConnectionExportPrompts : ConnectionExportPrompts
{
    private readonly ILogger<DialogConnectionExportPrompts> _logger;

    /// <param name="logger">The prompt's own logger.</param>
    public DialogConnectionExportPrompts(ILogger<DialogConnectionExportPrompts> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);

        _logger = logger;
    }

    /// <summary>The title the save dialog opens with — what the user reads to know what they are choosing for.</summary>
    public static string PickerTitle => Localized.Of("Export connections");

    /// <summary>The name the save dialog's one file type is listed under.</summary>
    public static string FileTypeName => Localized.Of("Allalin connections");

    /// <inheritdoc />
    public override async Task<ConnectionExportTarget?> AskWhereToSaveAsync(string suggestedFileName, CancellationToken cancellationToken = default)
    {
        // An empty or whitespace name is refused before any window is looked up, so the caller
        // learns of it even when no dialog could be shown.
        ArgumentException.ThrowIfNullOrWhiteSpace(suggestedFileName);
        cancellationToken.ThrowIfCancellationRequested();

        var window = ActiveWindow();
        if (window is null)
        {
            _logger.LogWarning("Connections were not exported because there is no window to show the save dialog in");
            return null;
        }

        // The dialog is awaited with no token; a cancellation that arrives while it is open is not
        // seen until the caller checks again.
        var chosen = await window.StorageProvider.SaveFilePickerAsync(
            new FilePickerSaveOptions
            {
                Title = PickerTitle,
                SuggestedFileName = suggestedFileName,
                DefaultExtension = "json",

                // Asking before overwriting is what lets saying no to a guarded file mean something (ADR-0049).
                ShowOverwritePrompt = true,
                FileTypeChoices =
                [
                    new FilePickerFileType(FileTypeName)
                    {
                        // The same pattern, MIME type and Apple type identifier appear in the
                        // import filter, so a saved export can be found again when importing.
                        Patterns = ["*.json"],
                        MimeTypes = ["application/json"],
                        AppleUniformTypeIdentifiers = ["public.json"]
                    }
                ]
            });

        // Null means the user dismissed the dialog; that is a normal outcome and is not logged.
        if (chosen is null)
        {
            return null;
        }

        // A local file is written through an ordinary file stream; a platform that hands back something else
        // falls back to asking the storage item for its own stream, so the export works on every platform.
        var localPath = chosen.TryGetLocalPath();
        // A whitespace path counts as none, so such an item goes through the storage-item stream.
        if (!string.IsNullOrWhiteSpace(localPath))
        {
            // The picker hands back an open handle too; the target opens the file itself rather than be handed
            // one, so the handle is released here instead of left for a finalizer.
            chosen.Dispose();
            return new LocalFileExportTarget(localPath);
        }

        // Ownership of the open handle passes to the target, which releases it after writing.
        return new StorageFileExportTarget(chosen);
    }

    /// <summary>
    /// The window the host's page lives in — the active one, with the main window as the fallback — so the save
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
    /// A save the platform handed back as something other than a local file: it creates or replaces the target
    /// from that item's own stream, taking the file's open handle with it.
    /// </summary>
    private sealed class StorageFileExportTarget : ConnectionExportTarget
    {
        private readonly IStorageFile _file;

        /// <param name="file">The open save target the platform picked. It is disposed once written.</param>
        public StorageFileExportTarget(IStorageFile file)
        {
            _file = file;
        }

        /// <inheritdoc />
        public override string DisplayName => _file.Name;

        /// <inheritdoc />
        public override async Task WriteAsync(ReadOnlyMemory<byte> content, CancellationToken cancellationToken = default)
        {
            try
            {
                await using var stream = await _file.OpenWriteAsync();
                // The stream may hold an older, longer file; truncating it first stops its
                // trailing bytes from surviving after a shorter export. A stream that cannot seek
                // is written as it comes back.
                if (stream.CanSeek)
                {
                    stream.SetLength(0);
                }

                await stream.WriteAsync(content, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }
            finally
            {
                // Disposed even when the write fails, so a target is good for exactly one
                // WriteAsync; a second call would use a file that has already been disposed.
                _file.Dispose();
            }
        }
    }
}
