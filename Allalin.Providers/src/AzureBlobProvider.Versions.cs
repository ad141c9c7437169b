/*
 * Lists the stored versions of one blob. It first reads the blob's properties to reject folder
 * markers and to learn the current version id, then walks the listing from
 * GetBlobsWithExactNameAsync and keeps at most 500 entries. A failure in either step becomes a
 * failed result, unless this operation's own token was cancelled, in which case the cancellation
 * is rethrown. An empty listing is reported as versioning being unavailable.
 */
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// Azure Blob Storage provider for Allalin.
/// </summary>
public sealed partial class AzureBlobProvider : ICloudProvider, IAsyncDisposable, IDisposable
{
    /// <inheritdoc />
    public async Task<VersionHistoryResult> ListVersionsAsync(string path, CancellationToken cancellationToken = default)
    {
        using var operationScope = _lifetime.Begin(cancellationToken);
        // From here on the scope's token replaces the caller's, so every later cancellation check
        // refers to the scope's token.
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

            // A zero-length blob carrying the folder flag stands for a folder, so it is reported
            // as NotFound rather than listed.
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
            // Only cancellation of this operation's token propagates; any other
            // OperationCanceledException is mapped to a failed result like other errors.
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
            var listingRequest = GetBlobsWithExactNameAsync(containerClient, blobName, cancellationToken);
            var configuredListing = listingRequest.ConfigureAwait(false);

            await foreach (var item in configuredListing)
            {
                // The check runs before adding, so truncated becomes true only when a 501st item
                // arrives; exactly 500 versions gives a full, untruncated list.
                if (versions.Count == 500)
                {
                    truncated = true;
                    break;
                }

                // A negative length becomes null. An entry counts as current if the listing flags
                // it latest or its id matches the one read from the properties.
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

        // An empty listing is taken to mean versioning is off, not that the call failed.
        if (versions.Count == 0)
        {
            return VersionHistoryResult.Unavailable(
                $"Blob versioning is not turned on for {EndpointOf(config)}, so no earlier version of '{blobName}' " +
                "was kept. Turn on versioning in the storage account's data protection settings to keep " +
                "earlier versions of files from now on.");
        }

        // Azure version ids are timestamp strings, so descending ordinal order puts the newest
        // first.
        versions.Sort((left, right) => string.CompareOrdinal(right.VersionId, left.VersionId));

        // The versioning state is Unknown when the properties carried no version id.
        return VersionHistoryResult.Listed(
            currentVersionId is null ? VersioningState.Unknown : VersioningState.Enabled,
            versions,
            truncated);
    }
}
