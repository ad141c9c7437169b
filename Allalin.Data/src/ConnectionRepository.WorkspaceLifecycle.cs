using Microsoft.EntityFrameworkCore;
using Allalin.Core;

namespace Allalin.Data;

/// <summary>
/// User-initiated Workspace mutations beyond creation, split out so
/// <c>ConnectionRepository.cs</c> stays within a readable file size; these
/// are still ordinary members of the same type.
/// </summary>
public partial class ConnectionRepository
{
    /// <summary>
    /// Renames the Workspace having <paramref name="workspaceId"/> to
    /// <paramref name="name"/> - see <see cref="Workspace.Rename"/> for what
    /// counts as a name being acceptable here, and what an invalid one is
    /// rejected for. Returns <c>false</c> when no such Workspace exists.
    /// </summary>
    public virtual async Task<bool> RenameWorkspaceAsync(
        Guid workspaceId,
        string name,
        CancellationToken cancellationToken = default)
    {
        // Workspace.Rename decides whether a non-null name is acceptable. Anything it throws
        // escapes before the save.
        ArgumentNullException.ThrowIfNull(name);
        if (workspaceId == Guid.Empty)
        {
            throw new ArgumentException("Workspace id must not be empty.", nameof(workspaceId));
        }

        await using var context = _contextFactory.CreateDbContext();

        var workspace = await context.Workspaces
            .FirstOrDefaultAsync(candidate => candidate.Id == workspaceId, cancellationToken);
        if (workspace is null)
        {
            return false;
        }

        workspace.Rename(name);
        await context.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Deletes the Workspace having <paramref name="workspaceId"/>,
    /// returning the Ids of every Connection that was in it at the time so
    /// the caller can tear each of them down through its own path - this
    /// method only deletes rows, it knows nothing about provider instances.
    /// <c>null</c> means no such Workspace existed; an empty
    /// <see cref="IReadOnlyList{T}"/> means the Workspace existed but was
    /// empty to begin with.
    /// </summary>
    /// <remarks>
    /// The connection ids are read through this same context just before
    /// the Workspace row is removed.
    /// </remarks>
    public virtual async Task<IReadOnlyList<Guid>?> RemoveWorkspaceAsync(
        Guid workspaceId,
        CancellationToken cancellationToken = default)
    {
        if (workspaceId == Guid.Empty)
        {
            throw new ArgumentException("Workspace id must not be empty.", nameof(workspaceId));
        }

        await using var context = _contextFactory.CreateDbContext();

        var workspace = await context.Workspaces
            .FirstOrDefaultAsync(candidate => candidate.Id == workspaceId, cancellationToken);
        if (workspace is null)
        {
            return null;
        }

        // The ids are read before Remove, since once the row is deleted they can no longer be
        // looked up by Workspace. This read is untracked, so the Connection rows are not loaded as
        // entities, and their removal is left to the database side.
        var connectionIds = await context.Connections
            .AsNoTracking()
            .Where(connection => connection.WorkspaceId == workspaceId)
            .Select(connection => connection.Id)
            .ToListAsync(cancellationToken);

        // The Connections are not loaded into this context, so what happens to their rows depends
        // on the relationship's configured delete behaviour.
        context.Workspaces.Remove(workspace);
        await context.SaveChangesAsync(cancellationToken);

        return connectionIds;
    }
}
