using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;
using Allalin.Security;

namespace Allalin.UI;

/// <summary>
/// Reads what the sidebar's Sharing section shows: the Connections other devices share with this
/// one, and the Workspaces and Connections this one shares, each with its recipients.
/// </summary>
public sealed class SharedResourcesReader
{
    private readonly SharedConnectionReferenceRepository _references;
    private readonly SharingGrantRepository _grants;
    private readonly SharingInvitationRepository _invitations;
    private readonly ConnectionRepository _connections;
    private readonly TrustedDeviceStore _trusted;
    private readonly ILogger<SharedResourcesReader> _logger;
    private readonly SharedConnectionAccessRepository _accessLog;
    private readonly PairedDeviceLocator? _owners;
    private readonly Func<IReadOnlyList<SharedConnectionSessionInfo>> _openSessions;
    private readonly ConnectionSharingService _sharing;

    /// <param name="owners">Finds the devices that own what is shared with this one, or null when none can be looked for.</param>
    /// <param name="openSessions">The sessions paired devices have open on this device's Connections now.</param>
    /// <param name="inbox">Where invitations from other devices arrive, are withdrawn and answered.</param>
    public SharedResourcesReader(
        SharedConnectionReferenceRepository references,
        SharingGrantRepository grants,
        SharingInvitationRepository invitations,
        ConnectionRepository connections,
        TrustedDeviceStore trusted,
        ILogger<SharedResourcesReader> logger,
        SharedConnectionAccessRepository accessLog,
        PairedDeviceLocator? owners,
        Func<IReadOnlyList<SharedConnectionSessionInfo>> openSessions,
        ConnectionSharingService sharing,
        SharedConnectionInbox inbox)
    {
        ArgumentNullException.ThrowIfNull(references);
        ArgumentNullException.ThrowIfNull(grants);
        ArgumentNullException.ThrowIfNull(invitations);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(trusted);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(accessLog);
        ArgumentNullException.ThrowIfNull(openSessions);
        ArgumentNullException.ThrowIfNull(sharing);
        ArgumentNullException.ThrowIfNull(inbox);
        _references = references;
        _grants = grants;
        _invitations = invitations;
        _connections = connections;
        _trusted = trusted;
        _logger = logger;
        _accessLog = accessLog;
        _owners = owners;
        _openSessions = openSessions;
        _sharing = sharing;

        _sharing.Changed += OnChanged;
        inbox.Changed += OnChanged;
        _accessLog.Changed += OnChanged;
        _trusted.Changed += OnChanged;
        _grants.GrantsChanged += (_, _) => OnChanged(this, EventArgs.Empty);
    }

    /// <summary>Raised when what is shared, with whom, or its use has changed.</summary>
    public event EventHandler? Changed;

    /// <summary>Whether the owners of what is shared with this device can be looked for.</summary>
    public bool ChecksOwners => _owners is not null;

    /// <summary>Whether the device that owns something shared with this one answers now.</summary>
    public async Task<bool> IsOwnerReachableAsync(Guid ownerDeviceId, CancellationToken cancellationToken = default)
        => _owners is not null && await _owners.IsReachableAsync(ownerDeviceId, cancellationToken).ConfigureAwait(false);

    /// <summary>The accepted Connections shared with this device, and how many invitations wait.</summary>
    public async Task<SharedWithMe> ReadSharedWithMeAsync(CancellationToken cancellationToken = default)
    {
        var references = await _references.ListAsync(cancellationToken).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;
        return new SharedWithMe(
            [.. references.Where(reference => reference.IsActive)],
            references.Count(reference => reference.IsInvited && !reference.IsExpiredAt(now)));
    }

    /// <summary>The Workspaces and Connections this device shares, each with the devices it is shared with.</summary>
    public async Task<SharedByMe> ReadSharedByMeAsync(CancellationToken cancellationToken = default)
    {
        var grants = await _grants.ListAllAsync(cancellationToken).ConfigureAwait(false);
        if (grants.Count == 0)
            return new SharedByMe([], RecipientsUnreadable: false);

        IReadOnlyList<TrustedDevice> devices;
        var unreadable = false;
        try
        {
            devices = await _trusted.ListAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // With the device roster locked away, the grants still say what is shared; only who with is unknown.
            _logger.LogInformation(exception, "The paired devices could not be read for the Sharing section");
            devices = [];
            unreadable = true;
        }

        var connections = await _connections.ListConnectionsAsync(cancellationToken).ConfigureAwait(false);
        var invitations = await _invitations.ListAllAsync(cancellationToken).ConfigureAwait(false);
        var accesses = await _accessLog.ListAsync(cancellationToken).ConfigureAwait(false);
        var sessions = _openSessions();
        var now = _invitations.Now;

        SharedRecipient RecipientOf(TrustedDevice device, SharingGrant grant, SharingPermissions permissions,
            IReadOnlyCollection<Guid> connectionIds)
        {
            var peer = new SharingPeer(device.DeviceId, device.PairedAt);
            var statuses = invitations
                .Where(invitation => connectionIds.Contains(invitation.ConnectionId) && invitation.AppliesTo(peer))
                .Select(invitation => StatusOf(invitation, now))
                .ToList();
            return new SharedRecipient(
                device.DeviceId,
                device.Name,
                grant.Role,
                permissions,
                statuses.Count == 0 ? SharedRecipientStatus.NoInvitation : statuses.Min(),
                accesses.Where(access => connectionIds.Contains(access.ConnectionId) && access.AppliesTo(peer))
                    .Select(access => (DateTimeOffset?)access.LastAccessedAt).Max(),
                sessions.Any(session => session.Peer == peer && connectionIds.Contains(session.ConnectionId)),
                connectionIds.Count);
        }

        var resources = new List<SharedByMeResource>();
        foreach (var workspace in connections.GroupBy(connection => (connection.WorkspaceId, connection.WorkspaceName)))
        {
            var inWorkspace = workspace.Select(connection => connection.Id).ToList();
            var recipients = new List<SharedRecipient>();
            foreach (var device in devices)
            {
                var peer = new SharingPeer(device.DeviceId, device.PairedAt);
                var defaultGrant = grants.FirstOrDefault(grant => grant.WorkspaceId == workspace.Key.WorkspaceId && grant.AppliesTo(peer));
                if (defaultGrant is null)
                    continue;
                var permissions = await _sharing.PermissionsAsync(device, inWorkspace, cancellationToken).ConfigureAwait(false);
                recipients.Add(RecipientOf(device, defaultGrant, defaultGrant.Permissions,
                    [.. permissions.Where(pair => pair.Value != SharingPermissions.None).Select(pair => pair.Key)]));
            }

            if (recipients.Count > 0 || unreadable && grants.Any(grant => grant.WorkspaceId == workspace.Key.WorkspaceId))
                resources.Add(new SharedByMeResource(SharedResourceKind.Workspace, workspace.Key.WorkspaceId, workspace.Key.WorkspaceName, null, recipients));
        }

        foreach (var connection in connections)
        {
            var recipients = new List<SharedRecipient>();
            foreach (var device in devices)
            {
                var peer = new SharingPeer(device.DeviceId, device.PairedAt);
                // A Connection that follows its Workspace is listed under that Workspace instead.
                var grant = grants.FirstOrDefault(grant => grant.ConnectionId == connection.Id && grant.AppliesTo(peer));
                if (grant is null || grant.FollowsWorkspace || grant.Permissions == SharingPermissions.None)
                    continue;
                recipients.Add(RecipientOf(device, grant, grant.Permissions, [connection.Id]));
            }

            if (recipients.Count > 0 || unreadable && grants.Any(grant => grant.ConnectionId == connection.Id && !grant.FollowsWorkspace))
            {
                resources.Add(new SharedByMeResource(SharedResourceKind.Connection, connection.Id,
                    ConnectionName.LabelFor(connection.Name, connection.ProviderType, connection.RootPath),
                    connection.ProviderType, recipients));
            }
        }

        return new SharedByMe(resources, unreadable);
    }

    /// <summary>Where one invitation stands, in the order a person needs to look at them: waiting first.</summary>
    private static SharedRecipientStatus StatusOf(SharingInvitation invitation, DateTimeOffset now)
        => invitation.IsExpiredAt(now)
            ? SharedRecipientStatus.Expired
            : invitation.State switch
            {
                SharingInvitationState.Pending => SharedRecipientStatus.Waiting,
                SharingInvitationState.Delivered => SharedRecipientStatus.Delivered,
                SharingInvitationState.Accepted => SharedRecipientStatus.Accepted,
                _ => SharedRecipientStatus.Declined,
            };

    private void OnChanged(object? sender, EventArgs args) => Changed?.Invoke(this, EventArgs.Empty);
}
