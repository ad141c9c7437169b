namespace Allalin.Core;

/// <summary>
/// An offer to one device to mount one Connection the owner has shared.
/// </summary>
/// <remarks>
/// An invitation asks access for a specific <see cref="ConnectionId"/> and offers it an owner's
/// <see cref="SharingPermissions"/>. <see cref="Reissue"/> makes it a new offer awaiting an answer.
/// </remarks>
public sealed class SharingInvitation
{
    SharingInvitation()
    {
    }

    /// <summary>Creates an invitation for <paramref name="connectionId"/> to <paramref name="peer"/>, offering <paramref name="permissions"/>.</summary>
    public static SharingInvitation Create(SharingPeer peer, Guid connectionId, SharingPermissions permissions, DateTimeOffset now)
    {
        if (peer.DeviceId == Guid.Empty) throw new ArgumentException("A sharing invitation needs a device.", nameof(peer));
        if (connectionId == Guid.Empty) throw new ArgumentException("A sharing invitation needs a Connection.", nameof(connectionId));

        var invitation = new SharingInvitation
        {
            Id = Guid.CreateVersion7(),
            DeviceId = peer.DeviceId,
            ConnectionId = connectionId,
            CreatedAtUtcTicks = now.UtcTicks,
        };
        // Create and Reissue share one path, so a new invitation starts Pending with no attempts,
        // delivery or answer, and its offered access is normalized and checked for being
        // non-empty.
        invitation.Reissue(peer, permissions, now);
        return invitation;
    }

    public Guid Id { get; private set; }
    public Guid DeviceId { get; private set; }

    /// <summary>When the owner paired the device the invitation was offered to, in ticks.</summary>
    public long DevicePairedAtUtcTicks { get; private set; }

    /// <summary>The Connection the invitation is for.</summary>
    public Guid ConnectionId { get; private set; }

    /// <summary>The owner's access being offered.</summary>
    public SharingPermissions Permissions { get; private set; }

    public SharingInvitationState State { get; private set; }
    public int FailedAttempts { get; private set; }
    public long CreatedAtUtcTicks { get; private set; }
    public long UpdatedAtUtcTicks { get; private set; }
    public long? LastAttemptAtUtcTicks { get; private set; }
    public long? DeliveredAtUtcTicks { get; private set; }
    public long? AnsweredAtUtcTicks { get; private set; }

    /// <summary>An invitation is still waiting for the Mounter's answer, whether or not it has been delivered yet.</summary>
    public bool IsAwaitingAnswer => State is SharingInvitationState.Pending or SharingInvitationState.Delivered;

    /// <summary>Whether <see cref="IsAwaitingAnswer"/> but too old to still be worth offering.</summary>
    public bool IsExpiredAt(DateTimeOffset now)
    {
        if (!IsAwaitingAnswer) return false;
        // The week counts from delivery once delivered; before that it counts from the last
        // change, so a Reissue restarts it. For example, delivered at day 0, it expires at exactly
        // day 7.
        var delivered = DeliveredAtUtcTicks ?? UpdatedAtUtcTicks;
        return now.UtcTicks - delivered >= SharingInvitationProtocol.InvitationLifetime.Ticks;
    }

    /// <summary>Whether this invitation still concerns <paramref name="peer"/>, which must be a peer this device has paired with.</summary>
    public bool AppliesTo(SharingPeer peer) => DeviceId == peer.DeviceId && DevicePairedAtUtcTicks == peer.PairedAtUtcTicks;

    /// <summary>Makes this invitation a current offer of <paramref name="permissions"/> for its Connection again, keeping its owner and Connection.</summary>
    public void Reissue(SharingPeer peer, SharingPermissions permissions, DateTimeOffset now)
    {
        // Only the device id is checked; the pairing time is then taken from peer, so reissuing to
        // a re-paired device moves the invitation onto the new pairing.
        if (peer.DeviceId != DeviceId) throw new ArgumentException("An invitation is reissued only to the device it was made for.", nameof(peer));

        // Access is normalized before the empty check, so an offer that normalizes to None is
        // refused rather than sent.
        var offered = SharingRoles.Normalize(permissions);
        if (offered == SharingPermissions.None)
        {
            throw new ArgumentException("An invitation must offer some access.", nameof(permissions));
        }

        DevicePairedAtUtcTicks = peer.PairedAtUtcTicks;
        Permissions = offered;
        State = SharingInvitationState.Pending;
        FailedAttempts = 0;
        DeliveredAtUtcTicks = null;
        AnsweredAtUtcTicks = null;
        UpdatedAtUtcTicks = now.UtcTicks;
    }

    /// <summary>Records that the envelope reached the device; <paramref name="alreadyAccepted"/> means it had already answered.</summary>
    public void MarkDelivered(DateTimeOffset now, bool alreadyAccepted = false)
    {
        // Delivery is recorded in any state, so a late receipt can move an answered invitation
        // back to Delivered, or straight to Accepted when the device reports it had already
        // accepted.
        State = alreadyAccepted ? SharingInvitationState.Accepted : SharingInvitationState.Delivered;
        LastAttemptAtUtcTicks = now.UtcTicks;
        DeliveredAtUtcTicks = now.UtcTicks;
        AnsweredAtUtcTicks = alreadyAccepted ? now.UtcTicks : null;
        UpdatedAtUtcTicks = now.UtcTicks;
    }

    /// <summary>Records the Mounter accepting it. Accepting twice is harmless.</summary>
    public void MarkAccepted(DateTimeOffset now) => Answer(SharingInvitationState.Accepted, now);

    /// <summary>Records the Mounter declining it. Declining twice is harmless.</summary>
    public void MarkDeclined(DateTimeOffset now) => Answer(SharingInvitationState.Declined, now);

    /// <summary>Records a failed attempt to deliver it. <see cref="FailedAttempts"/> counts them while the invitation is still pending.</summary>
    public void MarkAttemptFailed(DateTimeOffset now)
    {
        // Failures after delivery or an answer are ignored, so the count only ever covers attempts
        // that never got through.
        if (State != SharingInvitationState.Pending) return;

        FailedAttempts++;
        LastAttemptAtUtcTicks = now.UtcTicks;
        UpdatedAtUtcTicks = now.UtcTicks;
    }

    void Answer(SharingInvitationState answer, DateTimeOffset now)
    {
        // Repeating the same answer returns early and keeps its first timestamps; a different
        // answer after one is given falls through to the throw below.
        if (State == answer) return;
        if (!IsAwaitingAnswer) throw new InvalidOperationException("Only an invitation still awaiting an answer can be accepted or declined.");

        State = answer;
        // An answer proves delivery, so an answer arriving before its receipt also fills in the
        // delivery time.
        DeliveredAtUtcTicks ??= now.UtcTicks;
        AnsweredAtUtcTicks = now.UtcTicks;
        UpdatedAtUtcTicks = now.UtcTicks;
    }

    public override string ToString() => $"SharingInvitation {{ Id = {Id}, State = {State}, Permissions = {Permissions}, FailedAttempts = {FailedAttempts} }}";
}
