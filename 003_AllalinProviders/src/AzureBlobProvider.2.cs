using System.Runtime.CompilerServices;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// Azure Blob Storage provider, implemented on top of the official
/// <c>Azure.Storage.Blobs</c> SDK.
/// </summary>
public sealed partial class AzureBlobProvider : ICloudProvider, IAsyncDisposable, IDisposable
{
    /// <inheritdoc />
    public async ValueTask<StorageItemMetadata> GetMetadataAsync(string path, CancellationToken cancellationToken = default)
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
                    LastModifiedUtc: ToUtc(properties.LastModified))
                : new StorageItemMetadata(
                    blobName,
                    LastSegmentOf(blobName),
                    StorageItemKind.File,
                    SizeInBytes: properties.ContentLength < 0 ? null : properties.ContentLength,
                    LastModifiedUtc: ToUtc(properties.LastModified),
                    CreatedUtc: ToUtc(properties.CreatedOn),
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

    /// <inheritdoc />
    public async IAsyncEnumerable<StorageItem> ListAsync(string path, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var (container, configuration) = RequireConnection();

        ArgumentNullException.ThrowIfNull(path);

        var prefix = ToBlobPrefix(path);

        // With "/" as delimiter, each page holds only direct children: blobs under the prefix plus
        // one prefix row per deeper folder. Metadata is requested so folder markers can be
        // recognised by their flag.
        var pages = container
            .GetBlobsByHierarchyAsync(new GetBlobsByHierarchyOptions { Delimiter = "/", Prefix = prefix, Traits = BlobTraits.Metadata }, cancellationToken)
            .AsPages(pageSizeHint: _maxResultsPerPage);

        await using var pageCursor = pages.GetAsyncEnumerator(cancellationToken);

        // The most recently emitted folder child, used to drop repeated rows.
        string? lastEmittedFolder = null;

        // Folder-marker names already surfaced as folders, so their prefix row is dropped.
        HashSet<string>? emittedFolderMarkers = null;

        // Errors while fetching a page are handled inside FetchNextPageAsync, so this loop only
        // sees rows that arrived.
        while (await FetchNextPageAsync(pageCursor, configuration, prefix, cancellationToken).ConfigureAwait(false))
        {
            foreach (var item in pageCursor.Current.Values)
            {
                if (item.IsPrefix)
                {
                    // Only the last emitted folder is remembered, so this drops adjacent repeats,
                    // including repeats across a page boundary, but not repeats that are separated
                    // by other rows.
                    if (string.Equals(item.Prefix, lastEmittedFolder, StringComparison.Ordinal))
                    {
                        continue; // consecutive duplicate of the child just emitted
                    }

                    // Recorded before the marker check, so a repeat of a prefix that was skipped
                    // because of its marker is also dropped cheaply.
                    lastEmittedFolder = item.Prefix;

                    // The marker set is keyed without the trailing slash, so the prefix "a/b/"
                    // matches the marker "a/b" recorded earlier.
                    if (emittedFolderMarkers is not null && emittedFolderMarkers.Contains(item.Prefix.TrimEnd('/')))
                    {
                        continue; // already surfaced from its folder-marker row
                    }

                    var prefixFolder = ToFolder(item.Prefix);
                    if (prefixFolder is null)
                    {
                        continue; // the prefix is exactly the listed path (empty child)
                    }

                    yield return prefixFolder;
                    continue;
                }

                // A flagged folder-marker blob surfaces as a virtual folder, not a file row.
                if (IsFlaggedFolderMarker(item.Blob, prefix))
                {
                    var folderName = item.Blob.Name.TrimEnd('/');

                    // The set is created lazily, so listings without folder markers allocate
                    // nothing.
                    emittedFolderMarkers ??= new HashSet<string>(StringComparer.Ordinal);
                    // The name is added before the empty-child check, so a marker equal to the
                    // listed path is also remembered and its prefix row suppressed.
                    if (!emittedFolderMarkers.Add(folderName))
                    {
                        continue; // the same folder marker can be listed more than once
                    }

                    var markerFolder = ToFolder(folderName);
                    if (markerFolder is null)
                    {
                        continue; // the marker is the listed path itself
                    }

                    yield return markerFolder;
                    continue;
                }

                if (IsFolderMarkerBelow(item.Blob?.Name, prefix))
                {
                    // Item.Blob is non-null here because IsFolderMarkerBelow was given its name
                    // and accepted it.
                    if (string.Equals(item.Blob!.Name, lastEmittedFolder, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var nestedFolder = ToFolder(item.Blob.Name);
                    if (nestedFolder is null)
                    {
                        continue; // the marker is exactly the listed path
                    }

                    // Set only after a folder is actually yielded, so a marker equal to the listed
                    // path does not suppress a later row.
                    lastEmittedFolder = item.Blob.Name;

                    yield return nestedFolder;
                    continue;
                }

                var file = ToFile(item.Blob!, prefix);
                if (file is not null)
                {
                    yield return file;
                }
            }
        }
    }

    /// <summary>
    /// Reads the blocks staged but not yet committed on a blob, keyed by block name with their
    /// sizes. A blob that is not found yields an empty map.
    /// </summary>
    private static async ValueTask<Dictionary<string, long>> ListUncommittedBlocksAsync(BlockBlobClient blob, CancellationToken cancellationToken)
    {
        try
        {
            var blocks = await blob.GetBlockListAsync(BlockListTypes.Uncommitted, cancellationToken: cancellationToken).ConfigureAwait(false);
            var sizesByName = new Dictionary<string, long>(StringComparer.Ordinal);
            // The service may omit the uncommitted list; a missing list is treated as no blocks.
            foreach (var block in blocks.Value.UncommittedBlocks ?? Array.Empty<BlobBlock>())
            {
                // Assigning by index lets a repeated block name keep its last size instead of
                // throwing.
                sizesByName[block.Name] = block.SizeLong;
            }

            return sizesByName;
        }
        catch (RequestFailedException exception) when (exception.Status == 404)
        {
            return new Dictionary<string, long>(StringComparer.Ordinal);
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
