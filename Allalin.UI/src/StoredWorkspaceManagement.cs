/*
 * Creates, renames, reorders, lists and deletes workspaces held in a ConnectionRepository, and
 * turns each outcome into a WorkspaceChangeResult. A failure carries one of the static texts below
 * rather than anything taken from the exception. A name is checked with WorkspaceName.Validate,
 * normalized, and compared against every listed workspace before it is written. Cancellation
 * leaves each public write as an exception, while any other exception from the repository step is
 * logged and reported as a failure. Deletion keeps a fixed order: read the name, remove the row,
 * record the events, stop transfers, then clean up each removed connection.
 */
using Microsoft.Extensions.Logging;
using Allalin.Data;
using Allalin.Security;
using Allalin.UI.ViewModels;

namespace Allalin.UI;

/// <summary>
/// Stored <see cref="IWorkspaceManagement"/>. Every write is validated before it is stored, and a failure is logged
/// with its details while the words shown say only that it went wrong.
///
/// Removing a workspace removes the connections in it with it, so the drives, the cached providers and the
/// credentials of those connections are removed too, and any transfer still running on one of them is stopped first.
/// </summary>
public sealed class StoredWorkspaceManagement : IWorkspaceManagement
{
    private readonly ConnectionRepository _workspaces;
    private readonly ICredentialStore _credentials;
    private readonly ILogger<StoredWorkspaceManagement> _logger;

    /// <summary>
    /// The fields from here down are optional, and when one is null the step that uses it is
    /// skipped through ?. or an is-null check.
    /// </summary>
    private readonly IConnectionProviderCache? _providerCache;

    private readonly Drives.DriveMounts? _drives;

    private readonly RemovedConnectionTransfers? _transfers;

    private readonly ActivityLog? _activity;

    private readonly PlanLimitEnforcer? _limits;

    private readonly ApplicationLog? _applicationLog;

    /// <summary>
    /// Each of these texts is built again through Localized.Of every time the property is read, and
    /// none of them holds exception details, which go only to the logger.
    /// </summary>
    public static string CreationFailureText =>
        Localization.Localized.Of("Allalin could not create this workspace. The details are in the log.");

    public static string RenameFailureText =>
        Localization.Localized.Of("Allalin could not rename this workspace. The details are in the log.");

    public static string DeletionFailureText =>
        Localization.Localized.Of("Allalin could not delete this workspace. The details are in the log.");

    public static string ReorderFailureText =>
        Localization.Localized.Of("Allalin could not save the new order of your workspaces. The details are in the log.");

    /// <summary>
    /// Returned when the rename reports false or the removal reports null, meaning no workspace had
    /// the id.
    /// </summary>
    public static string GoneText =>
        Localization.Localized.Of("That workspace is no longer there, so there was nothing to change.");

    public StoredWorkspaceManagement(ConnectionRepository workspaces, ICredentialStore credentials, ILogger<StoredWorkspaceManagement> logger, Drives.DriveMounts? drives = null, IConnectionProviderCache? providerCache = null, RemovedConnectionTransfers? transfers = null, ActivityLog? activity = null, PlanLimitEnforcer? limits = null, ApplicationLog? applicationLog = null)
    {
        _applicationLog = applicationLog;
        _drives = drives;
        _activity = activity;
        _limits = limits;
        _transfers = transfers;
        _providerCache = providerCache;
        // Only these three are required; the optional services above are kept exactly as given,
        // null included.
        ArgumentNullException.ThrowIfNull(workspaces);
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(logger);

        _workspaces = workspaces;
        _credentials = credentials;
        _logger = logger;
    }

    // The name is read only for the words of a logged event, so a lookup that fails costs only that name.
    private async Task<string?> WorkspaceNameOfAsync(Guid workspaceId, CancellationToken cancellationToken)
    {
        try
        {
            // An id that is no longer listed also gives null, the same as a read that failed
            // below.
            var workspaces = await _workspaces.ListWorkspacesAsync(cancellationToken).ConfigureAwait(false);
            return workspaces.FirstOrDefault(workspace => workspace.Id == workspaceId)?.Name;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that the calling method stops instead of going on
            // without the name.
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "The name of workspace {WorkspaceId} could not be read", workspaceId);

            return null;
        }
    }

    /// <summary>
    /// Does nothing when no application log was given; each event is recorded at Information in the
    /// Workspaces category, with the workspace name as its target.
    /// </summary>
    private void RecordWorkspace(string eventCode, string message, string? name, string? details = null) =>
        _applicationLog?.Record(
            ApplicationLogSeverity.Information,
            ApplicationLogCategory.Workspaces,
            source: "Workspaces",
            eventCode: eventCode,
            message: message,
            target: name,
            details: details);

    /// <summary>
    /// Callers pass the normalized name, so the text quotes the name in the form it would have been
    /// stored under.
    /// </summary>
    public static string AlreadyTakenText(string name) =>
        $"There is already a workspace called \"{name}\". Give this one a different name.";

    public Task<IReadOnlyList<WorkspaceSummary>> ListAsync(CancellationToken cancellationToken = default) =>
        _workspaces.ListWorkspacesAsync(cancellationToken);

    public async Task<WorkspaceChangeResult> CreateAsync(string name, CancellationToken cancellationToken = default)
    {
        // A call that is already cancelled throws here instead of returning a failure result.
        cancellationToken.ThrowIfCancellationRequested();

        // Validate returns null for an acceptable name and otherwise the text to show, so a bad
        // name fails without touching the store.
        var problem = WorkspaceName.Validate(name);
        if (problem is not null)
        {
            return WorkspaceChangeResult.Failure(problem);
        }

        var normalized = WorkspaceName.Normalize(name);

        // The count and the insert that raises it have to be one step - without the hold, two creations can each see
        // the workspace the plan still allows and leave it over the limit.
        using var limitHold = _limits is null ? null : await _limits.HoldAsync(cancellationToken).ConfigureAwait(false);

        // The using declaration releases the limit hold whenever the method leaves, on a return or
        // on a throw.
        try
        {
            // Passing null for byAnyoneBut excludes no workspace, so any existing workspace with
            // the same name refuses the creation.
            if (await IsAlreadyTakenAsync(normalized, byAnyoneBut: null, cancellationToken).ConfigureAwait(false))
            {
                return WorkspaceChangeResult.Failure(AlreadyTakenText(normalized));
            }

            // A plan that allows no further workspace refuses the creation before it starts.
            if (_limits is not null
                && await _limits.RefusalForNewWorkspaceAsync(cancellationToken).ConfigureAwait(false) is { } refusal)
            {
                return WorkspaceChangeResult.Failure(refusal);
            }

            // The id the repository assigns is the one carried back in the Created result.
            var id = await _workspaces.AddWorkspaceAsync(normalized, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("Created workspace {WorkspaceId}", id);

            RecordWorkspace("workspace.created", $"Created the workspace \"{normalized}\"", normalized);

            return WorkspaceChangeResult.Created(id);
        }
        catch (OperationCanceledException)
        {
            // Rethrown first so that the general catch below never turns a cancellation into the
            // creation failure text.
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Creating a workspace failed");

            return WorkspaceChangeResult.Failure(CreationFailureText);
        }
    }

    public async Task<WorkspaceChangeResult> RenameAsync(Guid workspaceId, string name, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // An empty id is a caller error and throws, unlike a missing workspace, which gets
        // GoneText.
        if (workspaceId == Guid.Empty)
        {
            throw new ArgumentException("Workspace id must not be empty.", nameof(workspaceId));
        }

        var problem = WorkspaceName.Validate(name);
        if (problem is not null)
        {
            return WorkspaceChangeResult.Failure(problem);
        }

        var normalized = WorkspaceName.Normalize(name);

        // The name it had is read only for the words of the event; a lookup that fails does not stop the rename.
        var previousName = _applicationLog is null
            ? null
            : await WorkspaceNameOfAsync(workspaceId, cancellationToken).ConfigureAwait(false);

        try
        {
            // Passing the workspace's own id means that renaming it to a name only it holds is not
            // refused because of itself.
            if (await IsAlreadyTakenAsync(normalized, byAnyoneBut: workspaceId, cancellationToken).ConfigureAwait(false))
            {
                return WorkspaceChangeResult.Failure(AlreadyTakenText(normalized));
            }

            if (!await _workspaces.RenameWorkspaceAsync(workspaceId, normalized, cancellationToken).ConfigureAwait(false))
            {
                return WorkspaceChangeResult.Failure(GoneText);
            }

            _logger.LogInformation("Renamed workspace {WorkspaceId}", workspaceId);

            // When the old name could not be read, or there is no application log, the neutral
            // wording without the previous name is used.
            RecordWorkspace(
                "workspace.renamed",
                previousName is null
                    ? $"Renamed a workspace to \"{normalized}\""
                    : $"Renamed the workspace \"{previousName}\" to \"{normalized}\"",
                normalized);

            return WorkspaceChangeResult.Success();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Renaming workspace {WorkspaceId} failed", workspaceId);

            return WorkspaceChangeResult.Failure(RenameFailureText);
        }
    }

    public async Task<WorkspaceChangeResult> ReorderAsync(IReadOnlyList<Guid> orderedWorkspaceIds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(orderedWorkspaceIds);
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // When moved is false the order was already the same; that changes only the log
            // wording, and the result is still a success.
            var moved = await _workspaces.ReorderWorkspacesAsync(orderedWorkspaceIds, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("Reordered {WorkspaceCount} workspaces{Outcome}", orderedWorkspaceIds.Count, moved ? string.Empty : ", which were already in that order");

            return WorkspaceChangeResult.Success();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Reordering the workspaces failed");

            return WorkspaceChangeResult.Failure(ReorderFailureText);
        }
    }

    public async Task<WorkspaceChangeResult> DeleteAsync(Guid workspaceId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (workspaceId == Guid.Empty)
        {
            throw new ArgumentException("Workspace id must not be empty.", nameof(workspaceId));
        }

        // Read before the delete takes it - after the delete there is no row here, so no word for the event.
        var previousName = _activity is null && _applicationLog is null
            ? null
            : await WorkspaceNameOfAsync(workspaceId, cancellationToken).ConfigureAwait(false);

        // Declared outside the try so that the steps after the catch can use the removed ids.
        IReadOnlyList<Guid> removed;

        try
        {
            // Returns the ids of the connections removed along with the workspace; an empty list
            // means it held none.
            removed = await _workspaces.RemoveWorkspaceAsync(workspaceId, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Deleting workspace {WorkspaceId} failed", workspaceId);

            // The subject can be null when the name lookup failed or the workspace was not listed.
            _activity?.Record(ActivityKind.ConnectionChange, ActivityOutcome.Failure, "Deleting a workspace failed; the details are in the log.", subject: previousName);

            return WorkspaceChangeResult.Failure(DeletionFailureText);
        }

        // A null result, as opposed to an empty list, means no workspace had this id, so nothing
        // else was removed.
        if (removed is null)
        {
            return WorkspaceChangeResult.Failure(GoneText);
        }

        // The wording follows the count: 0 gives the no-connections text, 1 the singular one, and
        // 3 gives "the 3 connections in it".
        _activity?.Record(ActivityKind.ConnectionChange, ActivityOutcome.Success,
            removed.Count == 0 ? "Deleted a workspace that held no connections." : removed.Count == 1 ? "Deleted a workspace and the 1 connection in it." : $"Deleted a workspace and the {removed.Count} connections in it.",
            subject: previousName);

        // The details always use a count, so a workspace that held no connections gives "0
        // connections removed with it".
        RecordWorkspace(
            "workspace.deleted",
            previousName is null ? "Deleted a workspace" : $"Deleted the workspace \"{previousName}\"",
            previousName,
            removed.Count == 1 ? "1 connection removed with it" : $"{removed.Count} connections removed with it");

        // The transfers of the removed connections are stopped before their credentials go.
        if (_transfers is not null && removed.Count > 0)
        {
            await _transfers.StopAsync(removed).ConfigureAwait(false);
        }

        // A credential failure is absorbed inside ForgetCredentialsOfAsync, so the loop still
        // reaches every remaining connection.
        foreach (var connectionId in removed)
        {
            _drives?.Request(connectionId, remount: false);

            _providerCache?.Forget(connectionId);

            await ForgetCredentialsOfAsync(connectionId).ConfigureAwait(false);
        }

        _logger.LogInformation(
            "Deleted workspace {WorkspaceId} and the {ConnectionCount} connections it held",
            workspaceId,
            removed.Count);

        return WorkspaceChangeResult.Success();
    }

    private async Task<bool> IsAlreadyTakenAsync(string name, Guid? byAnyoneBut, CancellationToken cancellationToken)
    {
        // Each check lists every workspace again, and WorkspaceName.AreTheSameName decides what
        // counts as the same name.
        var workspaces = await _workspaces.ListWorkspacesAsync(cancellationToken).ConfigureAwait(false);

        return workspaces.Any(workspace =>
            workspace.Id != byAnyoneBut
            && WorkspaceName.AreTheSameName(workspace.Name, name));
    }

    // The connection is already gone with its workspace, so a credential that cannot be deleted is logged and left
    // behind rather than failing the deletion.
    private async Task ForgetCredentialsOfAsync(Guid connectionId)
    {
        try
        {
            // CancellationToken.None is passed because the workspace is already removed, and a
            // cancelled caller should not stop the cleanup halfway.
            var deleted = await _credentials.DeleteAsync(connectionId, CancellationToken.None).ConfigureAwait(false);

            _logger.LogDebug(
                "Connection {ConnectionId} went with its workspace; its credential entry {Outcome}",
                connectionId,
                deleted ? "was deleted from the vault" : "was already gone from the vault");
        }
        catch (Exception exception)
        {
            // Any exception is caught here, so one entry that cannot be deleted leaves only a
            // warning and never a failed deletion.
            _logger.LogWarning(
                exception,
                "Connection {ConnectionId} went with its workspace but its credentials could not be deleted, so an entry no connection points at was left in the vault",
                connectionId);
        }
    }
}
