namespace Allalin.Security;

/// <summary>
/// The password either worked or it did not, and when it did not there is
/// somewhere to say why.
/// </summary>
public sealed class MasterPasswordResult
{
    /// <summary>
    /// One shared instance stands for every success; it alone carries a null message.
    /// </summary>
    public static MasterPasswordResult Done { get; } = new(MasterPasswordOutcome.Done, null);

    /// <param name="message">What the person would want to read. Never null for a refusal.</param>
    public static MasterPasswordResult Refused(MasterPasswordOutcome outcome, string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        // Done and undefined enum values are refused here, so every refusal names a real, failing
        // outcome.
        return outcome == MasterPasswordOutcome.Done || !Enum.IsDefined(outcome)
            ? throw new ArgumentOutOfRangeException(nameof(outcome), outcome, "That is not a refusal.")
            : new(outcome, message);
    }

    /// <summary>
    /// Private, so Done and Refused are the only ways to build one and the message rule always
    /// holds.
    /// </summary>
    private MasterPasswordResult(MasterPasswordOutcome outcome, string? message)
    {
        Outcome = outcome;
        Message = message;
    }

    public MasterPasswordOutcome Outcome { get; }
    public string? Message { get; }
    public bool Succeeded => Outcome == MasterPasswordOutcome.Done;

    /// <summary>
    /// Only the outcome is printed, never the message, which may be meant just for the person.
    /// </summary>
    public override string ToString() => $"Master password: {Outcome}.";
}
