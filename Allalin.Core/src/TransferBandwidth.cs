namespace Allalin.Core;

/// <summary>
/// Independent upload and download throughput limits for one diagnostic
/// transport or for a high-level manager and all transports it creates.
/// </summary>
/// <remarks>
/// <para>
/// The upload and download schedulers are deliberately separate.
/// </para>
/// <para>
/// The configured rate is quantized to a whole number of bytes per second and
/// clamped internally to a minimum of 16 KiB to avoid a permanent stop. Pass
/// <c>null</c> to <see cref="Set" /> to restore unlimited throughput.
/// </para>
/// </remarks>
public sealed class TransferBandwidth
{
    /// <summary>The smallest non-zero enforceable rate, making an accidental persistent stop practically impossible.</summary>
    public const long MinimumBytesPerSecond = 16 * 1024;

    /// <summary>An upper diagnostic bound to avoid unrepresentable pacing delays.</summary>
    public const long MaximumBytesPerSecond = 10L * 1024 * 1024 * 1024;

    /// <summary>Gets the diagnostic default of unlimited upload and download throughput.</summary>
    public static TransferBandwidth Unlimited => new();

    /// <summary>
    /// Initializes a limiter set whose quanta are accounted by <paramref name="timeProvider" />.
    /// </summary>
    /// <param name="uploadBytesPerSecond">An upload rate, or <c>null</c> for unlimited.</param>
    /// <param name="downloadBytesPerSecond">A download rate, or <c>null</c> for unlimited.</param>
    /// <param name="timeProvider">The representation-neutral clock; <c>null</c> uses the system clock.</param>
    public TransferBandwidth(
        long? uploadBytesPerSecond = null,
        long? downloadBytesPerSecond = null,
        TimeProvider? timeProvider = null)
    {
        // Each direction gets its own limiter sharing one clock, so throttling uploads never slows
        // downloads. A non-positive or null rate is left unlimited by Normalize before clamping
        // ever applies.
        Upload = new BandwidthLimiter(Clamp(uploadBytesPerSecond), timeProvider);
        Download = new BandwidthLimiter(Clamp(downloadBytesPerSecond), timeProvider);
    }

    /// <summary>Raised after a change to either directional rate.</summary>
    public event EventHandler? Changed;

    /// <summary>The limiter for data uploaded to a remote server.</summary>
    public BandwidthLimiter Upload { get; }

    /// <summary>The limiter for data downloaded from a remote server.</summary>
    public BandwidthLimiter Download { get; }

    /// <summary>Current upload limit, or <c>null</c> when unlimited.</summary>
    public long? UploadBytesPerSecond => Upload.BytesPerSecond;

    /// <summary>Current download limit, or <c>null</c> when unlimited.</summary>
    public long? DownloadBytesPerSecond => Download.BytesPerSecond;

    /// <summary>Clamps a representative rate to the supported diagnostic range.</summary>
    /// <param name="bytesPerSecond">A nullable or non-positive unlimited rate, or a positive rate.</param>
    /// <returns><c>null</c> for unlimited, otherwise a bounded rate.</returns>
    public static long? Clamp(long? bytesPerSecond) =>
        BandwidthLimiter.Normalize(bytesPerSecond) is { } rate
            ? Math.Clamp(rate, MinimumBytesPerSecond, MaximumBytesPerSecond)
            : null;

    /// <summary>Gets the limiter governing <paramref name="operation" />.</summary>
    public BandwidthLimiter For(TransferOperation operation) => operation == TransferOperation.Upload
        ? Upload
        : Download;

    /// <summary>Replaces both rates and raises <see cref="Changed" /> when either does.</summary>
    /// <param name="uploadBytesPerSecond">The representative upload limit, or unlimited.</param>
    /// <param name="downloadBytesPerSecond">The representative download limit, or unlimited.</param>
    /// <returns><c>true</c> if a setting changed.</returns>
    public bool Set(long? uploadBytesPerSecond, long? downloadBytesPerSecond)
    {
        // The non-short-circuiting | is required: with || a change to the upload rate would skip
        // Download.SetRate, so the new download limit would be silently dropped. Both limits are
        // clamped before being set, so a request of 1 B/s is stored as 16384 B/s and 20 GiB/s is
        // stored as 10 GiB/s.
        var changed = Upload.SetRate(Clamp(uploadBytesPerSecond))
            | Download.SetRate(Clamp(downloadBytesPerSecond));

        // Changed is raised at most once per call, even when both directions change, and never
        // when both rates already matched their clamped values.
        if (changed)
            Changed?.Invoke(this, EventArgs.Empty);

        // Callers can use the result to skip work when nothing changed; listeners of Changed only
        // see effective differences after clamping, not every call.
        return changed;
    }

    /// <inheritdoc />
    public override string ToString() =>
        $"TransferBandwidth {{ Upload = {Describe(UploadBytesPerSecond)}, Download = {Describe(DownloadBytesPerSecond)} }}";

    /// <summary>Formats one directional limit for diagnostics.</summary>
    private static string Describe(long? rate) => rate is { } bytesPerSecond
        ? $"{bytesPerSecond} B/s"
        : "unlimited";
}
