namespace Allalin.Core;

/// <summary>
/// How the destination of a Transfer was checked after it ran: the outcome and, when a checksum was
/// compared, which algorithm it used.
/// </summary>
public sealed record TransferVerification(ChecksumVerificationOutcome Outcome, ChecksumAlgorithm? Algorithm = null)
{
    /// <summary>No check was made.</summary>
    public static TransferVerification NotChecked { get; } = new(ChecksumVerificationOutcome.NotChecked);
}
