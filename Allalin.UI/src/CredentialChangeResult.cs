namespace Allalin.UI;

using Allalin.Core;

/// <summary>
/// What an attempt to give a Connection new credentials amounted to.
/// </summary>
public sealed class CredentialChangeResult
{
    private CredentialChangeResult(CredentialChangeOutcome outcome, bool verified, ErrorReason? reason, string? fieldKey, string? message)
    {
        Outcome = outcome;
        // Verified is only meaningful when the outcome is Saved; every other factory passes false.
        Verified = verified;
        Reason = reason;
        FieldKey = fieldKey;
        Message = message;
    }

    /// <summary>How the attempt ended.</summary>
    public CredentialChangeOutcome Outcome { get; }

    /// <summary>
    /// Whether the new credentials were proven against the provider before
    /// anything was stored. Only meaningful when <see cref="Outcome"/> is
    /// <see cref="CredentialChangeOutcome.Saved"/>.
    /// </summary>
    public bool Verified { get; }

    /// <summary>
    /// Why the server refused, for
    /// <see cref="CredentialChangeOutcome.RefusedByTheServer"/>; otherwise <see langword="null"/>.
    /// </summary>
    public ErrorReason? Reason { get; }

    /// <summary>
    /// The field a <see cref="CredentialChangeOutcome.Invalid"/> verdict is about,
    /// so it is shown next to the field it is about; otherwise <see langword="null"/>.
    /// </summary>
    public string? FieldKey { get; }

    /// <summary>
    /// What to tell the operator, for every outcome except
    /// <see cref="CredentialChangeOutcome.Saved"/> and
    /// <see cref="CredentialChangeOutcome.Unchanged"/>; otherwise <see langword="null"/>.
    /// </summary>
    public string? Message { get; }

    /// <summary>
    /// <see langword="true"/> when the credentials are not known to be wrong - either
    /// they were stored, or nothing was changed and the existing ones stand.
    /// </summary>
    public bool Succeeded => Outcome is CredentialChangeOutcome.Saved or CredentialChangeOutcome.Unchanged;

    /// <summary>
    /// <see langword="true"/> when the new credentials were stored.
    /// </summary>
    public bool WasStored => Outcome is CredentialChangeOutcome.Saved;

    /// <summary>The new credentials were stored.</summary>
    public static CredentialChangeResult Saved(bool verified)
        => new(CredentialChangeOutcome.Saved, verified, reason: null, fieldKey: null, message: null);

    /// <summary>The proposal matched what is stored, so there is nothing to do.</summary>
    public static CredentialChangeResult Unchanged()
        => new(CredentialChangeOutcome.Unchanged, verified: false, reason: null, fieldKey: null, message: null);

    /// <summary>The provider was reached but would not accept the proposal.</summary>
    public static CredentialChangeResult RefusedByTheServer(ErrorReason? reason, string message)
    {
        // A refusal must explain itself, but the reason may be null when the server gave no
        // classifiable cause.
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        return new CredentialChangeResult(CredentialChangeOutcome.RefusedByTheServer, verified: false, reason, fieldKey: null, message);
    }

    /// <summary>A field cannot be what its provider says it must be.</summary>
    public static CredentialChangeResult Invalid(string fieldKey, string message)
    {
        // The field key is required, so an Invalid verdict can always be placed next to a field.
        ArgumentException.ThrowIfNullOrWhiteSpace(fieldKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        return new CredentialChangeResult(CredentialChangeOutcome.Invalid, verified: false, reason: null, fieldKey, message);
    }

    /// <summary>Nothing could be completed; the attempt may be repeated.</summary>
    public static CredentialChangeResult Failed(string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        // Failed carries no reason and no field, which tells it apart from a refusal by the
        // server; the caller may retry.
        return new CredentialChangeResult(CredentialChangeOutcome.Failed, verified: false, reason: null, fieldKey: null, message);
    }

    /// <summary>
    /// How the outcome reads in a log line. The credentials themselves never
    /// appear.
    /// </summary>
    public override string ToString()
        => Message is null ? $"{Outcome}{(Verified ? " (verified)" : string.Empty)}" : $"{Outcome}: {Message}";
}
