namespace Allalin.Core;

/// <summary>
/// Outcome of a command the Worker executed, carried across the process boundary. A value
/// the host does not recognise must be treated as a failure, never as success.
/// </summary>
public enum ConnectionBrokerStatus : byte
{
    /// <summary>
    /// Ok is the only success. The values cross a process boundary as bytes, so existing numbers
    /// must not change.
    /// </summary>
    Ok = 0,
    InvalidRequest = 1,
    NotFound = 2,
    AlreadyExists = 3,
    ParentMissing = 4,
    NotAFile = 5,
    NotSupported = 6,
    Unavailable = 7,
    Failed = 8,
    HandleNotFound = 9,
    TooManyOpen = 10,
    Incomplete = 11,
    SourceNotRemoved = 12,
    Busy = 13,
    SessionExpired = 14,
    ShuttingDown = 15,
    SessionEnded = 16,
}
