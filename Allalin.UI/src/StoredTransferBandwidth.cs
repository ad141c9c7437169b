namespace Allalin.UI;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Allalin.Core;
using Allalin.Data;

/// <summary>
/// Remembers the transfer bandwidth limits through the same settings store
/// that holds the synchronization schedule, so a configured throttle survives
/// a relaunch.
/// </summary>
/// <remarks>
/// The two limits are stored as whole kilobytes per second, in keys read once
/// at startup and handed to <see cref="LoadAsync"/> as one mapping, so there is
/// a single thing to read at launch.
/// </remarks>
public class StoredTransferBandwidth
{
    /// <summary>
    /// The prefix every transfer setting is stored under, read once at startup and
    /// handed to <see cref="LoadAsync"/> as one mapping.
    /// </summary>
    public const string KeyPrefix = "settings.transfers.";

    /// <summary>The state key the upload limit is stored under.</summary>
    public const string UploadKey = "settings.transfers.uploadLimitKBps";

    /// <summary>The state key the download limit is stored under.</summary>
    public const string DownloadKey = "settings.transfers.downloadLimitKBps";

    /// <summary>The stored value that means a direction has no limit.</summary>
    public const string UnlimitedValue = "0";

    private const long BytesPerKilobyte = 1024;

    private readonly TransferBandwidth _bandwidth;
    private readonly UiStateStore _uiState;

    /// <summary>Creates the store bound to the shared limits and state store.</summary>
    /// <exception cref="ArgumentNullException">A dependency is null.</exception>
    public StoredTransferBandwidth(TransferBandwidth bandwidth, UiStateStore uiState)
    {
        ArgumentNullException.ThrowIfNull(bandwidth);
        ArgumentNullException.ThrowIfNull(uiState);

        _bandwidth = bandwidth;
        _uiState = uiState;
    }

    /// <summary>The shared limits this store writes through.</summary>
    public TransferBandwidth Bandwidth => _bandwidth;

    /// <summary>The upload limit, in bytes a second, or <c>null</c> for none.</summary>
    public long? UploadBytesPerSecond => _bandwidth.UploadBytesPerSecond;

    /// <summary>The download limit, in bytes a second, or <c>null</c> for none.</summary>
    public long? DownloadBytesPerSecond => _bandwidth.DownloadBytesPerSecond;

    /// <summary>The stored form of a bandwidth limit: whole kilobytes a second, and <see cref="UnlimitedValue"/> for <c>null</c>.</summary>
    public static string Format(long? bytesPerSecond)
    {
        // Clamped bytes are divided down to whole kilobytes, so 1,500 bytes a second is stored as
        // "1"; no limit, or a limit under 1,024 bytes, stores "0".
        return TransferBandwidth.Clamp(bytesPerSecond) is { } limit
            ? (limit / BytesPerKilobyte).ToString(CultureInfo.InvariantCulture)
            : "0";
    }

    /// <summary>
    /// Reads a stored limit back to bytes a second, or a failure when the stored
    /// text is neither the unlimited value nor a whole number of kilobytes.
    /// </summary>
    public static (bool IsValid, long? Value) TryParse(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored)
            || !long.TryParse(stored.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out long kilobytes))
        {
            return (false, null);
        }

        // Zero means unlimited; up to 10,485,760 KB the bytes are 10,485,760 × 1,024 =
        // 10,737,418,240 at most, so the product never overflows; above that the same ceiling is
        // returned directly.
        return kilobytes == 0
            ? (true, null)
            : kilobytes <= 10_485_760L
                ? (true, TransferBandwidth.Clamp(kilobytes * BytesPerKilobyte))
                : (true, 10_737_418_240L);
    }

    /// <summary>
    /// Reads the limits left last time, if there are any, and applies them. The
    /// returned task resolves once both values have been read back, so the
    /// settings screen reports the state the user left it in.
    /// </summary>
    public virtual async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyDictionary<string, string> stored = await _uiState.LoadAsync(KeyPrefix, cancellationToken).ConfigureAwait(false);

        // Each direction that is missing or unreadable keeps its current limit, so one bad value
        // does not clear the other.
        _bandwidth.Set(
            Read(stored.TryGetValue(UploadKey, out string? upload) ? upload : null, _bandwidth.UploadBytesPerSecond),
            Read(stored.TryGetValue(DownloadKey, out string? download) ? download : null, _bandwidth.DownloadBytesPerSecond));
    }

    /// <summary>Sets both limits and remembers them for the next launch.</summary>
    public virtual async Task SetAsync(long? uploadBytesPerSecond, long? downloadBytesPerSecond, CancellationToken cancellationToken = default)
    {
        _bandwidth.Set(uploadBytesPerSecond, downloadBytesPerSecond);

        // Formatted from the limits after Set, so the stored values are the clamped ones in
        // effect.
        await _uiState.SetAsync(UploadKey, Format(_bandwidth.UploadBytesPerSecond), cancellationToken).ConfigureAwait(false);
        await _uiState.SetAsync(DownloadKey, Format(_bandwidth.DownloadBytesPerSecond), cancellationToken).ConfigureAwait(false);
    }

    private static long? Read(string? stored, long? current)
    {
        (bool isValid, long? value) = TryParse(stored);
        return isValid ? value : current;
    }
}
