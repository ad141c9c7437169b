namespace Allalin.Core;

/// <summary>
/// A view of one live grant on this device: which shared Connection a device is using, with
/// what access, for how long, and whether the work inside it is still going.
/// </summary>
public sealed record SharedConnectionSessionInfo(
    Guid SessionId,
    SharingPeer Peer,
    Guid ConnectionId,
    SharingPermissions Permissions,
    DateTimeOffset OpenedAt,
    DateTimeOffset LastActivityAt,
    DateTimeOffset ExpiresAt,
    int ActiveRequests,
    int OpenHandles,
    SharedConnectionHealth Health,
    bool Disconnected);

/// <summary>
/// One live session came to an end, and why.
/// </summary>
public sealed record SharedConnectionSessionEnded(
    SharedConnectionSessionInfo Session,
    SharedConnectionSessionEnd Reason);

/// <summary>
/// The health of a shared Connection changed.
/// </summary>
public sealed record SharedConnectionHealthChange(Guid ConnectionId, SharedConnectionHealth Health);
