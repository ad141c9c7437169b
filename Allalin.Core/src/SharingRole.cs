namespace Allalin.Core;

/// <summary>
/// The named access a <see cref="SharingGrant"/> gives; <see cref="SharingRoles.PermissionsOf"/> turns it into permissions.
/// </summary>
public enum SharingRole
{
    NoAccess,
    ReadOnly,
    ReadWrite,

    /// <summary>The grant's own set of permissions.</summary>
    Custom,

    /// <summary>A Connection that takes its Workspace's grant until the owner sets one for it.</summary>
    SameAsWorkspace,
}
