using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;
using Allalin.Security;
using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>
/// Reads the credentials a saved connection holds for the Change credentials screen - secrets only as "one is
/// stored" - and keeps a new set, checked against the server first when it can be.
/// </summary>
public sealed class ConnectionCredentialManager
{
    /// <summary>One credential change at a time, across every manager, so two never interleave in the vault.</summary>
    internal static readonly SemaphoreSlim Changes = new(1, 1);

    private readonly ConnectionRepository _connections;
    private readonly ICredentialStore _credentials;
    private readonly ILogger<ConnectionCredentialManager> _logger;
    private readonly ConnectionTest? _test;
    private readonly IConnectionProviderCache? _providerCache;

    public static string SignsInThroughBrowserText => Localized.Of(
        "This connection signs in through your web browser. Use Sign in again to renew its credentials.");

    public static string NotACredentialText => Localized.Of("That is not one of this connection's credentials.");

    /// <param name="test">Checks a new set against the server before it is kept; without it nothing is checked.</param>
    /// <param name="providerCache">Forgets the providers opened with the old set.</param>
    public ConnectionCredentialManager(ConnectionRepository connections, ICredentialStore credentials, ILogger<ConnectionCredentialManager> logger,
        ConnectionTest? test = null, IConnectionProviderCache? providerCache = null)
    {
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(logger);
        _connections = connections;
        _credentials = credentials;
        _logger = logger;
        _test = test;
        _providerCache = providerCache;
    }

    /// <summary>Whether a new set can be checked against the server before it is kept.</summary>
    public bool CanVerify => _test is not null;

    /// <summary>The connection's credential fields and what is stored for them; null when the connection is gone.</summary>
    public async Task<CredentialsToChange?> LoadAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        var connection = await _connections.FindConnectionAsync(connectionId, cancellationToken).ConfigureAwait(false);
        if (connection is null)
        {
            return null;
        }

        var form = ConnectionFieldCatalog.FormFor(connection.ProviderType);
        var stored = await _credentials.GetAsync(connectionId, cancellationToken).ConfigureAwait(false)
            ?? new Dictionary<string, string>(StringComparer.Ordinal);
        var fields = form.CredentialChangeFields.ToList();

        // A secret's text never leaves the vault here; only that one is stored.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var storedKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var field in fields.Where(field => stored.ContainsKey(field.Key)))
        {
            storedKeys.Add(field.Key);
            if (!field.IsSecret)
            {
                values[field.Key] = stored[field.Key];
            }
        }

        var missing = fields.Any(field => field.IsRequired && form.IsInUse(field, stored) && !stored.ContainsKey(field.Key));
        return new CredentialsToChange(connectionId, connection.ProviderType, ConnectionName.LabelFor(connection),
            form.SignsInThroughBrowser, fields, values, storedKeys, missing);
    }

    /// <summary>
    /// Keeps <paramref name="changes"/>; with <paramref name="verify"/>, only once the server accepts the new set.
    /// </summary>
    public async Task<CredentialChangeResult> ChangeAsync(Guid connectionId, CredentialChanges changes, bool verify, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(changes);
        if (changes.IsEmpty)
        {
            return CredentialChangeResult.Unchanged();
        }

        await Changes.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var connection = await _connections.FindConnectionAsync(connectionId, cancellationToken).ConfigureAwait(false);
            if (connection is null)
            {
                return CredentialChangeResult.Failed(StoredConnectionEditing.GoneText);
            }

            var form = ConnectionFieldCatalog.FormFor(connection.ProviderType);
            var stored = await _credentials.GetAsync(connectionId, cancellationToken).ConfigureAwait(false)
                ?? new Dictionary<string, string>(StringComparer.Ordinal);
            var merged = new Dictionary<string, string>(stored, StringComparer.Ordinal);
            foreach (var key in changes.Keys)
            {
                changes.TryGetValue(key, out var value);
                if (form.Find(key) is not { } field || !form.IsCredentialChangeField(field))
                {
                    return CredentialChangeResult.Invalid(key, NotACredentialText);
                }

                if (field.Validate(value) is { } problem)
                {
                    return CredentialChangeResult.Invalid(key, problem);
                }

                merged[key] = field.Normalize(value);
            }

            foreach (var key in changes.Cleared)
            {
                merged.Remove(key);
            }

            if (StoredConnectionEditing.SameValues(stored, merged))
            {
                return CredentialChangeResult.Unchanged();
            }

            var checkedFirst = verify && _test is not null;
            if (checkedFirst)
            {
                var inUse = merged.Where(pair => form.Find(pair.Key) is not { } field || form.IsInUse(field, merged))
                    .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
                var result = await _test!.TestAsync(NewConnectionDetails.Create(connection.ProviderType, connection.RootPath, inUse), cancellationToken).ConfigureAwait(false);
                if (result.Outcome == ConnectionTestOutcome.Failed)
                {
                    return CredentialChangeResult.RefusedByTheServer(result.Reason, result.Message);
                }
            }

            await _credentials.SaveAsync(connectionId, merged, cancellationToken).ConfigureAwait(false);
            _providerCache?.Forget(connectionId);
            _logger.LogInformation("The credentials of connection {ConnectionId} were changed", connectionId);
            return CredentialChangeResult.Saved(checkedFirst);
        }
        catch (CredentialVaultUnavailableException unavailable)
        {
            _logger.LogWarning(unavailable, "The credentials of connection {ConnectionId} could not be changed", connectionId);
            return CredentialChangeResult.Failed(unavailable.Message);
        }
        finally
        {
            Changes.Release();
        }
    }
}
