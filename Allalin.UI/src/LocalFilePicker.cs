namespace Allalin.UI;

/// <summary>
/// Picks a file on this computer for a caller that has nothing else to name one with.
/// Host-specific implementations show the platform's own dialog.
/// </summary>
public abstract class LocalFilePicker
{
    /// <summary>
    /// Asks the user for one file.
    /// </summary>
    /// <param name="title">What the dialog names itself as, on the platforms that show one.</param>
    /// <param name="startFolder">A folder to open in, or <see langword="null"/> for the dialog's own default.</param>
    /// <param name="cancellationToken">Instructs the host to stop waiting for the user to pick.</param>
    /// <returns>The full path of the file picked; <see langword="null"/> when the user cancelled the dialog.</returns>
    public abstract Task<string?> PickFileAsync(
        string title, string? startFolder, CancellationToken cancellationToken = default);
}
