namespace Allalin.Core;

/// <summary>What a sync does when both sides changed the same file.</summary>
public enum SyncConflictPolicy
{
    /// <summary>
    /// Unknown is the zero default and is never a policy a sync runs with.
    /// </summary>
    Unknown,
    Ask,
    KeepBoth,
    KeepNewer,
    KeepLocal,
    KeepRemote,
}
