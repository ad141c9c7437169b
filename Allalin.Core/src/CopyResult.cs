#nullable enable

namespace Allalin.Core;

/// <summary>What a copy did: copied, found its destination occupied, or failed.</summary>
public sealed record CopyResult
{
    /// <summary>
    /// Every field is fixed for this outcome, so one instance serves all callers. Records still
    /// compare by value.
    /// </summary>
    private static readonly CopyResult DestinationExistsInstance =
        new(CopyOutcome.DestinationExists, null, null, false, null);

    private CopyResult(CopyOutcome outcome, ErrorReason? reason, string? errorMessage, bool serverSide, long? bytesCopied)
    {
        Outcome = outcome;
        Reason = reason;
        ErrorMessage = errorMessage;
        ServerSide = serverSide;
        BytesCopied = bytesCopied;
    }

    /// <summary>How the copy ended.</summary>
    public CopyOutcome Outcome { get; }

    /// <summary>Why a failed copy failed.</summary>
    public ErrorReason? Reason { get; }

    /// <summary>What a failed copy reported.</summary>
    public string? ErrorMessage { get; }

    /// <summary>Whether the provider copied without the bytes passing through this process.</summary>
    public bool ServerSide { get; }

    /// <summary>How many bytes were copied, when known.</summary>
    public long? BytesCopied { get; }

    /// <summary>Whether the copy was made.</summary>
    public bool IsSuccess => Outcome == CopyOutcome.Copied;

    /// <summary>A copy that was made.</summary>
    public static CopyResult Copied(bool serverSide, long? bytesCopied = null)
    {
        // Null means the count is unknown and is accepted. Zero is accepted for an empty file;
        // only a negative count throws.
        if (bytesCopied is < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(bytesCopied), bytesCopied, "A copy cannot move a negative number of bytes.");
        }

        return new CopyResult(CopyOutcome.Copied, null, null, serverSide, bytesCopied);
    }

    /// <summary>The single shared result for a copy that found its destination occupied.</summary>
    /// <remarks>
    /// A copy that changed nothing must say it changed nothing rather than report success for a
    /// write it never made.
    /// </remarks>
    public static CopyResult DestinationExists() => DestinationExistsInstance;

    /// <summary>A copy that failed.</summary>
    public static CopyResult Failed(ErrorReason reason, string errorMessage)
    {
        // Rejects numbers cast from outside ErrorReason.
        if (!Enum.IsDefined(reason))
        {
            throw new ArgumentOutOfRangeException(nameof(reason), reason, "Not a defined ErrorReason.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(errorMessage);

        // A failed result always has ServerSide false and no byte count.
        return new CopyResult(CopyOutcome.Failed, reason, errorMessage, false, null);
    }

    /// <summary>A copy result from a general operation result.</summary>
    public static CopyResult From(Result result, bool serverSide)
    {
        ArgumentNullException.ThrowIfNull(result);

        // A successful Result becomes Copied with no byte count. A failure with no reason passes
        // ErrorReason's zero value, and a failure still needs a non-blank message or Failed
        // throws.
        return result.IsSuccess
            ? Copied(serverSide)
            : Failed(result.Reason.GetValueOrDefault(), result.ErrorMessage);
    }
}
