using System.Security.Cryptography;

namespace Allalin.UI;

/// <summary>The SHA-256 of a file on this computer, as a sync record keeps it (lower-case hex).</summary>
internal static class LocalContentHash
{
    /// <summary>
    /// The file's hash, or <see langword="null"/> when it cannot be taken: the file is missing or
    /// unreadable, or is not the <paramref name="expectedSize"/> bytes long it should be.
    /// </summary>
    public static async Task<string?> TryComputeAsync(string path, long? expectedSize, CancellationToken cancellationToken = default)
    {
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists || (expectedSize is { } size && file.Length != size))
            {
                return null;
            }

            await using var stream = file.OpenRead();
            return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
