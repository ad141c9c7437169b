using Microsoft.Extensions.Logging;

using Allalin.Data;
using Allalin.Security;

namespace Allalin.UI;

/// <summary>
/// Changes or deletes the password and private key passphrase stored for one SSH
/// connection, without disturbing the other secrets saved with it.
/// </summary>
/// <remarks>
/// <para>
/// This is the one place that checks both that the named connection is an SSH connection
/// and that the secret being changed is one its authentication kind reads. Clearing a
/// password never forgets a passphrase, and the other way round.
/// </para>
/// <para>
/// Every caller passes an id and edits nothing in memory afterwards, and changes are
/// serialised together with the other credential changes.
/// </para>
/// </remarks>
/// <param name="connections">where connections are looked up.</param>
/// <param name="credentials">the credential store entries are read from and written to.</param>
/// <param name="logger">where storage failures are written.</param>
public sealed class SshCredentialManager(
    ConnectionRepository connections,
    ICredentialStore credentials,
    ILogger<SshCredentialManager> logger) : IDisposable
{
    /// <summary>
    /// Text shown when the chosen connection is of another kind, which also guards a
    /// secret out of a plain connection's vault entry.
    /// </summary>
    public static string NotSshText => Localization.Localized.Of(
        "That connection is not an SSH connection, so it has no SSH credentials.");

    /// <summary>
    /// Text shown when a password is offered for a connection that signs in with a key:
    /// the connection never reads a password.
    /// </summary>
    public static string UsesAPrivateKeyText => Localization.Localized.Of(
        "This connection signs in with a private key, so it has no password to change.");

    /// <summary>
    /// Text shown when a passphrase is offered for a connection that signs in with a
    /// password, the mirror of <see cref="UsesAPrivateKeyText"/>.
    /// </summary>
    public static string UsesAPasswordText => Localization.Localized.Of(
        "This connection signs in with a password, so it has no key passphrase to change.");

    /// <summary>
    /// Text shown when an empty string is offered for a secret, which would store a value
    /// that signs in as "no password" and read exactly like a deleted one. Deleting has its
    /// own method rather than meaning "empty".
    /// </summary>
    public static string NothingEnteredText => Localization.Localized.Of(
        "Enter a password or passphrase to save.");

    private readonly ConnectionRepository _connections = connections ??
        throw new ArgumentNullException(nameof(connections));
    private readonly ICredentialStore _credentials = credentials ??
        throw new ArgumentNullException(nameof(credentials));
    private readonly ILogger<SshCredentialManager> _logger = logger ??
        throw new ArgumentNullException(nameof(logger));

    /// <summary>
    /// Reads the secrets currently stored for one SSH connection, or <see langword="null"/>
    /// when the connection no longer exists or is not SSH or nothing is stored for it,
    /// so the caller can tell "nothing is stored" apart from "both are empty".
    /// </summary>
    /// <param name="connectionId">the connection whose secrets are wanted.</param>
    /// <param name="cancellationToken">observed before reading and while reading.</param>
    public async Task<SshStoredSecrets?> GetAsync(
        Guid connectionId,
        CancellationToken cancellationToken = default)
    {
        // A token cancelled before the call throws here without touching the repository or the
        // vault.
        cancellationToken.ThrowIfCancellationRequested();
        Allalin.Core.Connection? connection = await _connections
            .FindConnectionAsync(connectionId, cancellationToken)
            .ConfigureAwait(false);
        // A connection of another kind answers null, the same as a missing one, so a plain
        // connection's vault entry is never read out as SSH secrets.
        if (connection is null || connection.ProviderType != Allalin.Core.ProviderType.Ssh)
        {
            return null;
        }
        IReadOnlyDictionary<string, string>? stored = await _credentials
            .GetAsync(connectionId, cancellationToken)
            .ConfigureAwait(false);
        // Null means nothing is stored at all; an entry with neither secret still comes back as a
        // value, so the two cases stay apart.
        return stored is null ? null : SshStoredSecrets.From(stored);
    }

    /// <summary>
    /// Saves a new password for one SSH connection, leaving its passphrase alone. A
    /// connection that signs in with a private key is answered with
    /// <see cref="UsesAPrivateKeyText"/> instead of saving it.
    /// </summary>
    /// <param name="connectionId">the connection whose password is replaced.</param>
    /// <param name="password">the new plain-text password; never empty.</param>
    /// <param name="cancellationToken">observed before saving and while saving.</param>
    public Task<ConnectionChangeResult> SavePasswordAsync(
        Guid connectionId,
        string password,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(password);
        // An empty string is refused rather than saved, because it would sign in as "no password"
        // and look exactly like a deleted one; deleting goes through its own method.
        return password.Length == 0
            ? Task.FromResult(ConnectionChangeResult.Failure(NothingEnteredText))
            : ChangeAsync(connectionId, "Password", password, cancellationToken);
    }

    /// <summary>
    /// Saves a new private key passphrase for one SSH connection, the mirror of
    /// <see cref="SavePasswordAsync"/>.
    /// </summary>
    /// <param name="connectionId">the connection whose passphrase is replaced.</param>
    /// <param name="passphrase">the new plain-text passphrase; never empty.</param>
    /// <param name="cancellationToken">observed before saving and while saving.</param>
    public Task<ConnectionChangeResult> SavePassphraseAsync(
        Guid connectionId,
        string passphrase,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(passphrase);
        return passphrase.Length == 0
            ? Task.FromResult(ConnectionChangeResult.Failure(NothingEnteredText))
            : ChangeAsync(
                connectionId,
                "PrivateKeyPassphrase",
                passphrase,
                cancellationToken);
    }

    /// <summary>
    /// Removes the saved password of one SSH connection while leaving its passphrase alone,
    /// so a key-authenticated connection keeps signing in as before. A connection saved
    /// without a password is left as it is and still answered with a success.
    /// </summary>
    /// <param name="connectionId">the connection whose password is removed.</param>
    /// <param name="cancellationToken">observed before deleting and while deleting.</param>
    public Task<ConnectionChangeResult> DeletePasswordAsync(
        Guid connectionId,
        CancellationToken cancellationToken = default)
    {
        // A null value is what tells the shared change path to remove the key instead of writing
        // it.
        return ChangeAsync(
            connectionId,
            "Password",
            value: null,
            cancellationToken);
    }

    /// <summary>
    /// Removes the saved private key passphrase of one SSH connection while leaving its
    /// password alone, the mirror of <see cref="DeletePasswordAsync"/>.
    /// </summary>
    /// <param name="connectionId">the connection whose passphrase is removed.</param>
    /// <param name="cancellationToken">observed before deleting and while deleting.</param>
    public Task<ConnectionChangeResult> DeletePassphraseAsync(
        Guid connectionId,
        CancellationToken cancellationToken = default)
    {
        return ChangeAsync(
            connectionId,
            "PrivateKeyPassphrase",
            value: null,
            cancellationToken);
    }

    /// <summary>
    /// Removes the entry of a connection that has already been deleted, so the vault does
    /// not keep its secrets indefinitely once nothing can reach them. A connection that
    /// still exists is left alone.
    /// </summary>
    /// <param name="connectionId">the connection that was just deleted.</param>
    /// <param name="cancellationToken">observed before deleting and while deleting.</param>
    public async Task<bool> ForgetDeletedConnectionAsync(
        Guid connectionId,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (await _connections.FindConnectionAsync(connectionId, cancellationToken).ConfigureAwait(false) is not null)
        {
            return false;
        }
        bool removed = await _credentials.DeleteAsync(connectionId, cancellationToken).ConfigureAwait(false);
        if (removed)
        {
            _logger.LogInformation(
                "Deleted the credentials of connection {ConnectionId}, which is no longer stored", connectionId);
        }
        return removed;
    }

    /// <summary>Releases nothing; this component owns no resource of its own.</summary>
    public void Dispose()
    {
    }

    private async Task<ConnectionChangeResult> ChangeAsync(
        Guid connectionId,
        string key,
        string? value,
        CancellationToken cancellationToken)
    {
        // Checked before waiting on the shared semaphore, so a cancelled call never queues behind
        // other credential changes.
        cancellationToken.ThrowIfCancellationRequested();

        // Held across the vault calls, which are what the serialisation is for.
        await ConnectionCredentialManager.Changes.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The connection is looked up again inside the lock, because it may have been deleted
            // or changed since the caller chose it.
            Allalin.Core.Connection? connection = await _connections
                .FindConnectionAsync(connectionId, cancellationToken)
                .ConfigureAwait(false);
            if (connection is null)
            {
                return ConnectionChangeResult.Failure(StoredConnectionEditing.GoneText);
            }
            if (connection.ProviderType != Allalin.Core.ProviderType.Ssh)
            {
                return ConnectionChangeResult.Failure(NotSshText);
            }

            IReadOnlyDictionary<string, string>? stored = await _credentials
                .GetAsync(connectionId, cancellationToken)
                .ConfigureAwait(false);
            if (stored is null)
            {
                // Without a vault entry there is nothing to keep the other secret from, so a first
                // secret is never created here.
                return ConnectionChangeResult.Failure(VaultConnectionProviderFactory.NoCredentialsMessage);
            }

            bool usesPrivateKey = SshStoredSecrets.UsesPrivateKeyIn(stored);
            // Only saving is checked against the authentication kind; a delete is let through
            // either way so a leftover secret can still be cleared.
            if (value is not null && key == "Password" && usesPrivateKey)
            {
                return ConnectionChangeResult.Failure(UsesAPrivateKeyText);
            }
            if (value is not null
                && key == "PrivateKeyPassphrase"
                && !usesPrivateKey)
            {
                return ConnectionChangeResult.Failure(UsesAPasswordText);
            }

            // Copies every stored entry, so replacing or removing one key leaves the others, such
            // as the passphrase beside a password, as they were.
            var changed = new Dictionary<string, string>(stored, StringComparer.Ordinal);
            if (value is null)
            {
                // Removing a key that is not stored skips the write and still counts as success,
                // so deleting twice is harmless.
                if (!changed.Remove(key))
                {
                    return ConnectionChangeResult.Success();
                }
            }
            else
            {
                // Saving the value already stored skips the write and its log line; the comparison
                // is ordinal, so a change of case is still saved.
                if (changed.TryGetValue(key, out string? existing) && string.Equals(existing, value, StringComparison.Ordinal))
                {
                    return ConnectionChangeResult.Success();
                }
                changed[key] = value;
            }

            // The whole dictionary is written back, which is why the copy above must hold every
            // entry and not just the one changed.
            await _credentials.SaveAsync(connectionId, changed, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(
                "{Action} the {Secret} of SSH connection {ConnectionId}",
                value is null ? "Deleted" : "Saved",
                key == "Password" ? "password" : "key passphrase",
                connectionId);
            return ConnectionChangeResult.Success();
        }
        catch (OperationCanceledException)
        {
            // Rethrown before the general handler below, so cancellation reaches the caller
            // instead of turning into a failure message.
            throw;
        }
        catch (CredentialVaultUnavailableException exception)
        {
            _logger.LogWarning(exception, "The SSH credentials of {ConnectionId} could not be reached", connectionId);
            // The vault's own message is shown as it stands, since it already says why the vault
            // could not be reached.
            return ConnectionChangeResult.Failure(exception.Message);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Changing the SSH credentials of {ConnectionId} failed", connectionId);
            // Any other failure gets the generic text; the details go only to the log.
            return ConnectionChangeResult.Failure(StoredConnectionEditing.ChangeFailureText);
        }
        finally
        {
            // Released in finally, so a failure or cancellation after the wait never leaves other
            // credential changes blocked.
            ConnectionCredentialManager.Changes.Release();
        }
    }
}
