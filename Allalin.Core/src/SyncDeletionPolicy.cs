namespace Allalin.Core;

/// <summary>Which way a sync carries deletions.</summary>
public enum SyncDeletionPolicy
{
    /// <summary>
    /// Unknown is the zero default and is never a policy a sync runs with.
    /// </summary>
    Unknown,
    BothWays,
    ToRemoteOnly,
    ToLocalOnly,
    Never,
}
