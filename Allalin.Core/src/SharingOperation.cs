namespace Allalin.Core;

/// <summary>
/// What a paired device asks to do on a shared Connection; <see cref="SharingRequirements"/> says which permissions each needs.
/// </summary>
public enum SharingOperation
{
    Browse,
    Download,
    Upload,
    CreateFolder,
    Rename,
    Move,
    Copy,
    Delete,
}
