using System;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// Azure Blob Storage's transfer tuning — the per-blob block size, the upload fan-out, and the
/// download buffer. They are in this module because the Azure SDK is the only client that exposes
/// them: <see cref="ProviderCapabilities"/> carries nothing for them to map onto.
/// </summary>
public sealed class AzureBlobTransferOptions
{
    /// <summary>The smallest block this module accepts (64 KiB).</summary>
    public const long MinimumBlockSizeBytes = 64L * 1024;

    /// <summary>The largest block a blob may stage (Azure's 4000 MiB), the hard per-block ceiling.</summary>
    public const long MaximumBlockSizeBytes = 4000L * 1024 * 1024;

    /// <summary>The default block size — 4 MiB.</summary>
    public const long DefaultBlockSizeBytes = 4L * 1024 * 1024;

    /// <summary>The default upload concurrency — serial.</summary>
    public const int DefaultMaximumConcurrency = 1;

    /// <summary>The default in-client download buffer, in bytes.</summary>
    public const int DefaultDownloadBufferBytes = 256 * 1024;

    /// <summary>Azure's 50,000-block ceiling for a single blob.</summary>
    public const int MaximumBlocks = 50_000;

    /// <summary>The default concurrent blocks in flight during an upload.</summary>
    public const int DefaultMaxParallelUploads = 4;

    /// <summary>The largest concurrent block count this module accepts.</summary>
    public const int MaximumParallelUploads = 64;

    private AzureBlobTransferOptions(
        long blockSizeBytes,
        int maximumConcurrency,
        int downloadBufferBytes,
        int maxParallelUploads
    )
    {
        BlockSizeBytes = blockSizeBytes;
        MaximumConcurrency = maximumConcurrency;
        DownloadBufferBytes = downloadBufferBytes;
        MaxParallelUploads = maxParallelUploads;
    }

    /// <summary>
    /// The configured per-blob block size when <b>staging</b> a session (<c>StageBlock</c>). Default
    /// <see cref="DefaultBlockSizeBytes"/> (4 MiB); valid from 64 KiB to <see cref="MaximumBlockSizeBytes"/>.
    /// </summary>
    public long BlockSizeBytes { get; }

    /// <summary>The Azure SDK <c>MaximumConcurrency</c> — the simultaneous block writes during an upload. Default 1.</summary>
    public int MaximumConcurrency { get; }

    /// <summary>The SDK <c>StreamingOptions.BufferSize</c> — the Azure client's in-memory body buffer, not the base-class copy chunk. Default 256 KiB.</summary>
    public int DownloadBufferBytes { get; }

    /// <summary>
    /// The most fixed-size block bodies this module holds in memory at once, so upload memory is
    /// <c>BlockSizeBytes × MaxParallelUploads</c> regardless of source length. Default 4.
    /// </summary>
    public int MaxParallelUploads { get; }

    /// <summary>
    /// The staged block size for a session of <paramref name="length"/> bytes — the configured
    /// block size grown, if needed, so the session fits in <see cref="MaximumBlocks"/> blocks.
    /// </summary>
    /// <param name="length">Total session bytes.</param>
    /// <returns>The block size to stage at.</returns>
    public long SessionBlockSizeFor(long length) =>
        UploadSessionParts.ChoosePartSize(
            length,
            BlockSizeBytes,
            MinimumBlockSizeBytes,
            MaximumBlockSizeBytes,
            MaximumBlocks
        );

    /// <summary>Creates validated Azure Blob transfer options.</summary>
    /// <param name="blockSizeBytes">The staged block size; <c>null</c> for 4 MiB.</param>
    /// <param name="maximumConcurrency">The Azure SDK MaximumConcurrency; <c>null</c> for the default 1.</param>
    /// <param name="downloadBufferBytes">The Azure SDK StreamingOptions.BufferSize; <c>null</c> for 256 KiB.</param>
    /// <param name="maxParallelUploads">Concurrent staged blocks; <c>null</c> for 4.</param>
    /// <returns>The options.</returns>
    /// <exception cref="ArgumentOutOfRangeException">Any option is outside its accepted range.</exception>
    public static AzureBlobTransferOptions Create(
        long? blockSizeBytes = null,
        int? maximumConcurrency = null,
        int? downloadBufferBytes = null,
        int? maxParallelUploads = null
    )
    {
        var resolvedBlockSize = blockSizeBytes ?? DefaultBlockSizeBytes;
        // Both bounds are inclusive, so exactly 64 KiB and exactly 4000 MiB are accepted.
        if (resolvedBlockSize is < MinimumBlockSizeBytes or > MaximumBlockSizeBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(blockSizeBytes),
                resolvedBlockSize,
                $"An Azure Blob block must be between {MinimumBlockSizeBytes} and "
                    + $"{MaximumBlockSizeBytes} bytes; pass null for the default."
            );
        }

        var resolvedConcurrency = maximumConcurrency ?? DefaultMaximumConcurrency;
        // No upper bound is enforced here, unlike MaxParallelUploads.
        if (resolvedConcurrency <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maximumConcurrency),
                resolvedConcurrency,
                "The upload concurrency must be positive; pass null for the default."
            );
        }

        var resolvedDownloadBuffer = downloadBufferBytes ?? DefaultDownloadBufferBytes;
        if (resolvedDownloadBuffer <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(downloadBufferBytes),
                resolvedDownloadBuffer,
                "The download buffer must be positive; pass null for the default."
            );
        }

        var resolvedMaxParallelUploads = maxParallelUploads ?? DefaultMaxParallelUploads;
        // This bound caps upload memory: at the largest values it is 64 × 4000 MiB, and at the
        // defaults 4 × 4 MiB = 16 MiB.
        if (resolvedMaxParallelUploads is < 1 or > MaximumParallelUploads)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxParallelUploads),
                resolvedMaxParallelUploads,
                $"Between 1 and {MaximumParallelUploads} blocks may go up at once; "
                    + "pass null for the default."
            );
        }

        // Every value has been range-checked, so an instance never holds an out-of-range setting.
        return new AzureBlobTransferOptions(
            resolvedBlockSize,
            resolvedConcurrency,
            resolvedDownloadBuffer,
            resolvedMaxParallelUploads
        );
    }

    /// <summary>The defaults — 4 MiB blocks, serial, 256 KiB downloads, 4 concurrent blocks.</summary>
    public static readonly AzureBlobTransferOptions Default = new(
        DefaultBlockSizeBytes,
        DefaultMaximumConcurrency,
        DefaultDownloadBufferBytes,
        DefaultMaxParallelUploads
    );

    /// <summary>Diagnostic text, independent of connection context.</summary>
    /// <returns>A short description.</returns>
    public override string ToString() =>
        $"{nameof(AzureBlobTransferOptions)} {{ {nameof(BlockSizeBytes)} = {BlockSizeBytes}, "
        + $"{nameof(MaximumConcurrency)} = {MaximumConcurrency}, "
        + $"{nameof(DownloadBufferBytes)} = {DownloadBufferBytes}, "
        + $"{nameof(MaxParallelUploads)} = {MaxParallelUploads} }}";
}
