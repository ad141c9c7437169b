/*
 * Works out what a peer may do on one connection. The connection's own grant decides unless it
 * defers to the workspace grant. A missing, mismatched or non-applying grant gives no permissions.
 */
namespace Allalin.Core;

public static class SharingPolicy
{
    public static SharingPermissions EffectivePermissions(
        SharingPeer peer,
        ConnectionSharingGrants? grants)
    {
        if (grants == null)
            return SharingPermissions.None;

        var connection = grants.ConnectionGrant;
        if (connection == null || !connection.AppliesTo(peer) ||
            connection.ConnectionId != grants.ConnectionId)
            return SharingPermissions.None;
        // A deferring connection grant ignores its own Permissions entirely.
        if (!connection.FollowsWorkspace)
            return SharingRoles.Normalize(connection.Permissions);

        var workspace = grants.WorkspaceGrant;
        if (workspace == null || !workspace.AppliesTo(peer) ||
            workspace.Scope != SharingScope.Workspace)
            return SharingPermissions.None;
        return SharingRoles.Normalize(workspace.Permissions);
    }
}
