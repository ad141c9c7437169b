using System.Linq;
using System.Runtime.ExceptionServices;
using Azure;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using Allalin.Core;

namespace Allalin.Providers;

public sealed partial class AzureBlobProvider : ICloudProvider, IAsyncDisposable, IDisposable
{
    public async Task<Result> RestoreVersionAsync(string path, string versionId, CancellationToken cancellationToken = default)
    {
        using var operation = _lifetime.Begin(cancellationToken);
        // From here on the linked token is used, so closing the provider's lifetime also cancels
        // this call, not just the caller's token.
        cancellationToken = operation.Token;

        // The connection check runs before argument validation, so an unconnected provider fails
        // first whatever the arguments are.
        var (containerClient, config) = RequireConnection();
        ArgumentNullException.ThrowIfNull(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(versionId);

        var blobName = ToBlobName(path, nameof(path));
        cancellationToken.ThrowIfCancellationRequested();

        // A version is only restorable while Azure still keeps it around. Rather
        // than guess and then fail with a confusing "blob not found", look at the
        // blob's version history first and give a plain answer if the requested
        // version isn't in it.
        try
        {
            var stillAvailable = false;
            await foreach (var item in ListVersionItemsAsync(containerClient, blobName, cancellationToken).ConfigureAwait(false))
            {
                // Version ids are opaque, so they are compared exactly, with no case folding.
                if (string.Equals(item.VersionId, versionId, StringComparison.Ordinal))
                {
                    stillAvailable = true;
                    break;
                }
            }

            if (!stillAvailable)
            {
                return Result.Failure(
                    ErrorReason.NotFound,
                    $"That version of '{blobName}' is no longer kept in container '{config.ContainerName}', so it " +
                    "cannot be restored.");
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return Result.Failure(
                AzureBlobErrorMapping.ToErrorReason(exception),
                DescribeRestoreFailure(config, blobName, exception, true));
        }

        var blobClient = containerClient.GetBlobClient(blobName);
        // The copy source is the same blob's URI with the version id added, so the data never
        // leaves the storage account.
        var versionUri = new BlobUriBuilder(blobClient.Uri) { VersionId = versionId }.ToUri();

        // Rebinding the live blob to an old version is a copy-from-URI with that
        // version id, followed by a wait for the copy to land.
        CopyFromUriOperation? copy = null;
        try
        {
            copy = await blobClient
                .StartCopyFromUriAsync(versionUri, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            await copy.WaitForCompletionAsync(cancellationToken).ConfigureAwait(false);

            return Result.Success();
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return Result.Failure(
                AzureBlobErrorMapping.ToErrorReason(exception),
                DescribeRestoreFailure(config, blobName, exception, false));
        }
        catch (Exception exception)
        {
            // We only get here because the caller asked us to stop. If we leave the
            // copy running we have handed it off from a method that is already over,
            // so stop it on the way out instead.
            if (copy is not null && !copy.HasCompleted)
            {
                await AbandonCopyQuietlyAsync(blobClient, copy.Id, false).ConfigureAwait(false);
            }

            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace. The bare
            // throw after it never runs; it only satisfies the compiler that this path ends.
            ExceptionDispatchInfo.Capture(exception).Throw();
            throw;
        }
    }

    public async Task<TransferResult> UploadAsync(
        Stream source,
        string destinationPath,
        IProgress<long>? progress = null,
        CancellationToken cancellationToken = default)
    {
        using var operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;

        var (containerClient, config) = RequireConnection();
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destinationPath);

        var blobName = ToBlobName(destinationPath, nameof(destinationPath));
        cancellationToken.ThrowIfCancellationRequested();

        // Work out how much we are actually sending before we start. Azure may
        // report the stream's full length on every progress call and not via the
        // underlying stream, which would make the bar run past 100% and then sit.
        var totalBytes = RemainingLengthOf(source);
        var progressReporter = new CumulativeProgressReporter(progress, totalBytes);

        var options = new BlobUploadOptions
        {
            ProgressHandler = new ByteCountProgress(progressReporter),
            TransferOptions = new StorageTransferOptions
            {
                InitialTransferSize = _transferOptions.BlockSizeBytes,
                MaximumTransferSize = _transferOptions.BlockSizeBytes,
                MaximumConcurrency = _transferOptions.MaximumConcurrency
            }
        };

        // Uploading to a blob name that already exists overwrites it. Because the
        // container has blob versioning on, the thing that was there is kept and
        // can still be reached by its version id - the overwrite is recoverable.
        try
        {
            await containerClient.GetBlobClient(blobName).UploadAsync(source, options, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return TransferResult.Failed(
                AzureBlobErrorMapping.ToErrorReason(exception),
                DescribeUploadFailure(config, blobName, exception),
                progressReporter.BytesTransferred);
        }

        // totalBytes is null when the remaining length can't be known. Then the summed progress
        // count is the only measure of what was sent.
        var bytesTransferred = totalBytes ?? progressReporter.BytesTransferred;
        // This last report makes the progress value land exactly on the total, even if the
        // handler's final callback was skipped or fell short.
        progressReporter.Report(bytesTransferred);

        return TransferResult.Completed(bytesTransferred);
    }
}
