namespace Allalin.UI;

/// <summary>
/// A local file the application log is exported to. Written to a temporary ".allalin-new"
/// beside <see cref="Path"/> and moved over it only once the writer has finished, so an export
/// that failed partway leaves the file the user picked as it was.
/// </summary>
public sealed class LocalApplicationLogExportTarget : ApplicationLogExportTarget
{
    public const string TemporarySuffix = ".allalin-new";

    /// <param name="path">The full path of the file to write the log to.</param>
    public LocalApplicationLogExportTarget(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        Path = path;
    }

    public string Path { get; }

    public override string DisplayName => Path;

    public override async Task WriteAsync(
        Func<Stream, CancellationToken, Task> write,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(write);

        // Example: "C:\logs\app.log" is written first as "C:\logs\app.log.allalin-new", in the same
        // folder, so the move below stays on one volume.
        var temporary = Path + TemporarySuffix;
        try
        {
            // FileMode.Create truncates a temporary left by an earlier failed export, and
            // FileShare.None keeps others out while it is written.
            await using (
                var stream = new FileStream(
                    temporary,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 64 * 1024,
                    useAsync: true
                )
            )
            {
                await write(stream, cancellationToken).ConfigureAwait(false);

                // Flushed and disposed before the move, so the file moved over Path holds
                // everything the writer produced.
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // Only reached once writing has finished; overwrite replaces the file the user picked
            // in a single move.
            File.Move(temporary, Path, overwrite: true);
        }
        catch
        {
            /* A half-written temporary file is of no use to anyone; the error rethrown
             * below is what tells the user there is no export. */
            try
            {
                File.Delete(temporary);
            }
            catch (Exception)
            {
                /* Nothing useful can be done about a temporary file that cannot be removed. */
            }

            // The original error is rethrown even when the cleanup itself failed.
            throw;
        }
    }
}
