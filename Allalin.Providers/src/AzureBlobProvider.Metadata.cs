using System.Runtime.CompilerServices;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// Azure Blob Storage provider, implemented on top of the official
/// <c>Azure.Storage.Blobs</c> SDK.
/// </summary>
public sealed partial class AzureBlobProvider : ICloudProvider, IAsyncDisposable, IDisposable
{
    /// <inheritdoc />
    public async Task<StorageItemMetadata> GetMetadataAsync(string path, CancellationToken cancellationToken = default)
    {
        // The attempt is disposed in the finally block on every path, including the throws from
        // RequireConnection, argument checks and the Azure call.
        var attempt = _lifetime.Begin(cancellationToken);

        try
        {
            // From here on only the attempt's token is observed, so cancelling either the caller's
            // token or the provider's lifetime stops the request.
            cancellationToken = attempt.Token;

            var (container, configuration) = RequireConnection();

            ArgumentNullException.ThrowIfNull(path);

            var blobName = ToBlobName(path, nameof(path));

            cancellationToken.ThrowIfCancellationRequested();

            BlobProperties properties;
            try
            {
                properties = (await container.GetBlobClient(blobName).GetPropertiesAsync(cancellationToken: cancellationToken).ConfigureAwait(false)).Value;
            }
            catch (Exception exception) when (!(exception is OperationCanceledException && cancellationToken.IsCancellationRequested))
            {
                var reason = AzureBlobErrorMapping.ToErrorReason(exception);
                // A missing blob surfaces as FileNotFoundException so callers can handle it like a
                // missing local file; every other reason keeps its mapped reason and failure
                // scope.
                throw reason == ErrorReason.NotFound
                    ? new FileNotFoundException(DescribeMetadataFailure(configuration, blobName, exception), blobName, exception)
                    : new AzureBlobProviderException(reason, DescribeMetadataFailure(configuration, blobName, exception), exception, AzureBlobErrorMapping.ToFailureScope(exception));
            }

            // Only an empty blob flagged as a folder is reported as a folder.
            var isFolder = properties.ContentLength == 0 && IsFlaggedAsFolder(properties.Metadata);

            return isFolder
                ? new StorageItemMetadata(
                    blobName,
                    LastSegmentOf(blobName),
                    StorageItemKind.Folder,
                    SizeInBytes: null,
                    LastModifiedAt: ToUtc(properties.LastModified),
                    CreatedAt: ToUtc(properties.CreatedOn),
                    ContentType: null)
                : new StorageItemMetadata(
                    blobName,
                    LastSegmentOf(blobName),
                    StorageItemKind.File,
                    SizeInBytes: properties.ContentLength < 0 ? null : properties.ContentLength,
                    LastModifiedAt: ToUtc(properties.LastModified),
                    CreatedAt: ToUtc(properties.CreatedOn),
                    ContentType: NullIfBlank(properties.ContentType))
                {
                    ContentTag = TagOf(properties.ContentHash, properties.ETag.ToString()),
                    Checksums = ChecksumsOf(properties.ContentHash)
                };
        }
        finally
        {
            attempt.Dispose();
        }
    }

    /// <summary>
    /// Enumerates the stored versions of the blob with exactly the given name. Entries without
    /// a version id are skipped, and the listing stops at the first entry with another name.
    /// </summary>
    private static async IAsyncEnumerable<BlobItem> GetBlobsWithExactNameAsync(BlobContainerClient container, string blobName, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The name is used as a prefix because listing has no exact-name filter; versions of
        // longer names such as "a.txt.bak" also match and are cut off below.
        var blobs = container.GetBlobsAsync(new GetBlobsOptions { States = BlobStates.Version, Prefix = blobName }, cancellationToken);

        await foreach (var entry in blobs.ConfigureAwait(false))
        {
            // The listing is ordered by name, so once it moves past the exact name nothing
            // further can be the blob itself.
            if (!string.Equals(entry.Name, blobName, StringComparison.Ordinal))
            {
                yield break;
            }

            // Rows without a version id are skipped so only stored versions are yielded.
            if (string.IsNullOrEmpty(entry.VersionId))
            {
                continue;
            }

            yield return entry;
        }
    }
}
