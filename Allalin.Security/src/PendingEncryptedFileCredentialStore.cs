namespace Allalin.Security;

/// <summary>
/// Credential storage used when the Encrypted File fallback has no key material yet: it
/// answers every call with a <see cref="CredentialVaultUnavailableException"/> carrying the
/// explanation, rather than pretending the vault is empty.
/// </summary>
/// <remarks>
/// This is the placeholder used when Allalin falls back to the Encrypted File store because
/// no native keyring is available, but no master password has been committed yet. Once the
/// user commits a choice this is replaced by a real <see cref="EncryptedFileCredentialStore"/>;
/// until then nothing can be read or saved.
/// </remarks>
public sealed class PendingEncryptedFileCredentialStore : ICredentialStore
{
    /// <summary>The explanation used when no other message is given.</summary>
    public const string UnavailableMessage =
        "Allalin has fallen back to its own encrypted credential file, because this computer's " +
        "keyring is not available. That file has not been set up yet, so credentials cannot be " +
        "saved or read until a master password is chosen for it.";

    private readonly string _message;

    public PendingEncryptedFileCredentialStore()
        : this(UnavailableMessage)
    {
    }

    public PendingEncryptedFileCredentialStore(string message)
    {
        // An empty or blank message is rejected because it is what every call reports to the user.
        ArgumentException.ThrowIfNullOrWhiteSpace(message);
        _message = message;
    }

    public string Message => _message;

    public Task SaveAsync(
        Guid connectionId,
        IReadOnlyDictionary<string, string> values,
        CancellationToken cancellationToken = default)
    {
        // A null dictionary is still reported as an argument error, as a real store would, before
        // the store is found unavailable.
        ArgumentNullException.ThrowIfNull(values);
        cancellationToken.ThrowIfCancellationRequested();
        // The exceptions are thrown synchronously from these methods, not wrapped in a faulted
        // Task.
        throw new CredentialVaultUnavailableException(_message);
    }

    public Task<IReadOnlyDictionary<string, string>?> GetAsync(
        Guid connectionId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        throw new CredentialVaultUnavailableException(_message);
    }

    public Task<bool> DeleteAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        throw new CredentialVaultUnavailableException(_message);
    }
}
