namespace Allalin.Core;

/// <summary>How a checksum verification ended. Unrecognised future values are failures.</summary>
public enum ChecksumVerificationOutcome
{
    /// <summary>
    /// NotChecked is the zero default, so an unset outcome never reads as Verified.
    /// </summary>
    NotChecked,
    Verified,
    Unavailable,
    Mismatch,
    SourceChanged,
}
