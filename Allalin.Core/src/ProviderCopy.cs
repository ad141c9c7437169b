/*
 * Copies one file within a single storage. When the provider reports server-side copy, the whole
 * job, overwrite rule included, goes to its own CopyAsync. Otherwise the destination is checked
 * unless overwriting, and the source is downloaded into a temporary file, rewound and uploaded
 * from there. Download or upload failures come back as CopyResult failures carrying the provider's
 * reason and message, or Unknown and a plain text when it gave none.
 */
namespace Allalin.Core;

/// <summary>
/// Copies a file within one Connection: by the storage itself where it can
/// (<see cref="CapabilityFlag.ServerSideCopy"/>), otherwise through this computer.
/// </summary>
public static class ProviderCopy
{
    public static string SourceIsAFolderText(string path) =>
        $"\"{path}\" is a folder; a copy takes one file at a time.";

    public static string SourceMissingText(string path) =>
        $"\"{path}\" is not there any more, so there was nothing to copy.";

    public static string FolderInTheWayText(string path) =>
        $"A folder is already at \"{path}\", so the file was not copied over it.";

    /// <summary>
    /// Copies <paramref name="sourcePath"/> to <paramref name="destinationPath"/>. Through this computer
    /// the file is downloaded to a temporary file and uploaded from it, which is removed either way.
    /// </summary>
    public static async Task<CopyResult> CopyAsync(
        ICloudProvider provider,
        string sourcePath,
        string destinationPath,
        bool overwrite,
        IProgress<TransferProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(provider);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        if (provider.SupportsCapability(CapabilityFlag.ServerSideCopy))
        {
            return await provider.CopyAsync(sourcePath, destinationPath, overwrite, cancellationToken).ConfigureAwait(false);
        }

        // Only checked when not overwriting, so an existing destination is reported before any
        // byte is downloaded.
        if (!overwrite && await ExistsAsync(provider, destinationPath, cancellationToken).ConfigureAwait(false))
        {
            return CopyResult.DestinationExists();
        }

        // The "N" format gives 32 hex digits with no dashes, so each copy stages under its own
        // name, and CreateNew throws rather than reuse a leftover file.
        var staged = Path.Combine(Path.GetTempPath(), $"allalin-copy-{Guid.NewGuid():N}");
        try
        {
            await using var file = new FileStream(staged, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None,
                bufferSize: 81920, FileOptions.Asynchronous | FileOptions.DeleteOnClose);
            // Progress is left out here so the caller sees one progress run, from the upload.
            var fetched = await provider.DownloadAsync(sourcePath, file, 0, progress: null, cancellationToken).ConfigureAwait(false);
            if (fetched.IsFailure)
            {
                return CopyResult.Failed(fetched.Reason ?? ErrorReason.Unknown, fetched.ErrorMessage ?? SourceMissingText(sourcePath));
            }

            // Without rewinding, the upload would start at the end of the downloaded bytes and
            // send nothing.
            file.Position = 0;
            var sent = await provider.UploadAsync(file, destinationPath, progress, cancellationToken).ConfigureAwait(false);
            return sent.IsSuccess
                ? CopyResult.Copied(serverSide: false, bytesCopied: sent.BytesTransferred)
                : CopyResult.Failed(sent.Reason ?? ErrorReason.Unknown, sent.ErrorMessage ?? $"\"{destinationPath}\" could not be written.");
        }
        finally
        {
            // The stream's DeleteOnClose has usually removed the file already, and File.Delete
            // does not throw for a missing file.
            File.Delete(staged);
        }
    }

    /// <summary>
    /// Only a NotFound ProviderException or a FileNotFoundException counts as absent; any other
    /// failure propagates out of CopyAsync.
    /// </summary>
    private static async Task<bool> ExistsAsync(ICloudProvider provider, string path, CancellationToken cancellationToken)
    {
        try
        {
            await provider.GetMetadataAsync(path, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is ProviderException { Reason: ErrorReason.NotFound } or FileNotFoundException)
        {
            return false;
        }
    }
}
