namespace Allalin.UI;

/// <summary>The wire vocabulary: never renamed once shipped, only added to, or a running copy stops understanding the second one.</summary>
public enum InstanceCommand
{
    /// <summary>
    /// Values cross between running copies, so their meaning must stay fixed.
    /// </summary>
    Unknown = 0,
    Activate,
    MountDrives,
}

/// <summary>
///     What starting this copy of the application came to.
/// </summary>
public enum InstanceRole
{
    /// <summary>
    /// Zero means startup hasn't settled on a role yet.
    /// </summary>
    Unknown = 0,
    Owner,
    HandedOff,
    AlreadyRunningButUnreachable,
    HeadlessRemount,
    RemountAlreadyRunning,
}
