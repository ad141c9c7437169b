namespace Allalin.UI.Drives;

/// <summary>
///     Where a connection's mount stands. Not one bool: <c>AlreadyMounted</c> is a drive something else mounted, and
///     unmounting that would pull it out from under its owner.
/// </summary>
public enum DriveMountState
{
    /// <summary>
    /// Zero means the state hasn't been read yet.
    /// </summary>
    Unknown = 0,
    Mounted,
    AlreadyMounted,
    Unmounted,
    NotRequested,
    Failed
}

public enum DrivePlatform
{
    /// <summary>
    /// Zero means the platform wasn't recognised.
    /// </summary>
    Unknown = 0,
    Linux,
    MacOs,
    Windows
}

public enum RcloneSource
{
    /// <summary>
    /// None is zero: no rclone was found.
    /// </summary>
    None = 0,
    Bundled,
    BundledCopy,
    Installed
}
