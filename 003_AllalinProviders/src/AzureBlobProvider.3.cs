using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// Azure Blob Storage provider for Allalin.
/// </summary>
public sealed partial class AzureBlobProvider : ICloudProvider, IAsyncDisposable, IDisposable
{
    /// <inheritdoc />
    public async ValueTask<VersionHistoryResult> GetVersionHistoryAsync(string path, CancellationToken cancellationToken = default)
    {
        using var operationScope = _lifetime.Begin(cancellationToken);
        cancellationToken = operationScope.Token;
        var (containerClient, config) = RequireConnection();
        ArgumentNullException.ThrowIfNull(path, nameof(path));

        var blobName = ToBlobName(path, nameof(path));
        cancellationToken.ThrowIfCancellationRequested();

        string? currentVersionId;

        try
        {
            var properties = await containerClient
                .GetBlobClient(blobName)
                .GetPropertiesAsync(cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // A zero-length blob with the folder flag is a folder marker. It has no file versions,
            // so it is reported as not found.
            if (properties.Value.ContentLength == 0 && IsFlaggedAsFolder(properties.Value.Metadata))
            {
                return VersionHistoryResult.Failed(
                    ErrorReason.NotFound,
                    $"'{blobName}' in container '{config.ContainerName}' is a folder, and only a file has versions.");
            }

            currentVersionId = properties.Value.VersionId;
        }
        catch (Exception exception)
        {
            // Only cancellation of this call's own token is rethrown. Any other cancellation, such
            // as a client timeout, becomes a failed result like other errors.
            if (exception is OperationCanceledException && cancellationToken.IsCancellationRequested)
                throw;

            return VersionHistoryResult.Failed(
                AzureBlobErrorMapping.ToErrorReason(exception),
                DescribeVersionHistoryFailure(config, blobName, exception));
        }

        var versions = new List<StorageItemVersion>();
        var truncated = false;

        try
        {
            var listingRequest = ListVersionItemsAsync(containerClient, blobName, cancellationToken);
            var configuredListing = listingRequest.ConfigureAwait(false);

            await foreach (var item in configuredListing)
            {
                // Checked before adding, so at most 500 versions are kept and truncated is set
                // only when a 501st exists.
                if (versions.Count == 500)
                {
                    truncated = true;
                    break;
                }

                // A negative length becomes null. A version counts as current if the service marks
                // it latest or its id matches the current blob's version id.
                versions.Add(new StorageItemVersion(
                    item.VersionId,
                    ToUtc(item.Properties.LastModified),
                    item.Properties.ContentLength is >= 0 ? item.Properties.ContentLength : null,
                    item.IsLatestVersion == true || string.Equals(item.VersionId, currentVersionId, StringComparison.Ordinal))
                {
                    ContentTag = TagOf(item.Properties.ContentHash, item.Properties.ETag?.ToString())
                });
            }
        }
        catch (Exception exception)
        {
            if (exception is OperationCanceledException && cancellationToken.IsCancellationRequested)
                throw;

            return VersionHistoryResult.Failed(
                AzureBlobErrorMapping.ToErrorReason(exception),
                DescribeVersionHistoryFailure(config, blobName, exception));
        }

        // A file that exists but lists no versions is taken to mean versioning is off. This is
        // reported as unavailable rather than as a failure.
        if (versions.Count == 0)
        {
            return VersionHistoryResult.Unavailable(
                $"Blob versioning is not turned on for {EndpointOf(config)}, so no earlier version of '{blobName}' " +
                "was kept. Turn on versioning in the storage account's data protection settings to keep " +
                "earlier versions of files from now on.");
        }

        // Orders by version id in reverse ordinal order, whatever order the listing returned, so
        // the newest version comes first.
        versions.Sort((left, right) => string.CompareOrdinal(right.VersionId, left.VersionId));

        // Without a version id on the current blob, the listed versions are still returned, but
        // the state is reported as unavailable.
        return VersionHistoryResult.Listed(
            currentVersionId is null ? VersioningState.Unavailable : VersioningState.Enabled,
            versions,
            truncated);
    }

    /// <summary>
    /// Hashes only the block's byte range with MD5, reading it as a stream rather than loading it
    /// into memory.
    /// </summary>
    private static async Task<byte[]> HashBlockAsync(
        IRangeReadable source,
        ContentBlock block,
        CancellationToken cancellationToken)
    {
        var stream = await source.OpenRangeAsync(block.Offset, block.Length, cancellationToken).ConfigureAwait(false);

        // The range stream is disposed even when hashing throws or is cancelled.
        await using (stream.ConfigureAwait(false))
        {
            return await MD5.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public async ValueTask<Result> MoveAsync(
        string sourcePath,
        string destinationPath,
        bool overwrite = false,
        CancellationToken cancellationToken = default)
    {
        using var operationScope = _lifetime.Begin(cancellationToken);
        cancellationToken = operationScope.Token;
        var (containerClient, config) = RequireConnection();
        ArgumentNullException.ThrowIfNull(sourcePath, nameof(sourcePath));
        ArgumentNullException.ThrowIfNull(destinationPath, nameof(destinationPath));

        var sourceBlobName = ToBlobName(sourcePath, nameof(sourcePath));
        var destinationBlobName = ToBlobName(destinationPath, nameof(destinationPath));
        cancellationToken.ThrowIfCancellationRequested();

        // Moving a blob onto its own name would copy it over itself and then delete it. Returning
        // success early keeps the data.
        if (string.Equals(sourceBlobName, destinationBlobName, StringComparison.Ordinal))
            return Result.Success();

        // Each step names what it was doing rather than merely that "a move" failed, because this one operation
        // is a copy followed by a separate delete, the two steps can fail apart, for different reasons,
        // and a caller deciding whether to retry or report needs each one told apart.

        var sourceBlob = containerClient.GetBlobClient(sourceBlobName);

        // If the copy fails, nothing has been deleted, so the source stays where it was.
        try
        {
            // WaitForCompletionAsync lets the service finish the copy before the source is deleted.

            var copyOperation = await containerClient
                .GetBlobClient(destinationBlobName)
                .StartCopyFromUriAsync(sourceBlob.Uri, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            await copyOperation.WaitForCompletionAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            if (exception is OperationCanceledException && cancellationToken.IsCancellationRequested)
                throw;

            return Result.Failure(
                AzureBlobErrorMapping.ToErrorReason(exception),
                DescribeMoveCopyFailure(config, sourceBlobName, destinationBlobName, exception));
        }

        // If this delete fails, the copy is already complete, so the file now exists under both
        // names.
        try
        {
            // A source that is already gone does not count as a failed move.
            await sourceBlob.DeleteIfExistsAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            if (exception is OperationCanceledException && cancellationToken.IsCancellationRequested)
                throw;

            return Result.Failure(
                AzureBlobErrorMapping.ToErrorReason(exception),
                DescribeMoveDeleteFailure(config, sourceBlobName, destinationBlobName, exception));
        }

        return Result.Success();
    }
}
