using System.Threading.Channels;

namespace Allalin.Core;

/// <summary>
/// Resource limits and timing shared by all Transfers run by a <see cref="TransferEngine"/>.
/// </summary>
public sealed class TransferEngineOptions
{
    /// <summary>The default upper bound on simultaneously running Transfers.</summary>
    public const int DefaultMaxConcurrentTransfers = 4;

    /// <summary>The default capacity of the dispatch channel.</summary>
    public const int DefaultQueueCapacity = 1024;

    /// <summary>
    /// The default size of the in-process buffer through which a download is copied; the
    /// Transfer's working-set bound.
    /// </summary>
    public const int DefaultPipeBufferBytes = 1024 * 1024;

    /// <summary>The smallest buffer a download pipe may hold, whatever is configured.</summary>
    public const int MinimumPipeBufferBytes = 4096;

    /// <summary>
    /// The default Large File Stream chunk size an upload sends one part per.
    /// </summary>
    public const int DefaultUploadChunkBytes = 262_144;

    /// <summary>The smallest Large File Stream chunk a client may be built with.</summary>
    public const int MinimumUploadChunkBytes = 4096;

    /// <summary>
    /// The default for whether an interrupted download resumes from the bytes already
    /// downloaded.
    /// </summary>
    public const bool DefaultResumeInterruptedDownloads = true;

    /// <summary>The default for whether a cancelled upload removes its remote file.</summary>
    public const bool DefaultCleanUpCancelledUploads = true;

    /// <summary>The default for whether an interrupted upload resumes from the data it uploaded.</summary>
    public const bool DefaultResumeInterruptedUploads = true;

    /// <summary>The default for whether a download verifies its checksum.</summary>
    public const bool DefaultVerifyChecksums = true;

    /// <summary>The default interval between progress reports.</summary>
    public static readonly TimeSpan DefaultProgressInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>The default grace period for draining Transfers at shutdown.</summary>
    public static readonly TimeSpan DefaultShutdownTimeout = TimeSpan.FromSeconds(10);

    /// <summary>The default window over which <see cref="TransferProgress.BytesPerSecond"/> is averaged.</summary>
    public static readonly TimeSpan DefaultSpeedWindow = TimeSpan.FromSeconds(5);

    /// <summary>The options a <see cref="TransferEngine"/> uses when none are supplied.</summary>
    public static readonly TransferEngineOptions Default = new(
        maxConcurrentTransfers: DefaultMaxConcurrentTransfers,
        queueCapacity: DefaultQueueCapacity,
        pipeBufferBytes: DefaultPipeBufferBytes,
        uploadChunkBytes: DefaultUploadChunkBytes,
        progressInterval: DefaultProgressInterval,
        shutdownTimeout: DefaultShutdownTimeout,
        speedWindow: DefaultSpeedWindow,
        resumeInterruptedDownloads: DefaultResumeInterruptedDownloads,
        cleanUpCancelledUploads: DefaultCleanUpCancelledUploads,
        resumeInterruptedUploads: DefaultResumeInterruptedUploads);

    /// <summary>
    /// Gets whether a download checks the bytes it wrote against the checksum the service
    /// returned.
    /// </summary>
    public bool VerifyChecksums { get; private init; } = true;

    /// <summary>
    /// Private so every instance passes through Create's range checks or is the Default instance;
    /// VerifyChecksums is set by initializer, not here, so this constructor leaves it at its true
    /// default.
    /// </summary>
    private TransferEngineOptions(
        int maxConcurrentTransfers,
        int queueCapacity,
        int pipeBufferBytes,
        int uploadChunkBytes,
        TimeSpan progressInterval,
        TimeSpan shutdownTimeout,
        TimeSpan speedWindow,
        bool resumeInterruptedDownloads,
        bool cleanUpCancelledUploads,
        bool resumeInterruptedUploads)
    {
        MaxConcurrentTransfers = maxConcurrentTransfers;
        QueueCapacity = queueCapacity;
        PipeBufferBytes = pipeBufferBytes;
        UploadChunkBytes = uploadChunkBytes;
        ProgressInterval = progressInterval;
        ShutdownTimeout = shutdownTimeout;
        SpeedWindow = speedWindow;
        ResumeInterruptedDownloads = resumeInterruptedDownloads;
        CleanUpCancelledUploads = cleanUpCancelledUploads;
        ResumeInterruptedUploads = resumeInterruptedUploads;
    }

    /// <summary>The upper bound on simultaneously running Transfers.</summary>
    public int MaxConcurrentTransfers { get; }

    /// <summary>
    /// The capacity of the dispatch channel: how many enqueued Transfers the engine holds before
    /// <see cref="TransferEngine.TransferAsync"/> backs off.
    /// </summary>
    public int QueueCapacity { get; }

    /// <summary>
    /// The size of the in-process buffer through which a download is copied: the Transfer's
    /// working-set bound.
    /// </summary>
    public int PipeBufferBytes { get; }

    /// <summary>
    /// The chunk size a Large File Stream upload sends one part per.
    /// </summary>
    public int UploadChunkBytes { get; }

    /// <summary>The minimum interval between progress reports for one Transfer.</summary>
    public TimeSpan ProgressInterval { get; }

    /// <summary>How long <see cref="TransferEngine.DisposeAsync"/> waits for Transfers before abandoning them.</summary>
    public TimeSpan ShutdownTimeout { get; }

    /// <summary>The window over which the average transfer speed is computed.</summary>
    public TimeSpan SpeedWindow { get; }

    /// <summary>
    /// Gets whether an interrupted download is resumed from the length already on disk,
    /// in place of being downloaded from the start.
    /// </summary>
    public bool ResumeInterruptedDownloads { get; }

    /// <summary>
    /// Gets whether an upload that stops without finishing removes the remote file it
    /// started.
    /// </summary>
    public bool CleanUpCancelledUploads { get; }

    /// <summary>
    /// Gets whether <see cref="TransferEngine.ResumeAsync"/> uploads only what an interrupted
    /// upload had not yet uploaded.
    /// </summary>
    public bool ResumeInterruptedUploads { get; }

    /// <summary>
    /// Creates options, overriding only the named values.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">A value is out of range.</exception>
    public static TransferEngineOptions Create(
        int? maxConcurrentTransfers = null,
        int? queueCapacity = null,
        int? pipeBufferBytes = null,
        int? uploadChunkBytes = null,
        TimeSpan? progressInterval = null,
        TimeSpan? shutdownTimeout = null,
        TimeSpan? speedWindow = null,
        bool? resumeInterruptedDownloads = null,
        bool? cleanUpCancelledUploads = null,
        bool? resumeInterruptedUploads = null,
        bool? verifyChecksums = null)
    {
        var concurrency = maxConcurrentTransfers ?? DefaultMaxConcurrentTransfers;
        // Zero or negative concurrency would let no Transfer ever run, so it is rejected rather
        // than clamped.
        if (concurrency is <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxConcurrentTransfers), concurrency, "At least one Transfer must be able to run; pass null for the default.");
        }

        var capacity = queueCapacity ?? DefaultQueueCapacity;
        // A channel of zero capacity would hold nothing, so at least one slot is required.
        if (capacity is <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(queueCapacity), capacity, "The dispatch channel must hold at least one Transfer; pass null for the default.");
        }

        var pipeBuffer = pipeBufferBytes ?? DefaultPipeBufferBytes;
        // Sizes below 4096 are rejected, not raised to the minimum, so a configured value is never
        // silently changed.
        if (pipeBuffer < MinimumPipeBufferBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(pipeBufferBytes), pipeBuffer, $"The download pipe must hold at least {MinimumPipeBufferBytes} bytes; pass null for the default.");
        }

        var uploadChunk = uploadChunkBytes ?? DefaultUploadChunkBytes;
        // Same rule as the pipe buffer: any value under 4096 throws; the default 262,144 is 64
        // times the minimum.
        if (uploadChunk < MinimumUploadChunkBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(uploadChunkBytes), uploadChunk, $"An upload chunk must hold at least {MinimumUploadChunkBytes} bytes; pass null for the default.");
        }

        var interval = progressInterval ?? DefaultProgressInterval;
        // Zero is allowed and means every update is reported; only negative intervals fail.
        if (interval < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(progressInterval), interval, "The progress interval must not be negative; pass TimeSpan.Zero to report every update.");
        }

        var shutdown = shutdownTimeout ?? DefaultShutdownTimeout;
        // Timeout.InfiniteTimeSpan is negative (minus one millisecond), so it must be excepted
        // explicitly; every other zero or negative value throws.
        if (shutdown <= TimeSpan.Zero && shutdown != Timeout.InfiniteTimeSpan)
        {
            throw new ArgumentOutOfRangeException(
                nameof(shutdownTimeout), shutdown, "Shutdown must be given some time; pass Timeout.InfiniteTimeSpan to wait for a Transfer forever.");
        }

        var speed = speedWindow ?? DefaultSpeedWindow;
        // Unlike the progress interval, zero is rejected here because an average over no time has
        // no meaning.
        if (speed <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(speedWindow), speed, "The rolling speed average must look back over some time; pass null for the default.");
        }

        // VerifyChecksums goes through the init accessor because the constructor has no parameter
        // for it; dropping the initializer would always leave it true.
        return new TransferEngineOptions(
            maxConcurrentTransfers: concurrency,
            queueCapacity: capacity,
            pipeBufferBytes: pipeBuffer,
            uploadChunkBytes: uploadChunk,
            progressInterval: interval,
            shutdownTimeout: shutdown,
            speedWindow: speed,
            resumeInterruptedDownloads: resumeInterruptedDownloads ?? DefaultResumeInterruptedDownloads,
            cleanUpCancelledUploads: cleanUpCancelledUploads ?? DefaultCleanUpCancelledUploads,
            resumeInterruptedUploads: resumeInterruptedUploads ?? DefaultResumeInterruptedUploads) { VerifyChecksums = verifyChecksums ?? DefaultVerifyChecksums };
    }

    /// <inheritdoc />
    public override string ToString() =>
        $"{nameof(TransferEngineOptions)} {{ {nameof(MaxConcurrentTransfers)} = {MaxConcurrentTransfers}, " +
        $"{nameof(QueueCapacity)} = {QueueCapacity}, {nameof(PipeBufferBytes)} = {PipeBufferBytes}, " +
        $"{nameof(UploadChunkBytes)} = {UploadChunkBytes}, " +
        $"{nameof(ProgressInterval)} = {ProgressInterval}, {nameof(ShutdownTimeout)} = {ShutdownTimeout}, " +
        $"{nameof(SpeedWindow)} = {SpeedWindow}, " +
        $"{nameof(ResumeInterruptedDownloads)} = {ResumeInterruptedDownloads}, " +
        $"{nameof(CleanUpCancelledUploads)} = {CleanUpCancelledUploads}, " +
        $"{nameof(ResumeInterruptedUploads)} = {ResumeInterruptedUploads}, " +
        $"{nameof(VerifyChecksums)} = {VerifyChecksums} }}";
}
