/*
 * Reports one version-history lookup as one of three shapes, each built by a static factory:
 * Listed for success, Unavailable when versions cannot be offered, and Failed with an ErrorReason.
 * Because the constructor is private, only those factories set the flags, so IsSuccess, which is
 * derived from them, is true only for Listed results.
 */
namespace Allalin.Core;

/// <summary>The versions retained for one logical path, with the provider's version mechanism.</summary>
public sealed class VersionHistoryResult
{
    public const int MostListed = 500;

    private VersionHistoryResult(
        VersioningState versioning,
        IReadOnlyList<StorageItemVersion> versions,
        bool isTruncated,
        bool isUnavailable,
        ErrorReason? reason,
        string? errorMessage)
    {
        Versioning = versioning;
        Versions = versions;
        IsTruncated = isTruncated;
        IsUnavailable = isUnavailable;
        Reason = reason;
        ErrorMessage = errorMessage;
    }

    /// <summary>
    /// Unavailable sets IsUnavailable and Failed sets Reason, so either one makes this false.
    /// </summary>
    public bool IsSuccess => !IsUnavailable && Reason is null;

    public bool IsUnavailable { get; }

    public VersioningState Versioning { get; }

    public IReadOnlyList<StorageItemVersion> Versions { get; }

    public bool IsTruncated { get; }

    /// <summary>
    /// False for any unsuccessful result; Unavailable forces Disabled and Failed forces Unknown, so
    /// only a Listed result with Enabled versioning yields true.
    /// </summary>
    public bool PreservesCurrentOnRestore => IsSuccess && Versioning == VersioningState.Enabled;

    public ErrorReason? Reason { get; }

    public string? ErrorMessage { get; }

    public static VersionHistoryResult Listed(
        VersioningState versioning,
        IReadOnlyList<StorageItemVersion> versions,
        bool isTruncated = false)
    {
        ArgumentNullException.ThrowIfNull(versions);

        return new VersionHistoryResult(
            versioning,
            versions,
            isTruncated,
            isUnavailable: false,
            reason: null,
            errorMessage: null);
    }

    public static VersionHistoryResult Unavailable(string explanation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(explanation);

        return new VersionHistoryResult(
            VersioningState.Disabled,
            [],
            isTruncated: false,
            isUnavailable: true,
            reason: null,
            errorMessage: explanation);
    }

    public static VersionHistoryResult Failed(ErrorReason reason, string errorMessage)
    {
        // Rejects casts such as (ErrorReason)99, so a failed result always carries a named reason,
        // and a non-null Reason is what marks the result as failed.
        if (!Enum.IsDefined(reason))
        {
            throw new ArgumentOutOfRangeException(nameof(reason), reason, "Not a defined ErrorReason.");
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(errorMessage);

        return new VersionHistoryResult(
            VersioningState.Unknown,
            [],
            isTruncated: false,
            isUnavailable: false,
            reason,
            errorMessage);
    }
}
