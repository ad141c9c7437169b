using System.IO;

namespace Allalin.UI;

/// <summary>
/// A <see cref="ConnectionExportTarget"/> backed by the local file system.
/// </summary>
/// <remarks>
/// <para>
/// The write goes to a file beside <see cref="Path"/> first and only then replaces it, so a
/// write that fails part way leaves the file that was already there alone rather than a
/// half-written one.
/// </para>
/// </remarks>
public sealed class LocalFileExportTarget : ConnectionExportTarget
{
    /// <summary>What is added to <see cref="Path"/> for the write this is half way through.</summary>
    public const string TemporarySuffix = ".allalin-new";

    /// <summary>Points the target at <paramref name="path"/>, made a full path.</summary>
    public LocalFileExportTarget(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        Path = System.IO.Path.GetFullPath(path);
    }

    /// <summary>The full path the bundle is written to.</summary>
    public string Path { get; }

    /// <inheritdoc />
    public override string DisplayName => Path;

    /// <inheritdoc />
    public override async Task WriteAsync(ReadOnlyMemory<byte> content, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The temporary file sits beside the target so the final move stays on the same volume. A
        // leftover from an earlier failed write is overwritten because of FileMode.Create.
        var temporary = Path + TemporarySuffix;
        try
        {
            await using (var stream = new FileStream(
                temporary,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                useAsync: true))
            {
                await stream.WriteAsync(content, cancellationToken);
                // The file is flushed and closed at the end of the using block before the move.
                // This way the path never points at a file still open for writing.
                await stream.FlushAsync(cancellationToken);
            }

            // The existing bundle is replaced only once the new one is complete. Any failure
            // before this line leaves the old one alone.
            File.Move(temporary, Path, overwrite: true);
        }
        catch
        {
            TryDelete(temporary);
            throw;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
            // Clearing the half-written copy is not what matters most here. The original
            // error still has to be reported, so a leftover temporary is not worth
            // shadowing it with a second one.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
