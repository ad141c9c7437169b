namespace Allalin.Security;

/// <summary>
/// What one attempt to unlock a credential vault came to: unlocked, with the credentials it
/// holds, or refused, with why.
/// </summary>
public sealed class VaultUnlockResult
{
    private VaultUnlockResult(VaultUnlockMethod method, VaultUnlockFailure? failure, string? message,
        IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>>? credentials)
    {
        Method = method;
        Failure = failure;
        Message = message;
        Credentials = credentials;
    }

    /// <summary>The way the vault was, or was to be, opened.</summary>
    public VaultUnlockMethod Method { get; }

    /// <summary>Why it stayed shut; <see langword="null"/> when it opened.</summary>
    public VaultUnlockFailure? Failure { get; }

    /// <summary>What to tell the person when it stayed shut. Never holds a secret.</summary>
    public string? Message { get; }

    /// <summary>The credentials the vault holds, keyed by connection id, once it opened.</summary>
    public IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>>? Credentials { get; }

    public bool IsUnlocked => Failure is null;

    /// <summary>
    /// Whether typing again can help: nothing or the wrong thing was typed, or the file could not be
    /// read just now. A missing, damaged or foreign file, or a vault without the key asked for, stays so.
    /// </summary>
    public bool CanTryAgain => Failure is VaultUnlockFailure.NothingEntered or VaultUnlockFailure.WrongMasterPassword
        or VaultUnlockFailure.WrongRecoveryKey or VaultUnlockFailure.MalformedRecoveryKey
        or VaultUnlockFailure.VaultFileUnreadable;

    public static VaultUnlockResult Unlocked(VaultUnlockMethod method,
        IReadOnlyDictionary<Guid, IReadOnlyDictionary<string, string>> credentials)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        return new(method, null, null, credentials);
    }

    public static VaultUnlockResult Refused(VaultUnlockMethod method, VaultUnlockFailure failure, string message)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        return new(method, failure, message, null);
    }

    /// <summary>Names the outcome only, never a credential.</summary>
    public override string ToString() => IsUnlocked ? $"Unlocked with the {Method}." : $"Not unlocked: {Failure}.";
}
