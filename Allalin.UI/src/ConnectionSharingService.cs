using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;
using Allalin.Security;

namespace Allalin.UI;

/// <summary>
/// Shares Connections with paired devices: keeps each device's grant, offers the device an
/// invitation for what the grant gives it, keeps that invitation waiting while the device is away,
/// and hears the device's answer.
/// </summary>
public sealed class ConnectionSharingService
{
    private readonly SharingGrantRepository _grants;
    private readonly SharingInvitationRepository _invitations;
    private readonly ConnectionRepository _connections;
    private readonly TrustedDeviceStore _trusted;
    private readonly ISharingInvitationTransport _transport;
    private readonly SharingAuthorizer _authorizer;
    private readonly ILogger<ConnectionSharingService> _logger;

    public ConnectionSharingService(
        SharingGrantRepository grants,
        SharingInvitationRepository invitations,
        ConnectionRepository connections,
        TrustedDeviceStore trusted,
        ISharingInvitationTransport transport,
        SharingAuthorizer authorizer,
        ILogger<ConnectionSharingService> logger)
    {
        ArgumentNullException.ThrowIfNull(grants);
        ArgumentNullException.ThrowIfNull(invitations);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(trusted);
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(authorizer);
        ArgumentNullException.ThrowIfNull(logger);
        _grants = grants;
        _invitations = invitations;
        _connections = connections;
        _trusted = trusted;
        _transport = transport;
        _authorizer = authorizer;
        _logger = logger;
    }

    /// <summary>Raised after an invitation was sent, answered or withdrawn.</summary>
    public event EventHandler? Changed;

    /// <summary>Whether <paramref name="role"/> is one a person offers: a role that gives access of its own.</summary>
    public static bool CanOffer(SharingRole role)
        => role is SharingRole.ReadOnly or SharingRole.ReadWrite or SharingRole.Custom;

    /// <summary>Hears paired devices' answers to this device's invitations.</summary>
    public void Attach(DeviceSharingService sharing)
    {
        ArgumentNullException.ThrowIfNull(sharing);
        sharing.Register(SharingInvitationProtocol.Respond, HandleResponseAsync);
    }

    /// <summary>The devices this one is paired with, any of which a Connection can be shared with.</summary>
    public Task<IReadOnlyList<TrustedDevice>> ListDevicesAsync(CancellationToken cancellationToken = default)
        => _trusted.ListAsync(cancellationToken);

    /// <summary>Whether a paired device answers on this network now.</summary>
    public Task<bool> IsReachableAsync(TrustedDevice device, CancellationToken cancellationToken = default)
        => _transport.IsReachableAsync(device.DeviceId, cancellationToken);

    /// <summary>Every paired device that may use <paramref name="connectionId"/>, with its access and invitation.</summary>
    public async Task<IReadOnlyList<ConnectionRecipient>> ListRecipientsAsync(
        Guid connectionId, CancellationToken cancellationToken = default)
    {
        var devices = await _trusted.ListAsync(cancellationToken).ConfigureAwait(false);
        var grants = await _grants.ListForConnectionAsync(connectionId, cancellationToken).ConfigureAwait(false);
        var invitations = await _invitations.ListForConnectionAsync(connectionId, cancellationToken).ConfigureAwait(false);
        var now = _invitations.Now;
        var recipients = new List<ConnectionRecipient>();
        foreach (var device in devices)
        {
            var peer = PeerOf(device);
            var grant = grants.FirstOrDefault(candidate => candidate.ConnectionId == connectionId && candidate.AppliesTo(peer));
            if (grant is null)
                continue;
            var permissions = await _authorizer.PermissionsAsync(peer, connectionId, cancellationToken).ConfigureAwait(false);
            if (permissions == SharingPermissions.None)
                continue;
            var invitation = invitations.FirstOrDefault(candidate => candidate.AppliesTo(peer));
            recipients.Add(new ConnectionRecipient(
                device,
                grant.Role,
                grant.FollowsWorkspace ? permissions : grant.Permissions,
                grant.FollowsWorkspace,
                invitation,
                invitation?.IsExpiredAt(now) ?? false));
        }

        return recipients;
    }

    /// <summary>Shares one Connection with each device, with the same access for all.</summary>
    public async Task<IReadOnlyList<SharingDelivery>> ShareAsync(
        Guid connectionId,
        IReadOnlyCollection<TrustedDevice> devices,
        SharingRole role,
        SharingPermissions custom,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(devices);
        var deliveries = new List<SharingDelivery>();
        foreach (var device in devices.DistinctBy(device => device.DeviceId))
        {
            deliveries.Add(await ChangeAsync(connectionId, device, role, custom, cancellationToken).ConfigureAwait(false));
        }

        _logger.LogInformation("Shared a Connection with {Count} paired device(s)", deliveries.Count);
        return deliveries;
    }

    /// <summary>Sets what one device may do with a Connection, and offers it the result.</summary>
    public async Task<SharingDelivery> ChangeAsync(
        Guid connectionId,
        TrustedDevice device,
        SharingRole role,
        SharingPermissions custom,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        var before = await PermissionsAsync(device, [connectionId], cancellationToken).ConfigureAwait(false);
        await _grants.ApplyAsync(PeerOf(device),
            [new SharingGrantUpdate(SharingScope.Connection, connectionId, role, custom)], cancellationToken)
            .ConfigureAwait(false);
        return await UpdateOffersAsync(device, before, [connectionId], cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Offers a device its invitation to a Connection once more, as a new offer.</summary>
    public async Task<SharingDelivery> ResendAsync(
        Guid connectionId, TrustedDevice device, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        var permissions = await _authorizer.PermissionsAsync(PeerOf(device), connectionId, cancellationToken)
            .ConfigureAwait(false);
        if (permissions == SharingPermissions.None)
            throw new InvalidOperationException("The Connection is no longer shared with this device.");

        var invitation = await _invitations.IssueAsync(PeerOf(device), connectionId, permissions, cancellationToken)
            .ConfigureAwait(false);
        var delivered = await DeliverAsync(device, invitation, cancellationToken).ConfigureAwait(false);
        Changed?.Invoke(this, EventArgs.Empty);
        return new SharingDelivery(device.DeviceId, delivered);
    }

    /// <summary>Takes a device's access to a Connection away and tells the device.</summary>
    public async Task StopSharingAsync(Guid connectionId, TrustedDevice device, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        var before = await PermissionsAsync(device, [connectionId], cancellationToken).ConfigureAwait(false);
        await _grants.ApplyAsync(PeerOf(device),
            [new SharingGrantUpdate(SharingScope.Connection, connectionId, Role: null)], cancellationToken)
            .ConfigureAwait(false);
        await UpdateOffersAsync(device, before, [connectionId], cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Stopped sharing a Connection with a paired device");
    }

    /// <summary>What a device may do with each of <paramref name="connectionIds"/> now.</summary>
    public async Task<IReadOnlyDictionary<Guid, SharingPermissions>> PermissionsAsync(
        TrustedDevice device,
        IReadOnlyCollection<Guid> connectionIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(connectionIds);
        var permissions = new Dictionary<Guid, SharingPermissions>();
        foreach (var connectionId in connectionIds)
        {
            permissions[connectionId] = await _authorizer.PermissionsAsync(PeerOf(device), connectionId, cancellationToken)
                .ConfigureAwait(false);
        }

        return permissions;
    }

    /// <summary>
    /// Brings a device's invitations in line with its grants: a Connection whose access changed, or
    /// whose access was never offered or has not reached the device yet, is offered again; one it
    /// lost is withdrawn. Reports whether every message reached the device; an invitation that did
    /// not waits for the device to be found again.
    /// </summary>
    public async Task<SharingDelivery> UpdateOffersAsync(
        TrustedDevice device,
        IReadOnlyDictionary<Guid, SharingPermissions> before,
        IReadOnlyCollection<Guid> connectionIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(connectionIds);
        var peer = PeerOf(device);
        var delivered = true;
        foreach (var connectionId in connectionIds)
        {
            var now = await _authorizer.PermissionsAsync(peer, connectionId, cancellationToken).ConfigureAwait(false);
            var was = before.GetValueOrDefault(connectionId);
            // Access given elsewhere (Settings › Devices › Permissions) is unchanged by a share,
            // yet the device has not been told of it until an invitation reached it.
            if (now == was && (!now.Grants(SharingPermissions.Browse)
                    || await OfferedAsync(peer, connectionId, cancellationToken).ConfigureAwait(false)))
                continue;

            if (now.Grants(SharingPermissions.Browse))
            {
                var invitation = await _invitations.IssueAsync(peer, connectionId, now, cancellationToken).ConfigureAwait(false);
                delivered &= await DeliverAsync(device, invitation, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await _invitations.RemoveAsync(device.DeviceId, connectionId, cancellationToken).ConfigureAwait(false);
                delivered &= await WithdrawAsync(device, connectionId, cancellationToken).ConfigureAwait(false);
            }
        }

        Changed?.Invoke(this, EventArgs.Empty);
        return new SharingDelivery(device.DeviceId, delivered);
    }

    /// <summary>Whether an invitation to <paramref name="connectionId"/> reached the device, or it answered one.</summary>
    private async Task<bool> OfferedAsync(SharingPeer peer, Guid connectionId, CancellationToken cancellationToken)
        => await _invitations.FindAsync(peer.DeviceId, connectionId, cancellationToken).ConfigureAwait(false) is { } invitation
            && invitation.AppliesTo(peer) && invitation.State != SharingInvitationState.Pending;

    /// <summary>Sends every invitation still waiting to reach its device; returns how many arrived.</summary>
    public async Task<int> DeliverPendingAsync(CancellationToken cancellationToken = default)
    {
        var pending = await _invitations.ListPendingAsync(cancellationToken).ConfigureAwait(false);
        if (pending.Count == 0)
            return 0;

        var devices = await _trusted.ListAsync(cancellationToken).ConfigureAwait(false);
        var now = _invitations.Now;
        var delivered = 0;
        foreach (var invitation in pending.Where(invitation => !invitation.IsExpiredAt(now)))
        {
            var device = devices.FirstOrDefault(candidate => invitation.AppliesTo(PeerOf(candidate)));
            if (device is not null && await DeliverAsync(device, invitation, cancellationToken).ConfigureAwait(false))
                delivered++;
        }

        if (delivered > 0)
            Changed?.Invoke(this, EventArgs.Empty);
        return delivered;
    }

    /// <summary>Offers one invitation to its device and records whether it arrived.</summary>
    private async Task<bool> DeliverAsync(TrustedDevice device, SharingInvitation invitation, CancellationToken cancellationToken)
    {
        try
        {
            var message = await MessageForAsync(device, invitation, cancellationToken).ConfigureAwait(false);
            if (message is null)
                return false;

            var reply = await _transport.SendAsync(device.DeviceId, SharingInvitationProtocol.Invite,
                SharingInvitationProtocol.EncodeInvitation(message), cancellationToken).ConfigureAwait(false);
            if (!SharingInvitationProtocol.TryDecodeInvitationReceipt(reply, out var alreadyAccepted))
                throw new InvalidDataException("A paired device answered an invitation with something else.");

            await _invitations.MarkDeliveredAsync(invitation, alreadyAccepted, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogInformation(exception,
                "An invitation to a shared Connection could not reach its paired device; it is sent again when the device is next found");
            await _invitations.MarkAttemptFailedAsync(invitation, CancellationToken.None).ConfigureAwait(false);
            return false;
        }
    }

    private async Task<bool> WithdrawAsync(TrustedDevice device, Guid connectionId, CancellationToken cancellationToken)
    {
        try
        {
            await _transport.SendAsync(device.DeviceId, SharingInvitationProtocol.Withdraw,
                SharingInvitationProtocol.EncodeWithdrawal(connectionId), cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            // The device's own copy is refused by this one's broker all the same.
            _logger.LogInformation(exception, "A paired device could not be told that a Connection is no longer shared with it");
            return false;
        }
    }

    /// <summary>
    /// What the device is offered: the Connection's name and kind, with its Workspace when the
    /// device was given the Workspace; null once the Connection is gone.
    /// </summary>
    private async Task<SharingInvitationMessage?> MessageForAsync(
        TrustedDevice device, SharingInvitation invitation, CancellationToken cancellationToken)
    {
        var connections = await _connections.ListConnectionsAsync(cancellationToken).ConfigureAwait(false);
        var connection = connections.FirstOrDefault(candidate => candidate.Id == invitation.ConnectionId);
        if (connection is null)
            return null;

        var workspaceGrants = await _grants.ListForWorkspaceAsync(connection.WorkspaceId, cancellationToken)
            .ConfigureAwait(false);
        var throughWorkspace = workspaceGrants.Any(grant =>
            grant.WorkspaceId == connection.WorkspaceId && grant.AppliesTo(PeerOf(device)));
        return new SharingInvitationMessage(
            connection.Id,
            ConnectionName.LabelFor(connection.Name, connection.ProviderType, connection.RootPath),
            connection.ProviderType,
            invitation.Permissions,
            throughWorkspace ? connection.WorkspaceId : null,
            throughWorkspace ? connection.WorkspaceName : null);
    }

    /// <summary>The owner's answer to a device's accept or decline.</summary>
    private async Task<ReadOnlyMemory<byte>> HandleResponseAsync(DeviceRequest request, CancellationToken cancellationToken)
    {
        if (!SharingInvitationProtocol.TryDecodeResponse(request.Body.Span, out var response))
            throw new DeviceRequestRejectedException();

        var peer = new SharingPeer(request.Peer.DeviceId, request.Peer.PairedAt);
        var invitation = await _invitations.FindAsync(peer.DeviceId, response!.ConnectionId, cancellationToken)
            .ConfigureAwait(false);
        var permissions = await _authorizer.PermissionsAsync(peer, response.ConnectionId, cancellationToken)
            .ConfigureAwait(false);

        SharingResponseReply reply;
        if (invitation is null || !invitation.AppliesTo(peer) || permissions == SharingPermissions.None
            || invitation.State == SharingInvitationState.Declined || invitation.IsExpiredAt(_invitations.Now))
        {
            reply = new SharingResponseReply(SharingResponseOutcome.Withdrawn, SharingPermissions.None);
        }
        else if (response.Answer == SharingInvitationAnswer.Declined)
        {
            await _invitations.RecordAnswerAsync(invitation.Id, SharingInvitationAnswer.Declined, cancellationToken)
                .ConfigureAwait(false);
            reply = new SharingResponseReply(SharingResponseOutcome.Declined, SharingPermissions.None);
        }
        else if (response.PermissionsSeen != permissions)
        {
            reply = new SharingResponseReply(SharingResponseOutcome.OfferChanged, permissions);
        }
        else
        {
            await _invitations.RecordAnswerAsync(invitation.Id, SharingInvitationAnswer.Accepted, cancellationToken)
                .ConfigureAwait(false);
            reply = new SharingResponseReply(SharingResponseOutcome.Accepted, permissions);
        }

        _logger.LogInformation("A paired device answered an invitation to a shared Connection: {Outcome}", reply.Outcome);
        Changed?.Invoke(this, EventArgs.Empty);
        return SharingInvitationProtocol.EncodeResponseReply(reply);
    }

    private static SharingPeer PeerOf(TrustedDevice device) => new(device.DeviceId, device.PairedAt);
}
