/*
 * Copies files between local disk and Azure Blob Storage and deletes blobs, reporting outcomes as
 * CloudResult values rather than exceptions for most failures. Each operation splits the remote
 * path with ParseRemotePath into container and blob name, then gets a blob client from the shared
 * _serviceClient. Upload and download check for an existing target unless Overwrite is set, then
 * stream the data. Cancellation and other errors inside the try blocks become failure results.
 * UploadManyAsync runs UploadAsync per file pair, with a semaphore bounding how many run at once.
 */
using Azure;
using System.Runtime.CompilerServices;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Allalin.Core;

namespace Allalin.Providers;

public sealed partial class AzureBlobProvider : ICloudProvider, IAsyncDisposable, IDisposable
{
    public async ValueTask<CloudResult> UploadAsync(
    string localPath,
    string remotePath,
    CloudOptions? options = null,
    Action<long, long>? onProgress = null,
    CancellationToken cancellationToken = default
    )
    {
        options ??= new CloudOptions();
        var (containerName, blobName) = ParseRemotePath(remotePath);
        var containerClient = _serviceClient.GetBlobContainerClient(containerName);
        var blobClient = containerClient.GetBlobClient(blobName);

        // When Overwrite is true, the && short-circuits and no existence request is sent. This
        // check sits outside the try, so errors it raises reach the caller instead of becoming a
        // result.
        if (!options.Overwrite && await blobClient.ExistsAsync(cancellationToken))
            return CloudResult.Fail(
                remotePath,
                $"Blob '{blobName}' already exists in container '{containerName}'. Use Overwrite = true to replace it."
            );

        try
        {
            // Header entries become blob metadata. The indexer is used rather than Add, so a
            // repeated key keeps its last value instead of throwing.
            IDictionary<string, string> metadata = new Dictionary<string, string>();
            foreach (var (key, value) in options.Headers)
            {
                metadata[key] = value;
            }

            var blobOptions = new BlobUploadOptions { Metadata = metadata };

            // A missing or unreadable local file throws here and comes back through the general
            // catch as ex.Message.
            using var stream = File.OpenRead(localPath);

            await blobClient.UploadAsync(stream, blobOptions, cancellationToken);

            var result = CloudResult.Ok("Azure Blob Storage", localPath, remotePath);
            result.RemoteUrl = blobClient.Uri.ToString();
            return result;
        }
        catch (OperationCanceledException)
        {
            // This catch must precede the general one, because OperationCanceledException derives
            // from Exception and would otherwise get the generic message.
            return CloudResult.Fail("Azure Blob Storage", remotePath, "Upload was cancelled.");
        }
        catch (Exception ex)
        {
            return CloudResult.Fail(remotePath, ex.Message);
        }
    }

    public async ValueTask<CloudResult> UploadManyAsync(
        IEnumerable<(string localPath, string remotePath)> files,
        CloudOptions? options = null,
        int maxConcurrent = 5,
        CancellationToken cancellationToken = default
    )
    {
        // The count caps uploads in flight. With maxConcurrent 5 and 12 files, five run and the
        // other seven wait for a slot. A negative count throws here.
        using var semaphore = new SemaphoreSlim(maxConcurrent);
        // Select is lazy, so the tasks start only when Task.WhenAll enumerates them.
        var tasks = files.Select(async file =>
        {
            await semaphore.WaitAsync(cancellationToken);
            try
            {
                var result = await UploadAsync(
                    file.localPath,
                    file.remotePath,
                    options,
                    null,
                    cancellationToken
                );
                return result;
            }
            finally
            {
                // Release sits in finally so a slot frees even if UploadAsync throws. A cancelled
                // WaitAsync throws before the try, so it never releases a slot it did not take.
                semaphore.Release();
            }
        });

        // The semaphore is disposed only after every task has finished. A cancelled wait surfaces
        // here as an exception, not as a result.
        var results = await Task.WhenAll(tasks);
        return CloudResult.Ok("Azure Blob Storage", "multiple files", "multiple files");
    }

    public async ValueTask<CloudResult> DownloadAsync(
        string remotePath,
        string localPath,
        CloudOptions? options = null,
        Action<long, long>? onProgress = null,
        CancellationToken cancellationToken = default
    )
    {
        options ??= new CloudOptions();
        var (containerName, blobName) = ParseRemotePath(remotePath);
        var containerClient = _serviceClient.GetBlobContainerClient(containerName);
        var blobClient = containerClient.GetBlobClient(blobName);

        // An existing local file without Overwrite fails before any network call.
        if (File.Exists(localPath) && !options.Overwrite)
            return CloudResult.Fail(
                localPath,
                $"Local file '{localPath}' already exists. Use Overwrite = true to replace it.",
                "Azure Blob Storage"
            );

        try
        {
            // The request is sent before File.Create, so a missing blob neither creates nor
            // truncates the local file.
            Response<BlobDownloadStreamingResult> response = await blobClient.DownloadStreamingAsync(
                null,
                null,
                cancellationToken
            );
            // File.Create truncates an existing file, which is what Overwrite allows.
            using var stream = File.Create(localPath);

            await response.Value.Content.CopyToAsync(stream, cancellationToken);
            var result = CloudResult.Ok("Azure Blob Storage", remotePath, localPath);
            return result;
        }
        catch (Azure.RequestFailedException ex) when (ex.Status == 404)
        {
            // The filter routes only 404 here. Other RequestFailedException statuses fall through
            // to the general catch.
            return CloudResult.Fail(
                localPath,
                $"Blob '{blobName}' not found in container '{containerName}'.",
                "Azure Blob Storage"
            );
        }
        catch (OperationCanceledException)
        {
            return CloudResult.Fail("Azure Blob Storage", remotePath, "Download was cancelled.");
        }
        catch (Exception ex)
        {
            return CloudResult.Fail(remotePath, ex.Message);
        }
    }

    public async ValueTask<CloudResult> DeleteAsync(
        string remotePath,
        CancellationToken cancellationToken = default
    )
    {
        var (containerName, blobName) = ParseRemotePath(remotePath);
        var containerClient = _serviceClient.GetBlobContainerClient(containerName);
        var blobClient = containerClient.GetBlobClient(blobName);

        try
        {
            // The existence check is inside the try, so its errors become failure results.
            if (!await blobClient.ExistsAsync(cancellationToken))
            {
                return CloudResult.Fail(
                    remotePath,
                    $"Blob '{blobName}' does not exist in container '{containerName}'.",
                    "Azure Blob Storage"
                );
            }

            // IncludeSnapshots removes the blob together with its snapshots, which the service
            // requires when snapshots exist. DeleteIfExists also tolerates the blob vanishing
            // after the check.
            await blobClient.DeleteIfExistsAsync(
                DeleteSnapshotsOption.IncludeSnapshots,
                null,
                cancellationToken
            );

            return CloudResult.Ok("Azure Blob Storage",remotePath, remotePath);
        }
        catch (OperationCanceledException)
        {
            return CloudResult.Fail("Azure Blob Storage", remotePath, "Delete was cancelled.");
        }
        catch (Exception ex)
        {
            return CloudResult.Fail("Azure Blob Storage", remotePath, ex.Message);
        }
    }

    /// <summary>
    /// Awaits an already completed task, so disposal does no asynchronous work.
    /// </summary>
    public async ValueTask DisposeAsync() => await Task.CompletedTask;
}
