namespace Allalin.Core;

/// Limits for the Mac-side broker's session, connection handle, and upload accounting.
///
/// These protect the Mac from misbehaving or malicious clients by capping how many
/// concurrent sessions and handles may exist and how long idle ones may live.
public sealed record ConnectionBrokerOptions
{
    /// Connection handles one client may hold at once.
    public int MaximumHandlesPerDevice { get; init; } = 16;

    /// Connection handles across every client combined.
    public int MaximumHandles { get; init; } = 128;

    /// How long an opened remote handle may sit unused before the Mac session closes
    /// it and its protocol connection.
    public TimeSpan HandleIdleTimeout { get; init; } = TimeSpan.FromMinutes(2);

    /// Items one page carries.
    public int MaximumPageItems { get; init; } = 1_000;

    /// How long a remote disconnect waits for a handle to come back free before the handle
    /// is dropped without a graceful close and the lease is released regardless.
    public TimeSpan HandleCloseTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// Logged-in sessions one client may attach to at once.
    public int MaximumSessionsPerDevice { get; init; } = 32;

    /// Logged-in sessions across every client combined.
    public int MaximumSessions { get; init; } = 256;

    /// Requests one session may have in flight at once.
    public int MaximumConcurrentRequestsPerSession { get; init; } = 8;

    /// Requests in flight for one client across all its sessions.
    public int MaximumConcurrentRequestsPerDevice { get; init; } = 16;

    /// Requests in flight Mac-wide.
    public int MaximumConcurrentRequests { get; init; } = 64;

    /// How long a logged-in session may sit unused before the Mac logs it out.
    public TimeSpan SessionIdleTimeout { get; init; } = TimeSpan.FromMinutes(10);

    /// A hard ceiling on how long any session may live, however busy.
    public TimeSpan MaximumSessionLifetime { get; init; } = TimeSpan.FromHours(12);

    /// How long a broken connection must remain broken before its session is closed.
    public TimeSpan DisconnectGracePeriod { get; init; } = TimeSpan.FromSeconds(30);

    /// How often an idle session re-checks that its Connection is still granted to its device.
    public TimeSpan AccessRecheckInterval { get; init; } = TimeSpan.FromSeconds(30);

    /// Consecutive failures before the Mac calls the remote unavailable.
    public int UnavailableAfterFailures { get; init; } = 3;

    /// How long shutdown waits for in-flight requests to complete.
    public TimeSpan ShutdownDrainTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// How often the broker checks whether any handle or session is overdue: half the shortest
    /// idle timeout or grace period, or the access re-check interval when that is shorter.
    internal TimeSpan SweepPeriod =>
        new[]
        {
            HandleIdleTimeout / 2,
            SessionIdleTimeout / 2,
            DisconnectGracePeriod / 2,
            AccessRecheckInterval
        }.Min();

    /// <summary>
    /// Limits are checked relative to each other, so changing one default can make a previously
    /// valid configuration throw.
    /// </summary>
    internal void Validate()
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(MaximumHandlesPerDevice, 1);
        // The global cap must sit at or above the per-client one.
        ArgumentOutOfRangeException.ThrowIfLessThan(MaximumHandles, MaximumHandlesPerDevice);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(HandleIdleTimeout, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThan(MaximumPageItems, 1);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(HandleCloseTimeout, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThan(MaximumSessionsPerDevice, 1);
        // Same rule as the handle caps: the global cap must sit at or above the per-client one.
        ArgumentOutOfRangeException.ThrowIfLessThan(MaximumSessions, MaximumSessionsPerDevice);
        ArgumentOutOfRangeException.ThrowIfLessThan(MaximumConcurrentRequestsPerSession, 1);
        // Each limit bounds a narrower scope than the one after it, so a narrower one
        // above its ceiling could never be reached.
        ArgumentOutOfRangeException.ThrowIfLessThan(
            MaximumConcurrentRequestsPerDevice, MaximumConcurrentRequestsPerSession);
        ArgumentOutOfRangeException.ThrowIfLessThan(
            MaximumConcurrentRequests, MaximumConcurrentRequestsPerDevice);
        // A session must stay idle at least as long as its handles, and live at least as long
        // as it may stay idle.
        ArgumentOutOfRangeException.ThrowIfLessThan(SessionIdleTimeout, HandleIdleTimeout);
        ArgumentOutOfRangeException.ThrowIfLessThan(MaximumSessionLifetime, SessionIdleTimeout);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(DisconnectGracePeriod, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(AccessRecheckInterval, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThan(UnavailableAfterFailures, 1);
        // Zero is allowed here, unlike the other timeouts, meaning shutdown does not wait for
        // in-flight requests.
        ArgumentOutOfRangeException.ThrowIfLessThan(ShutdownDrainTimeout, TimeSpan.Zero);
    }
}
