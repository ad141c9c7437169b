namespace Allalin.Core;

/// <summary>
/// Decides whether one device's request is allowed, by combining the permissions that device's
/// relationship names with what the share link it used was really given.
/// </summary>
public sealed class SharingAuthorizer
{
    private readonly ISharingGrantStore _grants;

    /// <summary>
    /// Creates the authorizer that checks the access you have granted one peer device.
    /// </summary>
    public SharingAuthorizer(ISharingGrantStore grants)
    {
        ArgumentNullException.ThrowIfNull(grants, nameof(grants));

        _grants = grants;
    }

    /// <summary>
    /// Whether this peer is allowed to make this request, using the same rules as
    /// <see cref="EnsureAllowedAsync"/>.
    /// </summary>
    public async Task<bool> IsAllowedAsync(
        SharingPeer peer,
        SharingAccessRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));

        // An empty device id is refused outright, before any grant is looked up.
        if (peer.DeviceId == Guid.Empty)
        {
            return false;
        }

        // Every requirement must be met; the first one that fails denies the request without
        // checking the rest.
        foreach (var requirement in SharingRequirements.For(request))
        {
            if (!SharingRoles.Grants(await PermissionsAsync(
                    peer,
                    requirement.ConnectionId,
                    cancellationToken).ConfigureAwait(false),
                requirement.Permissions))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Throws <see cref="SharingAccessDeniedException"/> unless this peer is allowed to make this request.
    /// </summary>
    public async Task EnsureAllowedAsync(
        SharingPeer peer,
        SharingAccessRequest request,
        CancellationToken cancellationToken = default)
    {
        if (!await IsAllowedAsync(peer, request, cancellationToken).ConfigureAwait(false))
        {
            throw new SharingAccessDeniedException();
        }
    }

    /// <summary>
    /// The permissions this peer has over one Connection, exactly as a request enforces them:
    /// the peer's grant limited by what its share link named.
    /// </summary>
    public async Task<SharingPermissions> PermissionsAsync(
        SharingPeer peer,
        Guid connectionId,
        CancellationToken cancellationToken = default)
    {
        // An empty id on either side yields None without querying the store.
        if (peer.DeviceId == Guid.Empty || connectionId == Guid.Empty)
        {
            return SharingPermissions.None;
        }

        var grants = await _grants.FindGrantsAsync(peer.DeviceId, connectionId, cancellationToken).ConfigureAwait(false);
        return SharingPolicy.EffectivePermissions(peer, grants);
    }

    /// <summary>
    /// Every Connection this device has granted the peer at least Browse over, with the peer's
    /// effective permissions on each.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, SharingPermissions>> SharedConnectionsAsync(
        SharingPeer peer,
        CancellationToken cancellationToken = default)
    {
        var shared = new Dictionary<Guid, SharingPermissions>();
        if (peer.DeviceId == Guid.Empty)
        {
            return shared;
        }

        foreach (var grants in await _grants.ListGrantsAsync(peer.DeviceId, cancellationToken).ConfigureAwait(false))
        {
            var permissions = SharingPolicy.EffectivePermissions(peer, grants);
            // Connections below Browse are left out even when a grant for them exists.
            if (SharingRoles.Grants(permissions, SharingPermissions.Browse))
            {
                shared[grants.ConnectionId] = permissions;
            }
        }

        return shared;
    }
}
