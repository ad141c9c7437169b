/*
 * Uploads a blob's blocks concurrently from ranges of a source, hashing each range first and
 * reporting per-block progress, completion or abandonment to a shared tracker.
 */
using Azure.Storage;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;

using Allalin.Core;

namespace Allalin.Providers;

public sealed partial class AzureBlobProvider : ICloudProvider, IAsyncDisposable, IDisposable
{
    // Each block is an independent upload of its own byte range with a
    // precalculated MD5; a block that fails is reported as abandoned before
    // the error propagates.
    private static Task StageBlocksAsync(
        CloudSource source,
        BlockBlobClient blob,
        IReadOnlyList<string> ids,
        IEnumerable<PartRange> blocks,
        PartProgressTracker partProgress,
        CancellationToken cancellationToken)
    {
        // Without explicit options this runs up to Environment.ProcessorCount blocks at once, and
        // cancellation stops new blocks from starting.
        return Parallel.ForEachAsync(blocks, cancellationToken, async (block, token) =>
        {
            // The range is read once here for hashing and again below for upload, so the service
            // can reject a block whose sent bytes differ from this hash.
            var md5 = await Md5OfRangeAsync(source, block, token).ConfigureAwait(false);

            var stream = await source.OpenRangeAsync(block.Offset, block.Length, token).ConfigureAwait(false);
            await using (stream.ConfigureAwait(false))
            {
                try
                {
                    // Block numbers are one-based, so block 1 uses ids[0].
                    await blob.StageBlockAsync(
                        ids[block.Number - 1],
                        stream,
                        new BlockBlobStageBlockOptions
                        {
                            ProgressHandler = new PartBytesProgress(partProgress, block.Number),
                            TransferValidation = new UploadTransferValidationOptions
                            {
                                ChecksumAlgorithm = StorageChecksumAlgorithm.MD5,
                                PrecalculatedChecksum = md5,
                            },
                        },
                        token).ConfigureAwait(false);
                }
                catch
                {
                    partProgress.Abandoned(block.Number);
                    throw;
                }

                // Sitting outside the try, a failure here is not reported as abandoned.
                partProgress.Finished(block.Number, block.Length);
            }
        });
    }
}
