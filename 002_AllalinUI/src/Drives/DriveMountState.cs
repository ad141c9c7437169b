namespace Allalin.UI.Drives;

/// <summary>
/// Where a drive is in its lifetime.
/// </summary>
public enum DriveMountState
{
    /// <summary>No mount exists for the Connection.</summary>
    NotMounted = 0,

    /// <summary>
    /// rclone has been started but has not yet reported a successful mount.
    /// </summary>
    Mounting = 1,

    /// <summary>The volume is mounted and the file system is reachable at its mount point.</summary>
    Mounted = 2,

    /// <summary>
    /// Something went wrong. <see cref="DriveMountStatus.Problem"/> says what.
    /// </summary>
    Failed = 3,
}

/// <summary>The state a single mount is in, which is what the user sees under its name.</summary>
/// <param name="ConnectionId">The Connection the drive shows the files of.</param>
/// <param name="State">Where that drive is in its lifetime.</param>
/// <param name="MountPoint">Where the drive is mounted.</param>
/// <param name="Problem">What went wrong, shown to the user.</param>
public sealed record DriveMountStatus(
    Guid ConnectionId,
    DriveMountState State,
    string? MountPoint,
    string? Problem)
{
    /// <summary>True while a mount exists, whether or not it has finished starting.</summary>
    public bool IsMounted => State is DriveMountState.Mounting or DriveMountState.Mounted;
}

/// <summary>
/// Carries the new status of one drive when its state changes.
/// </summary>
public sealed class DriveMountChangedEventArgs(DriveMountStatus status) : EventArgs
{
    public DriveMountStatus Status { get; } = status;
}

/// <summary>
/// Unknown covers any OS not matched by DrivePlatforms.Current.
/// </summary>
public enum DrivePlatform
{
    Unknown = 0,
    Windows,
    MacOs,
    Linux,
}
