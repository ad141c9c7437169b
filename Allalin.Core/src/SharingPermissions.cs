namespace Allalin.Core;

/// <summary>
/// What a paired device may do on a shared Connection, one flag per kind of action.
/// <see cref="SharingRoles.Normalize"/> adds <see cref="Browse"/> to any set that grants something.
/// </summary>
[Flags]
public enum SharingPermissions
{
    None = 0,
    Browse = 1 << 0,
    Download = 1 << 1,
    Upload = 1 << 2,
    CreateFolder = 1 << 3,
    Rename = 1 << 4,
    Move = 1 << 5,
    Delete = 1 << 6,
}
