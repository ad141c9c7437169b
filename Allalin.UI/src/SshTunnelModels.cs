using Allalin.Core;

namespace Allalin.UI;

/// <summary>
/// Renderer-free drafts and snapshots for the SSH tunnel drawer. Actually opening
/// ports remains in <c>Allalin.Providers</c>; this file describes only user intent and
/// observable state.
/// </summary>
public sealed record SshTunnelDraft(
    string Name,
    Guid ConnectionId,
    SshTunnelKind Kind,
    string BindAddress,
    int BindPort,
    string? DestinationHost,
    int? DestinationPort,
    bool AutoReconnect);

/// <summary>
/// Snapshot of tunnel counters for the panel. The byte and connection totals are long so that large
/// running totals fit, while the number of active connections is held as an int.
/// </summary>
public sealed record SshTunnelTraffic(long BytesTransferred, int ActiveConnections, long ConnectionCount);

/// <summary>
/// Lightweight UI projection of a persisted SSH connection. It is intentionally not
/// the Data entity, because opening and shutting down a drawer must not navigate or
/// mutate the loaded entity graph.
/// </summary>
public sealed record SshTunnelHost(Guid ConnectionId, string Label, string WorkspaceName, SshConnectionStatus Status);

/// <summary>
/// One timestamped log line. DateTimeOffset keeps the offset with the instant, so entries can be
/// ordered and displayed without assuming the local time zone.
/// </summary>
public sealed record SshTunnelLogEntry(DateTimeOffset At, SshTunnelLogLevel Level, string Message);
