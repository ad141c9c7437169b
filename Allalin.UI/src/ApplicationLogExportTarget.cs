namespace Allalin.UI;

/// <summary>A user-selected write destination for one export operation.</summary>
public abstract class ApplicationLogExportTarget {
    public abstract string DisplayName { get; }
    /// <summary>
    /// The target owns opening and closing the stream and passes it to write, which is one of the
    /// exporter's WriteAsync calls.
    /// </summary>
    public abstract Task WriteAsync(
        Func<Stream, CancellationToken, Task> write, CancellationToken cancellationToken = default);
}

/// <summary>
/// Window-supplied UI prompt. It is not an Avalonia type and therefore remains usable by the model in unit tests.
/// </summary>
public class ApplicationLogPrompts {
    /// <summary>
    /// The default returns null, meaning the user cancelled, so a subclass that overrides nothing
    /// performs no export.
    /// </summary>
    public virtual Task<ApplicationLogExportTarget?> AskWhereToExportAsync(
        ApplicationLogExportFormat format,
        string suggestedFileName,
        CancellationToken cancellationToken = default) => Task.FromResult<ApplicationLogExportTarget?>(null);
}
