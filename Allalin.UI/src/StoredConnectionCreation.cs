using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;
using Allalin.Security;

namespace Allalin.UI;

/// <summary>
/// Creates a connection from the new connection dialog, keeping its
/// credentials in the secure vault and only a reference in the database.
/// </summary>
public sealed class StoredConnectionCreation : ViewModels.IConnectionCreation
{
    /// <summary>
    /// This placeholder lets Connection.Create be called before the id exists. It is replaced with
    /// the id-based reference at once, so it never reaches the database.
    /// </summary>
    private const string PendingCredentialReference = "vault:pending";

    private readonly ConnectionRepository _connections;
    private readonly ICredentialStore _credentials;
    private readonly ILogger<StoredConnectionCreation> _logger;
    private readonly Drives.DriveMounts? _drives;
    private readonly ActivityLog? _activity;
    private readonly PlanLimitEnforcer? _limits;
    private readonly INewConnectionSharing? _sharing;

    /// <summary>The workspace a new connection joins when it is not assigned to one explicitly.</summary>
    public static string DefaultWorkspaceName => Localization.Localized.Of("My Workspace");

    /// <summary>The message shown when a new connection could not be saved.</summary>
    public static string CreationFailureText
        => Localization.Localized.Of("Allalin could not save this connection. The details are in the log.");

    /// <summary>
    /// Wires the new connection handler to the database, the secure vault, and an already-logging sink.
    /// </summary>
    /// <param name="connections">The repository that persists new workspaces and connections.</param>
    /// <param name="credentials">Where the new connection's secret values are stored, keyed by its id.</param>
    /// <param name="logger">Receives informational notes and the failure detail behind a refusal.</param>
    /// <param name="drives">The drive-mounting service, told when a new connection takes a drive letter; null in tests.</param>
    /// <param name="activity">The activity log that records a connection added and whether adding it succeeded; null in tests.</param>
    /// <param name="limits">The plan-limit enforcer that refuses a connection past the connection cap; may be null.</param>
    /// <param name="sharing">The workspace-sharing service that shares a newly added connection with the devices its workspace is shared with; may be null.</param>
    public StoredConnectionCreation(ConnectionRepository connections, ICredentialStore credentials, ILogger<StoredConnectionCreation> logger, Drives.DriveMounts? drives = null, ActivityLog? activity = null, PlanLimitEnforcer? limits = null, INewConnectionSharing? sharing = null)
    {
        // The optional services are assigned before the null checks; a throw from those checks
        // leaves no usable instance either way.
        _sharing = sharing;
        _drives = drives;
        _activity = activity;
        _limits = limits;
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(logger);

        _connections = connections;
        _credentials = credentials;
        _logger = logger;
    }

    /// <summary>
    /// Why another connection cannot be added under the current plan, or
    /// <c>null</c> when one may be added.
    /// </summary>
    /// <param name="workspaceId">The workspace the new connection is going to join.</param>
    /// <param name="cancellationToken">Aborts the count of the connections already held.</param>
    /// <remarks>
    /// The slot is not reserved, which is why <see cref="CreateAsync"/> waits its
    /// turn and checks again: two creations can both find a free slot here.
    /// </remarks>
    public Task<string?> RefusalForNewConnectionAsync(Guid? workspaceId, CancellationToken cancellationToken = default)
        => _limits is null ? Task.FromResult<string?>(null) : _limits.RefusalForNewConnectionAsync(workspaceId, cancellationToken);

    /// <summary>
    /// Offers a connection just written under a shared workspace to the devices
    /// that workspace is shared with, so it appears there at once.
    /// </summary>
    /// <param name="connectionId">The connection the account just added.</param>
    /// <remarks>
    /// A failure offering it is logged and not raised: the connection is saved and
    /// usable on this device, and the follow-up only brings it to the other devices.
    /// </remarks>
    private async Task ShareWithWorkspaceRecipientsAsync(Guid connectionId)
    {
        if (_sharing is null)
        {
            return;
        }

        try
        {
            // CancellationToken.None is passed on purpose: the connection is already saved, so
            // cancelling the creation must not abandon the follow-up.
            await _sharing.ShareNewConnectionAsync(connectionId, CancellationToken.None);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "A new Connection could not be shared with the devices its Workspace is shared with");
        }
    }

    /// <summary>
    /// The vault reference a connection's row carries for the credentials stored
    /// under its id.
    /// </summary>
    public static string CredentialReferenceFor(Guid connectionId) => $"vault:{connectionId:n}";

    /// <inheritdoc />
    /// <remarks>
    /// Ordered so the credentials are stored before any row is written. A failed
    /// credential save leaves nothing in the database, and an unexpected database
    /// failure after a successful save rolls the vault entry back rather than
    /// leaving one nothing in the database points at.
    /// </remarks>
    public async Task<ConnectionCreationResult> CreateAsync(NewConnectionDetails details, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(details);

        // The label is worked out before creation so the activity entry carries it even when
        // creation fails.
        string label = ConnectionName.LabelFor(details.Name, details.ProviderType, details.RootPath);
        ConnectionCreationResult result = await CreateWithinThePlanAsync(details, cancellationToken);
        // An entry is recorded for every result, success or failure. A cancellation is thrown past
        // this line and leaves no entry.
        _activity?.Record(ActivityKind.ConnectionChange, result.Succeeded ? ActivityOutcome.Success : ActivityOutcome.Failure,
            result.Succeeded ? "Added a " + ConnectionFieldCatalog.DisplayNameFor(details.ProviderType) + " connection." : "Adding a " + ConnectionFieldCatalog.DisplayNameFor(details.ProviderType) + " connection failed: " + result.Message,
            connectionId: result.ConnectionId, connectionLabel: label);
        return result;
    }

    /// <summary>
    /// Holds the creation under the same lock as every other connection addition and checks the count again once the
    /// lock is held, so two creations racing for the last free slot cannot both add a connection.
    /// </summary>
    private async Task<ConnectionCreationResult> CreateWithinThePlanAsync(NewConnectionDetails details, CancellationToken cancellationToken)
    {
        if (_limits is null)
        {
            return await CreateCoreAsync(details, cancellationToken);
        }

        // The lock is held across the whole creation, vault write and row write included, so the
        // count checked next stays right until the new row exists.
        using (await _limits.HoldAsync(cancellationToken))
        {
            string? refusal;
            try
            {
                refusal = await _limits.RefusalForNewConnectionAsync(details.WorkspaceId, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller sees it as a cancel, not as a failure the
                // user is told about.
                throw;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "The plan's connection limit could not be checked");
                return ConnectionCreationResult.Failure(CreationFailureText);
            }

            if (refusal is not null)
            {
                return ConnectionCreationResult.Failure(refusal);
            }

            // This only runs while the lock is still held; moving it outside the using block would
            // bring back the race for the last free slot.
            return await CreateCoreAsync(details, cancellationToken);
        }
    }

    /// <summary>The creation itself.</summary>
    private async Task<ConnectionCreationResult> CreateCoreAsync(NewConnectionDetails details, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        Connection connection = Connection.Create(details.ProviderType, credentialReference: PendingCredentialReference, rootPath: details.RootPath);
        // The reference is built from the id the row was just given, so vault key and row cannot
        // disagree.
        connection.UpdateCredentialReference(CredentialReferenceFor(connection.Id));
        connection.Rename(details.Name);
        connection.ChangeMountAsDrive(details.MountAsDrive);

        try
        {
            // TakeValues hands the secrets straight to the vault; they are never set on the
            // connection row.
            await _credentials.SaveAsync(connection.Id, details.TakeValues(), cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (CredentialVaultUnavailableException unavailable)
        {
            _logger.LogWarning(unavailable, "A new {ProviderType} connection was not created because its credentials could not be stored", details.ProviderType);
            // The vault's own message is shown because it can tell the user how to recover, for
            // example by unlocking the vault.
            return ConnectionCreationResult.Failure(unavailable.Message);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Storing the credentials of a new {ProviderType} connection failed", details.ProviderType);
            return ConnectionCreationResult.Failure(CreationFailureText);
        }

        try
        {
            // With no workspace given, the first existing one is used. A default workspace is
            // created only when none exists yet.
            Guid workspaceId = details.WorkspaceId ?? await _connections.FindFirstWorkspaceIdAsync(cancellationToken) ?? await _connections.AddWorkspaceAsync(DefaultWorkspaceName, cancellationToken);
            await _connections.AddConnectionAsync(workspaceId, connection, cancellationToken);

            _logger.LogInformation("Added a {ProviderType} connection {ConnectionId} to workspace {WorkspaceId}", details.ProviderType, connection.Id, workspaceId);
            if (details.MountAsDrive)
            {
                _drives?.Request(connection.Id, true);
            }

            // Sharing failures are caught inside, so reaching this point means the connection
            // counts as created whatever sharing does.
            await ShareWithWorkspaceRecipientsAsync(connection.Id);
            return ConnectionCreationResult.Success(connection.Id);
        }
        catch (Exception exception)
        {
            // Cleanup runs before the cancellation is rethrown, so a cancelled row write leaves no
            // orphan vault entry either.
            await DiscardStoredCredentialsAsync(connection.Id);
            if (exception is OperationCanceledException)
            {
                throw;
            }

            _logger.LogError(exception, "Storing a new {ProviderType} connection failed after its credentials had been saved", details.ProviderType);
            return ConnectionCreationResult.Failure(CreationFailureText);
        }
    }

    /// <summary>
    /// Clears the freshly-written vault entry after the row itself could not
    /// be stored, so neither the failure message nor a later attempt has to
    /// contend with an orphan entry.
    /// </summary>
    private async Task DiscardStoredCredentialsAsync(Guid connectionId)
    {
        try
        {
            // CancellationToken.None is used because this cleanup often runs when the caller's
            // token has already been cancelled.
            await _credentials.DeleteAsync(connectionId, CancellationToken.None);
        }
        catch (Exception exception)
        {
            // Failure here is only logged, so the original error is still the one reported to the
            // user.
            _logger.LogWarning(exception, "The credentials of connection {ConnectionId} were left in the vault after the connection itself could not be stored", connectionId);
        }
    }
}
