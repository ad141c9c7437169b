/*
 * Maps roles to permission sets and normalizes sets so that only known bits remain and any
 * non-empty set includes Browse. Grants tests one set against a requirement.
 */
namespace Allalin.Core;

public static class SharingRoles
{
    public const SharingPermissions All =
        SharingPermissions.Browse | SharingPermissions.Download | SharingPermissions.Upload |
        SharingPermissions.CreateFolder | SharingPermissions.Rename | SharingPermissions.Move |
        SharingPermissions.Delete;

    public const SharingPermissions ReadOnly = SharingPermissions.Browse | SharingPermissions.Download;

    public static SharingPermissions PermissionsOf(
        SharingRole role,
        SharingPermissions custom = SharingPermissions.None) => role switch
        {
            SharingRole.NoAccess => SharingPermissions.None,
            SharingRole.ReadOnly => ReadOnly,
            SharingRole.ReadWrite => All,
            SharingRole.Custom => Normalize(custom),
            SharingRole.SameAsWorkspace => SharingPermissions.None,
            _ => throw new ArgumentOutOfRangeException(nameof(role), role, "Unknown sharing role.")
        };

    public static SharingPermissions Normalize(SharingPermissions permissions)
    {
        SharingPermissions known = permissions & All;
        // Example: Delete alone becomes Delete plus Browse, while a value holding only unknown
        // bits becomes None.
        return known == SharingPermissions.None ? SharingPermissions.None : known | SharingPermissions.Browse;
    }

    public static bool Grants(this SharingPermissions granted, SharingPermissions required) =>
        required != SharingPermissions.None && (granted & required) == required;
}
