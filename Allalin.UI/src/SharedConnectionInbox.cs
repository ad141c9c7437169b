/*
 * Stores the Connections that paired devices offer this one as references in
 * SharedConnectionReferenceRepository, and turns each change to them into a notice and a Changed
 * event. Attach registers two handlers on DeviceSharingService: invitations are decoded and stored
 * by ReceiveAsync, and withdrawals by WithdrawAsync, each followed by a notice chosen from what
 * the repository reports. AcceptAsync stores nothing until the owner's device replies, and then
 * stores what that reply says. DeclineAsync stores the decline first and only then tries to tell
 * the owner, so the decline stands even when the owner cannot be reached. Expiry checks here read
 * the injected clock through Now.
 */
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;
using Allalin.Security;

namespace Allalin.UI;

/// <summary>
/// Receives the Connections paired devices offer this one: keeps each invitation, says so, reminds of
/// the ones still waiting, and carries this device's accept or decline back to the owner.
/// </summary>
public sealed class SharedConnectionInbox
{
    private readonly SharedConnectionReferenceRepository _references;
    private readonly ILogger<SharedConnectionInbox> _logger;
    private readonly Action<SharedConnectionNotice> _notify;
    private readonly ISharingInvitationTransport _owners;
    private readonly TimeProvider _clock;

    /// <param name="notify">Shows a notice about a shared Connection.</param>
    /// <param name="owners">Reaches the devices that own the Connections offered.</param>
    public SharedConnectionInbox(
        SharedConnectionReferenceRepository references,
        ILogger<SharedConnectionInbox> logger,
        Action<SharedConnectionNotice> notify,
        ISharingInvitationTransport owners,
        TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(references);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(notify);
        ArgumentNullException.ThrowIfNull(owners);
        _references = references;
        _logger = logger;
        _notify = notify;
        _owners = owners;
        // With no clock given, every time read through Now comes from the system clock.
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>Raised after an invitation arrived, was withdrawn or was answered.</summary>
    public event EventHandler? Changed;

    /// <summary>The time invitations are judged expired against.</summary>
    public DateTimeOffset Now => _clock.GetUtcNow();

    /// <summary>Takes paired devices' invitations and withdrawals.</summary>
    public void Attach(DeviceSharingService sharing)
    {
        ArgumentNullException.ThrowIfNull(sharing);
        // From here on the sharing service hands Invite and Withdraw requests to the two private
        // handlers below.
        sharing.Register(SharingInvitationProtocol.Invite, HandleInvitationAsync);
        sharing.Register(SharingInvitationProtocol.Withdraw, HandleWithdrawalAsync);
    }

    /// <summary>The invitations still waiting for an answer here, expired ones included.</summary>
    public async Task<IReadOnlyList<SharedConnectionReference>> ListInvitationsAsync(CancellationToken cancellationToken = default)
    {
        var references = await _references.ListAsync(cancellationToken).ConfigureAwait(false);
        // Only references still in the invited state are kept, newest received first. Expired ones
        // are not filtered out here, so callers that care check IsExpiredAt themselves, as
        // RemindAsync does.
        return [.. references.Where(reference => reference.IsInvited).OrderByDescending(reference => reference.ReceivedAtUtcTicks)];
    }

    /// <summary>Says how many invitations wait for an answer, when any do.</summary>
    public async Task RemindAsync(CancellationToken cancellationToken = default)
    {
        // Now is read once, so every invitation is judged against the same instant.
        var now = Now;
        var waiting = (await ListInvitationsAsync(cancellationToken).ConfigureAwait(false))
            .Count(reference => !reference.IsExpiredAt(now));
        // With no unexpired invitation nothing is shown. With three waiting, for example, the
        // notice carries the count 3 and offers review.
        if (waiting > 0)
            _notify(new SharedConnectionNotice(SharingText.InvitationTitle, SharingText.InvitationsWaitingMessageFor(waiting), OffersReview: true));
    }

    /// <summary>Accepts an invitation once its owner confirms the access it still offers.</summary>
    public async Task<SharingInvitationResult> AcceptAsync(Guid invitationId, CancellationToken cancellationToken = default)
    {
        var current = await FindAsync(invitationId, cancellationToken).ConfigureAwait(false);
        // A missing id, or a reference no longer invited, is NotWaiting. That case and an expired
        // invitation both return without contacting the owner.
        if (current is null || !current.IsInvited)
            return SharingInvitationResult.NotWaiting;
        if (current.IsExpiredAt(Now))
            return SharingInvitationResult.Expired;

        SharingResponseReply? answered;
        try
        {
            // The response carries the permissions this device holds for the offer, and the
            // owner's reply outcome says whether they still stand.
            var answer = await _owners.SendAsync(current.OwnerDeviceId, SharingInvitationProtocol.Respond,
                SharingInvitationProtocol.EncodeResponse(new SharingInvitationResponse(
                    current.RemoteConnectionId, SharingInvitationAnswer.Accepted, current.Permissions)),
                cancellationToken).ConfigureAwait(false);
            // A reply that does not decode is Failed. Because it returns from inside the try,
            // nothing is stored, nothing is logged and Changed is not raised.
            if (!SharingInvitationProtocol.TryDecodeResponseReply(answer, out answered))
                return SharingInvitationResult.Failed;
        }
        catch (Exception exception) when (exception is DeviceLinkException or DeviceSessionException or IOException)
        {
            // Only link, session and IO failures count as an unreachable owner. Any other
            // exception, cancellation included, propagates to the caller.
            _logger.LogInformation(exception, "The owner of a shared Connection could not be asked to confirm it");
            return SharingInvitationResult.OwnerUnavailable;
        }

        var now = Now;
        // answered is always set here, since every path that leaves it unset has already returned.
        var reply = answered!;
        // Any outcome other than the three known ones maps to Failed. Failed skips the store
        // update below but is still logged and still raises Changed.
        var result = reply.Outcome switch
        {
            SharingResponseOutcome.Accepted => SharingInvitationResult.Accepted,
            SharingResponseOutcome.OfferChanged => SharingInvitationResult.OfferChanged,
            SharingResponseOutcome.Withdrawn => SharingInvitationResult.Revoked,
            _ => SharingInvitationResult.Failed,
        };
        if (result is not SharingInvitationResult.Failed)
        {
            // The reference is updated by id with the permissions from the owner's reply, not the
            // ones first offered, and the now read after the reply as its time.
            await _references.ChangeAsync(current.Id, reference =>
            {
                switch (reply.Outcome)
                {
                    case SharingResponseOutcome.Accepted:
                        reference.Accept(reply.Permissions, now);
                        break;
                    case SharingResponseOutcome.OfferChanged:
                        reference.ChangeOffer(reply.Permissions, now);
                        break;
                    // Only Withdrawn reaches this branch, because a Failed result never enters the
                    // block.
                    default:
                        reference.Withdraw(now);
                        break;
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        _logger.LogInformation("Answered an invitation to a shared Connection: {Result}", result);
        // Changed is raised for every answer the owner replied to, Failed included, so listeners
        // re-read after each one.
        Changed?.Invoke(this, EventArgs.Empty);
        return result;
    }

    /// <summary>Declines an invitation here at once, and tells its owner when it can be reached.</summary>
    public async Task<SharingInvitationResult> DeclineAsync(Guid invitationId, CancellationToken cancellationToken = default)
    {
        var now = Now;
        var declined = await _references.ChangeAsync(invitationId, reference =>
        {
            // A reference that is not invited is left unchanged, so an accepted or withdrawn one
            // fails the state check below and is reported NotWaiting.
            if (reference.IsInvited)
                reference.Decline(now);
        }, cancellationToken).ConfigureAwait(false);
        if (declined is null || declined.State != SharedConnectionReferenceState.Declined)
            return SharingInvitationResult.NotWaiting;

        // Changed is raised before the owner is contacted, so the list updates even while the send
        // below waits or fails.
        Changed?.Invoke(this, EventArgs.Empty);
        // An unreachable owner does not undo the decline: the result stays Declined, and only the
        // log records that the owner was not told.
        try
        {
            await _owners.SendAsync(declined.OwnerDeviceId, SharingInvitationProtocol.Respond,
                SharingInvitationProtocol.EncodeResponse(new SharingInvitationResponse(
                    declined.RemoteConnectionId, SharingInvitationAnswer.Declined, declined.Permissions)),
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is DeviceLinkException or DeviceSessionException or IOException)
        {
            _logger.LogInformation(exception, "The owner of a declined shared Connection could not be told");
        }

        return SharingInvitationResult.Declined;
    }

    private Task<SharedConnectionReference?> FindAsync(Guid referenceId, CancellationToken cancellationToken)
        => _references.FindAsync(referenceId, cancellationToken);

    private async Task<ReadOnlyMemory<byte>> HandleInvitationAsync(DeviceRequest request, CancellationToken cancellationToken)
    {
        // A body that does not decode as an invitation is refused by throwing, before anything is
        // stored.
        if (!SharingInvitationProtocol.TryDecodeInvitation(request.Body.Span, out var message))
            throw new DeviceRequestRejectedException();

        // The sender is the owner, and its device id together with its pairing time forms the
        // SharingPeer that the reference is stored under.
        var owner = new SharingPeer(request.Peer.DeviceId, request.Peer.PairedAt);
        var received = await _references.ReceiveAsync(owner, request.Peer.Name, message!, Now, cancellationToken)
            .ConfigureAwait(false);
        var reference = received.Reference;
        var ownerName = DevicePairingText.NameOrUnnamed(reference.OwnerName);
        // New or updated offers ask for review, while AccessChanged only informs. Any other
        // receipt shows no notice but still raises Changed.
        switch (received.Receipt)
        {
            case SharedConnectionReceipt.Offered:
                _notify(new SharedConnectionNotice(SharingText.InvitationTitle,
                    SharingText.InvitationMessageFor(ownerName, reference.Name), OffersReview: true));
                break;
            case SharedConnectionReceipt.OfferUpdated:
                _notify(new SharedConnectionNotice(SharingText.InvitationTitle,
                    SharingText.InvitationChangedMessageFor(ownerName, reference.Name), OffersReview: true));
                break;
            case SharedConnectionReceipt.AccessChanged:
                _notify(new SharedConnectionNotice(SharingText.SharedWithYouTitle,
                    SharingText.AccessChangedMessageFor(ownerName, reference.Name), OffersReview: false));
                break;
        }

        Changed?.Invoke(this, EventArgs.Empty);
        // The reply tells the owner whether the stored reference is already active after this
        // receipt.
        return SharingInvitationProtocol.EncodeInvitationReceipt(alreadyAccepted: reference.IsActive);
    }

    private async Task<ReadOnlyMemory<byte>> HandleWithdrawalAsync(DeviceRequest request, CancellationToken cancellationToken)
    {
        // The withdrawal names only a Connection id, and it is matched against references received
        // from the requesting device.
        if (!SharingInvitationProtocol.TryDecodeWithdrawal(request.Body.Span, out var connectionId))
            throw new DeviceRequestRejectedException();

        var withdrawn = await _references.WithdrawAsync(request.Peer.DeviceId, connectionId, Now, cancellationToken)
            .ConfigureAwait(false);
        // A null result means nothing was withdrawn, so neither a notice nor Changed follows.
        if (withdrawn is not null)
        {
            var ownerName = DevicePairingText.NameOrUnnamed(withdrawn.Reference.OwnerName);
            // The notice depends on the state before withdrawal: an active share reports that
            // sharing stopped, and a waiting invitation reports it was withdrawn. Any other
            // previous state gets no notice but still raises Changed.
            if (withdrawn.Previous == SharedConnectionReferenceState.Active)
                _notify(new SharedConnectionNotice(SharingText.SharingStoppedTitle,
                    SharingText.SharingStoppedMessageFor(ownerName, withdrawn.Reference.Name), OffersReview: false));
            else if (withdrawn.Previous == SharedConnectionReferenceState.Invited)
                _notify(new SharedConnectionNotice(SharingText.InvitationWithdrawnTitle,
                    SharingText.InvitationWithdrawnMessageFor(ownerName, withdrawn.Reference.Name), OffersReview: false));
            Changed?.Invoke(this, EventArgs.Empty);
        }

        // An empty body is the whole reply to a withdrawal.
        return ReadOnlyMemory<byte>.Empty;
    }
}
