namespace Allalin.Core;

/// <summary>
/// The outcome of a provider operation that returns nothing but success or a failure with its reason.
/// </summary>
public sealed record Result
{
    private static readonly Result SuccessInstance = new(true, null, null);

    private Result(bool isSuccess, ErrorReason? reason, string? errorMessage)
    {
        IsSuccess = isSuccess;
        Reason = reason;
        ErrorMessage = errorMessage;
    }

    public bool IsSuccess { get; }

    public bool IsFailure => !IsSuccess;

    /// <summary>What went wrong, when <see cref="IsFailure"/>; always <see langword="null"/> on a success.</summary>
    public ErrorReason? Reason { get; }

    /// <summary>What a failure reported; always <see langword="null"/> on a success.</summary>
    public string? ErrorMessage { get; }

    public static Result Success() => SuccessInstance;

    /// <summary>
    /// <paramref name="errorMessage"/> must not be null or whitespace: a failure always says what went wrong.
    /// </summary>
    public static Result Failure(ErrorReason reason, string errorMessage)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(errorMessage);
        return new Result(false, reason, errorMessage);
    }
}
