namespace Allalin.Core;

/// <summary>
/// Progress of a Transfer: how many bytes have been transferred so far, the expected total if
/// known, and the current speed.
/// </summary>
public readonly record struct TransferProgress(
    long BytesTransferred,
    long? TotalBytes,
    double? BytesPerSecond = null)
{
    /// <summary>
    /// The completed percentage when <see cref="TotalBytes"/> is known, otherwise <see langword="null"/>.
    /// </summary>
    /// <remarks>
    /// Never exceeds 100, even when more bytes than the stated total have arrived.
    /// </remarks>
    public double? PercentComplete
    {
        get
        {
            // A null, zero or negative total yields null, which also avoids division by zero.
            if (TotalBytes is not > 0)
            {
                return null;
            }

            // Example: 150 of 100 bytes gives 150, clamped to 100.
            return Math.Min(100.0, BytesTransferred * 100.0 / TotalBytes.Value);
        }
    }

    /// <summary>
    /// The bytes left to transfer, when <see cref="TotalBytes"/> is known, otherwise
    /// <see langword="null"/>.
    /// </summary>
    public long? BytesRemaining =>
        TotalBytes is { } total ? Math.Max(0, total - BytesTransferred) : null;

    /// <summary>
    /// The estimated time remaining at the current <see cref="BytesPerSecond"/>, when the total
    /// is known and the speed is available and positive, otherwise <see langword="null"/>.
    /// </summary>
    public TimeSpan? EstimatedTimeRemaining =>
        BytesPerSecond is > 0 && BytesRemaining is { } remaining
            ? TimeSpan.FromSeconds(remaining / BytesPerSecond.Value)
            : null;

    /// <summary>Returns a copy of this progress with its speed replaced.</summary>
    public TransferProgress WithSpeed(double? bytesPerSecond) =>
        this with { BytesPerSecond = bytesPerSecond };
}
