using Allalin.UI.ViewModels;

namespace Allalin.UI;

/// <summary>
/// Asks the person a question about a file or a folder before an action goes ahead - the
/// seam between the view models, which must be testable without a window, and the dialogs
/// that actually ask.
/// </summary>
/// <remarks>
/// <para>
/// Naming and deleting a file run in the view model, yet nothing in a view model can ask
/// someone a question: one that opened a dialog would never return under test, and
/// <c>ConfigureAwait(false)</c> moves a continuation off the UI thread. So the dialogs are
/// hidden behind this service and the view model awaits an answer, exactly as
/// <see cref="SettingsPrompts"/> does.
/// </para>
/// <para>
/// <see cref="Task.CompletedTask"/> is the whole "nothing was shown" answer for the
/// notices, and a confirmation that was not given is always <see langword="false"/>, so
/// no implementation can confuse a declined prompt with a harmless one.
/// </para>
/// </remarks>
public abstract class FileActionPrompts
{
    /// <summary>
    /// Asks whether to delete <paramref name="itemName"/>, naming <paramref name="path"/>
    /// so the person knows exactly what is about to go.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> only when they confirmed. <see langword="false"/> covers
    /// declining, dismissing and the dialog being gone, so a destructive action can never
    /// be reached without a positive answer.
    /// </returns>
    public abstract Task<bool> ConfirmDeleteAsync(
        string itemName, string path, CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks for a single line of text, such as a new file name, and checks it as the
    /// person types.
    /// </summary>
    /// <returns>The text the person entered, or <see langword="null"/> when they
    /// dismissed the dialog rather than submitting one.</returns>
    public abstract Task<string?> AskForTextAsync(
        FileActionPromptRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks where one file should be saved and what it should be called - a conventional
    /// save dialog, seeded with <paramref name="suggestedFileName"/> for the local volume.
    /// </summary>
    /// <returns>
    /// The chosen local file path. <see langword="null"/> when the dialog was dismissed
    /// or no local volume was configured to save into.
    /// </returns>
    public abstract Task<string?> AskWhereToSaveAsync(
        string suggestedFileName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks which of the files in <paramref name="folderPath"/> to upload - a conventional
    /// open-files dialog that allows several files to be chosen at once.
    /// </summary>
    /// <returns>
    /// The chosen local files' paths, each naming a file under the volume's configured
    /// local directory. <see langword="null"/> when the dialog was dismissed and nothing
    /// was selected, or when no local volume was configured to choose from.
    /// </returns>
    public abstract Task<IReadOnlyList<string>?> AskWhatToUploadAsync(
        string folderPath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Asks which folder in <paramref name="folderPath"/> to upload - a conventional
    /// open-folder dialog over the volume's local directory.
    /// </summary>
    /// <returns>
    /// The chosen local folder's path, naming a folder under the volume's configured
    /// local directory. <see langword="null"/> when the dialog was dismissed, or when no
    /// local volume was configured to choose from.
    /// </returns>
    public abstract Task<string?> AskWhichFolderToUploadAsync(
        string folderPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks where a folder's contents should be saved and what it should be called - a
    /// conventional save dialog, seeded with <paramref name="folderName"/> for the local
    /// volume; the caller appends that name to the returned path as a new folder.
    /// </summary>
    /// <returns>
    /// The chosen local path. <see langword="null"/> when the dialog was dismissed or no
    /// local volume was configured to save into.
    /// </returns>
    public abstract Task<string?> AskWhereToSaveFolderAsync(
        string folderName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks whether to delete the folder <paramref name="folderPath"/> and everything in
    /// it, stating exactly what is about to go, including any subfolders. Deletion is
    /// recursive, so this backs up the plain item question with the full count.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> only when they confirmed. <see langword="false"/> covers
    /// declining, dismissing and the dialog being gone, so a destructive action can never
    /// be reached without a positive answer.
    /// </returns>
    public abstract Task<bool> ConfirmFolderDeleteAsync(
        string folderName,
        string folderPath,
        int fileCount,
        bool moreThanCounted,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks whether to replace the existing <paramref name="itemNames"/> in
    /// <paramref name="folderPath"/> with the same names - a confirmation rather than a
    /// notice, because uploading over an existing file destroys its content.
    /// </summary>
    /// <returns><see langword="true"/> only when they confirmed; anything else declines.</returns>
    public abstract Task<bool> ConfirmOverwriteAsync(
        IReadOnlyList<string> itemNames, string folderPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Shows a freshly created share link so the person can copy its address - a notice,
    /// shown once.
    /// </summary>
    /// <remarks>
    /// Prompts that cannot show a link inherit a no-op.
    /// </remarks>
    public virtual Task ShowShareLinkAsync(
        ShareLinkViewModel shareLink, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    /// <summary>
    /// Shows a file's stored versions - a notice, read to the end and dismissed.
    /// </summary>
    /// <remarks>
    /// Prompts that cannot show the list inherit a no-op.
    /// </remarks>
    public virtual Task ShowVersionHistoryAsync(
        VersionHistoryViewModel versionHistory, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;

    /// <summary>
    /// Asks whether to restore <paramref name="request"/>'s file to its stored version -
    /// a confirmation rather than a notice, because restoring overwrites the file and must
    /// say so first.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> only when they confirmed. <see langword="false"/> covers
    /// declining, dismissing and the prompts having no implementation at all, so a
    /// restore can never be reached without a positive answer.
    /// </returns>
    public virtual Task<bool> ConfirmVersionRestoreAsync(
        VersionRestoreRequest request, CancellationToken cancellationToken = default) =>
        Task.FromResult(false);
}
