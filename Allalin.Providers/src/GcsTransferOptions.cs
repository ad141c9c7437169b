namespace Allalin.Providers;

/// <summary>
/// Throughput settings for Google Cloud Storage transfers.
/// </summary>
public sealed class GcsTransferOptions
{
    /// <summary>
    /// The granule every resumable upload chunk must be a multiple of: 256 KiB.
    /// </summary>
    public const int ChunkGranularityBytes = 256 * 1024;

    /// <summary>
    /// The default download buffer: one granule.
    /// </summary>
    public const int DefaultDownloadChunkBytes = ChunkGranularityBytes;

    /// <summary>
    /// The lower bound on the upload chunk: one granule.
    /// </summary>
    public static readonly int MinimumUploadChunkBytes = ChunkGranularityBytes;

    /// <summary>
    /// The default resumable upload chunk: 10 MiB.
    /// </summary>
    public static readonly int DefaultUploadChunkBytes = 10 * 1024 * 1024;

    /// <summary>
    /// A config at every default.
    /// </summary>
    public static readonly GcsTransferOptions Default = new(DefaultUploadChunkBytes, DefaultDownloadChunkBytes);

    private GcsTransferOptions(int uploadChunkBytes, int downloadChunkBytes)
    {
        UploadChunkBytes = uploadChunkBytes;
        DownloadChunkBytes = downloadChunkBytes;
    }

    /// <summary>
    /// The resumable upload chunk.
    /// </summary>
    public int UploadChunkBytes
    {
        get;
    }

    /// <summary>
    /// The download buffer.
    /// </summary>
    public int DownloadChunkBytes
    {
        get;
    }

    /// <summary>
    /// Creates transfer options, rejecting an upload chunk the service would reject at request time.
    /// </summary>
    /// <param name="uploadChunkBytes">Resumable upload chunk; <see langword="null"/> for
    /// <see cref="DefaultUploadChunkBytes"/>.</param>
    /// <param name="downloadChunkBytes">Download buffer; <see langword="null"/> for
    /// <see cref="DefaultDownloadChunkBytes"/>.</param>
    /// <returns>The validated options.</returns>
    /// <exception cref="ArgumentOutOfRangeException">The upload chunk is below the minimum or is not a
    /// whole number of granules; or the download buffer is not positive.</exception>
    public static GcsTransferOptions Create(
        int? uploadChunkBytes = null,
        int? downloadChunkBytes = null)
    {
        // Only the upload chunk faces the granule rules; the download buffer just has to be
        // positive.
        var upload = uploadChunkBytes ?? DefaultUploadChunkBytes;
        if (upload < MinimumUploadChunkBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(uploadChunkBytes),
                upload,
                $"A Google Cloud Storage resumable upload chunk must be at least " +
                $"{MinimumUploadChunkBytes} bytes; pass null for the default.");
        }

        // For example, 10 MiB is 40 granules and passes, while 300000 bytes is above the minimum
        // but not a whole number of granules, so it is refused.
        if (upload % ChunkGranularityBytes != 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(uploadChunkBytes),
                upload,
                $"A Google Cloud Storage resumable upload chunk must be a multiple of " +
                $"{ChunkGranularityBytes} bytes, or the service rejects the request; pass null for " +
                $"the default.");
        }

        var download = downloadChunkBytes ?? DefaultDownloadChunkBytes;
        if (download <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(downloadChunkBytes),
                download,
                "The download buffer must be positive; pass null for the default.");
        }

        return new GcsTransferOptions(upload, download);
    }

    /// <inheritdoc />
    public override string ToString() =>
        $"{nameof(GcsTransferOptions)} {{ {nameof(UploadChunkBytes)} = {UploadChunkBytes}, " +
        $"{nameof(DownloadChunkBytes)} = {DownloadChunkBytes} }}";
}
