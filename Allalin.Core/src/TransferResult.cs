namespace Allalin.Core;

/// <summary>
/// The outcome of a single <see cref="TransferRequest"/>.
///
/// <see cref="BytesTransferred"/> is part of both the success and the failure, so a failed Transfer is
/// still credited with the data it got across before the error.
/// </summary>
public sealed record TransferResult
{
    private TransferResult(bool isSuccess, long bytesTransferred, ErrorReason? reason, string? errorMessage)
    {
        IsSuccess = isSuccess;
        BytesTransferred = bytesTransferred;
        Reason = reason;
        ErrorMessage = errorMessage;
    }

    public bool IsSuccess { get; }

    public bool IsFailure => !IsSuccess;

    public long BytesTransferred { get; }

    /// <summary>
    /// What went wrong, when <see cref="IsFailure"/>; always <see langword="null"/> on a success.
    /// </summary>
    public ErrorReason? Reason { get; }

    public string? ErrorMessage { get; }

    /// <summary>
    /// How the destination file was checked after the run; <see cref="TransferVerification.NotChecked"/> unless it is set otherwise.
    /// </summary>
    public TransferVerification Verification { get; init; } = TransferVerification.NotChecked;

    /// <summary>
    /// <paramref name="bytesTransferred"/> must be non-negative: it is the count of bytes moved in the run.
    /// </summary>
    public static TransferResult Completed(long bytesTransferred)
    {
        // A success always carries no reason and no message, so Reason is null exactly when the
        // result succeeded.
        ArgumentOutOfRangeException.ThrowIfNegative(bytesTransferred);
        return new TransferResult(true, bytesTransferred, null, null);
    }

    /// <summary>
    /// <paramref name="errorMessage"/> must not be null or whitespace: a failure without a message is not a state this type represents.
    /// </summary>
    public static TransferResult Failed(ErrorReason reason, string errorMessage, long bytesTransferred = 0)
    {
        // An undefined reason throws here, so every failure carries a reason from the enum.
        if (!Enum.IsDefined(reason))
        {
            throw new ArgumentOutOfRangeException(nameof(reason), reason, "Not a defined ErrorReason.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(errorMessage);
        // A failure may report bytes it already moved, so zero is only the default.
        ArgumentOutOfRangeException.ThrowIfNegative(bytesTransferred);
        return new TransferResult(false, bytesTransferred, reason, errorMessage);
    }
}
