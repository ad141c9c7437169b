using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Microsoft.Extensions.Logging;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;

namespace Allalin.UI;

/// <summary>
/// Puts the file manager's questions into real windows. The workspace checks with the person before
/// something is removed or before a save lands over a file that is already there; this is the side that
/// gets those answers, with a window that waits for it.
/// </summary>
public sealed class DialogFileActionPrompts : FileActionPrompts
{
    private readonly ILogger<DialogFileActionPrompts> _logger;

    public DialogFileActionPrompts(ILogger<DialogFileActionPrompts> logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
    }

    /// <summary>
    /// Without a window to ask in, a delete is refused rather than carried out unasked; false means
    /// keep the item.
    /// </summary>
    public override async Task<bool> ConfirmDeleteAsync(
        string itemName,
        string path,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The owner is looked up on each call, so the dialog sits over whichever window is active
        // at that moment.
        var owner = OwnerWindow();
        if (owner is null)
        {
            _logger.LogWarning("A delete was refused because there is no window to confirm it in");

            return false;
        }

        // Whatever the dialog hands back as its result is the answer, so closing it without
        // choosing counts as whatever ShowModalAsync returns for no choice.
        return await DialogKeyboard.ShowModalAsync<bool>(ConfirmationDialog.ForDelete(itemName, path), owner);
    }

    /// <summary>
    /// Null means nothing to do, both when the person cancels and when there is no window to ask
    /// in.
    /// </summary>
    public override async Task<string?> AskForTextAsync(
        FileActionPromptRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        var owner = OwnerWindow();
        if (owner is null)
        {
            _logger.LogWarning("A {Title} action was refused because there is no window to prompt in", request.Title);

            return null;
        }

        return await DialogKeyboard.ShowModalAsync<string?>(TextPromptDialog.For(request), owner);
    }

    /// <summary>
    /// Asks where a download should be saved, through the platform's own save dialogue. The name it
    /// suggests is only a suggestion: a file that is already there is the platform's to warn about.
    /// </summary>
    public override async Task<string?> AskWhereToSaveAsync(
        string suggestedFileName,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var owner = OwnerWindow();
        if (owner is null)
        {
            _logger.LogWarning("A download was refused because there is no window to pick a destination in");

            return null;
        }

        // The platform's picker asks about overwriting an existing file itself, so nothing here
        // checks again.
        var file = await owner.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Download to",
            SuggestedFileName = suggestedFileName,
            ShowOverwritePrompt = true,
        });

        // A picked location with no local path, or a cancelled picker, both come back as null.
        return file?.TryGetLocalPath();
    }

    /// <summary>
    /// Asks which files should be uploaded, through the platform's own open dialogue: several can be
    /// picked at once, and a picked file that is not on this computer's own file system is skipped.
    /// </summary>
    public override async Task<IReadOnlyList<string>> AskWhatToUploadAsync(
        string folderPath,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var owner = OwnerWindow();
        if (owner is null)
        {
            _logger.LogWarning("An upload was refused because there is no window to pick the files in");

            // An empty list rather than null, so callers can loop over the result without a check.
            return Array.Empty<string>();
        }

        var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = string.IsNullOrWhiteSpace(folderPath) ? "Upload File" : $"Upload File to {folderPath}",
            AllowMultiple = true,
        });

        // Sized to the number picked, which is the most that can survive the local-path filter.
        var localPaths = new List<string>(files.Count);

        foreach (var file in files)
        {
            var localPath = file.TryGetLocalPath();

            // One unusable pick is skipped and the rest still upload; the list can end up empty
            // even when files were picked.
            if (string.IsNullOrWhiteSpace(localPath))
            {
                _logger.LogWarning("An upload skipped a picked file because it is not on this computer's own file system");

                continue;
            }

            localPaths.Add(localPath);
        }

        return localPaths;
    }

    /// <summary>
    /// Asks for one folder on this computer to copy up whole, through the platform's own folder
    /// picker. A folder that is not itself on this computer's own file system is refused.
    /// </summary>
    public override async Task<string?> AskWhichFolderToUploadAsync(
        string folderPath,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var owner = OwnerWindow();
        if (owner is null)
        {
            _logger.LogWarning("A folder upload was refused because there is no window to pick the folder in");

            return null;
        }

        var folders = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = string.IsNullOrWhiteSpace(folderPath) ? "Upload folder" : $"Upload folder to {folderPath}",
            AllowMultiple = false,
        });

        // An empty result is a cancelled picker and is not logged, unlike a missing window.
        if (folders.Count == 0)
        {
            return null;
        }

        var localPath = folders[0].TryGetLocalPath();

        if (string.IsNullOrWhiteSpace(localPath))
        {
            _logger.LogWarning("A folder upload was refused because the picked folder is not on this computer's own file system");

            return null;
        }

        return localPath;
    }

    /// <summary>
    /// Asks which folder on this computer a downloaded folder should be saved into, through the
    /// platform's own folder picker. A folder that is not itself on this computer's own file system
    /// is refused.
    /// </summary>
    public override async Task<string?> AskWhereToSaveFolderAsync(
        string folderName,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var owner = OwnerWindow();
        if (owner is null)
        {
            _logger.LogWarning("A folder download was refused because there is no window to pick a destination in");

            return null;
        }

        var folders = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = string.IsNullOrWhiteSpace(folderName) ? "Download folder to" : $"Download \"{folderName}\" to",
            AllowMultiple = false,
        });

        if (folders.Count == 0)
        {
            return null;
        }

        var localPath = folders[0].TryGetLocalPath();

        if (string.IsNullOrWhiteSpace(localPath))
        {
            _logger.LogWarning("A folder download was refused because the picked destination is not on this computer's own file system");

            return null;
        }

        return localPath;
    }

    /// <summary>
    /// Asks whether a folder and all that is in it should be deleted, telling the person how many
    /// files it holds and whether there are more than were counted.
    /// </summary>
    public override async Task<bool> ConfirmFolderDeleteAsync(
        string folderName,
        string folderPath,
        int fileCount,
        bool moreThanCounted,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var owner = OwnerWindow();
        if (owner is null)
        {
            _logger.LogWarning("A folder delete was refused because there is no window to confirm it in");

            return false;
        }

        return await DialogKeyboard.ShowModalAsync<bool>(
            ConfirmationDialog.ForFolderDelete(folderName, folderPath, fileCount, moreThanCounted),
            owner);
    }

    /// <summary>
    /// Several names are asked about in one window, so one answer covers the whole batch.
    /// </summary>
    public override async Task<bool> ConfirmOverwriteAsync(
        IReadOnlyList<string> itemNames,
        string folderPath,
        CancellationToken cancellationToken = default)
    {
        // The name list is required; the folder path is passed on unchecked.
        ArgumentNullException.ThrowIfNull(itemNames);
        cancellationToken.ThrowIfCancellationRequested();

        var owner = OwnerWindow();
        if (owner is null)
        {
            _logger.LogWarning("An upload was refused because there is no window to confirm the overwrite in");

            return false;
        }

        return await DialogKeyboard.ShowModalAsync<bool>(
            ConfirmationDialog.ForUploadOverwrite(itemNames, folderPath),
            owner);
    }

    /// <summary>
    /// Shows a remote file's share link in its own window.
    /// </summary>
    public override async Task ShowShareLinkAsync(
        ShareLinkViewModel shareLink,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(shareLink);

        var owner = OwnerWindow();
        if (owner is null)
        {
            _logger.LogWarning("A share link was not offered because there is no window to show it in");

            return;
        }

        // The result type is object because the window returns no answer worth reading.
        await DialogKeyboard.ShowModalAsync<object>(ShareLinkDialog.For(shareLink), owner);
    }

    /// <summary>
    /// Shows the saved versions of a remote file in one window; putting one back is the separate ask
    /// <see cref="ConfirmVersionRestoreAsync"/> makes.
    /// </summary>
    public override async Task ShowVersionHistoryAsync(
        VersionHistoryViewModel versionHistory,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(versionHistory);

        var owner = OwnerWindow();
        if (owner is null)
        {
            _logger.LogWarning("A version history was not shown because there is no window to show it in");

            return;
        }

        await DialogKeyboard.ShowModalAsync<object>(VersionHistoryDialog.For(versionHistory), owner);
    }

    /// <summary>
    /// Asks before a saved version is put back as the current one.
    /// </summary>
    public override async Task<bool> ConfirmVersionRestoreAsync(
        VersionRestoreRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        var owner = OwnerWindow();
        if (owner is null)
        {
            _logger.LogWarning("A version restore was refused because there is no window to confirm it in");

            return false;
        }

        return await DialogKeyboard.ShowModalAsync<bool>(ConfirmationDialog.ForVersionRestore(request), owner);
    }

    /// <summary>
    /// The active window is preferred so a dialog opened from a secondary window stays over it; the
    /// main window is the fallback, and outside a classic desktop lifetime there is no owner at
    /// all.
    /// </summary>
    private static Window? OwnerWindow() =>
        Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime
            ? lifetime.Windows.FirstOrDefault(window => window.IsActive) ?? lifetime.MainWindow
            : null;
}
