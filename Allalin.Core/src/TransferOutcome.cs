namespace Allalin.Core;

/// <summary>
/// The outcome a Transfer settled with: its final byte size and why it ended without success.
/// </summary>
/// <param name="BytesTransferred">The last byte count the Transfer reported before it settled.</param>
/// <param name="TotalBytes">The expected total byte size; non-null once reported.</param>
/// <param name="Reason">The reason the Transfer failed or was abandoned; omitted on completion.</param>
/// <param name="ErrorMessage">The reported error message; omitted on completion.</param>
public sealed record TransferOutcome(long BytesTransferred, long? TotalBytes, ErrorReason? Reason, string? ErrorMessage)
{
    /// <summary>
    /// The longest error message kept on a <see cref="TransferStatus.ErrorMessage"/>.
    /// </summary>
    public const int MaximumMessageLength = 2000;

    /// <summary>Copies the settled outcome out of a Transfer's <see cref="TransferStatus"/>.</summary>
    public static TransferOutcome Of(TransferStatus status)
    {
        // Null is rejected up front so the copy below never dereferences a missing status.
        ArgumentNullException.ThrowIfNull(status);

        // The four values are copied at call time, so later changes to the status do not show up
        // in this outcome.
        return new TransferOutcome(
            status.BytesTransferred,
            status.TotalBytes,
            status.Reason,
            status.ErrorMessage);
    }
}
