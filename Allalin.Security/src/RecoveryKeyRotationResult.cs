namespace Allalin.Security;

/// <summary>
/// A prepared Recovery Key rotation to show and commit, or why none could be prepared.
/// </summary>
public sealed class RecoveryKeyRotationResult
{
    private RecoveryKeyRotationResult(MasterPasswordOutcome outcome, string? message, PendingRecoveryKeyRotation? pending)
    {
        Outcome = outcome;
        Message = message;
        Pending = pending;
    }

    public MasterPasswordOutcome Outcome { get; }

    /// <summary>What to tell the person when nothing was prepared.</summary>
    public string? Message { get; }

    /// <summary>The rotation to commit or dispose; <see langword="null"/> when refused.</summary>
    public PendingRecoveryKeyRotation? Pending { get; }

    internal static RecoveryKeyRotationResult Prepared(PendingRecoveryKeyRotation pending)
        => new(MasterPasswordOutcome.Done, null, pending ?? throw new ArgumentNullException(nameof(pending)));

    internal static RecoveryKeyRotationResult Refused(MasterPasswordOutcome outcome, string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        return new(outcome, message, null);
    }

    public override string ToString() => $"Recovery Key rotation: {Outcome}.";
}
