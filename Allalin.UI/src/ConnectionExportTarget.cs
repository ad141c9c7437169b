namespace Allalin.UI;

/// <summary>
/// Where a generated export should be written, as chosen by the user.
/// </summary>
public abstract class ConnectionExportTarget
{
    /// <summary>
    /// The name the user chose for the file, without its location, for messages that would otherwise have to print a full
    /// path.
    /// </summary>
    public abstract string DisplayName { get; }

    /// <summary>
    /// Writes the export to the chosen location.
    /// </summary>
    public abstract System.Threading.Tasks.Task WriteAsync(System.ReadOnlyMemory<byte> content, System.Threading.CancellationToken cancellationToken = default);
}
