namespace Allalin.Security;

/// <summary>Bounds and timings governing a device session.</summary>
public sealed class DeviceSessionOptions
{
    /// <summary>How long either side waits for the other to advance a pending handshake.</summary>
    public TimeSpan OpenTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>How often an established session sends a heartbeat.</summary>
    public TimeSpan HeartbeatInterval { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>How long a pong is awaited.</summary>
    public TimeSpan HeartbeatTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>How long an established session may carry no message of any kind before it is closed.</summary>
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>The deadline applied to a request that names none.</summary>
    public TimeSpan DefaultRequestTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>The largest deadline any request may name.</summary>
    public TimeSpan MaximumRequestTimeout { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>The time a response may lag its own deadline before the exchange fails.</summary>
    public TimeSpan ResponseGracePeriod { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>How many requests are exchanged at once.</summary>
    public int MaximumConcurrentRequests { get; init; } = 16;

    /// <summary>How many live sessions one device may hold with a server at once.</summary>
    public int MaximumSessionsPerDevice { get; init; } = 4;
}
