namespace Allalin.UI;

/// <summary>
/// The question an export asks before anything is written: where the file should go.
/// </summary>
public abstract class ConnectionExportPrompts
{
    /// <summary>
    /// Asks where the file should be written, offering <paramref name="suggestedFileName"/> as its name.
    /// </summary>
    /// <returns>
    /// The chosen destination, or <c>null</c> when the user declined to pick one — which is not an error: an export the
    /// user asked for and then cancelled happened exactly as planned.
    /// </returns>
    public abstract System.Threading.Tasks.Task<ConnectionExportTarget?> AskWhereToSaveAsync(string suggestedFileName, System.Threading.CancellationToken cancellationToken = default);
}
