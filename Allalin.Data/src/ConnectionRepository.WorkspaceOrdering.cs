using Microsoft.EntityFrameworkCore;
using Allalin.Core;

namespace Allalin.Data;

/// <summary>
/// Workspace-oriented reads/writes on <see cref="ConnectionRepository"/>,
/// split out purely to keep that class's file a readable size; these are
/// still ordinary members of the same type.
/// </summary>
public partial class ConnectionRepository
{
    /// <summary>
    /// Lists the user's existing Workspaces in the ordering Allalin itself
    /// presents them in (see <see cref="WorkspaceOrdering"/>).
    /// </summary>
    public virtual async Task<IReadOnlyList<WorkspaceSummary>> ListWorkspacesAsync(
        CancellationToken cancellationToken = default)
    {
        await using var context = _contextFactory.CreateDbContext();

        // Connections.Count is translated into SQL, so the per-Workspace counts are computed
        // without loading any Connection rows.
        return await WorkspaceOrdering.InDisplayOrder(context.Workspaces.AsNoTracking())
            .Select(workspace => new WorkspaceSummary(workspace.Id, workspace.Name, workspace.Connections.Count))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Lists every stored Connection paired with the Workspace it belongs
    /// to, in a stable (Workspace sort order, then Workspace name, then
    /// Workspace id, then provider type, then root path, then Connection id)
    /// order - see <see cref="ConnectionSummary"/>.
    /// </summary>
    /// <remarks>
    /// "What Workspace is this Connection in" is answered by joining on
    /// <see cref="Connection.WorkspaceId"/>. The join runs in SQL, so the
    /// ordering is a real comparison over the result set, not whatever
    /// order the provider happens to enumerate Connections in.
    /// </remarks>
    public virtual async Task<IReadOnlyList<ConnectionSummary>> ListConnectionsAsync(
        CancellationToken cancellationToken = default)
    {
        await using var context = _contextFactory.CreateDbContext();

        // This is an inner join, so a Connection whose WorkspaceId matches no stored Workspace is
        // left out of the list.
        var pairs = await context.Connections
            .AsNoTracking()
            .Join(
                context.Workspaces.AsNoTracking(),
                connection => connection.WorkspaceId,
                workspace => workspace.Id,
                (connection, workspace) => new { connection, workspace })
            .OrderBy(pair => pair.workspace.SortOrder)
            .ThenBy(pair => pair.workspace.Name)
            .ThenBy(pair => pair.workspace.Id)
            .ThenBy(pair => pair.connection.ProviderType)
            .ThenBy(pair => pair.connection.RootPath)
            .ThenBy(pair => pair.connection.Id)
            .Select(pair => new ConnectionSummary(
                pair.connection.Id,
                pair.workspace.Id,
                pair.workspace.Name,
                pair.connection.ProviderType,
                pair.connection.RootPath,
                pair.connection.LocalFolderPath,
                pair.connection.Name,
                pair.connection.MountAsDrive))
            .ToListAsync(cancellationToken);

        return pairs;
    }

    /// <summary>
    /// Persists <paramref name="orderedWorkspaceIds"/>'s position in the
    /// sidebar, one step at a time, so the next launch brings the user back
    /// to the same order.
    /// </summary>
    /// <remarks>
    /// Anything stored but missing from <paramref name="orderedWorkspaceIds"/>
    /// is kept, in its existing relative order, and appended after every
    /// Workspace that was given an explicit position: a snapshot from a
    /// moment before this Workspace existed must not make it vanish from
    /// the sidebar just because it didn't know about it. Returns <c>true</c>
    /// when anything's position actually changed, so a no-op rearrangement
    /// doesn't cost a write; unknown ids in
    /// <paramref name="orderedWorkspaceIds"/> are silently skipped rather
    /// than blowing up the whole save over one stale entry.
    /// </remarks>
    public virtual async Task<bool> ReorderWorkspacesAsync(
        IReadOnlyList<Guid> orderedWorkspaceIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(orderedWorkspaceIds);

        if (orderedWorkspaceIds.Any(id => id == Guid.Empty))
        {
            throw new ArgumentException("Workspace ids must not be empty.", nameof(orderedWorkspaceIds));
        }

        // Duplicates would hand one Workspace two positions. Only the last one assigned would
        // stick, which leaves a gap in the sequence.
        if (orderedWorkspaceIds.Distinct().Count() != orderedWorkspaceIds.Count)
        {
            throw new ArgumentException("A Workspace cannot be placed twice.", nameof(orderedWorkspaceIds));
        }

        await using var context = _contextFactory.CreateDbContext();

        // This query is tracked, because the MoveTo calls below have to be seen by
        // SaveChangesAsync. Loading in display order is what keeps the remainder in its existing
        // relative order.
        var stored = await WorkspaceOrdering.InDisplayOrder(context.Workspaces).ToListAsync(cancellationToken);
        var ordered = orderedWorkspaceIds
            .Select(id => stored.FirstOrDefault(workspace => workspace.Id == id))
            .OfType<Workspace>()
            .ToList();
        // Deferred, but only enumerated inside the loop after ordered is complete. Contains is a
        // linear scan, so the cost is the list length times the stored count.
        var remainder = stored.Where(workspace => !orderedWorkspaceIds.Contains(workspace.Id));

        // Straight assignment, one step at a time, on instances EF Core
        // itself loaded and is therefore already tracking.
        var changed = false;
        // Positions are rewritten densely from 0. For example, ids [C, A] over stored A=0, B=1,
        // C=2 give C=0, A=1, B=2.
        var sortOrder = 0;
        foreach (var workspace in ordered.Concat(remainder))
        {
            if (workspace.SortOrder != sortOrder)
            {
                workspace.MoveTo(sortOrder);
                changed = true;
            }

            sortOrder++;
        }

        if (changed)
        {
            await context.SaveChangesAsync(cancellationToken);
        }

        return changed;
    }
}
