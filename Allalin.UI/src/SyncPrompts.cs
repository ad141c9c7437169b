namespace Allalin.UI;

/// <summary>
/// The host window's own questions to its user during a sync — window-owned because dialog handles must not cross
/// windows.
/// </summary>
public abstract class SyncPrompts
{
    /// <summary>
    /// Asks the user which local folder a Connection should be kept in step with.
    /// </summary>
    /// <param name="connectionLabel">Who the question is about, in the same words every surface uses for that Connection.</param>
    /// <param name="cancellationToken">Cancels the question.</param>
    /// <returns>The chosen folder, or <c>null</c> or empty when none was chosen.</returns>
    public abstract Task<string?> AskWhichFolderToSyncWithAsync(
        string connectionLabel,
        CancellationToken cancellationToken = default);
}
