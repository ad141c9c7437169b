using Allalin.Data;
using Allalin.Security;
using Allalin.UI.Drives;
using Allalin.UI.ViewModels;

namespace Allalin.UI;

/// <summary>
/// Brings the connections of a checked file into Allalin, each through the same creation as the Add-connection
/// wizard, so the plan's limits and the vault apply to them as to any other. A workspace the file names that is not
/// here yet is created the way the Workspaces dialog creates one.
/// </summary>
public sealed class ConnectionImporter
{
    private readonly ConnectionRepository _connections;
    private readonly ICredentialStore _credentials;
    private readonly IConnectionCreation _creation;
    private readonly IWorkspaceManagement _workspaces;

    public ConnectionImporter(ConnectionRepository connections, ICredentialStore credentials, IConnectionCreation creation, IWorkspaceManagement workspaces)
    {
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(creation);
        ArgumentNullException.ThrowIfNull(workspaces);
        _connections = connections;
        _credentials = credentials;
        _creation = creation;
        _workspaces = workspaces;
    }

    /// <summary>
    /// Adds the plan's connections in the file's order. A connection the plan or the workspace refuses is passed over
    /// with why; a cancellation stops before the next one and says so in the result.
    /// </summary>
    public async Task<ConnectionImportResult> ImportAsync(ConnectionImportPlan plan, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var skipped = new List<ConnectionImportSkip>(plan.Skipped);
        var skippedPositions = plan.Skipped.Select(skip => skip.Position).ToHashSet();
        var positions = Enumerable.Range(1, plan.EntryCount).Where(position => !skippedPositions.Contains(position)).ToArray();
        int imported = 0, duplicates = 0;
        var cancelled = false;

        try
        {
            var workspaces = (await _workspaces.ListAsync(cancellationToken).ConfigureAwait(false)).ToList();
            var existing = await _connections.ListConnectionsAsync(cancellationToken).ConfigureAwait(false);

            for (var index = 0; index < plan.Connections.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var connection = plan.Connections[index];

                var workspaceId = workspaces.FirstOrDefault(workspace => WorkspaceName.AreTheSameName(workspace.Name, connection.Workspace))?.Id;
                if (workspaceId is null)
                {
                    var created = await _workspaces.CreateAsync(connection.Workspace, cancellationToken).ConfigureAwait(false);
                    if (!created.Succeeded || created.WorkspaceId is not { } newWorkspace)
                    {
                        skipped.Add(new ConnectionImportSkip(positions[index], created.Message!));
                        continue;
                    }

                    workspaceId = newWorkspace;
                    workspaces.Add(new WorkspaceSummary(newWorkspace, connection.Workspace, 0));
                }

                if (await IsAlreadyHereAsync(existing, workspaceId.Value, connection, cancellationToken).ConfigureAwait(false))
                {
                    duplicates++;
                    continue;
                }

                var details = NewConnectionDetails.Create(connection.Provider, connection.RootPath, connection.Settings, workspaceId,
                    connection.Name, DriveMounts.Supports(connection.Provider) && connection.MountAsDrive);
                var result = await _creation.CreateAsync(details, cancellationToken).ConfigureAwait(false);
                if (result.Succeeded)
                {
                    imported++;
                }
                else
                {
                    skipped.Add(new ConnectionImportSkip(positions[index], result.Message!));
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            cancelled = true;
        }

        return new ConnectionImportResult(imported, duplicates, skipped.OrderBy(skip => skip.Position).ToList(), plan.IgnoredSettingCount, cancelled);
    }

    /// <summary>Whether the workspace already holds this connection: same kind, root, name and settings.</summary>
    private async Task<bool> IsAlreadyHereAsync(IReadOnlyList<ConnectionSummary> existing, Guid workspaceId, ExportedConnection connection, CancellationToken cancellationToken)
    {
        foreach (var candidate in existing.Where(candidate => candidate.WorkspaceId == workspaceId
                     && candidate.ProviderType == connection.Provider
                     && string.Equals(candidate.RootPath, connection.RootPath, StringComparison.Ordinal)
                     && string.Equals(candidate.Name ?? string.Empty, connection.Name ?? string.Empty, StringComparison.Ordinal)))
        {
            var stored = await _credentials.GetAsync(candidate.Id, cancellationToken).ConfigureAwait(false);
            if (stored is not null && connection.Settings.All(setting =>
                    stored.TryGetValue(setting.Key, out var value) && string.Equals(value, setting.Value, StringComparison.Ordinal)))
            {
                return true;
            }
        }

        return false;
    }
}
