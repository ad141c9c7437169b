using System.Runtime.ExceptionServices;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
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
            await foreach (var item in GetBlobsWithExactNameAsync(containerClient, blobName, cancellationToken).ConfigureAwait(false))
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
            if (CopyStatusOf(copy) != "success")
            {
                return Result.Failure(
                    ErrorReason.Unknown,
                    $"Restoring a version of '{blobName}' in container '{config.ContainerName}' at " +
                    $"{EndpointOf(config)} did not complete, so the file was not restored.");
            }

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
}
