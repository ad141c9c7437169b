namespace Allalin.UI;

/// <summary>
///     What a widget needs before it has anything to say.
/// </summary>
public enum DashboardWidgetRequirement
{
    /// <summary>
    /// ActiveWorkspace is zero, so a widget that says nothing needs a workspace.
    /// </summary>
    ActiveWorkspace = 0,
    Connection,

    /// <summary>For a widget that describes this device, which has nothing to do with what's connected.</summary>
    LocalStorage
}

/// <summary>
///     Where a gauge's numbers came from.
/// </summary>
public enum DashboardDataSource
{
    /// <summary>
    /// DetectedStorage is zero, the source a gauge reports when none was set.
    /// </summary>
    DetectedStorage = 0,
    ListingCache,
    FolderWalk,
    ConnectionRepository,
    ActivityLog,
    SshSessions,
    TransferQueue,
    TransferHistory
}
