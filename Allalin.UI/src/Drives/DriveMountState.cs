namespace Allalin.UI.Drives;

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
    /// <summary>True while a mount exists, whether Allalin mounted it or found it already there.</summary>
    public bool IsMounted => State is DriveMountState.Mounted or DriveMountState.AlreadyMounted;
}

/// <summary>
/// Carries the new status of one drive when its state changes.
/// </summary>
public sealed class DriveMountChangedEventArgs(DriveMountStatus status) : EventArgs
{
    public DriveMountStatus Status { get; } = status;
}
