using System.IO;

namespace Allalin.UI;

/// <summary>
/// A <see cref="ConnectionImportSource"/> backed by a file on this computer.
/// </summary>
public sealed class LocalFileImportSource : ConnectionImportSource
{
    /// <summary>Points the source at <paramref name="path"/>, made a full path.</summary>
    public LocalFileImportSource(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        Path = System.IO.Path.GetFullPath(path);
    }

    /// <summary>The full path the bundle is read from.</summary>
    public string Path { get; }

    /// <inheritdoc />
    public override string DisplayName => Path;

    /// <inheritdoc />
    public override async Task<byte[]> ReadAsync(int maximumBytes, CancellationToken cancellationToken = default)
    {
        await using var stream = new FileStream(
            Path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 4096,
            useAsync: true);

        // The cap is enforced by ConnectionImportReading. This method only opens the file for
        // reading while still letting other readers in.
        return await ConnectionImportReading.ReadBoundedAsync(stream, maximumBytes, cancellationToken);
    }
}
