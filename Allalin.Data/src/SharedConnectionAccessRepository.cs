/*
 * Records, lists and deletes which peer devices accessed which Connections, with each call opening
 * its own short-lived context from the factory. RecordAsync keeps at most one tracked record per
 * device and Connection, inserting or updating it. RecordAsync and RemoveDeviceAsync raise Changed
 * only after rows were actually written or deleted. ListAsync returns untracked records.
 */
using Microsoft.EntityFrameworkCore;
using Allalin.Core;

namespace Allalin.Data;
public class SharedConnectionAccessRepository
{
    readonly IDbContextFactory<AppDbContext> _contextFactory;

    public SharedConnectionAccessRepository(IDbContextFactory<AppDbContext> contextFactory)
    {
        ArgumentNullException.ThrowIfNull(contextFactory);
        _contextFactory = contextFactory;
    }

    public event EventHandler? Changed;

    public virtual async Task<bool> RecordAsync(
        SharingPeer peer,
        Guid connectionId,
        DateTimeOffset accessedAt,
        CancellationToken cancellationToken = default)
    {
        await using var context = _contextFactory.CreateDbContext();
        // Access to a Connection that isn't stored is never recorded; the call reports false
        // without writing.
        if (!await context.Connections.AsNoTracking().AnyAsync(
                connection => connection.Id == connectionId,
                cancellationToken).ConfigureAwait(false))
            return false;

        var access = await context.SharedConnectionAccesses.FirstOrDefaultAsync(
            candidate => candidate.DeviceId == peer.DeviceId &&
                candidate.ConnectionId == connectionId,
            cancellationToken).ConfigureAwait(false);
        if (access is null)
        {
            context.SharedConnectionAccesses.Add(
                SharedConnectionAccess.Create(peer, connectionId, accessedAt));
        }
        else if (!access.Record(peer, accessedAt))
        {
            // When Record reports false for an existing record, nothing is saved and Changed is
            // not raised.
            return false;
        }

        try
        {
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateException) when (access is null)
        {
            // A failed save counts as not recorded only for a new record; update failures
            // propagate to the caller.
            return false;
        }

        // The event carries no details, so listeners must reload.
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public virtual async Task<IReadOnlyList<SharedConnectionAccess>> ListAsync(
        CancellationToken cancellationToken = default)
    {
        await using var context = _contextFactory.CreateDbContext();
        return await context.SharedConnectionAccesses
            .AsNoTracking()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public virtual async Task<int> RemoveDeviceAsync(
        Guid deviceId,
        CancellationToken cancellationToken = default)
    {
        await using var context = _contextFactory.CreateDbContext();
        var removed = await context.SharedConnectionAccesses
            .Where(access => access.DeviceId == deviceId)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
        // ExecuteDeleteAsync deletes directly in the database without loading rows.
        if (removed > 0)
            Changed?.Invoke(this, EventArgs.Empty);

        return removed;
    }
}
