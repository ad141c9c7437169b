using Microsoft.EntityFrameworkCore;
using Allalin.Core;

namespace Allalin.Data;

/// <summary>
/// Persists Allalin's Workspaces and Connections so they survive a restart,
/// reading and writing through the same <see cref="AppDbContext"/> the rest
/// of the database uses.
/// </summary>
public partial class ConnectionRepository
{
    /// <summary>
    /// Each method creates and disposes its own context, so no change tracking or cached entity
    /// ever carries over from one call to the next.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _contextFactory;

    public ConnectionRepository(IDbContextFactory<AppDbContext> contextFactory)
    {
        ArgumentNullException.ThrowIfNull(contextFactory);
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Returns the <see cref="Workspace.Id"/> of the first Workspace in the
    /// ordering Allalin presents them in (see <see cref="WorkspaceOrdering"/>),
    /// or <c>null</c> when the user has none to return.
    /// </summary>
    /// <remarks>
    /// Which Workspace is "first" is a presentation concern, not a fact about
    /// the Workspace itself, so the query repeats that ordering rather than
    /// leaving it to whatever order <see cref="AppDbContext.Workspaces"/>
    /// happens to enumerate in.
    /// </remarks>
    public virtual async Task<Guid?> FindFirstWorkspaceIdAsync(CancellationToken cancellationToken = default)
    {
        // Created per call and disposed on return, which means every entity handed back from this
        // method is detached.
        await using var context = _contextFactory.CreateDbContext();

        var ids = await WorkspaceOrdering.InDisplayOrder(context.Workspaces.AsNoTracking())
            .Select(workspace => workspace.Id)
            .Take(1)
            .ToListAsync(cancellationToken);

        // Take(1) yields a list of zero or one entries, and an empty list means there are no
        // Workspaces, which is reported as null instead of an exception.
        return ids.Count == 0 ? null : ids[0];
    }

    /// <summary>
    /// Creates a new Workspace named <paramref name="name"/> and returns its
    /// <see cref="Workspace.Id"/>, so the caller can use it without needing
    /// to query for it back.
    /// </summary>
    public virtual async Task<Guid> AddWorkspaceAsync(string name, CancellationToken cancellationToken = default)
    {
        var workspace = Workspace.Create(name);

        await using var context = _contextFactory.CreateDbContext();

        // The sidebar's own order is stored, not derived (see
        // Workspace.SortOrder), so a new Workspace has to be given its
        // position at the point of being created. One step past the largest
        // already in use keeps it distinct from every existing Workspace.
        var nextSortOrder = await context.Workspaces
            .Select(existing => (int?)existing.SortOrder)
            .MaxAsync(cancellationToken);

        // The casted MaxAsync returns null on an empty table, so the first Workspace gets 0. With
        // existing orders 0, 1 and 4, the new Workspace gets 5. Gaps are never filled, and two
        // concurrent adds can both read the same maximum.
        workspace.MoveTo(nextSortOrder is null ? 0 : nextSortOrder.Value + 1);

        context.Workspaces.Add(workspace);

        // Inserts the Workspace with the position it was given just above, so the position is
        // never stored separately from the row.
        await context.SaveChangesAsync(cancellationToken);

        return workspace.Id;
    }

    /// <summary>
    /// Files <paramref name="connection"/> in Allalin's local database under
    /// the Workspace identified by <paramref name="workspaceId"/>, so the
    /// Connection survives a restart.
    /// </summary>
    /// <remarks>
    /// The <see cref="Workspace"/> is loaded with its Connections via
    /// <see cref="EntityFrameworkQueryableExtensions.Include{T, TProperty}(IQueryable{T}, System.Linq.Expressions.Expression{Func{T, TProperty}})"/>,
    /// so EF Core hands back a change-tracked instance and the Connection
    /// added to it is saved along with it.
    /// </remarks>
    public virtual async Task AddConnectionAsync(
        Guid workspaceId,
        Connection connection,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // An empty id is rejected before a context is opened, so it never reaches the database as
        // a lookup that could only miss.
        if (workspaceId == Guid.Empty)
        {
            throw new ArgumentException("Workspace id must not be empty.", nameof(workspaceId));
        }

        await using var context = _contextFactory.CreateDbContext();

        // Without Include the Connections collection would be empty here, and
        // Workspace.AddConnection would run against a partial view of the Workspace's existing
        // Connections.
        var workspace = await context.Workspaces
            .Include(candidate => candidate.Connections)
            .FirstOrDefaultAsync(candidate => candidate.Id == workspaceId, cancellationToken);

        // Unlike the update methods, a missing Workspace throws here instead of returning null,
        // because the Connection would otherwise be silently dropped.
        if (workspace is null)
        {
            throw new InvalidOperationException($"Workspace {workspaceId} does not exist, so a Connection cannot be added to it.");
        }

        workspace.AddConnection(connection);

        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the stored Connection having <paramref name="connectionId"/>,
    /// or <c>null</c> when no such Connection exists.
    /// </summary>
    public virtual async Task<Connection?> FindConnectionAsync(
        Guid connectionId,
        CancellationToken cancellationToken = default)
    {
        // Rejected before the query, so an empty id is a caller error and is never reported back
        // as "not found".
        if (connectionId == Guid.Empty)
        {
            throw new ArgumentException("Connection id must not be empty.", nameof(connectionId));
        }

        await using var context = _contextFactory.CreateDbContext();

        // AsNoTracking is used because the result leaves this method detached anyway, and nothing
        // on it is saved here.
        return await context.Connections
            .AsNoTracking()
            .FirstOrDefaultAsync(candidate => candidate.Id == connectionId, cancellationToken);
    }

    /// <summary>
    /// Persists <paramref name="rootPath"/> as the stored root of the
    /// Connection having <paramref name="connectionId"/>, so a root picked
    /// after sign-in survives a restart - see <see cref="Connection.ChangeRootPath"/>.
    /// Returns the updated Connection, or <c>null</c> when no such
    /// Connection exists.
    /// </summary>
    public virtual async Task<Connection?> UpdateRootPathAsync(
        Guid connectionId,
        string rootPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rootPath);
        if (connectionId == Guid.Empty)
        {
            throw new ArgumentException("Connection id must not be empty.", nameof(connectionId));
        }

        await using var context = _contextFactory.CreateDbContext();

        // The query is tracked, so the change made by ChangeRootPath is picked up by
        // SaveChangesAsync without any explicit Update call.
        var connection = await context.Connections
            .FirstOrDefaultAsync(candidate => candidate.Id == connectionId, cancellationToken);

        if (connection is null)
        {
            // A missing Connection is reported as null and nothing is written.
            return null;
        }

        // Any validation inside ChangeRootPath throws before the save, which leaves the stored row
        // unchanged.
        connection.ChangeRootPath(rootPath);

        await context.SaveChangesAsync(cancellationToken);

        // The returned instance is detached once the context is disposed, so later edits to it are
        // not persisted.
        return connection;
    }

    /// <summary>
    /// Persists the rename half of a Connection's edit - see
    /// <see cref="Connection.Rename"/> - alongside the root change, as one
    /// save, so either every field below lands together, or none of them do.
    /// Returns the updated Connection, or <c>null</c> when no such
    /// Connection exists.
    /// </summary>
    /// <remarks>
    /// Mirrors <see cref="UpdateRootPathAsync"/>'s shape deliberately - see
    /// that method.
    /// </remarks>
    public virtual async Task<Connection?> UpdateDetailsAsync(
        Guid connectionId,
        string rootPath,
        string name,
        CancellationToken cancellationToken = default,
        bool? mountAsDrive = null,
        IEnumerable<string>? tags = null)
    {
        // Only rootPath is null-checked here. Whatever rule applies to name is the one
        // Connection.Rename applies.
        ArgumentNullException.ThrowIfNull(rootPath);
        if (connectionId == Guid.Empty)
        {
            throw new ArgumentException("Connection id must not be empty.", nameof(connectionId));
        }

        await using var context = _contextFactory.CreateDbContext();

        var connection = await context.Connections
            .FirstOrDefaultAsync(candidate => candidate.Id == connectionId, cancellationToken);

        if (connection is null)
        {
            return null;
        }

        connection.ChangeRootPath(rootPath);
        // The root path is set before the name, and both are set before the optional fields. If
        // any of them throws, SaveChangesAsync is never reached and nothing is written.
        connection.Rename(name);

        // Mount-as-drive and tags are optional: a null argument leaves the
        // stored value untouched.
        if (mountAsDrive is { } asDrive)
        {
            connection.ChangeMountAsDrive(asDrive);
        }

        if (tags is not null)
        {
            connection.ChangeTags(tags);
        }

        // One SaveChanges, matching UpdateRootPathAsync's own shape: every
        // field is already change-tracked by this same context, so the
        // single save below commits the whole edit as a unit.
        await context.SaveChangesAsync(cancellationToken);

        return connection;
    }

    /// <summary>
    /// Persists the LocalFolder half of a Connection's edit - see
    /// <see cref="Connection.ChangeLocalFolder"/> - as its own save rather
    /// than riding along with <see cref="UpdateDetailsAsync"/>.
    /// </summary>
    /// <remarks>
    /// Kept otherwise deliberately parallel to <see cref="UpdateDetailsAsync"/>.
    /// </remarks>
    public virtual async Task<Connection?> UpdateLocalFolderAsync(
        Guid connectionId,
        string localFolderPath,
        CancellationToken cancellationToken = default)
    {
        if (connectionId == Guid.Empty)
        {
            throw new ArgumentException("Connection id must not be empty.", nameof(connectionId));
        }

        await using var context = _contextFactory.CreateDbContext();

        var connection = await context.Connections
            .FirstOrDefaultAsync(candidate => candidate.Id == connectionId, cancellationToken);

        if (connection is null)
        {
            return null;
        }

        connection.ChangeLocalFolder(localFolderPath);

        await context.SaveChangesAsync(cancellationToken);

        return connection;
    }

    /// <summary>
    /// Persists the sync-filter configuration - see
    /// <see cref="Connection.ChangeSyncFilters"/> - as its own save. Whether
    /// LocalFolder is set is not checked here.
    /// </summary>
    public virtual async Task<Connection?> UpdateSyncFiltersAsync(
        Guid connectionId,
        SyncFilterSettings settings,
        CancellationToken cancellationToken = default)
    {
        if (connectionId == Guid.Empty)
        {
            throw new ArgumentException("Connection id must not be empty.", nameof(connectionId));
        }

        // The settings are checked after the id, so an empty id is reported first when both
        // arguments are bad.
        ArgumentNullException.ThrowIfNull(settings);

        await using var context = _contextFactory.CreateDbContext();

        var connection = await context.Connections
            .FirstOrDefaultAsync(candidate => candidate.Id == connectionId, cancellationToken);

        if (connection is null)
        {
            return null;
        }

        connection.ChangeSyncFilters(settings);

        await context.SaveChangesAsync(cancellationToken);

        return connection;
    }

    /// <summary>
    /// Returns every Connection, across every Workspace, that has opted into
    /// MountAsDrive (see <see cref="Connection.MountAsDrive"/>), in a stable
    /// (ordered-by-id) order.
    /// </summary>
    /// <remarks>
    /// Unlike <see cref="ListConnectionsAsync"/>, there is no per-Workspace
    /// step: this is a single flat query over the whole table, since it
    /// cares about the Connection's own setting and nothing about which
    /// Workspace happens to contain it.
    /// </remarks>
    public virtual async Task<IReadOnlyList<MountableConnection>> ListMountedConnectionsAsync(
        CancellationToken cancellationToken = default)
    {
        await using var context = _contextFactory.CreateDbContext();

        return await context.Connections
            .AsNoTracking()
            .Where(candidate => candidate.MountAsDrive)
            .OrderBy(candidate => candidate.Id)
            .Select(candidate => new MountableConnection(
                candidate.Id,
                candidate.ProviderType,
                candidate.RootPath,
                candidate.Name))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Returns every Connection, across every Workspace, that has a
    /// LocalFolder set - see <see cref="SyncableConnection"/> - ordered by
    /// root path, then id.
    /// </summary>
    /// <remarks>
    /// Filters on NULL LocalFolder in the query itself rather than mapping
    /// every Connection first and discarding these row-by-row in memory -
    /// there is no point materializing a single Connection that can never
    /// be a sync candidate.
    /// </remarks>
    public virtual async Task<IReadOnlyList<SyncableConnection>> ListSyncableConnectionsAsync(
        CancellationToken cancellationToken = default)
    {
        await using var context = _contextFactory.CreateDbContext();

        return await context.Connections
            .AsNoTracking()
            .Where(candidate => candidate.LocalFolderPath != null)
            .OrderBy(candidate => candidate.RootPath)
            .ThenBy(candidate => candidate.Id)
            .Select(candidate => new SyncableConnection(
                candidate.Id,
                candidate.WorkspaceId,
                candidate.ProviderType,
                candidate.RootPath,
                candidate.LocalFolderPath))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Removes the Connection having <paramref name="connectionId"/>, via
    /// its Workspace's own <see cref="Workspace.RemoveConnection"/> rather
    /// than a direct delete on the table. Returns <c>false</c> when no such
    /// Connection exists.
    /// </summary>
    /// <remarks>
    /// Like <see cref="AddConnectionAsync"/>, this loads the Workspace with
    /// its Connections rather than deleting the row directly, so EF Core
    /// hands back a change-tracked instance whose collection holds the
    /// entry being removed.
    /// </remarks>
    public virtual async Task<bool> RemoveConnectionAsync(
        Guid connectionId,
        CancellationToken cancellationToken = default)
    {
        if (connectionId == Guid.Empty)
        {
            throw new ArgumentException("Connection id must not be empty.", nameof(connectionId));
        }

        await using var context = _contextFactory.CreateDbContext();

        // This read is untracked and only supplies WorkspaceId. The instance actually removed
        // comes from the Workspace loaded below, so the same row is never tracked twice.
        var connection = await context.Connections
            .AsNoTracking()
            .FirstOrDefaultAsync(candidate => candidate.Id == connectionId, cancellationToken);

        if (connection is null)
        {
            return false;
        }

        var workspace = await context.Workspaces
            .Include(candidate => candidate.Connections)
            .FirstOrDefaultAsync(candidate => candidate.Id == connection.WorkspaceId, cancellationToken);

        // Returns false, with no write, if the Workspace has vanished between the two queries, or
        // if RemoveConnection does not find the id in its collection.
        if (workspace is null || !workspace.RemoveConnection(connectionId))
        {
            return false;
        }

        await context.SaveChangesAsync(cancellationToken);

        return true;
    }
}
