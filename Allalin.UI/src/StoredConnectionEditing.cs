using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;
using Allalin.Providers;
using Allalin.Security;

namespace Allalin.UI;

/// <summary>
/// Loads and changes an existing connection, keeping its secret values in the
/// secure vault and only its non-secret details in the database row — the same
/// credential invariant as <see cref="StoredConnectionCreation"/>, extended to
/// updating, signing in again, and removal.
/// </summary>
/// <remarks>
/// <para>
/// The vault is written before the row, and only when the incoming secrets are
/// actually different. Ordered that way, a failed vault write changes nothing
/// and the row still points at the vault entry it always pointed at, and a row
/// that cannot be stored after the vault has been written hands the previous
/// vault entry back rather than leaving the two out of step.
/// </para>
/// <para>
/// Every refusal is a <see cref="ConnectionChangeResult"/> rather than an
/// exception: the row could have been removed since it was listed, and a missing
/// row stops here.
/// </para>
/// </remarks>
public sealed class StoredConnectionEditing : ViewModels.IConnectionEditing
{
    private readonly ConnectionRepository _connections;
    private readonly ICredentialStore _credentials;
    private readonly ILogger<StoredConnectionEditing> _logger;
    private readonly IConnectionProviderCache? _providerCache;
    private readonly Drives.DriveMounts? _drives;
    private readonly RemovedConnectionTransfers? _transfers;
    private readonly ActivityLog? _activity;
    private readonly ConnectionSignIn? _signIn;

    /// <summary>The message shown when a connection's details could not be stored.</summary>
    public static string ChangeFailureText
        => Localization.Localized.Of("Allalin could not save this change. The details are in the log.");

    /// <summary>The message shown when a connection could not be removed.</summary>
    public static string RemovalFailureText
        => Localization.Localized.Of("Allalin could not remove this connection. The details are in the log.");

    /// <summary>The message shown when the connection has already been removed.</summary>
    public static string GoneText
        => Localization.Localized.Of("That connection is no longer there, so there was nothing to change.");

    /// <summary>The notice shown for a connection this screen cannot sign in again.</summary>
    public static string CannotSignInAgainText
        => Localization.Localized.Of("This connection does not sign in through a browser, so there is nothing to sign in to again.");

    /// <summary>The message shown when a new sign-in could not be stored.</summary>
    public static string SignInAgainFailureText
        => Localization.Localized.Of("Allalin could not keep the new sign-in. The details are in the log.");

    /// <summary>
    /// Wires the editing handler to the database, the secure vault, and an already-logging sink.
    /// </summary>
    /// <param name="connections">The repository that loads and updates connection rows.</param>
    /// <param name="credentials">Where a connection's secret values are stored, keyed by its id.</param>
    /// <param name="logger">Receives informational notes and the failure detail behind a refusal.</param>
    /// <param name="drives">The drive-mounting service, told when a connection is removed or changes its drive choice; null in tests.</param>
    /// <param name="providerCache">The cached provider instances, dropped for a connection whose details were changed or removed; null in tests.</param>
    /// <param name="transfers">The open transfers, stopped before a removed connection's providers are dropped; null in tests.</param>
    /// <param name="activity">The activity log that records a connection changed or removed and whether that succeeded; null in tests.</param>
    /// <param name="signIn">Signs a connection's provider in again; may be null.</param>
    public StoredConnectionEditing(ConnectionRepository connections, ICredentialStore credentials, ILogger<StoredConnectionEditing> logger, Drives.DriveMounts? drives = null, IConnectionProviderCache? providerCache = null, RemovedConnectionTransfers? transfers = null, ActivityLog? activity = null, ConnectionSignIn? signIn = null)
    {
        _signIn = signIn;
        _drives = drives;
        _activity = activity;
        _transfers = transfers;
        _providerCache = providerCache;
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(logger);

        _connections = connections;
        _credentials = credentials;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<EditableConnection?> LoadAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        Connection? connection = await _connections.FindConnectionAsync(connectionId, cancellationToken);
        if (connection is null)
        {
            return null;
        }

        // No form means there is no description to set a value against, so the
        // row cannot be edited.
        ConnectionProviderForm? form = ConnectionFieldCatalog.TryFormFor(connection.ProviderType);
        if (form is null)
        {
            _logger.LogWarning("Connection {ConnectionId} cannot be edited because no form has been written for {ProviderType}", connectionId, connection.ProviderType);
            return null;
        }

        // A connection with no vault entry loads with empty values instead of failing.
        IReadOnlyDictionary<string, string> storedValues = await _credentials.GetAsync(connectionId, cancellationToken) ?? new Dictionary<string, string>(StringComparer.Ordinal);

        // Only the form's non-secret values are carried forward; secrets are
        // left in the vault untouched.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only non-secret fields kept in the credential bag are copied out, so secrets never reach
        // the edit form.
        foreach (ConnectionFieldDefinition field in form.NonSecretFields.Where(field => field.BelongsInTheCredentialBag))
        {
            if (storedValues.TryGetValue(field.Key, out string? value))
            {
                values[field.Key] = value;
            }
        }

        return EditableConnection.Create(connectionId, connection.ProviderType, connection.RootPath, values, connection.Name, connection.MountAsDrive, connection.Tags);
    }

    /// <inheritdoc />
    public async Task<ConnectionChangeResult> SaveAsync(Guid connectionId, ConnectionEdits edits, CancellationToken cancellationToken = default)
    {
        try
        {
            ConnectionChangeResult result = await SaveCoreAsync(connectionId, edits, cancellationToken);
            _activity?.Record(ActivityKind.ConnectionChange, result.Succeeded ? ActivityOutcome.Success : ActivityOutcome.Failure, result.Succeeded ? "Changed the connection's details." : "Changing the connection's details failed: " + result.Message, connectionId: connectionId);
            return result;
        }
        finally
        {
            // Dropped whether or not anything changed, so the next use re-reads
            // the row rather than a client built from the old details.
            _providerCache?.Forget(connectionId);
        }
    }

    private async Task<ConnectionChangeResult> SaveCoreAsync(Guid connectionId, ConnectionEdits edits, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(edits);

        cancellationToken.ThrowIfCancellationRequested();

        ProviderType providerType;
        IReadOnlyDictionary<string, string> previous;
        IReadOnlyDictionary<string, string> merged;
        try
        {
            Connection? connection = await _connections.FindConnectionAsync(connectionId, cancellationToken);
            if (connection is null)
            {
                return ConnectionChangeResult.Failure(GoneText);
            }

            // Unlike LoadAsync, FormFor is used here; a provider with no form lands in the general
            // catch and is reported as a change failure.
            ConnectionProviderForm form = ConnectionFieldCatalog.FormFor(connection.ProviderType);
            providerType = connection.ProviderType;
            previous = await _credentials.GetAsync(connectionId, cancellationToken) ?? new Dictionary<string, string>(StringComparer.Ordinal);
            merged = Merge(form, previous, edits);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (CredentialVaultUnavailableException unavailable)
        {
            _logger.LogWarning(unavailable, "Connection {ConnectionId} was not changed because its credentials could not be read", connectionId);
            return ConnectionChangeResult.Failure(unavailable.Message);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Reading connection {ConnectionId} before changing it failed", connectionId);
            return ConnectionChangeResult.Failure(ChangeFailureText);
        }

        // Skipping an unchanged vault write also leaves nothing to restore if the row update fails
        // later.
        bool credentialsChanged = !SameValues(previous, merged);
        try
        {
            if (credentialsChanged)
            {
                await _credentials.SaveAsync(connectionId, merged, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (CredentialVaultUnavailableException unavailable)
        {
            _logger.LogWarning(unavailable, "Connection {ConnectionId} was not changed because its credentials could not be stored", connectionId);
            return ConnectionChangeResult.Failure(unavailable.Message);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Storing the changed credentials of {ConnectionId} failed", connectionId);
            return ConnectionChangeResult.Failure(ChangeFailureText);
        }

        try
        {
            // The drive choice is forced off for providers that DriveMounts does not support,
            // whatever the edit asked for.
            Connection? updated = await _connections.UpdateDetailsAsync(connectionId, edits.RootPath, edits.Name, cancellationToken, Drives.DriveMounts.Supports(providerType) && edits.MountAsDrive, edits.Tags);

            // A null result means the row went away after it was read; the vault is put back so no
            // changed entry is left behind for a missing row.
            if (updated is null)
            {
                await RestoreIfChangedAsync(connectionId, previous, credentialsChanged);
                return ConnectionChangeResult.Failure(GoneText);
            }

            _logger.LogInformation("Changed the non-secret details of connection {ConnectionId}", connectionId);
            // The drive is requested with the stored value, not the edited one, so an unsupported
            // provider is always asked to unmount.
            _drives?.Request(connectionId, updated.MountAsDrive);
            return ConnectionChangeResult.Success();
        }
        catch (Exception exception)
        {
            // The restore runs before a cancellation is rethrown, so a cancelled update still
            // hands the vault back.
            await RestoreIfChangedAsync(connectionId, previous, credentialsChanged);
            if (exception is OperationCanceledException)
            {
                throw;
            }

            _logger.LogError(exception, "Storing the changed name and root path of {ConnectionId} failed, so its credentials were put back as they were", connectionId);
            return ConnectionChangeResult.Failure(ChangeFailureText);
        }
    }

    /// <inheritdoc />
    public bool CanSignInAgain(ProviderType providerType)
        => _signIn is not null && _signIn.SignsIn(providerType)
            && ConnectionFieldCatalog.TryFormFor(providerType) is { SignsInThroughBrowser: true };

    /// <inheritdoc />
    public async Task<ConnectionChangeResult> SignInAgainAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        try
        {
            ConnectionChangeResult result = await SignInAgainCoreAsync(connectionId, cancellationToken);
            _activity?.Record(ActivityKind.ConnectionChange, result.Succeeded ? ActivityOutcome.Success : ActivityOutcome.Failure, result.Succeeded ? "Signed in to the connection again." : "Signing in to the connection again failed: " + result.Message, connectionId: connectionId);
            return result;
        }
        finally
        {
            _providerCache?.Forget(connectionId);
        }
    }

    private async Task<ConnectionChangeResult> SignInAgainCoreAsync(Guid connectionId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        Connection? connection;
        IReadOnlyDictionary<string, string>? stored;
        try
        {
            connection = await _connections.FindConnectionAsync(connectionId, cancellationToken);
            if (connection is null)
            {
                return ConnectionChangeResult.Failure(GoneText);
            }

            // The null check is repeated here so the compiler accepts the later use of _signIn;
            // CanSignInAgain already returns false when it is null.
            if (_signIn is null || !CanSignInAgain(connection.ProviderType))
            {
                return ConnectionChangeResult.Failure(CannotSignInAgainText);
            }

            stored = await _credentials.GetAsync(connectionId, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (CredentialVaultUnavailableException unavailable)
        {
            _logger.LogWarning(unavailable, "Connection {ConnectionId} was not signed in to again because its credentials could not be read", connectionId);
            return ConnectionChangeResult.Failure(unavailable.Message);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Reading connection {ConnectionId} before signing in to it again failed", connectionId);
            return ConnectionChangeResult.Failure(SignInAgainFailureText);
        }

        var clientDetails = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only client id and secret go to the sign-in, and only when they are non-empty. Tokens
        // and other stored values are never passed in.
        foreach (string key in new[] { "ClientId", "ClientSecret" })
        {
            if (stored is not null && stored.TryGetValue(key, out string? value) && !string.IsNullOrEmpty(value))
            {
                clientDetails[key] = value;
            }
        }

        ConnectionSignInResult result;
        try
        {
            result = await _signIn.SignInAsync(connection.ProviderType, clientDetails, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Signing in to connection {ConnectionId} again failed", connectionId);
            return ConnectionChangeResult.Failure(BrowserConnectionSignIn.UnexpectedFailureText);
        }

        if (!result.IsSignedIn)
        {
            return ConnectionChangeResult.Failure(result.Message ?? BrowserConnectionSignIn.UnexpectedFailureText);
        }

        // The granted tokens replace the old ones and nothing else in the stored
        // map is dropped, so the user's root and the sign-in details they typed
        // stay where they were.
        var merged = new Dictionary<string, string>(StringComparer.Ordinal);
        if (stored is not null)
        {
            foreach ((string key, string value) in stored)
            {
                merged[key] = value;
            }
        }

        // Old token keys are removed first, so a token the new sign-in does not grant again is
        // dropped instead of staying stale.
        foreach (string key in OAuthCredentialKeys.TokenKeys)
        {
            merged.Remove(key);
        }

        foreach ((string key, string value) in result.TakeTokens())
        {
            merged[key] = value;
        }

        try
        {
            // The row is not touched here: only the vault changes, and the row's reference already
            // points at this id.
            await _credentials.SaveAsync(connectionId, merged, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (CredentialVaultUnavailableException unavailable)
        {
            _logger.LogWarning(unavailable, "The new sign-in of connection {ConnectionId} could not be stored", connectionId);
            return ConnectionChangeResult.Failure(unavailable.Message);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Storing the new sign-in of connection {ConnectionId} failed", connectionId);
            return ConnectionChangeResult.Failure(SignInAgainFailureText);
        }

        _logger.LogInformation("Connection {ConnectionId} was signed in to again", connectionId);

        // A mounted drive is requested again so it picks up the new sign-in.
        if (connection.MountAsDrive)
        {
            _drives?.Request(connectionId, remount: true);
        }

        return ConnectionChangeResult.Success();
    }

    /// <inheritdoc />
    public async Task<ConnectionChangeResult> RemoveAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (_activity is null)
        {
            return await RemoveCoreAsync(connectionId, cancellationToken);
        }

        string? label = null;
        try
        {
            // The label is read before removal, because afterwards the row is gone; a failed read
            // only leaves the entry unlabelled.
            Connection? row = await _connections.FindConnectionAsync(connectionId, cancellationToken);
            label = row is null ? null : ConnectionName.LabelFor(row);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "The label of connection {ConnectionId} could not be read", connectionId);
        }

        ConnectionChangeResult result = await RemoveCoreAsync(connectionId, cancellationToken);
        _activity.Record(ActivityKind.ConnectionChange, result.Succeeded ? ActivityOutcome.Success : ActivityOutcome.Failure,
            result.Succeeded ? "Removed the connection and its stored credentials." : "Removing the connection failed: " + result.Message, connectionId: connectionId, connectionLabel: label);
        return result;
    }

    private async Task<ConnectionChangeResult> RemoveCoreAsync(Guid connectionId, CancellationToken cancellationToken)
    {
        try
        {
            if (!await _connections.RemoveConnectionAsync(connectionId, cancellationToken))
            {
                return ConnectionChangeResult.Failure(GoneText);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Removing connection {ConnectionId} failed", connectionId);
            return ConnectionChangeResult.Failure(RemovalFailureText);
        }

        // The row is already gone, so whatever is left is cleaned up now rather
        // than reported as a failure the user could not undo. Running transfers
        // through the connection are stopped before its providers are dropped.
        if (_transfers is not null)
        {
            // Transfers are stopped first, because dropping the cached provider under a running
            // transfer would pull it out from under that transfer.
            await _transfers.StopAsync([connectionId]);
        }

        _drives?.Request(connectionId, remount: false);
        _providerCache?.Forget(connectionId);
        try
        {
            // CancellationToken.None is used because the row is already removed; a cancel at this
            // point would leave an orphan vault entry.
            bool deleted = await _credentials.DeleteAsync(connectionId, CancellationToken.None);
            _logger.LogInformation("Removed connection {ConnectionId}; its credential entry {Outcome}", connectionId, deleted ? "was deleted from the vault" : "was already gone from the vault");
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Connection {ConnectionId} was removed but its credentials could not be deleted, so an entry no connection points at was left in the vault", connectionId);
        }

        return ConnectionChangeResult.Success();
    }

    /// <summary>
    /// Builds the bag that would be stored: the incoming value for each field
    /// this form owns, and for every other field whatever the vault already held
    /// for it.
    /// </summary>
    /// <remarks>
    /// Internal rather than private so the merge has a direct test.
    /// </remarks>
    internal static IReadOnlyDictionary<string, string> Merge(ConnectionProviderForm form, IReadOnlyDictionary<string, string> stored, ConnectionEdits edits)
    {
        // Starting from a copy of the stored bag keeps secret fields and tokens, which no form
        // field covers.
        var merged = new Dictionary<string, string>(stored, StringComparer.Ordinal);

        foreach (ConnectionFieldDefinition field in form.NonSecretFields.Where(field => field.BelongsInTheCredentialBag))
        {
            // A value the form says sign-in decides is left as the vault holds
            // it, so the incoming edits can neither overwrite nor discard it.
            if (form.IsFixedBySignIn(field))
            {
                continue;
            }

            if (edits.TryGetValue(field.Key, out string? value))
            {
                merged[field.Key] = value;
            }
            else
            {
                // A field the form owns but the edits leave out is cleared, not kept, so blanking
                // a field really removes it.
                merged.Remove(field.Key);
            }
        }

        return merged;
    }

    /// <summary>Whether two stored bags hold exactly the same values.</summary>
    internal static bool SameValues(IReadOnlyDictionary<string, string> left, IReadOnlyDictionary<string, string> right)
        => left.Count == right.Count && left.All(pair => right.TryGetValue(pair.Key, out string? value) && string.Equals(pair.Value, value, StringComparison.Ordinal));

    /// <summary>Hands the previous values back when the vault was written but the row was not.</summary>
    private async Task RestoreIfChangedAsync(Guid connectionId, IReadOnlyDictionary<string, string> previous, bool credentialsChanged)
    {
        // An empty previous bag is not restored, so a connection that had no vault entry keeps the
        // edited values when the row update fails.
        if (!credentialsChanged || previous.Count == 0)
        {
            return;
        }

        try
        {
            await _credentials.SaveAsync(connectionId, previous, CancellationToken.None);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "The previous credentials of connection {ConnectionId} could not be put back after its row could not be changed, so the vault holds the edited values while the row holds the old root path", connectionId);
        }
    }
}
