/*
 * Sets text on and reads file paths from the desktop clipboard, with each clipboard call run on
 * Avalonia's UI thread through the dispatcher. Both public methods reach the clipboard only
 * through Clipboard(), which needs a classic desktop lifetime with a main window; without one they
 * give false or an empty list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Allalin.UI;

/// <summary>The system clipboard, reached through the main window.</summary>
public sealed class AvaloniaSystemClipboard : SystemClipboard
{
    /// <summary>False when there is no window to reach the clipboard through.</summary>
    public override Task<bool> SetTextAsync(string text, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(text);
        return Dispatcher.UIThread.InvokeAsync(async () =>
        {
            if (Clipboard() is not { } clipboard)
            {
                return false;
            }

            await clipboard.SetTextAsync(text);
            return true;
        });
    }

    public override Task<IReadOnlyList<string>> GetLocalFilePathsAsync(CancellationToken cancellationToken = default) =>
        Dispatcher.UIThread.InvokeAsync<IReadOnlyList<string>>(async () =>
        {
            var files = Clipboard() is { } clipboard ? await clipboard.TryGetFilesAsync() : null;
            // Files whose TryGetLocalPath yields null are dropped by OfType<string>, so only paths
            // on this computer are returned.
            return files is null ? [] : [.. files.Select(file => file.TryGetLocalPath()).OfType<string>()];
        });

    private static IClipboard? Clipboard() =>
        Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } window }
            ? TopLevel.GetTopLevel(window)?.Clipboard
            : null;
}
