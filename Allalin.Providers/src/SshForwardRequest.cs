using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// One requested SSH port forward: where it listens and, for local and remote forwards, where it
/// leads. A dynamic forward has no destination.
/// </summary>
public sealed record SshForwardRequest(
    SshTunnelKind Kind,
    string BindAddress,
    int BindPort,
    string? DestinationHost = null,
    int? DestinationPort = null);
