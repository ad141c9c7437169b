using Microsoft.EntityFrameworkCore;
using Allalin.Core;

namespace Allalin.Data;

/// <summary>
///     Persists the <see cref="SharingInvitation"/> offers a host keeps sitting for the devices it has paired with,
///     keyed by the device they target, so an accepted share can be re-offered — with its last-known
///     <see cref="SharingInvitation.State"/> — once that device pairs again.
/// </summary>
public class SharingInvitationRepository
{
    private readonly IDbContextFactory<AppDbContext> _contextFactory;
    private readonly TimeProvider _time;

    public SharingInvitationRepository(IDbContextFactory<AppDbContext> contextFactory, TimeProvider? time = null)
    {
        ArgumentNullException.ThrowIfNull(contextFactory);

        _contextFactory = contextFactory;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>
    ///     Issues the offer for sharing a connection with <paramref name="peer"/>, or — when this host already sat one for
    ///     that device and connection — re-offers the existing one, so sitting the same share twice keeps a single offer
    ///     rather than two. A pending offer is replaced with the freshly sealed <paramref name="peer"/>; an answered one
    ///     keeps its verdict and has that seal brought up to date (see <see cref="SharingInvitation.Reissue"/>) rather than
    ///     being pushed back to pending.
    /// </summary>
    /// <remarks>Persists the new or re-issued offer before returning it.</remarks>
    public virtual async Task<SharingInvitation> IssueAsync(SharingPeer peer, Guid connectionId, SharingPermissions permissions, CancellationToken cancellationToken = default)
    {
        // Each call opens and disposes its own context, so nothing tracked here outlives the call
        // or is shared between concurrent callers.
        await using AppDbContext context = _contextFactory.CreateDbContext();

        // The pair of device and connection is the lookup key, so issuing the same share again
        // finds this row instead of adding a second offer.
        var invitation = await context.SharingInvitations
            .FirstOrDefaultAsync(candidate => candidate.DeviceId == peer.DeviceId && candidate.ConnectionId == connectionId, cancellationToken)
            .ConfigureAwait(false);

        // The clock is read once, so creation or reissue and every stamp it sets carry the same
        // instant.
        DateTimeOffset now = _time.GetUtcNow();

        if (invitation is null)
        {
            invitation = SharingInvitation.Create(peer, connectionId, permissions, now);
            context.SharingInvitations.Add(invitation);
        }
        else
        {
            // A row that is already tracked is updated in place and saved as an update; Reissue
            // decides whether the stored verdict survives.
            invitation.Reissue(peer, permissions, now);
        }

        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return invitation;
    }

    /// <summary>The clock the repository stamps deliveries and answers with — exposed so a caller can compare against it (is an offer still <see cref="SharingInvitation.IsRedeemableAt">redeemable</see>?).</summary>
    public DateTimeOffset Now => _time.GetUtcNow();

    /// <summary>
    ///     Records that <paramref name="offered"/> reached its device. When the device already had the share live
    ///     (<paramref name="alreadyAccepted"/>) the offer takes the answer in the same step, so it is not offered to a second
    ///     session; otherwise it waits for the device's answer. Dated with this repository's clock.
    /// </summary>
    /// <returns><see langword="true"/> when the delivery was recorded, or <see langword="false"/> when <paramref name="offered"/> is no longer the offer on file — it was withdrawn, renamed or redated since — so the delivery must not stand (see <see cref="SharingInvitation.MarkDelivered"/>).</returns>
    public virtual Task<bool> MarkDeliveredAsync(SharingInvitation offered, bool alreadyAccepted = false, CancellationToken cancellationToken = default)
    {
        return RecordAttemptAsync(offered, delivered: true, alreadyAccepted, cancellationToken);
    }

    /// <summary>Records that delivering <paramref name="offered"/> failed, so that the next share or reconnect offers it again.</summary>
    /// <returns><see langword="true"/> when the failure was recorded, or <see langword="false"/> when <paramref name="offered"/> is no longer the offer on file.</returns>
    public virtual Task<bool> MarkAttemptFailedAsync(SharingInvitation offered, CancellationToken cancellationToken = default)
    {
        return RecordAttemptAsync(offered, delivered: false, alreadyAccepted: false, cancellationToken);
    }

    /// <summary>
    /// Read-only lookup; the result is untracked, so changing it does nothing until it is passed
    /// back to a method that saves.
    /// </summary>
    public virtual async Task<SharingInvitation?> FindAsync(Guid deviceId, Guid connectionId, CancellationToken cancellationToken = default)
    {
        await using AppDbContext context = _contextFactory.CreateDbContext();

        return await context.SharingInvitations
            .AsNoTracking()
            .FirstOrDefaultAsync(invitation => invitation.DeviceId == deviceId && invitation.ConnectionId == connectionId, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Records the <see cref="SharingInvitation.Answer">verdict</see> the device gave on the offer with <paramref name="invitationId"/>.</summary>
    /// <returns><see langword="true"/> when the answer was recorded; otherwise <see langword="false"/>, because there is no such offer or it has already been answered, and its verdict must not be changed behind the host's back.</returns>
    public virtual async Task<bool> RecordAnswerAsync(Guid invitationId, SharingInvitationAnswer answer, CancellationToken cancellationToken = default)
    {
        await using AppDbContext context = _contextFactory.CreateDbContext();

        SharingInvitation? invitation = await context.SharingInvitations
            .FirstOrDefaultAsync(candidate => candidate.Id == invitationId, cancellationToken)
            .ConfigureAwait(false);

        if (invitation is null)
        {
            return false;
        }

        DateTimeOffset now = _time.GetUtcNow();

        // MarkAccepted and MarkDeclined throw InvalidOperationException on an offer that is
        // already answered. That exception is mapped to false, so a repeated answer cannot
        // overwrite the first verdict.
        try
        {
            if (answer == SharingInvitationAnswer.Accepted)
            {
                invitation.MarkAccepted(now);
            }
            else
            {
                invitation.MarkDeclined(now);
            }
        }
        catch (InvalidOperationException)
        {
            return false;
        }

        // Only reached when the state changed; a refused answer returns without writing anything.
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return true;
    }

    /// <summary>Every invitation a host has issued for the connection, regardless of state.</summary>
    public virtual async Task<IReadOnlyList<SharingInvitation>> ListForConnectionAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        await using AppDbContext context = _contextFactory.CreateDbContext();

        // Untracked snapshot of every state, including answered offers, unlike ListPendingAsync.
        return await context.SharingInvitations
            .AsNoTracking()
            .Where(invitation => invitation.ConnectionId == connectionId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Every invitation a host has issued to any of its paired devices, regardless of connection.</summary>
    public virtual async Task<IReadOnlyList<SharingInvitation>> ListAllAsync(CancellationToken cancellationToken = default)
    {
        await using AppDbContext context = _contextFactory.CreateDbContext();

        return await context.SharingInvitations
            .AsNoTracking()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Every invitation the host has issued and not yet had answered — the ones the device may still be sitting, including any a failed delivery must be retried for.</summary>
    public virtual async Task<IReadOnlyList<SharingInvitation>> ListPendingAsync(CancellationToken cancellationToken = default)
    {
        await using AppDbContext context = _contextFactory.CreateDbContext();

        // Filters on the stored State only. A pending offer whose delivery already succeeded is
        // still listed until the device answers.
        return await context.SharingInvitations
            .AsNoTracking()
            .Where(invitation => invitation.State == SharingInvitationState.Pending)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Forgets the invitation a host issued for <paramref name="deviceId"/> and <paramref name="connectionId"/>; the device is not re-offered the share on its next connect.</summary>
    /// <returns><see langword="true"/> when an invitation existed for the device and connection.</returns>
    public virtual async Task<bool> RemoveAsync(Guid deviceId, Guid connectionId, CancellationToken cancellationToken = default)
    {
        await using AppDbContext context = _contextFactory.CreateDbContext();

        // The delete runs as one SQL statement with no load or tracking. A row removed by another
        // writer in the meantime simply counts as zero.
        int removed = await context.SharingInvitations
            .Where(invitation => invitation.DeviceId == deviceId && invitation.ConnectionId == connectionId)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);

        return removed > 0;
    }

    /// <summary>Forgets every invitation a host issued for <paramref name="deviceId"/>, used when that device is unpaired so a later pairing does not re-offer its old shares.</summary>
    public virtual async Task<int> RemoveDeviceAsync(Guid deviceId, CancellationToken cancellationToken = default)
    {
        await using AppDbContext context = _contextFactory.CreateDbContext();

        // Returns the number of rows deleted, which is zero when the device had no invitations.
        return await context.SharingInvitations
            .Where(invitation => invitation.DeviceId == deviceId)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    ///     Records a delivery (<paramref name="delivered"/>) or a failed attempt on the offer already on file — but only when it is
    ///     still the offer <paramref name="offered"/> names. The offer was read before the delivery began, and writing it back
    ///     wholesale would clobber whatever was issued, renamed, redated or answered for that device and connection since — a
    ///     share sitting that happened to deliver now would leave the device sitting the offer that was withdrawn rather than
    ///     the one that replaced it. Such a delivery is refused (<see langword="false"/>) instead.
    /// </summary>
    private async Task<bool> RecordAttemptAsync(SharingInvitation offered, bool delivered, bool alreadyAccepted, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(offered);

        await using AppDbContext context = _contextFactory.CreateDbContext();

        // The row is reread by Id and never attached from offered, so fields that offered does not
        // carry are not written back.
        SharingInvitation? invitation = await context.SharingInvitations
            .FirstOrDefaultAsync(candidate => candidate.Id == offered.Id, cancellationToken)
            .ConfigureAwait(false);

        // UpdatedAtUtcTicks, DevicePairedAtUtcTicks and Permissions are compared against the
        // stored row. Any difference means the offer was reissued or changed after offered was
        // read, so the stale attempt is refused rather than applied to the newer offer. A deleted
        // row is refused the same way.
        if (invitation is null ||
            invitation.UpdatedAtUtcTicks != offered.UpdatedAtUtcTicks ||
            invitation.DevicePairedAtUtcTicks != offered.DevicePairedAtUtcTicks ||
            invitation.Permissions != offered.Permissions)
        {
            return false;
        }

        // The stamp comes from this repository's clock, not from offered, so the delivery time is
        // taken after the staleness check has passed.
        DateTimeOffset now = _time.GetUtcNow();

        if (delivered)
        {
            invitation.MarkDelivered(now, alreadyAccepted);
        }
        else
        {
            invitation.MarkAttemptFailed(now);
        }

        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return true;
    }
}
