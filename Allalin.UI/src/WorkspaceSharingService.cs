/*
 * Saves and reads which paired devices may use a Workspace and its Connections. Each change reads
 * a device's current permissions over the Workspace's Connections, writes the Workspace grant and
 * the Connection grants in one call to the grant repository, then passes those earlier permissions
 * to the Connection sharing service, which updates that device's offers and reports what was
 * delivered. A device is identified by its id together with the moment it was paired. Loading
 * builds one recipient for each device whose Workspace grant gives some access, and a newly saved
 * Connection is offered in the background to the devices its Workspace is shared with.
 */
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;
using Allalin.Security;

namespace Allalin.UI;

/// <summary>
/// A Workspace's grants to paired devices, and what changes when a choice of access is saved.
///
/// The grants for the Workspace and for its Connections are <i>applied</i> as one piece.
/// Then the offers to the device are <i>updated</i> from what it was allowed before, and
/// what was delivered is returned.
/// </summary>
public sealed class WorkspaceSharingService : INewConnectionSharing
{
    private readonly SharingGrantRepository _grants;
    private readonly SharingInvitationRepository _invitations;
    private readonly ConnectionRepository _connections;
    /// <summary>
    /// Used both before and after grants are written: it reads a device's permissions first and
    /// then updates the offers from that snapshot.
    /// </summary>
    private readonly ConnectionSharingService _offers;
    private readonly TrustedDeviceStore _trusted;
    private readonly ILogger<WorkspaceSharingService> _logger;

    public WorkspaceSharingService(
        SharingGrantRepository grants,
        SharingInvitationRepository invitations,
        ConnectionRepository connections,
        ConnectionSharingService offers,
        TrustedDeviceStore trusted,
        ILogger<WorkspaceSharingService> logger)
    {
        ArgumentNullException.ThrowIfNull(grants);
        ArgumentNullException.ThrowIfNull(invitations);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(offers);
        ArgumentNullException.ThrowIfNull(trusted);
        ArgumentNullException.ThrowIfNull(logger);
        _grants = grants;
        _invitations = invitations;
        _connections = connections;
        _offers = offers;
        _trusted = trusted;
        _logger = logger;
    }

    /// <summary>The sharing of Connections on their own, for the sheet that covers them.</summary>
    public ConnectionSharingService Offers => _offers;

    /// <summary>The paired devices the Workspace is shared with — every one whose default grant
    /// gives some access — the access each is given to its <i>Connections</i>, and what is
    /// waiting.</summary>
    public async Task<WorkspaceSharingState> LoadAsync(
        Guid workspaceId, CancellationToken cancellationToken = default)
    {
        // A null answer means the Workspace is gone, so loading stops here rather than showing an
        // empty screen.
        var sharesNew = await _grants.FindSharesNewConnectionsAsync(workspaceId, cancellationToken)
            .ConfigureAwait(false)
                ?? throw new InvalidOperationException("The Workspace is no longer on this computer.");
        // Filtered in memory from the full Connection list.
        var connections = await ConnectionsInAsync(workspaceId, cancellationToken).ConfigureAwait(false);

        var devices = await _trusted.ListAsync(cancellationToken).ConfigureAwait(false);
        var grants = await _grants.ListForWorkspaceAsync(workspaceId, cancellationToken).ConfigureAwait(false);
        // Invitations are gathered Connection by Connection, so the number of queries grows with
        // the number of Connections in the Workspace.
        var invitations = new List<SharingInvitation>();
        foreach (var connection in connections)
        {
            invitations.AddRange(await _invitations.ListForConnectionAsync(connection.Id, cancellationToken)
                .ConfigureAwait(false));
        }

        var recipients = new List<WorkspaceRecipient>();
        foreach (var device in devices)
        {
            var peer = PeerOf(device);
            // The first grant for this Workspace that matches both the device id and its pairing
            // time is taken as the default, so a device paired again at another time does not pick
            // up the old grant.
            var defaultGrant = grants.FirstOrDefault(grant =>
                grant.WorkspaceId == workspaceId && grant.AppliesTo(peer));
            // Devices with no Workspace grant, or one set to NoAccess, are left out of the
            // recipients.
            if (defaultGrant is null || defaultGrant.Role == SharingRole.NoAccess)
            {
                continue;
            }

            // Both dictionaries are keyed by Connection id, so two grants or two invitations for
            // the same Connection and peer would make ToDictionary throw.
            recipients.Add(new WorkspaceRecipient(
                device,
                defaultGrant,
                grants
                    .Where(grant => grant.ConnectionId is not null && grant.AppliesTo(peer))
                    .ToDictionary(grant => grant.ConnectionId!.Value),
                invitations
                    .Where(invitation => invitation.AppliesTo(peer))
                    .ToDictionary(invitation => invitation.ConnectionId)));
        }

        return new WorkspaceSharingState(sharesNew, connections, recipients);
    }

    /// <summary>Gives the Workspace and the chosen Connections in it to the paired devices,
    /// each with the access the choice gives it.</summary>
    public async Task<IReadOnlyList<SharingDelivery>> ShareAsync(
        Guid workspaceId,
        IReadOnlyCollection<TrustedDevice> devices,
        SharingRole defaultRole,
        SharingPermissions defaultCustom,
        IReadOnlyCollection<WorkspaceConnectionAccess> connections,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(connections);
        EnsureDefaultGivesAccess(defaultRole, defaultCustom);

        var inWorkspace = await ConnectionIdsInAsync(workspaceId, cancellationToken).ConfigureAwait(false);
        // Entries with no role or with NoAccess are dropped, so sharing only adds grants. For
        // example, of three Connections chosen as Viewer, null and NoAccess, only the first is
        // written.
        var chosen = connections.Where(access => access.Role is not null and not SharingRole.NoAccess)
            .ToList();
        // Runs after the filter, so a dropped entry for a Connection that has since left the
        // Workspace does not cause a failure.
        EnsureBelongs(chosen, inWorkspace);

        var deliveries = new List<SharingDelivery>();
        // A device listed twice is shared with once, using the first entry for its id.
        foreach (var device in devices.DistinctBy(device => device.DeviceId))
        {
            // Devices are handled one after another; if one throws, the loop ends and the
            // deliveries of the devices already done are not returned.
            deliveries.Add(await ApplyAsync(
                    workspaceId, device, defaultRole, defaultCustom, chosen, inWorkspace, cancellationToken)
                .ConfigureAwait(false));
        }

        _logger.LogInformation("Shared a Workspace with {Count} paired device(s)", deliveries.Count);
        return deliveries;
    }

    /// <summary>Changes one paired device's access to the Workspace and to its
    /// Connections.</summary>
    public async Task<SharingDelivery> ChangeAsync(
        Guid workspaceId,
        TrustedDevice device,
        SharingRole defaultRole,
        SharingPermissions defaultCustom,
        IReadOnlyCollection<WorkspaceConnectionAccess> connections,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(connections);
        EnsureDefaultGivesAccess(defaultRole, defaultCustom);

        var inWorkspace = await ConnectionIdsInAsync(workspaceId, cancellationToken).ConfigureAwait(false);
        // Unlike sharing, every entry is kept here, so a null or NoAccess role is written for that
        // Connection.
        EnsureBelongs(connections, inWorkspace);

        var delivery = await ApplyAsync(
                workspaceId, device, defaultRole, defaultCustom, connections, inWorkspace, cancellationToken)
            .ConfigureAwait(false);

        _logger.LogInformation("Changed what a paired device may do with a shared Workspace");
        return delivery;
    }

    /// <summary>Stops sharing a Workspace — and its Connections — with a paired device.</summary>
    public async Task RemoveRecipientAsync(
        Guid workspaceId, TrustedDevice device, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);

        var inWorkspace = await ConnectionIdsInAsync(workspaceId, cancellationToken).ConfigureAwait(false);
        // Must be read before the grants change, because the offer update compares against it.
        var before = await _offers.PermissionsAsync(device, inWorkspace, cancellationToken)
            .ConfigureAwait(false);

        // A null role with no custom permissions is written for the Workspace and for every
        // Connection now in it.
        var updates = new List<SharingGrantUpdate>
        {
            new(SharingScope.Workspace, workspaceId, Role: null, CustomPermissions: 0),
        };
        updates.AddRange(inWorkspace.Select(connectionId => new SharingGrantUpdate(
            SharingScope.Connection, connectionId, Role: null, CustomPermissions: 0)));
        await _grants.ApplyAsync(PeerOf(device), updates, cancellationToken).ConfigureAwait(false);

        // With the grants cleared, the offers are updated from the permissions the device had
        // before the change.
        await _offers.UpdateOffersAsync(device, before, inWorkspace, cancellationToken)
            .ConfigureAwait(false);
        _logger.LogInformation("Stopped sharing a Workspace with a paired device");
    }

    /// <summary>Turns sharing of a Workspace's <i>new</i> Connections automatically on or off.</summary>
    public Task<bool> SetSharesNewConnectionsAsync(
        Guid workspaceId, bool enabled, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "Sharing new Connections of a Workspace automatically was turned {State}",
            enabled ? "on" : "off");
        // Only the repository is changed; no offers are sent here, and new Connections are offered
        // later through ShareNewConnectionAsync.
        return _grants.SetSharesNewConnectionsAsync(workspaceId, enabled, cancellationToken);
    }

    /// <summary>The one Connection just saved is offered to every paired device its Workspace is
    /// shared with.</summary>
    public async Task ShareNewConnectionAsync(
        Guid connectionId, CancellationToken cancellationToken = default)
    {
        // The repository decides which peers receive the Connection and returns them; an empty
        // list means nothing was granted.
        var peers = await _grants.ShareNewConnectionAsync(connectionId, cancellationToken)
            .ConfigureAwait(false);
        if (peers.Count == 0)
        {
            return; // not shared, or no paired device is shared with its Workspace
        }
        _logger.LogInformation(
            "Shared a new Connection with {Count} device(s) its Workspace is shared with", peers.Count);

        var trusted = await _trusted.ListAsync(cancellationToken).ConfigureAwait(false);
        // A trusted device matches only when both its id and its pairing time in ticks equal a
        // returned peer's, so a device paired again since the grant is not offered the Connection.
        var recipients = trusted.Where(device =>
                peers.Any(peer =>
                    peer.DeviceId == device.DeviceId && peer.PairedAtUtcTicks == device.PairedAt.UtcTicks))
            .ToList();

        // Off the calling path: offering it can take longer than the save that caused it.
        _ = Task.Run(async () =>
        {
            // Runs with CancellationToken.None, so cancelling the save does not stop the offers.
            foreach (var device in recipients)
            {
                try
                {
                    // An empty earlier permission set makes the Connection count as newly allowed
                    // for this device.
                    await _offers.UpdateOffersAsync(device, new Dictionary<Guid, SharingPermissions>(),
                            new[] { connectionId }, CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Each failure is logged and the loop moves on, so one device's failure does
                    // not keep the others from being offered the Connection.
                    _logger.LogWarning(ex,
                        "A paired device could not be invited to a newly shared Connection; " +
                        "it is invited again when next found");
                }
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Shared by sharing and changing: snapshot, write all grants for the peer at once, then update
    /// the offers.
    /// </summary>
    private async Task<SharingDelivery> ApplyAsync(
        Guid workspaceId,
        TrustedDevice device,
        SharingRole defaultRole,
        SharingPermissions defaultCustom,
        IReadOnlyCollection<WorkspaceConnectionAccess> connections,
        IReadOnlyList<Guid> inWorkspace,
        CancellationToken cancellationToken)
    {
        var before = await _offers.PermissionsAsync(device, inWorkspace, cancellationToken)
            .ConfigureAwait(false);

        var updates = new List<SharingGrantUpdate>
        {
            new(SharingScope.Workspace, workspaceId, defaultRole, defaultCustom),
        };
        // The Workspace grant comes first, followed by one update for each given Connection
        // access, all sent in a single call.
        updates.AddRange(connections.Select(access => new SharingGrantUpdate(
            SharingScope.Connection, access.ConnectionId, access.Role, access.CustomPermissions)));
        await _grants.ApplyAsync(PeerOf(device), updates, cancellationToken).ConfigureAwait(false);

        // The delivery returned is what the offer update reports for this device.
        return await _offers.UpdateOffersAsync(device, before, inWorkspace, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<ConnectionSummary>> ConnectionsInAsync(
        Guid workspaceId, CancellationToken cancellationToken)
    {
        // Every Connection is listed and then filtered by Workspace id.
        var all = await _connections.ListConnectionsAsync(cancellationToken).ConfigureAwait(false);
        return all.Where(connection => connection.WorkspaceId == workspaceId).ToList();
    }

    private async Task<IReadOnlyList<Guid>> ConnectionIdsInAsync(
        Guid workspaceId, CancellationToken cancellationToken)
    {
        var connections = await ConnectionsInAsync(workspaceId, cancellationToken).ConfigureAwait(false);
        return connections.Select(connection => connection.Id).ToList();
    }

    private static void EnsureDefaultGivesAccess(SharingRole role, SharingPermissions custom)
    {
        // Rejects a role that cannot be offered and any role whose permissions, custom ones
        // included, add up to None.
        if (!ConnectionSharingService.CanOffer(role) ||
            SharingRoles.PermissionsOf(role, custom) == SharingPermissions.None)
        {
            throw new ArgumentException(
                "A Workspace's default access must allow something.", nameof(role));
        }
    }

    private static void EnsureBelongs(
        IEnumerable<WorkspaceConnectionAccess> connections, IReadOnlyList<Guid> inWorkspace)
    {
        // Uses a linear Contains on the list, so each entry costs a scan over the Workspace's
        // Connection ids.
        if (connections.Any(access => !inWorkspace.Contains(access.ConnectionId)))
        {
            throw new InvalidOperationException("A Connection is no longer in this Workspace.");
        }
    }

    /// <summary>
    /// Pairs the device id with its pairing time, the key that grants and invitations are matched
    /// on.
    /// </summary>
    private static SharingPeer PeerOf(TrustedDevice device)
        => new(device.DeviceId, device.PairedAt);
}

/// <summary>Who may read a shared Workspace's <i>Connections</i> — shown on the Workspace's
/// access screen.</summary>
public sealed record WorkspaceSharingState(
    bool SharesNewConnections,
    IReadOnlyList<ConnectionSummary> Connections,
    IReadOnlyList<WorkspaceRecipient> Recipients);

/// <summary>One paired device the Workspace's <i>Connections</i> are shared with.</summary>
public sealed record WorkspaceRecipient(
    TrustedDevice Device,
    SharingGrant DefaultGrant,
    IReadOnlyDictionary<Guid, SharingGrant> ConnectionGrants,
    IReadOnlyDictionary<Guid, SharingInvitation> Invitations);
