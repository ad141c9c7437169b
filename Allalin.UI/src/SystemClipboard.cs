namespace Allalin.UI;

/// <summary>
/// The platform clipboard, reduced to the two things this app needs from it: writing text, and reading
/// local file paths off whatever was last copied.
/// </summary>
public abstract class SystemClipboard
{
    /// <summary>
    /// Puts <paramref name="text"/> on the clipboard, replacing whatever was there.
    /// </summary>
    public abstract Task<bool> SetTextAsync(string text, CancellationToken cancellationToken = default);

    /// <summary>
    /// Local file paths currently on the system clipboard, in the order they were copied.
    /// </summary>
    public abstract Task<IReadOnlyList<string>> GetLocalFilePathsAsync(CancellationToken cancellationToken = default);
}
