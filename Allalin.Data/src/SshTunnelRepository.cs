/*
 * Reads and writes SSH tunnel definitions through a context factory. Each method creates and
 * disposes its own context, so no tracked state carries over between calls. Adding and changing a
 * tunnel first confirm that its connection row exists, and report a miss with false or null
 * instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using Allalin.Core;

namespace Allalin.Data;

public class SshTunnelRepository
{
    private readonly IDbContextFactory<AppDbContext> _contextFactory;

    public SshTunnelRepository(IDbContextFactory<AppDbContext> contextFactory)
    {
        ArgumentNullException.ThrowIfNull(contextFactory);

        _contextFactory = contextFactory;
    }

    public virtual async Task<IReadOnlyList<SshTunnel>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using var context = _contextFactory.CreateDbContext();

        // AsNoTracking fits here because the context is disposed on return. Ordering by creation
        // ticks lists the oldest tunnel first.
        return await context.SshTunnels
            .AsNoTracking()
            .OrderBy(tunnel => tunnel.CreatedAtUtcTicks)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Adds a tunnel definition, returning <see langword="false"/> when its connection has
    /// already been removed.
    /// </summary>
    public virtual async Task<bool> AddAsync(SshTunnel tunnel, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tunnel);

        await using var context = _contextFactory.CreateDbContext();

        // When no connection has the tunnel's ConnectionId, nothing is inserted and the caller
        // gets false.
        if (!await context.Connections.AnyAsync(connection => connection.Id == tunnel.ConnectionId, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        context.SshTunnels.Add(tunnel);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Applies <paramref name="change"/> to the stored tunnel and saves it, returning
    /// <see langword="null"/> when the tunnel is gone or its connection no longer exists.
    /// </summary>
    public virtual async Task<SshTunnel?> ChangeAsync(Guid tunnelId, Action<SshTunnel> change, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(change);

        await using var context = _contextFactory.CreateDbContext();

        var tunnel = await context.SshTunnels.FirstOrDefaultAsync(candidate => candidate.Id == tunnelId, cancellationToken).ConfigureAwait(false);
        if (tunnel is null)
        {
            return null;
        }

        // The change runs before the connection check, so a change that repoints ConnectionId is
        // checked against its new target. If that check fails, the context is disposed unsaved and
        // the store keeps the old row.
        change(tunnel);

        if (!await context.Connections.AnyAsync(connection => connection.Id == tunnel.ConnectionId, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return tunnel;
    }

    public virtual async Task<bool> DeleteAsync(Guid tunnelId, CancellationToken cancellationToken = default)
    {
        await using var context = _contextFactory.CreateDbContext();

        // ExecuteDeleteAsync deletes directly in the database without loading the entity, and
        // returns the affected row count. An unknown id yields 0, so the method returns false.
        var deletedCount = await context.SshTunnels
            .Where(tunnel => tunnel.Id == tunnelId)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);

        return deletedCount > 0;
    }
}
