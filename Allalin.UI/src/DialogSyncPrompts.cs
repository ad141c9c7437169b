using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.Logging;

namespace Allalin.UI;

/// <summary>The <see cref="SyncPrompts"/> a desktop application asks with: a
/// folder picker over the main window, warning and answering no folder when
/// there is no window to pick one in.</summary>
public sealed class DialogSyncPrompts : SyncPrompts
{
    private readonly ILogger<DialogSyncPrompts> _logger;

    public DialogSyncPrompts(ILogger<DialogSyncPrompts> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
    }

    /// <inheritdoc/>
    public override async Task<string> AskWhichFolderToSyncWithAsync(string connectionLabel, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // This dialog uses only the main window, not the active one. A lifetime with no main
        // window set is treated the same as having no window at all.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime || lifetime.MainWindow is not { } window)
        {
            _logger.LogWarning("A sync folder could not be chosen because there is no window to pick one in");
            return null;
        }

        // The picker is not tied to the cancellation token; cancelling has no effect once it is
        // open.
        var folders = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = string.IsNullOrWhiteSpace(connectionLabel)
                ? "Choose the folder to sync with"
                : $"Choose the folder to keep \"{connectionLabel}\" in step with",
            AllowMultiple = false,
        });
        // An empty list means the picker was dismissed. TryGetLocalPath can also return null for a
        // folder that has no local path, so callers must handle null either way.
        return folders.Count == 0 ? null : folders[0].TryGetLocalPath();
    }
}
