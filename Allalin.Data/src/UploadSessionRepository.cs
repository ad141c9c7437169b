/*
 * Keeps a state string per transfer id in the UploadSessions table. Each method opens its own
 * short-lived context from the factory, so calls share no tracked entities. SaveAsync inserts or
 * replaces the state and stamps it with the injected clock, LoadAsync reads it back, and
 * ClearAsync deletes it. ListAbandonedAsync joins stale sessions to their transfer queue items and
 * keeps the ones that are no longer owed.
 */
using Microsoft.EntityFrameworkCore;

namespace Allalin.Data;

/// <summary>
/// Stores, recovers and clears each transfer's upload session state,
/// keyed by transfer id.
/// </summary>
public partial class UploadSessionRepository
{
    private readonly IDbContextFactory<AppDbContext> _contextFactory;
    private readonly TimeProvider _timeProvider;

    public UploadSessionRepository(
        IDbContextFactory<AppDbContext> contextFactory,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(contextFactory);
        _contextFactory = contextFactory;
        // Without an injected clock, timestamps come from the system clock.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public virtual async Task<string?> LoadAsync(
        Guid transferId,
        CancellationToken cancellationToken = default)
    {
        await using var context = _contextFactory.CreateDbContext();
        // Yields null when the transfer has no session row.
        return await context.UploadSessions
            .AsNoTracking()
            .Where(entry => entry.TransferId == transferId)
            .Select(entry => entry.State)
            .FirstOrDefaultAsync(cancellationToken);
    }

    public virtual async Task SaveAsync(
        Guid transferId,
        string state,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(state);

        await using var context = _contextFactory.CreateDbContext();
        // This query is tracked, so changes made by Replace are written by the SaveChangesAsync
        // below.
        var existing = await context.UploadSessions
            .FirstOrDefaultAsync(entry => entry.TransferId == transferId, cancellationToken);

        if (existing is null)
        {
            context.UploadSessions.Add(UploadSessionEntry.Create(
                transferId, state, _timeProvider.GetUtcNow()));
        }
        else
        {
            existing.Replace(state, _timeProvider.GetUtcNow());
        }

        await context.SaveChangesAsync(cancellationToken);
    }

    public virtual async Task ClearAsync(
        Guid transferId,
        CancellationToken cancellationToken = default)
    {
        await using var context = _contextFactory.CreateDbContext();
        // Deletes directly in the database without loading the row; a missing session simply
        // deletes nothing.
        await context.UploadSessions
            .Where(entry => entry.TransferId == transferId)
            .ExecuteDeleteAsync(cancellationToken);
    }

    /// <summary>Sessions untouched since <paramref name="untouchedSince"/> whose queued transfer is no longer owed.</summary>
    public virtual async Task<IReadOnlyList<AbandonedUploadSession>> ListAbandonedAsync(
        DateTimeOffset untouchedSince,
        CancellationToken cancellationToken = default)
    {
        await using var context = _contextFactory.CreateDbContext();
        // UtcTicks normalises the offset, so 10:00+02:00 and 08:00Z give the same cutoff. The
        // comparison is strict: a row updated exactly at the cutoff is not returned.
        var cutoff = untouchedSince.UtcTicks;
        var rows = await context.UploadSessions
            .AsNoTracking()
            .Where(entry => entry.UpdatedAtUtcTicks < cutoff)
            .Join(
                context.TransferQueueItems.AsNoTracking(),
                entry => entry.TransferId,
                item => item.Id,
                (entry, item) => new { entry.TransferId, entry.State, item.ConnectionId, Item = item })
            .ToListAsync(cancellationToken);

        // The owed check runs in memory on the joined rows that were loaded. Sessions with no
        // queue item were already dropped by the inner join.
        return rows
            .Where(row => !IsStillOwed(row.Item))
            .Select(row => new AbandonedUploadSession(
                row.TransferId,
                row.ConnectionId,
                row.State))
            .ToList();
    }
}
