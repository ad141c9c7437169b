using Microsoft.EntityFrameworkCore;
using Allalin.Core;

namespace Allalin.Data;

public sealed record SharedConnectionReceiptResult(
    SharedConnectionReference Reference,
    SharedConnectionReceipt Receipt);

/// <summary>
/// Keeps the state the reference had before it was withdrawn.
/// </summary>
public sealed record SharedConnectionWithdrawal(
    SharedConnectionReference Reference,
    SharedConnectionReferenceState Previous);

/// <summary>
/// Keeps the Connections other devices shared with this one, one reference per owner device and
/// owner Connection. Each call uses its own short-lived context from the factory.
/// </summary>
public class SharedConnectionReferenceRepository
{
    private readonly IDbContextFactory<AppDbContext> _contextFactory;

    public SharedConnectionReferenceRepository(IDbContextFactory<AppDbContext> contextFactory)
    {
        ArgumentNullException.ThrowIfNull(contextFactory);
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Takes an invitation from <paramref name="owner"/>: a new reference for a Connection not
    /// received before, otherwise the stored one refreshed as <see cref="SharedConnectionReference.Receive"/> decides.
    /// </summary>
    public virtual async Task<SharedConnectionReceiptResult> ReceiveAsync(
        SharingPeer owner,
        string ownerName,
        SharingInvitationMessage invitation,
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(invitation);

        await using var context = _contextFactory.CreateDbContext();
        var reference = await context.SharedConnectionReferences.FirstOrDefaultAsync(
            candidate => candidate.OwnerDeviceId == owner.DeviceId
                && candidate.RemoteConnectionId == invitation.ConnectionId,
            cancellationToken).ConfigureAwait(false);

        SharedConnectionReceipt receipt;
        if (reference is null)
        {
            reference = SharedConnectionReference.Create(owner, ownerName, invitation, now);
            context.SharedConnectionReferences.Add(reference);
            receipt = SharedConnectionReceipt.Offered;
        }
        else
        {
            receipt = reference.Receive(owner, ownerName, invitation, now);
        }

        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return new SharedConnectionReceiptResult(reference, receipt);
    }

    /// <summary>
    /// Records that the owner withdrew its Connection; null when no reference to it is stored.
    /// </summary>
    public virtual async Task<SharedConnectionWithdrawal?> WithdrawAsync(
        Guid ownerDeviceId,
        Guid remoteConnectionId,
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        await using var context = _contextFactory.CreateDbContext();
        var reference = await context.SharedConnectionReferences.FirstOrDefaultAsync(
            candidate => candidate.OwnerDeviceId == ownerDeviceId
                && candidate.RemoteConnectionId == remoteConnectionId,
            cancellationToken).ConfigureAwait(false);
        if (reference is null)
        {
            return null;
        }

        var previous = reference.State;
        reference.Withdraw(now);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return new SharedConnectionWithdrawal(reference, previous);
    }

    /// <summary>
    /// Applies <paramref name="change"/> (an answer, a changed offer) to the stored reference and
    /// saves it; null when no such reference is stored.
    /// </summary>
    public virtual async Task<SharedConnectionReference?> ChangeAsync(
        Guid referenceId,
        Action<SharedConnectionReference> change,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(change);
        await using var context = _contextFactory.CreateDbContext();
        var reference = await context.SharedConnectionReferences
            .FirstOrDefaultAsync(candidate => candidate.Id == referenceId, cancellationToken).ConfigureAwait(false);
        if (reference is null)
        {
            return null;
        }

        change(reference);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return reference;
    }

    /// <summary>The stored reference with <paramref name="referenceId"/>, untracked; null when there is none.</summary>
    public virtual async Task<SharedConnectionReference?> FindAsync(
        Guid referenceId,
        CancellationToken cancellationToken = default)
    {
        await using var context = _contextFactory.CreateDbContext();
        return await context.SharedConnectionReferences
            .AsNoTracking()
            .FirstOrDefaultAsync(candidate => candidate.Id == referenceId, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Every stored reference, untracked.</summary>
    public virtual async Task<IReadOnlyList<SharedConnectionReference>> ListAsync(
        CancellationToken cancellationToken = default)
    {
        await using var context = _contextFactory.CreateDbContext();
        return await context.SharedConnectionReferences
            .AsNoTracking()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Deletes every reference the device <paramref name="ownerDeviceId"/> shared; returns how many went.</summary>
    public virtual async Task<int> RemoveOwnerAsync(
        Guid ownerDeviceId,
        CancellationToken cancellationToken = default)
    {
        await using var context = _contextFactory.CreateDbContext();
        return await context.SharedConnectionReferences
            .Where(reference => reference.OwnerDeviceId == ownerDeviceId)
            .ExecuteDeleteAsync(cancellationToken)
            .ConfigureAwait(false);
    }
}
