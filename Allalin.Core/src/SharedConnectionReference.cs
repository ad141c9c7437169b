namespace Allalin.Core;

/// <summary>
/// A shared Connection this device received with an invitation. An invitation must be accepted
/// before it can be used, and it expires when it is not answered in time.
/// </summary>
public sealed class SharedConnectionReference
{
    /// <summary>
    /// The longest owner name kept with a reference.
    /// </summary>
    public const int MaximumOwnerNameLength = 256;

    private SharedConnectionReference()
    {
    }

    /// <summary>
    /// A new reference for an invitation received from <paramref name="owner"/>, waiting
    /// for an answer.
    /// </summary>
    public static SharedConnectionReference Create(
        SharingPeer owner, string ownerName, SharingInvitationMessage invitation, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(invitation);
        // Checked before the reference is built, so a reference always has an owner device and a
        // remote Connection id.
        if (owner.DeviceId == Guid.Empty)
        {
            throw new ArgumentException("A shared Connection needs the device that owns it.", nameof(owner));
        }
        if (invitation.ConnectionId == Guid.Empty)
        {
            throw new ArgumentException("A shared Connection needs the owner's Connection id.", nameof(invitation));
        }
        var reference = new SharedConnectionReference
        {
            Id = Guid.CreateVersion7(),
            OwnerDeviceId = owner.DeviceId,
            RemoteConnectionId = invitation.ConnectionId,
            ReceivedAtUtcTicks = now.UtcTicks,
        };
        // Offer fills in the pairing, names, access, workspace, Invited state and expiry, so a new
        // reference starts as a waiting invitation.
        reference.Offer(owner, ownerName, invitation, now);
        return reference;
    }

    /// <summary>
    /// The reference's id on this device.
    /// </summary>
    public Guid Id { get; private init; }

    /// <summary>
    /// The id of the device that owns the Connection.
    /// </summary>
    public Guid OwnerDeviceId { get; private init; }

    /// <summary>
    /// The owner's pairing with this device when the Connection was offered; the reference is for
    /// that pairing only.
    /// </summary>
    public long OwnerPairedAtUtcTicks { get; private set; }

    /// <summary>
    /// The owner's Connection id.
    /// </summary>
    public Guid RemoteConnectionId { get; private init; }

    /// <summary>
    /// The workspace the Connection was shared from, when the owner shared one rather than the
    /// whole Connection. Null when the whole Connection was shared.
    /// </summary>
    public Guid? RemoteWorkspaceId { get; private set; }

    /// <summary>
    /// The owner's name for the workspace, when one was shared; null for a whole-Connection
    /// reference.
    /// </summary>
    public string? WorkspaceName { get; private set; }

    /// <summary>
    /// The owner's device name as last received; empty until one is known.
    /// </summary>
    public string OwnerName { get; private set; } = string.Empty;

    /// <summary>
    /// The owner's name for the Connection.
    /// </summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>
    /// The kind of storage the owner shared.
    /// </summary>
    public ProviderType ProviderType { get; private set; }

    /// <summary>
    /// What the owner offered, and — once accepted — what access this device has.
    /// </summary>
    public SharingPermissions Permissions { get; private set; }

    /// <summary>
    /// Where the reference stands in its lifecycle.
    /// </summary>
    public SharedConnectionReferenceState State { get; private set; }

    /// <summary>
    /// When the reference was (last) received, as a UTC tick count. A repeated or updated
    /// invitation does not change it; a new offer does.
    /// </summary>
    public long ReceivedAtUtcTicks { get; private set; }

    /// <summary>
    /// When an unanswered invitation expires, as a UTC tick count.
    /// </summary>
    public long ExpiresAtUtcTicks { get; private set; }

    /// <summary>
    /// When the reference last changed, as a UTC tick count.
    /// </summary>
    public long UpdatedAtUtcTicks { get; private set; }

    /// <summary>
    /// Whether the Connection can be opened.
    /// </summary>
    public bool IsActive => State == SharedConnectionReferenceState.Active;

    /// <summary>
    /// Whether the Connection waits for this person's answer.
    /// </summary>
    public bool IsInvited => State == SharedConnectionReferenceState.Invited;

    /// <summary>
    /// Whether the reference belongs to this exact pairing with its owner; false for a later
    /// pairing with the same device.
    /// </summary>
    public bool IsFrom(SharingPeer owner)
        => OwnerDeviceId == owner.DeviceId && OwnerPairedAtUtcTicks == owner.PairedAtUtcTicks;

    /// <summary>
    /// Whether an invitation still waiting for an answer has expired by <paramref name="now"/>.
    /// </summary>
    public bool IsExpiredAt(DateTimeOffset now)
        => IsInvited && now.UtcTicks >= ExpiresAtUtcTicks;

    /// <summary>
    /// Takes an invitation for this Connection. An accepted Connection from the same pairing
    /// adopts what the owner offers now and stays accepted; the receipt tells whether its access
    /// changed. An invitation still waiting from the same pairing is refreshed and reported as
    /// repeated or updated; anything else starts a new offer.
    /// </summary>
    public SharedConnectionReceipt Receive(
        SharingPeer owner, string ownerName, SharingInvitationMessage invitation, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(invitation);
        if (owner.DeviceId != OwnerDeviceId || invitation.ConnectionId != RemoteConnectionId)
        {
            throw new ArgumentException(
                "A shared Connection is refreshed only by the invitation for it.", nameof(invitation));
        }
        // Normalized first so the comparisons below judge permissions in the same form they are
        // stored.
        var permissions = SharingRoles.Normalize(invitation.Permissions);
        var name = invitation.ConnectionName.Trim();
        // An accepted Connection from the same pairing stays Active: it takes the new offer
        // without asking again, and UpdatedAt moves only when something shown changed.
        if (IsActive && IsFrom(owner))
        {
            var accessChanged = permissions != Permissions;
            var displayChanged = accessChanged || name != Name
                || invitation.ProviderType != ProviderType || !SameWorkspace(invitation);
            Name = name;
            ProviderType = invitation.ProviderType;
            Permissions = permissions;
            TakeWorkspace(invitation);
            // A missing or blank owner name keeps the one already known rather than clearing it.
            OwnerName = Clean(ownerName) ?? OwnerName;
            if (displayChanged)
            {
                UpdatedAtUtcTicks = now.UtcTicks;
            }
            return accessChanged ? SharedConnectionReceipt.AccessChanged : SharedConnectionReceipt.Unchanged;
        }
        // A still-waiting invitation from the same pairing is refreshed, restarting its expiry,
        // but keeps its received time. An expired one, another pairing, or a declined or withdrawn
        // reference falls through to a new offer.
        if (IsInvited && IsFrom(owner) && !IsExpiredAt(now))
        {
            var identical = permissions == Permissions && name == Name
                && invitation.ProviderType == ProviderType && SameWorkspace(invitation);
            Offer(owner, ownerName, invitation, now);
            return identical ? SharedConnectionReceipt.Repeated : SharedConnectionReceipt.OfferUpdated;
        }
        Offer(owner, ownerName, invitation, now);
        // Only a new offer resets the received time; Offer itself leaves it alone so refreshes
        // keep it.
        ReceivedAtUtcTicks = now.UtcTicks;
        return SharedConnectionReceipt.Offered;
    }

    /// <summary>
    /// Accepts the invitation, taking the access the accepting person confirmed.
    /// </summary>
    public void Accept(SharingPermissions confirmed, DateTimeOffset now)
    {
        RequireInvited();
        var permissions = SharingRoles.Normalize(confirmed);
        // Accepting requires some access after normalizing; a confirmation that reduces to None
        // throws and the reference stays Invited.
        if (permissions == SharingPermissions.None)
        {
            throw new ArgumentException("An accepted Connection must allow something.", nameof(confirmed));
        }
        Permissions = permissions;
        State = SharedConnectionReferenceState.Active;
        UpdatedAtUtcTicks = now.UtcTicks;
    }

    /// <summary>
    /// Declines the invitation.
    /// </summary>
    public void Decline(DateTimeOffset now)
    {
        if (!IsInvited)
        {
            throw new InvalidOperationException("Only an invitation still waiting for an answer can be declined.");
        }
        State = SharedConnectionReferenceState.Declined;
        UpdatedAtUtcTicks = now.UtcTicks;
    }

    /// <summary>
    /// Records a changed offer for an invitation still waiting for an answer.
    /// </summary>
    public void ChangeOffer(SharingPermissions permissions, DateTimeOffset now)
    {
        RequireInvited();
        var normalized = SharingRoles.Normalize(permissions);
        if (normalized == SharingPermissions.None)
        {
            throw new ArgumentException("An invitation must offer some access.", nameof(permissions));
        }
        Permissions = normalized;
        UpdatedAtUtcTicks = now.UtcTicks;
    }

    /// <summary>
    /// Lets an unanswered invitation run out now.
    /// </summary>
    public void Expire(DateTimeOffset now)
    {
        // Only pulls the expiry forward; an invitation already past its expiry, or not waiting, is
        // left untouched. The state stays Invited, and IsExpiredAt reports it as expired.
        if (IsInvited && ExpiresAtUtcTicks > now.UtcTicks)
        {
            ExpiresAtUtcTicks = now.UtcTicks;
            UpdatedAtUtcTicks = now.UtcTicks;
        }
    }

    /// <summary>
    /// Records that the owner withdrew the Connection.
    /// </summary>
    public void Withdraw(DateTimeOffset now)
    {
        // Applies from any state, including Invited and Declined, without checking the owner.
        State = SharedConnectionReferenceState.Withdrawn;
        UpdatedAtUtcTicks = now.UtcTicks;
    }

    public override string ToString()
        => $"SharedConnectionReference {{ Id = {Id}, State = {State}, ProviderType = {ProviderType}, Permissions = {Permissions} }}";

    private void Offer(SharingPeer owner, string ownerName, SharingInvitationMessage invitation, DateTimeOffset now)
    {
        OwnerPairedAtUtcTicks = owner.PairedAtUtcTicks;
        OwnerName = Clean(ownerName) ?? OwnerName;
        Name = invitation.ConnectionName.Trim();
        ProviderType = invitation.ProviderType;
        Permissions = SharingRoles.Normalize(invitation.Permissions);
        TakeWorkspace(invitation);
        State = SharedConnectionReferenceState.Invited;
        // Each offer or refresh restarts the full lifetime from now, so repeated invitations keep
        // a waiting one alive.
        ExpiresAtUtcTicks = (now + SharingInvitationProtocol.InvitationLifetime).UtcTicks;
        UpdatedAtUtcTicks = now.UtcTicks;
    }

    /// <summary>
    /// Whether the invitation is for the same workspace, under the same name, as this reference.
    /// </summary>
    private bool SameWorkspace(SharingInvitationMessage invitation)
        => invitation.WorkspaceId == RemoteWorkspaceId
            && invitation.WorkspaceName?.Trim() == WorkspaceName;

    private void TakeWorkspace(SharingInvitationMessage invitation)
    {
        RemoteWorkspaceId = invitation.WorkspaceId;
        // A workspace name is kept only with a workspace id; a name sent without an id is dropped
        // so whole-Connection references always have a null name.
        WorkspaceName = invitation.WorkspaceId is null ? null : invitation.WorkspaceName?.Trim();
    }

    private void RequireInvited()
    {
        if (!IsInvited)
        {
            throw new InvalidOperationException(
                "Only an invitation still waiting for an answer can be accepted or changed.");
        }
    }

    private static string? Clean(string? ownerName)
    {
        if (ownerName is null)
        {
            return null;
        }
        // Control characters are removed before trimming; a name over 256 characters is cut to 256
        // and trailing space trimmed again. A name that ends up empty returns null so the caller
        // keeps the earlier name.
        var cleaned = new string(ownerName.Where(character => !char.IsControl(character)).ToArray()).Trim();
        if (cleaned.Length > MaximumOwnerNameLength)
        {
            cleaned = cleaned[..MaximumOwnerNameLength].TrimEnd();
        }
        return cleaned.Length == 0 ? null : cleaned;
    }
}
