using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Allalin.Core;

namespace Allalin.Data;

/// <summary>
/// The transfer queue's persistence: files queued Transfers, reads them back, and moves them through their states.
///
/// Every write is a <b>read-then-save</b>: load the row, apply the state transition on the entity (so an
/// illegal move throws <see cref="InvalidOperationException"/> and nothing is written), save.
///
/// <para>
/// <b>The store finds a row by its own key.</b> <see cref="FindAsync"/> and every update below take the row's
/// own id.
/// </para>
///
/// <para>
/// Each call opens its own context from the factory. Reads run without tracking; mutations go through
/// the normal tracked pipeline.
/// </para>
/// </summary>
public class TransferQueueRepository
{
    private readonly IDbContextFactory<AppDbContext> _contextFactory;

    /// <summary>
    /// The largest batch a prune deletes at once.
    /// </summary>
    public const int PruneBatchSize = 500;

    public TransferQueueRepository(IDbContextFactory<AppDbContext> contextFactory)
    {
        // A null factory fails here, at construction, rather than on the first call.
        ArgumentNullException.ThrowIfNull(contextFactory);
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Inserts one queue row. The caller owns <see cref="TransferQueueItem.Id"/>.
    /// </summary>
    public virtual async Task AddAsync(TransferQueueItem item, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);

        // Each call creates and disposes its own context, so no tracked entity is shared between
        // calls.
        await using var context = _contextFactory.CreateDbContext();
        context.TransferQueueItems.Add(item);
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Moves the queued row to <paramref name="state"/> and saves, returning the row as saved, or <c>null</c>
    /// when <paramref name="id"/> names no queued Transfer.
    ///
    /// <para>
    /// <see cref="TransferState.Queued"/> is rejected because no row is ever written back to it: an interrupted
    /// Transfer is put back through <see cref="RequeueInterruptedAsync(TimeProvider?, CancellationToken)"/> and a
    /// failed one through <see cref="RequeueFailedAsync"/> and <see cref="RequeueDueRetriesAsync"/>.
    /// The entity throws <see cref="InvalidOperationException"/> for a move it does not allow.
    /// </para>
    /// </summary>
    public virtual async Task<TransferQueueItem?> UpdateStateAsync(
        Guid id,
        TransferState state,
        TimeProvider? timeProvider = null,
        CancellationToken cancellationToken = default,
        ErrorReason? reason = null,
        string? errorMessage = null)
    {
        RequireTransferId(id);
        RequireTransitionTarget(state);

        await using var context = _contextFactory.CreateDbContext();
        // The row is loaded with tracking so that the changes TransitionTo makes are picked up by
        // the save.
        var item = await context.TransferQueueItems.FirstOrDefaultAsync(
                       queued => queued.Id == id,
                       cancellationToken);
        if (item is null)
        {
            return null;
        }

        // TransitionTo throws for a move the entity forbids, before SaveChangesAsync, so an
        // illegal move writes nothing.
        TransitionTo(item, state, timeProvider);
        await context.SaveChangesAsync(cancellationToken);

        return item;
    }

    /// <summary>
    /// Ends the queued row in a finished state, records the Transfer's <see cref="TransferOutcome"/> beside it,
    /// and saves once, returning the row as saved, or <c>null</c> when <paramref name="id"/> names no queued
    /// Transfer.
    /// </summary>
    /// <remarks>
    /// When <paramref name="state"/> is <see cref="TransferState.Failed"/>, the attempts spent are recorded first
    /// (when higher than the row's count) and the failure carries <paramref name="retryAt"/>,
    /// <paramref name="reason"/> and <paramref name="errorMessage"/>; every other state goes through the same
    /// transition <see cref="UpdateStateAsync"/> makes.
    /// </remarks>
    public virtual Task<TransferQueueItem?> MarkFinishedAsync(
        Guid id,
        TransferState state,
        TransferOutcome outcome,
        int attemptsSpent = 0,
        DateTimeOffset? retryAt = null,
        TimeProvider? timeProvider = null,
        CancellationToken cancellationToken = default,
        ErrorReason? reason = null,
        string? errorMessage = null)
    {
        RequireTransferId(id);
        RequireTransitionTarget(state);
        ArgumentNullException.ThrowIfNull(outcome);
        ArgumentOutOfRangeException.ThrowIfNegative(attemptsSpent);

        // State, attempts and outcome all change on one tracked entity and are written by a single
        // save.
        return ChangeAsync(id, item =>
        {
            if (state == TransferState.Failed)
            {
                // The attempt count only ever goes up here: a lower or equal attemptsSpent leaves
                // the recorded count as it is.
                if (attemptsSpent > item.AttemptCount)
                {
                    item.RecordAttemptsSpent(attemptsSpent);
                }

                // Failed goes straight to MarkFailed here rather than through TransitionTo,
                // because only this path carries retryAt, reason and errorMessage.
                item.MarkFailed(timeProvider, retryAt, reason, errorMessage);
            }
            else
            {
                TransitionTo(item, state, timeProvider);
            }

            // The outcome is recorded after the transition. If the transition throws, neither the
            // state nor the outcome is saved.
            item.RecordOutcome(outcome);
        }, cancellationToken);
    }

    /// <summary>
    /// Loads the queued row, or <c>null</c> when <paramref name="id"/> names none.
    /// </summary>
    public virtual async Task<TransferQueueItem?> FindAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        RequireTransferId(id);

        await using var context = _contextFactory.CreateDbContext();
        // No tracking: the row that comes back is detached, and editing it writes nothing.
        return await context.TransferQueueItems.AsNoTracking()
                            .FirstOrDefaultAsync(queued => queued.Id == id, cancellationToken);
    }

    /// <summary>
    /// Rows in a finished state: Completed, Failed, Cancelled, Conflicted or Resolved.
    /// </summary>
    private static IQueryable<TransferQueueItem> FinishedRows(AppDbContext context)
    {
        // These five states are the finished set. Queued and Active rows never appear in history.
        return context.TransferQueueItems.AsNoTracking()
                      .Where(queued => queued.State == TransferState.Completed ||
                                       queued.State == TransferState.Failed ||
                                       queued.State == TransferState.Cancelled ||
                                       queued.State == TransferState.Conflicted ||
                                       queued.State == TransferState.Resolved);
    }

    /// <summary>
    /// At most <paramref name="maximum"/> finished, not dismissed rows, taken by descending id and handed back
    /// oldest first.
    /// </summary>
    public virtual async Task<IReadOnlyList<TransferQueueItem>> ListHistoryAsync(
        int maximum,
        CancellationToken cancellationToken = default)
    {
        // A maximum of zero or less throws instead of returning an empty list.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximum);

        await using var context = _contextFactory.CreateDbContext();
        // The query takes the newest maximum ids. The list is then sorted again in memory, so the
        // caller gets them in CreatedAt order with Id breaking ties.
        var queued = await FinishedRows(context).Where(queued => queued.DismissedAt == null)
                               .OrderByDescending(queued => queued.Id)
                               .Take(maximum)
                               .ToListAsync(cancellationToken);

        return queued.OrderBy(queued => queued.CreatedAt).ThenBy(queued => queued.Id).ToList();
    }

    /// <summary>
    /// Dismisses the finished, not yet dismissed rows behind <paramref name="ids"/> in one save and reports how
    /// many it dismissed. An id that names no row dismisses nothing rather than failing.
    /// </summary>
    public virtual async Task<int> DismissAsync(
        IReadOnlyCollection<Guid> ids,
        TimeProvider? timeProvider = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(ids);

        // Empty ids are dropped and duplicates removed, so a repeated id cannot be counted twice.
        var wanted = ids.Where(id => id != Guid.Empty).Distinct().ToList();
        if (wanted.Count == 0)
        {
            return 0;
        }

        await using var context = _contextFactory.CreateDbContext();
        // Only rows not yet dismissed are loaded, so dismissing the same id again returns 0.
        var requested = await context.TransferQueueItems
                                     .Where(queued => wanted.Contains(queued.Id) && queued.DismissedAt == null)
                                     .ToListAsync(cancellationToken);

        var dismissed = 0;
        // Rows that are still queued or active are loaded but left alone and not counted.
        foreach (var row in requested.Where(row => row.IsFinished))
        {
            row.Dismiss(timeProvider);
            dismissed++;
        }

        // When nothing was dismissed, no save is issued.
        if (dismissed > 0)
        {
            await context.SaveChangesAsync(cancellationToken);
        }

        return dismissed;
    }

    /// <summary>
    /// Dismisses one row and saves, returning the row as saved, or <c>null</c> when <paramref name="id"/> names none.
    /// </summary>
    public virtual Task<TransferQueueItem?> DismissAsync(
        Guid id,
        TimeProvider? timeProvider = null,
        CancellationToken cancellationToken = default)
    {
        RequireTransferId(id);

        return ChangeAsync(id, item => item.Dismiss(timeProvider), cancellationToken);
    }

    /// <summary>
    /// Every <see cref="TransferState.Active"/> row is put back on the queue: a row left running when the process
    /// stopped. Returns the requeued rows oldest first.
    /// </summary>
    public virtual async Task<IReadOnlyList<TransferQueueItem>> RequeueInterruptedAsync(
        TimeProvider? timeProvider = null,
        CancellationToken cancellationToken = default)
    {
        await using var context = _contextFactory.CreateDbContext();
        var interrupted = await context.TransferQueueItems
                                       .Where(queued => queued.State == TransferState.Active)
                                       .ToListAsync(cancellationToken);

        // When no row was left Active, nothing is saved.
        if (interrupted.Count == 0)
        {
            return [];
        }

        // Each row moves back to Queued on the tracked entity, and all of them are written by one
        // save.
        foreach (var item in interrupted)
        {
            item.Requeue(timeProvider);
        }

        await context.SaveChangesAsync(cancellationToken);

        // Sorting happens after the save, so the list holds the entities as they were written.
        return interrupted.OrderBy(queued => queued.CreatedAt).ThenBy(queued => queued.Id).ToList();
    }

    /// <summary>
    /// Like <see cref="RequeueInterruptedAsync(TimeProvider?, CancellationToken)"/>, but restricted to the rows
    /// named in <paramref name="only"/>. Rows not in the set are left exactly as found.
    /// </summary>
    public virtual async Task<IReadOnlyList<TransferQueueItem>> RequeueInterruptedAsync(
        IReadOnlyCollection<Guid> only,
        TimeProvider? timeProvider = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(only);

        // Empty ids are dropped and duplicates removed. An empty set returns an empty list without
        // touching the store.
        var ids = only.Where(id => id != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0)
        {
            return [];
        }

        await using var context = _contextFactory.CreateDbContext();
        var interrupted = await context.TransferQueueItems
                                       .Where(queued => queued.State == TransferState.Active && ids.Contains(queued.Id))
                                       .ToListAsync(cancellationToken);

        if (interrupted.Count == 0)
        {
            return [];
        }

        foreach (var item in interrupted)
        {
            item.Requeue(timeProvider);
        }

        await context.SaveChangesAsync(cancellationToken);

        return interrupted.OrderBy(queued => queued.CreatedAt).ThenBy(queued => queued.Id).ToList();
    }

    /// <summary>
    /// Non-terminal rows: <see cref="TransferState.Queued"/> and <see cref="TransferState.Active"/>, oldest first.
    /// </summary>
    public virtual async Task<IReadOnlyList<TransferQueueItem>> ListInterruptedAsync(
        CancellationToken cancellationToken = default)
    {
        await using var context = _contextFactory.CreateDbContext();
        // Reads only. Nothing here changes state; requeueing is left to RequeueInterruptedAsync.
        var rows = await context.TransferQueueItems.AsNoTracking()
                                .Where(queued => queued.State == TransferState.Queued
                                                 || queued.State == TransferState.Active)
                                .ToListAsync(cancellationToken);

        return rows.OrderBy(queued => queued.CreatedAt).ThenBy(queued => queued.Id).ToList();
    }

    /// <summary>Records how many Attempts the Transfer has spent, in one save.</summary>
    public virtual Task<TransferQueueItem?> RecordAttemptsSpentAsync(
        Guid id,
        int attemptsSpent,
        CancellationToken cancellationToken = default)
    {
        RequireTransferId(id);
        ArgumentOutOfRangeException.ThrowIfNegative(attemptsSpent);

        return ChangeAsync(id, item => item.RecordAttemptsSpent(attemptsSpent), cancellationToken);
    }

    /// <summary>
    /// Fails the row with the reason in hand and records how many Attempts were spent, in one save. A count at or
    /// below what the row already recorded is left alone.
    /// </summary>
    public virtual Task<TransferQueueItem?> MarkFailedAsync(
        Guid id,
        int attemptsSpent,
        DateTimeOffset? retryAt,
        TimeProvider? timeProvider = null,
        CancellationToken cancellationToken = default,
        ErrorReason? reason = null,
        string? errorMessage = null)
    {
        RequireTransferId(id);
        ArgumentOutOfRangeException.ThrowIfNegative(attemptsSpent);

        return ChangeAsync(id, item =>
        {
            // Same rule as in MarkFinishedAsync: the count only rises, so a retried report with a
            // smaller number cannot undo a larger one.
            if (attemptsSpent > item.AttemptCount)
            {
                item.RecordAttemptsSpent(attemptsSpent);
            }

            // MarkFailed runs even when the count was left alone. If the entity rejects the move,
            // neither the count nor the failure is saved.
            item.MarkFailed(timeProvider, retryAt, reason, errorMessage);
        }, cancellationToken);
    }

    /// <summary>
    /// Failed or conflicted rows that are not dismissed, carry an operation, and whose Connection still exists,
    /// oldest first.
    /// </summary>
    public virtual async Task<IReadOnlyList<TransferQueueItem>> ListRestorableAsync(
        CancellationToken cancellationToken = default)
    {
        await using var context = _contextFactory.CreateDbContext();
        var rows = await context.TransferQueueItems.AsNoTracking()
                                .Where(queued => (queued.State == TransferState.Failed
                                                  || queued.State == TransferState.Conflicted)
                                                 && queued.DismissedAt == null
                                                 && queued.Operation != null
                                                 && context.Connections.Any(connection => connection.Id == queued.ConnectionId))
                                .ToListAsync(cancellationToken);

        return rows.OrderBy(queued => queued.CreatedAt).ThenBy(queued => queued.Id).ToList();
    }

    /// <summary>
    /// Deletes the finished rows that have been finished for longer than <paramref name="retention"/> keeps them
    /// and may be pruned, keeping both legs of a copy between Connections while either must stay. Returns how
    /// many rows went.
    /// </summary>
    public virtual async Task<int> EvictFinishedAsync(
        TransferQueueRetention retention,
        TimeProvider? timeProvider = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(retention);

        var cutoff = retention.CutoffAt((timeProvider ?? TimeProvider.System).GetUtcNow());

        await using var context = _contextFactory.CreateDbContext();
        var finished = await FinishedRows(context).ToListAsync(cancellationToken);
        var existingConnections = (await context.Connections.Select(connection => connection.Id)
                                                .ToListAsync(cancellationToken)).ToHashSet();

        var doomed = finished.Where(row => row.UpdatedAt < cutoff && MayBePruned(row, existingConnections))
                             .Select(row => row.Id)
                             .ToHashSet();
        KeepCopyPairsWhole(finished, doomed);
        if (doomed.Count == 0)
        {
            return 0;
        }

        var ids = doomed.ToList();
        return await context.TransferQueueItems.Where(row => ids.Contains(row.Id))
                            .ExecuteDeleteAsync(cancellationToken);
    }

    /// <summary>
    /// A finished row may be pruned when it completed, was resolved or cancelled, was dismissed, or names a
    /// Connection that no longer exists.
    /// </summary>
    private static bool MayBePruned(TransferQueueItem row, HashSet<Guid> existingConnections)
    {
        if (row.State is TransferState.Completed or TransferState.Resolved or TransferState.Cancelled)
        {
            return true;
        }

        return row.IsDismissed || !existingConnections.Contains(row.ConnectionId);
    }

    /// <summary>A completed row that still announces a follow-up upload.</summary>
    private static bool OwesAnUpload(TransferQueueItem row)
    {
        return row.FollowUp is not null && row.State == TransferState.Completed;
    }

    /// <summary>
    /// Keeps a staged download and its follow-up upload together: a doomed download whose upload is not doomed
    /// too is kept, and a doomed upload that a kept download still points at is kept.
    /// </summary>
    private static void KeepCopyPairsWhole(IReadOnlyList<TransferQueueItem> finished, HashSet<Guid> doomed)
    {
        var uploads = finished.Where(row => row.Operation == TransferOperation.Upload).ToList();

        foreach (var download in finished.Where(row => OwesAnUpload(row) && doomed.Contains(row.Id)))
        {
            var followUp = download.FollowUp!;
            if (!uploads.Any(upload => upload.ConnectionId == followUp.DestinationConnectionId
                                       && upload.SourcePath == download.DestPath
                                       && upload.DestPath == followUp.DestinationPath
                                       && doomed.Contains(upload.Id)))
            {
                doomed.Remove(download.Id);
            }
        }

        var keptDownloads = finished.Where(row => OwesAnUpload(row) && !doomed.Contains(row.Id)).ToList();

        foreach (var upload in uploads.Where(row => doomed.Contains(row.Id)))
        {
            if (keptDownloads.Any(download => download.FollowUp!.DestinationConnectionId == upload.ConnectionId
                                              && download.DestPath == upload.SourcePath
                                              && download.FollowUp!.DestinationPath == upload.DestPath))
            {
                doomed.Remove(upload.Id);
            }
        }
    }

    /// <summary>
    /// Opens a failed Transfer again; the meaning is on <see cref="TransferQueueItem.RequeueAfterFailure"/>.
    /// </summary>
    public virtual Task<TransferQueueItem?> RequeueFailedAsync(
        Guid id,
        bool resetAttempts = false,
        TimeProvider? timeProvider = null,
        CancellationToken cancellationToken = default)
    {
        RequireTransferId(id);

        return ChangeAsync(id, item => item.RequeueAfterFailure(timeProvider, resetAttempts), cancellationToken);
    }

    /// <summary>
    /// Drops the retry a failed Transfer had planned.
    /// </summary>
    public virtual Task<TransferQueueItem?> AbandonRetryAsync(
        Guid id,
        TimeProvider? timeProvider = null,
        CancellationToken cancellationToken = default)
    {
        RequireTransferId(id);

        return ChangeAsync(id, item => item.AbandonRetry(timeProvider), cancellationToken);
    }

    /// <summary>
    /// Reopens every row that is waiting and whose retry is due at <paramref name="now"/>.
    ///
    /// <para>
    /// A row that is no longer due when it is looked at again, or that cannot be found any more, is left alone
    /// rather than failing the whole pass.
    /// </para>
    /// </summary>
    public virtual async Task<IReadOnlyList<TransferQueueItem>> RequeueDueRetriesAsync(
        DateTimeOffset now,
        TimeProvider? timeProvider = null,
        CancellationToken cancellationToken = default)
    {
        var waiting = await ListWaitingRetriesAsync(cancellationToken).ConfigureAwait(false);
        var requeued = new List<TransferQueueItem>();

        foreach (var row in waiting.Where(row => row.IsDueForRetry(now)))
        {
            // Cancellation is checked between rows, so rows reopened before it stay reopened and
            // the ones after are left waiting.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Each due row is reopened in its own context and save, so one row that throws
                // only skips that row and the rows already reopened stay saved.
                var opened = await ChangeAsync(row.Id, item =>
                {
                    // Re-checked against the row as it is now, inside the save: the read above can already be stale.
                    if (!item.IsDueForRetry(now))
                    {
                        // Throwing inside the change means ChangeAsync never reaches
                        // SaveChangesAsync, so nothing about this row is written.
                        throw new InvalidOperationException($"Transfer {item.Id} is no longer waiting to be retried.");
                    }

                    item.RequeueAfterFailure(timeProvider);
                }, cancellationToken).ConfigureAwait(false);

                // Null means the row was deleted after the list was read; it is skipped rather
                // than counted.
                if (opened is not null)
                {
                    requeued.Add(opened);
                }
            }
            catch (InvalidOperationException)
            {
                // Reopened or reshaped between the read and the save: not owed a retry any more.
            }
            catch (DbUpdateConcurrencyException)
            {
                // Changed by another writer between the read and the save: left for the next pass.
            }
        }

        return requeued;
    }

    /// <summary>
    /// The earliest scheduled retry, <c>null</c> when nothing is waiting.
    /// </summary>
    public virtual async Task<DateTimeOffset?> NextRetryDueAtAsync(CancellationToken cancellationToken = default)
    {
        var waiting = await ListWaitingRetriesAsync(cancellationToken).ConfigureAwait(false);

        // Every row here passed the NextAttemptAt != null filter, so Min never meets a null. An
        // empty list returns null, because Min over an empty sequence would throw.
        return waiting.Count == 0 ? null : waiting.Min(row => row.NextAttemptAt);
    }

    /// <summary>
    /// Rows filtered by <paramref name="state"/> and <paramref name="connectionId"/> when given, oldest first.
    /// </summary>
    public virtual async Task<IReadOnlyList<TransferQueueItem>> ListAsync(
        TransferState? state = null,
        Guid? connectionId = null,
        CancellationToken cancellationToken = default)
    {
        if (state.HasValue)
        {
            RequireDefinedState(state.Value, nameof(state));
        }

        if (connectionId.HasValue)
        {
            RequireConnectionId(connectionId.Value);
        }

        await using var context = _contextFactory.CreateDbContext();
        var query = context.TransferQueueItems.AsNoTracking();
        // Each filter is added only when its value was given. With neither, every row in the table
        // is returned.
        if (state.HasValue)
        {
            query = query.Where(queued => queued.State == state.Value);
        }

        if (connectionId.HasValue)
        {
            query = query.Where(queued => queued.ConnectionId == connectionId.Value);
        }

        var rows = await query.ToListAsync(cancellationToken);

        return rows.OrderBy(queued => queued.CreatedAt).ThenBy(queued => queued.Id).ToList();
    }

    /// <summary>
    /// Non-terminal rows owned by <paramref name="connectionId"/>: <see cref="TransferState.Queued"/>,
    /// <see cref="TransferState.Active"/>, and Failed ones carrying a scheduled retry.
    /// </summary>
    public virtual async Task<IReadOnlyList<TransferQueueItem>> ListOutstandingAsync(
        Guid connectionId,
        CancellationToken cancellationToken = default)
    {
        RequireConnectionId(connectionId);

        await using var context = _contextFactory.CreateDbContext();
        var queued = await context.TransferQueueItems.AsNoTracking()
                                  .Where(queued => queued.ConnectionId == connectionId
                                                   && (queued.State == TransferState.Queued
                                                       || queued.State == TransferState.Active
                                                       || (queued.State == TransferState.Failed
                                                           && queued.NextAttemptAt != null)))
                                  .ToListAsync(cancellationToken);

        return queued;
    }

    /// <summary>
    /// Cancels the still-in-flight Transfers of a batch of Connections and abandons the retries they had
    /// planned, skipping the rows in <paramref name="leaveAlone"/>.
    ///
    /// <para>
    /// A second run finds every row already settled and does nothing.
    /// </para>
    /// </summary>
    public virtual async Task<SettledTransfers> SettleTransfersOfAsync(
        IReadOnlyCollection<Guid> connectionIds,
        IReadOnlyCollection<Guid>? leaveAlone = null,
        TimeProvider? timeProvider = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connectionIds);

        // Empty ids are dropped and duplicates removed before the query, so an id repeated in the
        // input is settled once.
        var ids = connectionIds.Where(id => id != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0)
        {
            return SettledTransfers.None;
        }

        await using var context = _contextFactory.CreateDbContext();
        // Only ids are read, without tracking. SettleAsync loads each row again and decides by its
        // current state, not by the state seen here.
        var candidates = await UnsettledRows(context)
                              .Where(queued => ids.Contains(queued.ConnectionId))
                              .Select(queued => queued.Id)
                              .ToListAsync(cancellationToken);

        return await SettleAsync(candidates, leaveAlone, timeProvider, cancellationToken);
    }

    /// <summary>
    /// Settles every Transfer that names a Connection no longer in this store, cancelling what was in flight
    /// and abandoning what was waiting. It runs the same settle <see cref="SettleTransfersOfAsync"/> runs,
    /// against the whole table rather than a named set.
    /// </summary>
    public virtual async Task<SettledTransfers> SettleOrphanedAsync(
        TimeProvider? timeProvider = null,
        CancellationToken cancellationToken = default)
    {
        await using var context = _contextFactory.CreateDbContext();
        // This keeps only rows whose ConnectionId matches no row in Connections, checked in the
        // same query, so a Connection deleted after the query is not seen until the next run.
        var candidates = await UnsettledRows(context)
                              .Where(queued => !context.Connections
                                                       .Any(connection => connection.Id == queued.ConnectionId))
                              .Select(queued => queued.Id)
                              .ToListAsync(cancellationToken);

        // Orphaned rows have no exemption list: every one found is settled.
        return await SettleAsync(candidates, leaveAlone: null, timeProvider, cancellationToken);
    }

    /// <summary>
    /// Settles exactly the named rows: cancels the ones still in flight and abandons the retries they had planned.
    /// A row that finished in the meantime is skipped, and a row that does not exist is a miss, not an error.
    /// </summary>
    public virtual async Task<SettledTransfers> SettleTransfersAsync(
        IReadOnlyCollection<Guid> transferIds,
        TimeProvider? timeProvider = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(transferIds);

        var candidates = transferIds.Where(id => id != Guid.Empty).Distinct().ToList();
        // An empty or all-empty id list returns None without opening a context.
        return candidates.Count == 0
                   ? SettledTransfers.None
                   : await SettleAsync(candidates, null, timeProvider, cancellationToken);
    }

    /// <summary>
    /// Downloads into and uploads out of <paramref name="stagingFolder"/>, oldest first.
    /// </summary>
    public virtual async Task<IReadOnlyList<TransferQueueItem>> ListStagedCopyLegsAsync(
        string stagingFolder,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingFolder);

        await using var context = _contextFactory.CreateDbContext();

        // A row is matched by a plain path prefix. Downloads match on where they land, uploads on
        // where they read from.
        var queued = await context.TransferQueueItems.AsNoTracking()
                                  .Where(item => (item.Operation == TransferOperation.Download
                                                  && item.DestPath.StartsWith(stagingFolder))
                                                 || (item.Operation == TransferOperation.Upload
                                                     && item.SourcePath.StartsWith(stagingFolder)))
                                  .ToListAsync(cancellationToken);

        return queued.OrderBy(queued => queued.CreatedAt)
                     .ThenBy(queued => queued.Id)
                     .ToList();
    }

    /// <summary>
    /// The follow-up recorded on the newest download of <paramref name="sourcePath"/> into
    /// <paramref name="stagingPath"/>, or <c>null</c> when none carries one.
    /// </summary>
    public virtual async Task<CopyFollowUp?> FindCopyFollowUpAsync(
        Guid sourceConnectionId,
        string sourcePath,
        string stagingPath,
        CancellationToken cancellationToken = default)
    {
        RequireConnectionId(sourceConnectionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingPath);

        await using var context = _contextFactory.CreateDbContext();

        // Both follow-up columns must be set for a row to be loaded, so a download with only one
        // of them is never picked.
        var downloads = await context.TransferQueueItems
                                     .AsNoTracking()
                                     .Where(queued => queued.ConnectionId == sourceConnectionId
                                                      && queued.Operation == TransferOperation.Download
                                                      && queued.SourcePath == sourcePath
                                                      && queued.DestPath == stagingPath
                                                      && queued.FollowUpConnectionId != null
                                                      && queued.FollowUpDestPath != null)
                                     .ToListAsync(cancellationToken);

        // The newest download by CreatedAt wins when several match the same source and staging
        // path.
        var followUp = downloads.OrderByDescending(queued => queued.CreatedAt)
                                .Select(queued => queued.FollowUp)
                                .FirstOrDefault(followUp => followUp is not null);

        return followUp;
    }

    /// <summary>
    /// The uploads from <paramref name="stagingPath"/> to <paramref name="destinationPath"/> on the destination
    /// Connection.
    /// </summary>
    public virtual async Task<IReadOnlyList<TransferQueueItem>> ListCopyUploadsAsync(
        Guid destinationConnectionId,
        string stagingPath,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        RequireConnectionId(destinationConnectionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        await using var context = _contextFactory.CreateDbContext();

        // Every matching upload comes back, whatever its state, in the order the store returns
        // them.
        var queued = await context.TransferQueueItems
                                  .AsNoTracking()
                                  .Where(queued => queued.ConnectionId == destinationConnectionId
                                                   && queued.Operation == TransferOperation.Upload
                                                   && queued.SourcePath == stagingPath
                                                   && queued.DestPath == destinationPath)
                                  .ToListAsync(cancellationToken);

        return queued;
    }

    /// <summary>
    /// Every id in <paramref name="connectionIds"/> that names no Connection in the store.
    /// </summary>
    public virtual async Task<IReadOnlySet<Guid>> FindMissingConnectionsAsync(
        IReadOnlyCollection<Guid> connectionIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connectionIds);

        // Empty ids are dropped and duplicates removed before the query. An empty input gives an
        // empty set without opening a context.
        var ids = connectionIds.Where(id => id != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0)
        {
            return new HashSet<Guid>();
        }

        await using var context = _contextFactory.CreateDbContext();
        var stored = await context.Connections.AsNoTracking()
                                  .Where(connection => ids.Contains(connection.Id))
                                  .Select(connection => connection.Id)
                                  .ToListAsync(cancellationToken);

        // The result holds the requested ids the store did not return, so duplicates in the input
        // appear once.
        return ids.Except(stored).ToHashSet();
    }

    /// <summary>
    /// Rows still owed a settle: <see cref="TransferState.Queued"/>, <see cref="TransferState.Active"/>, and
    /// Failed ones carrying a scheduled retry.
    /// </summary>
    private static IQueryable<TransferQueueItem> UnsettledRows(AppDbContext context)
    {
        // Same filter as ListOutstandingAsync without the Connection, so the settle methods pick
        // up the rows it would list.
        return context.TransferQueueItems.AsNoTracking()
                      .Where(queued => queued.State == TransferState.Queued
                                       || queued.State == TransferState.Active
                                       || (queued.State == TransferState.Failed && queued.NextAttemptAt != null));
    }

    private async Task<SettledTransfers> SettleAsync(
        IReadOnlyList<Guid> candidates,
        IReadOnlyCollection<Guid>? leaveAlone,
        TimeProvider? timeProvider,
        CancellationToken cancellationToken)
    {
        var cancelled = new List<Guid>();
        var abandoned = new List<Guid>();

        foreach (var id in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Skipped ids are never loaded, so they cost no round trip and never change state
            // here.
            if (leaveAlone is not null && leaveAlone.Contains(id))
            {
                continue;
            }

            // The lambda assigns this only when the row is loaded and the switch picks a branch. A
            // missing row, or one in any other state, leaves it at Untouched and puts the id in
            // neither list.
            var outcome = SettleOutcome.Untouched;
            try
            {
                // Each candidate gets its own context and save. A row that throws or meets a
                // concurrent writer is skipped, and the rows already settled stay settled.
                await ChangeAsync(id, item =>
                {
                    switch (item.State)
                    {
                        case TransferState.Queued:
                        case TransferState.Active:
                            item.MarkCancelled(timeProvider);
                            outcome = SettleOutcome.Cancelled;
                            break;

                        // Failed rows with no scheduled retry, and every other finished state,
                        // fall through here. Nothing on them changes, so the save has nothing to
                        // write.
                        default:
                            // A waiting retry is not in flight: its plan is abandoned instead.
                            if (item.IsWaitingToBeRetried)
                            {
                                item.AbandonRetry(timeProvider);
                                outcome = SettleOutcome.RetryAbandoned;
                            }

                            break;
                    }
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (InvalidOperationException)
            {
                // An illegal move on the entity means the row already moved on since the candidate
                // list was read. It counts as neither cancelled nor abandoned.
                continue;
            }
            catch (DbUpdateConcurrencyException)
            {
                continue;
            }

            switch (outcome)
            {
                case SettleOutcome.Cancelled:
                    cancelled.Add(id);
                    break;
                case SettleOutcome.RetryAbandoned:
                    abandoned.Add(id);
                    break;
            }
        }

        // The shared None value comes back whenever nothing changed, so a second run over the same
        // ids returns None.
        return cancelled.Count == 0 && abandoned.Count == 0
                   ? SettledTransfers.None
                   : new SettledTransfers(cancelled, abandoned);
    }

    /// <summary>
    /// Failed rows carrying a scheduled retry, earliest retry first.
    /// </summary>
    private async Task<IReadOnlyList<TransferQueueItem>> ListWaitingRetriesAsync(CancellationToken cancellationToken)
    {
        await using var context = _contextFactory.CreateDbContext();
        var rows = await context.TransferQueueItems.AsNoTracking()
                                .Where(queued => queued.State == TransferState.Failed && queued.NextAttemptAt != null)
                                .ToListAsync(cancellationToken);

        // Sorting on the earliest retry first means rows are reopened in the order they came due.
        // CreatedAt and Id give a fixed order when times tie.
        return rows.OrderBy(queued => queued.NextAttemptAt)
                   .ThenBy(queued => queued.CreatedAt)
                   .ThenBy(queued => queued.Id)
                   .ToList();
    }

    /// <summary>
    /// Loads the tracked row, applies <paramref name="change"/> and saves; <c>null</c> when the row is missing.
    /// </summary>
    private async Task<TransferQueueItem?> ChangeAsync(
        Guid id,
        Action<TransferQueueItem> change,
        CancellationToken cancellationToken)
    {
        await using var context = _contextFactory.CreateDbContext();
        // Tracked load: the change mutates this instance and the save writes exactly what it
        // changed.
        var item = await context.TransferQueueItems.FirstOrDefaultAsync(
                       queued => queued.Id == id, cancellationToken);
        if (item is null)
        {
            return null;
        }

        // If the change throws, the save is skipped and the context is disposed with nothing
        // written.
        change(item);
        await context.SaveChangesAsync(cancellationToken);

        return item;
    }

    /// <summary>
    /// Switches on the state this path is willing to write and lets <see cref="TransferQueueItem"/> do the work,
    /// so the timestamps and the reachable-state rule exist in one place.
    /// </summary>
    private static void TransitionTo(TransferQueueItem item, TransferState state, TimeProvider? timeProvider)
    {
        switch (state)
        {
            case TransferState.Active:
                item.Start(timeProvider);
                break;

            case TransferState.Resolved:
                item.MarkResolved(timeProvider);
                break;

            case TransferState.Failed:
                item.MarkFailed(timeProvider);
                break;

            case TransferState.Conflicted:
                item.MarkConflicted(timeProvider);
                break;

            case TransferState.Cancelled:
                item.MarkCancelled(timeProvider);
                break;

            case TransferState.Completed:
                item.MarkCompleted(timeProvider);
                break;

            // RequireTransitionTarget has already turned away Queued and undefined values before
            // this switch runs.
            default:
                // Unreachable from the public state parameter (RequireTransitionTarget has already rejected it).
                throw new ArgumentOutOfRangeException(nameof(state), state, $"{state} has no transition method on TransferQueueItem.");
        }
    }

    private static void RequireTransitionTarget(TransferState state)
    {
        RequireDefinedState(state, nameof(state));

        // Queued is a defined state but never a legal target here. The requeue methods own the
        // move back onto the queue.
        if (state == TransferState.Queued)
        {
            throw new ArgumentOutOfRangeException(
                nameof(state),
                state,
                $"No arbitrary state write targets {TransferState.Queued}: an interrupted Transfer is put back on the queue by " +
                $"{nameof(RequeueInterruptedAsync)} and a failed one by {nameof(RequeueFailedAsync)} or {nameof(RequeueDueRetriesAsync)}.");
        }
    }

    private static void RequireDefinedState(TransferState state, string parameterName)
    {
        // Enum.IsDefined rejects integers cast to TransferState that match no named member, such
        // as (TransferState)99.
        if (!Enum.IsDefined(state))
        {
            throw new ArgumentOutOfRangeException(parameterName, state, "Not a defined TransferState.");
        }
    }

    private static void RequireTransferId(Guid id)
    {
        // Guid.Empty is refused before any context is opened, so an unset id fails fast instead of
        // quietly finding nothing.
        if (id == Guid.Empty)
        {
            throw new ArgumentException("Transfer id must not be empty.", nameof(id));
        }
    }

    private static void RequireConnectionId(Guid connectionId)
    {
        if (connectionId == Guid.Empty)
        {
            throw new ArgumentException("Connection id must not be empty.", nameof(connectionId));
        }
    }

    /// <summary>The columns a prune decides on, for one finished row.</summary>
    private sealed record PruneCandidate(
        Guid Id,
        DateTimeOffset UpdatedAt,
        TransferState State,
        TransferOperation? Operation,
        string SourcePath,
        string DestPath,
        bool CarriesAFollowUp);

    /// <summary>What an attempted settle actually decided, so the tally is read off the write and not off a guess.</summary>
    private enum SettleOutcome
    {
        Untouched,
        Cancelled,
        RetryAbandoned
    }
}
