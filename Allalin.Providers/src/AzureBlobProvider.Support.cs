using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// The connection state, names and messages the Azure Blob provider's operations share.
/// </summary>
public sealed partial class AzureBlobProvider
{
    /// <summary>
    /// SupportsCapability reports exactly this set. Folders are marker blobs, copies and moves run
    /// on the service, and versions are listed where the account keeps them.
    /// </summary>
    private static readonly HashSet<CapabilityFlag> Capabilities =
    [
        CapabilityFlag.ServerSideMove, CapabilityFlag.ServerSideCopy, CapabilityFlag.Folders,
        CapabilityFlag.VersionHistory, CapabilityFlag.ResumableDownload, CapabilityFlag.ResumableUploadSession,
    ];

    /// <summary>The metadata key Azure's hierarchical tools set on a blob that stands for a folder.</summary>
    private const string FolderMetadataKey = "hdi_isfolder";

    private const string SourceChangedText =
        "The file changed on this computer while it was being uploaded, so the upload will start over.";

    /// <summary>The connected container's settings, once connected.</summary>
    internal AzureBlobProviderConfig? Config { get; private set; }

    public bool SupportsCapability(CapabilityFlag capability) => Capabilities.Contains(capability);

    public bool IsDisposed => _lifetime.IsDisposed;

    /// <summary>
    /// Both dispose paths hand ResetSession to the lifetime, which runs it as it ends the instance.
    /// </summary>
    public ValueTask DisposeAsync() => new(_lifetime.DisposeAsync(ResetSession));

    public void Dispose() => _lifetime.Dispose(ResetSession);

    private (BlobContainerClient Container, AzureBlobProviderConfig Config) RequireConnection()
    {
        _lifetime.ThrowIfDisposed();
        if (_container is null || Config is null)
        {
            throw new InvalidOperationException("ConnectAsync must be called before any other operation on AzureBlobProvider.");
        }

        return (_container, Config);
    }

    private void ResetSession()
    {
        _container = null;
        _session = null;
        Config = null;
    }

    /// <summary>A blob name for a path: slashes trimmed from both ends; the container root names no blob.</summary>
    private static string ToBlobName(string path, string parameterName = "path")
    {
        var trimmed = path.Trim('/');
        return trimmed.Length == 0
            ? throw new ArgumentException("A blob name is required, but the path names the container root.", parameterName)
            : trimmed;
    }

    /// <summary>The prefix a folder's listing asks for, or null for the container root.</summary>
    private static string? ToPrefix(string path)
    {
        var trimmed = path.Trim('/');
        return trimmed.Length == 0 ? null : trimmed + '/';
    }

    /// <summary>The empty blob that keeps a folder: its name with a slash after it.</summary>
    private static string ToMarkerName(string name) => name + '/';

    private static bool IsFlaggedAsFolder(IDictionary<string, string>? metadata) =>
        metadata is not null
        && metadata.TryGetValue(FolderMetadataKey, out var flag)
        && string.Equals(flag, "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// One listing page as folders and files: prefixes and folder markers become folders, the
    /// listed folder's own marker is left out.
    /// </summary>
    private static IEnumerable<StorageItem> Normalize(
        IReadOnlyList<BlobHierarchyItem> values, string? prefix, AzureBlobProviderConfig config, string path)
    {
        string? lastFolder = null;
        foreach (var item in values)
        {
            string? folderName = item.IsPrefix
                ? item.Prefix
                : IsFlaggedFolderMarker(item.Blob, prefix) || IsFolderMarkerBelow(item.Blob?.Name, prefix)
                    ? item.Blob!.Name
                    : null;

            if (folderName is not null)
            {
                // A prefix and a marker of the same folder arrive side by side; it is shown once.
                var trimmed = folderName.TrimEnd('/');
                if (string.Equals(trimmed, lastFolder, StringComparison.Ordinal) || ToFolder(folderName) is not { } folder)
                {
                    continue;
                }

                lastFolder = trimmed;
                yield return folder;
                continue;
            }

            if (ToFile(item.Blob!, prefix) is { } file)
            {
                yield return file;
            }
        }
    }

    /// <summary>A blob flagged as a folder by its metadata, other than the listed folder itself.</summary>
    private static bool IsFlaggedFolderMarker(BlobItem? blob, string? prefix) =>
        blob is not null
        && IsFlaggedAsFolder(blob.Metadata)
        && !string.Equals(blob.Name.TrimEnd('/') + '/', prefix, StringComparison.Ordinal);

    /// <summary>A marker blob (a name ending in a slash) below the listed folder, not its own.</summary>
    private static bool IsFolderMarkerBelow(string? name, string? prefix) =>
        name is not null
        && name.EndsWith('/')
        && !string.Equals(name, prefix, StringComparison.Ordinal)
        && (prefix is null || name.StartsWith(prefix, StringComparison.Ordinal));

    private static StorageItem? ToFolder(string name)
    {
        var trimmed = name.TrimEnd('/');
        return trimmed.Length == 0 ? null : StorageItem.CreateFolder(trimmed, LastSegmentOf(trimmed));
    }

    private static StorageItem? ToFile(BlobItem blob, string? prefix)
    {
        // The listed folder's own marker is not one of its files.
        if (string.Equals(blob.Name, prefix, StringComparison.Ordinal))
        {
            return null;
        }

        var name = LastSegmentOf(blob.Name);
        return name.Length == 0
            ? null
            : StorageItem.CreateFile(blob.Name, name, blob.Properties.ContentLength, ToUtc(blob.Properties.LastModified))
                .WithContentTag(TagOf(blob.Properties.ContentHash, blob.Properties.ETag?.ToString()));
    }

    private static string LastSegmentOf(string path)
    {
        var separator = path.LastIndexOf('/');
        return separator < 0 ? path : path[(separator + 1)..];
    }

    private static DateTimeOffset? ToUtc(DateTimeOffset? value) => value?.ToUniversalTime();

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>The content's MD5 as hex when the service keeps one, otherwise the ETag.</summary>
    private static string? TagOf(byte[]? contentHash, string? etag) =>
        contentHash is { Length: > 0 } ? Convert.ToHexStringLower(contentHash) : StorageItem.NormalizeTag(etag);

    private static IReadOnlyList<ContentChecksum> ChecksumsOf(byte[]? contentHash) =>
        contentHash is { Length: 16 } ? [ContentChecksum.FromBytes(ChecksumAlgorithm.Md5, contentHash)] : [];

    private static long? RangeLengthOf(BlobDownloadStreamingResult download) =>
        download.Details.ContentLength < 0 ? null : download.Details.ContentLength;

    /// <summary>What is left to read of <paramref name="source"/>, or null when it cannot tell.</summary>
    private static long? RemainingLengthOf(Stream source)
    {
        try
        {
            return source.CanSeek ? Math.Max(0, source.Length - source.Position) : null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }

    private async Task<long> CopyWithProgressAsync(
        Stream source, Stream destination, CumulativeProgressReporter reporter, CancellationToken cancellationToken)
    {
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(_transferOptions.DownloadBufferBytes);
        try
        {
            long bytesWritten = 0;
            while (true)
            {
                var read = await source.ReadAsync(buffer.AsMemory(0, _transferOptions.DownloadBufferBytes), cancellationToken)
                    .ConfigureAwait(false);
                if (read == 0)
                {
                    return bytesWritten;
                }

                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                bytesWritten += read;
                reporter.Report(bytesWritten);
            }
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>With no custom endpoint, messages name the account's public endpoint.</summary>
    private static string EndpointOf(AzureBlobProviderConfig config) =>
        config.ServiceUrl ?? (config.AccountName is { } account ? $"{account}.blob.core.windows.net" : "Azure Blob Storage");

    private static string DescribeConnectFailure(AzureBlobProviderConfig config, Exception exception) =>
        Describe(config, exception, "reaching container '" + config.ContainerName + "'",
            $"Container '{config.ContainerName}' was not found at {EndpointOf(config)}. Check the container name.");

    private static string DescribeListFailure(AzureBlobProviderConfig config, string path, Exception exception) =>
        Describe(config, exception, $"listing '{DescribeFolder(path)}'",
            $"Container '{config.ContainerName}' was not found at {EndpointOf(config)}. It may have been deleted since this connection was established.");

    private static string DescribeUploadFailure(AzureBlobProviderConfig config, string blobName, Exception exception) =>
        Describe(config, exception, $"uploading '{blobName}'",
            $"Container '{config.ContainerName}' was not found at {EndpointOf(config)}, so '{blobName}' could not be uploaded.");

    private static string DescribeDownloadFailure(AzureBlobProviderConfig config, string blobName, Exception exception) =>
        Describe(config, exception, $"downloading '{blobName}'",
            $"'{blobName}' was not found in container '{config.ContainerName}' at {EndpointOf(config)}.");

    private static string DescribeDeleteFailure(AzureBlobProviderConfig config, string blobName, Exception exception) =>
        Describe(config, exception, $"deleting '{blobName}'",
            $"Container '{config.ContainerName}' was not found at {EndpointOf(config)}, so '{blobName}' could not be deleted.");

    private static string DescribeCreateFolderFailure(AzureBlobProviderConfig config, string name, Exception exception) =>
        Describe(config, exception, $"creating folder '{name}'",
            $"Container '{config.ContainerName}' was not found at {EndpointOf(config)}, so folder '{name}' could not be created.");

    private static string DescribeMetadataFailure(AzureBlobProviderConfig config, string blobName, Exception exception) =>
        Describe(config, exception, $"reading the details of '{blobName}'",
            $"'{blobName}' was not found in container '{config.ContainerName}' at {EndpointOf(config)}.");

    private static string DescribeMoveCopyFailure(AzureBlobProviderConfig config, string sourceName, string destinationName, Exception exception) =>
        Describe(config, exception, $"copying '{sourceName}' to '{destinationName}', so nothing was moved,",
            $"'{sourceName}' was not found in container '{config.ContainerName}' at {EndpointOf(config)}, so it could not be moved.");

    private static string DescribeMoveDeleteFailure(AzureBlobProviderConfig config, string sourceName, string destinationName, Exception exception) =>
        Describe(config, exception, $"removing '{sourceName}' after it was copied",
            $"Container '{config.ContainerName}' was not found at {EndpointOf(config)} while removing '{sourceName}'.") +
        $" '{destinationName}' now holds a complete copy, but '{sourceName}' is still there. Delete the original once the cause is fixed.";

    private static string DescribeVersionHistoryFailure(AzureBlobProviderConfig config, string blobName, Exception exception) =>
        Describe(config, exception, $"listing the versions of '{blobName}'",
            $"'{blobName}' was not found in container '{config.ContainerName}' at {EndpointOf(config)}, so it has no versions to show.");

    // The last response of a copy's wait carries the copy's terminal status.
    private static string? CopyStatusOf(CopyFromUriOperation copy) =>
        copy.GetRawResponse().Headers.TryGetValue("x-ms-copy-status", out var status) ? status : null;

    private static string DescribeRestoreFailure(AzureBlobProviderConfig config, string blobName, Exception exception, bool readingTheVersion) =>
        Describe(config, exception, readingTheVersion ? $"reading the versions of '{blobName}'" : $"restoring a version of '{blobName}'",
            readingTheVersion
                ? $"That version of '{blobName}' is no longer kept in container '{config.ContainerName}', so it cannot be restored."
                : $"'{blobName}' was not found in container '{config.ContainerName}' at {EndpointOf(config)}, so nothing was restored.");

    /// <summary>One sentence for a failure while <paramref name="doing"/>, by its reason.</summary>
    private static string Describe(AzureBlobProviderConfig config, Exception exception, string doing, string notFound)
    {
        var endpoint = EndpointOf(config);
        return AzureBlobErrorMapping.ToErrorReason(exception) switch
        {
            ErrorReason.AuthFailure =>
                $"The account key for container '{config.ContainerName}' at {endpoint} was rejected while {doing}. Check the account name and key.",
            ErrorReason.PermissionDenied =>
                $"Azure refused {doing} in container '{config.ContainerName}'. The credentials are valid but not allowed to do this.",
            ErrorReason.NotFound => notFound,
            ErrorReason.NetworkFailure =>
                $"Could not reach {endpoint} while {doing}. Check the network connection and the service URL, then try again.",
            _ => $"Azure Blob Storage at {endpoint} failed while {doing}: {exception.Message}",
        };
    }

    private static string DescribeFolder(string path) =>
        path.Trim('/') is { Length: > 0 } folder ? folder : "the container root";
}
