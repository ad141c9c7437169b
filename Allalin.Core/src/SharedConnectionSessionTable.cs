/*
 * Tracks the sessions each peer holds on each Connection, admits broker calls against concurrency
 * and session limits, ends sessions, and drains active calls at shutdown. Admission reuses a
 * session whose recorded permissions the new ones still cover, ends it as revoked otherwise, and
 * opens missing sessions only after every limit passes. Every counter and session map is guarded
 * by one lock. Sessions are removed under that lock, but their calls are cancelled only after it
 * is released, so cancellation callbacks never run while it is held. Release undoes what admission
 * counted and updates the failure streak that health is derived from.
 */
namespace Allalin.Core;

/// <summary>
/// A brief proof that the other device can still reach a granted Connection. It carries no
/// location, byte range, file name or folder name.
/// </summary>
public sealed record SharedConnectionProbe(
    Guid ConnectionId,
    SharedConnectionHealth Health,
    TimeSpan? RoundTrip);

/// <summary>
/// One peer's use of one Connection; the table changes its settable members while holding its lock.
/// </summary>
internal sealed class SharedConnectionSession
{
    public Guid Id { get; } = Guid.NewGuid();

    public SharingPeer Peer { get; }

    public Guid ConnectionId { get; }

    public SharingPermissions Permissions { get; set; }

    /// <summary>
    /// Calls that use this session as source or target; when the session ends, these are the calls
    /// that get cancelled.
    /// </summary>
    public HashSet<BrokerCall> Calls { get; } = [];

    public DateTimeOffset OpenedAt { get; }

    public DateTimeOffset ExpiresAt { get; }

    public DateTimeOffset LastActivity { get; set; }

    /// <summary>
    /// Set by MarkDisconnected only when empty, so it keeps the first disconnect time; a new call
    /// clears it.
    /// </summary>
    public DateTimeOffset? DisconnectedSince { get; set; }

    /// <summary>
    /// Counts only calls that have this session as their source; being a call's target adds nothing
    /// here.
    /// </summary>
    public int ActiveRequests { get; set; }

    public int ConsecutiveFailures { get; set; }

    public SharedConnectionSessionEnd? EndedBy { get; set; }

    public SharedConnectionSession(
        SharingPeer peer,
        Guid connectionId,
        SharingPermissions permissions,
        DateTimeOffset now,
        TimeSpan lifetime)
    {
        Peer = peer;
        ConnectionId = connectionId;
        Permissions = permissions;
        OpenedAt = now;
        LastActivity = now;
        ExpiresAt = now + lifetime;
    }

    /// <summary>
    /// With unavailableAfter 3: zero failures is Healthy, one or two is Degraded, three or more is
    /// Unavailable.
    /// </summary>
    public SharedConnectionHealth HealthAfter(int unavailableAfter)
        => ConsecutiveFailures == 0
            ? SharedConnectionHealth.Healthy
            : ConsecutiveFailures >= unavailableAfter
                ? SharedConnectionHealth.Unavailable
                : SharedConnectionHealth.Degraded;
}

/// <summary>
/// One operation a peer asked the other device to run. Ending it through any one of its sessions
/// ends it for every session it uses.
/// </summary>
internal sealed class BrokerCall : IDisposable
{
    private readonly CancellationTokenSource _cancel;
    /// <summary>
    /// -1 means not ended; otherwise holds the end reason as an int, written at most once.
    /// </summary>
    private int _endedBy = -1;

    public BrokerCall(
        SharedConnectionSession session,
        SharedConnectionSession? target,
        CancellationToken cancellationToken)
    {
        Session = session;
        Target = target;
        // Linked so that either the caller's token or End cancels Token.
        _cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Token = _cancel.Token;
    }

    public SharedConnectionSession Session { get; }

    public SharedConnectionSession? Target { get; }

    public SharingPeer Peer => Session.Peer;

    public CancellationToken Token { get; }

    public SharedConnectionSessionEnd? EndedBy
    {
        get
        {
            // The volatile read pairs with the interlocked write in End, so another thread sees
            // the reason once it is set.
            var ended = Volatile.Read(in _endedBy);
            return ended < 0 ? null : (SharedConnectionSessionEnd)ended;
        }
    }

    public void End(SharedConnectionSessionEnd reason)
    {
        // Only the first End records its reason and cancels; later calls return, keeping the first
        // reason.
        if (Interlocked.CompareExchange(ref _endedBy, (int)reason, -1) != -1)
        {
            return;
        }

        // End can run after Release has disposed the source, which throws ObjectDisposedException;
        // by then the call is already finished.
        try
        {
            _cancel.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void Dispose() => _cancel.Dispose();
}

internal sealed class SharedConnectionSessionTable
{
    private readonly ConnectionBrokerOptions _options;
    private readonly Lock _sync = new();
    /// <summary>
    /// One session per peer and Connection pair.
    /// </summary>
    private readonly Dictionary<(SharingPeer Peer, Guid Connection), SharedConnectionSession> _sessions = [];
    /// <summary>
    /// Active calls per device; an entry is removed when its count would reach zero.
    /// </summary>
    private readonly Dictionary<Guid, int> _activePerDevice = [];
    /// <summary>
    /// Created by ShutDownAsync; Release completes it when the active count returns to zero.
    /// </summary>
    private TaskCompletionSource? _drained;
    private int _active;
    private bool _shuttingDown;

    public SharedConnectionSessionTable(ConnectionBrokerOptions options) => _options = options;

    public int ActiveRequests
    {
        get
        {
            using var scope = _sync.EnterScope();
            return _active;
        }
    }

    public SessionAdmission TryAdmit(
        SharingPeer peer,
        Guid connectionId,
        SharingPermissions permissions,
        Guid? targetConnectionId,
        SharingPermissions targetPermissions,
        DateTimeOffset now,
        CancellationToken cancellationToken,
        List<SharedConnectionSession> ended,
        List<SharedConnectionSession> started,
        out BrokerCall? call)
    {
        // The caller's list may already hold sessions, so only those ended by this admission are
        // stopped, after Admit has left the lock.
        var endedBefore = ended.Count;
        var admission = Admit(peer, connectionId, permissions, targetConnectionId,
            targetPermissions, now, cancellationToken, ended, started, out call);
        StopCallsOf(ended.Skip(endedBefore));
        return admission;
    }

    private SessionAdmission Admit(
        SharingPeer peer,
        Guid connectionId,
        SharingPermissions permissions,
        Guid? targetConnectionId,
        SharingPermissions targetPermissions,
        DateTimeOffset now,
        CancellationToken cancellationToken,
        List<SharedConnectionSession> ended,
        List<SharedConnectionSession> started,
        out BrokerCall? call)
    {
        call = null;
        using var scope = _sync.EnterScope();
        if (_shuttingDown)
        {
            return SessionAdmission.ShuttingDown;
        }

        // Current may end a session as revoked; it stays ended even when this admission is then
        // refused as busy.
        var session = Current(peer, connectionId, permissions, ended);
        SharedConnectionSession? target = null;
        if (targetConnectionId is { } id)
        {
            target = Current(peer, id, targetPermissions, ended);
        }

        // New sessions this call would open, 0 to 2. No source session plus a target with no
        // session gives 2; an existing target adds nothing.
        var opened = (session is null ? 1 : 0) + (targetConnectionId is not null && target is null ? 1 : 0);
        var deviceActive = _activePerDevice.GetValueOrDefault(peer.DeviceId);
        // A new source session has no active requests yet, so it counts as 0. Session totals are
        // checked only when something opens: with MaximumSessions 10, 9 open and opened 2, 11
        // exceeds 10 and the call is busy.
        if ((session?.ActiveRequests ?? 0) >= _options.MaximumConcurrentRequestsPerSession ||
            deviceActive >= _options.MaximumConcurrentRequestsPerDevice ||
            _active >= _options.MaximumConcurrentRequests ||
            opened > 0 && (_sessions.Count + opened > _options.MaximumSessions ||
                _sessions.Values.Count(open => open.Peer.DeviceId == peer.DeviceId) + opened > _options.MaximumSessionsPerDevice))
        {
            return SessionAdmission.Busy;
        }

        // Opened only after every limit passes, so a refused call never creates a session.
        session ??= Open(peer, connectionId, permissions, now, started);
        if (targetConnectionId is { } targetId)
        {
            target ??= Open(peer, targetId, targetPermissions, now, started);
        }

        call = new BrokerCall(session, target, cancellationToken);
        Touch(session, call, now);
        if (target is not null)
        {
            Touch(target, call, now);
        }

        // These three counts are the ones Release decrements.
        session.ActiveRequests++;
        _activePerDevice[peer.DeviceId] = deviceActive + 1;
        _active++;
        return SessionAdmission.Admitted;
    }

    public bool Release(BrokerCall call, bool? succeeded, DateTimeOffset now)
    {
        var becameUnavailable = false;
        using (var scope = _sync.EnterScope())
        {
            call.Session.ActiveRequests--;
            call.Session.Calls.Remove(call);
            call.Session.LastActivity = now;
            call.Target?.Calls.Remove(call);
            if (call.Target is not null)
            {
                call.Target.LastActivity = now;
            }

            // A null outcome leaves the failure streak alone; only the source session's streak
            // changes.
            if (succeeded is { } ok)
            {
                var before = call.Session.HealthAfter(_options.UnavailableAfterFailures);
                call.Session.ConsecutiveFailures = ok ? 0 : call.Session.ConsecutiveFailures + 1;
                // True on any change of health level, in either direction, unless the session has
                // already ended.
                becameUnavailable = before != call.Session.HealthAfter(_options.UnavailableAfterFailures) &&
                    call.Session.EndedBy is null;
            }

            var deviceActive = _activePerDevice.GetValueOrDefault(call.Peer.DeviceId);
            if (deviceActive > 1)
            {
                _activePerDevice[call.Peer.DeviceId] = deviceActive - 1;
            }
            else
            {
                _activePerDevice.Remove(call.Peer.DeviceId);
            }

            // Signals only if ShutDownAsync has created the task.
            if (--_active == 0) _drained?.TrySetResult();
        }

        // Disposed outside the lock, after the counts are already released.
        call.Dispose();
        return becameUnavailable;
    }

    public List<SharedConnectionSession> Snapshot()
    {
        using var scope = _sync.EnterScope();
        // The list is a copy, but the sessions in it are the live objects.
        return [.. _sessions.Values];
    }

    public void MarkDisconnected(Guid deviceId, DateTimeOffset now)
    {
        using var scope = _sync.EnterScope();
        foreach (var session in _sessions.Values.Where(open => open.Peer.DeviceId == deviceId))
        {
            session.DisconnectedSince ??= now;
        }
    }

    public List<SharedConnectionSession> EndIfStillOpen(
        SharedConnectionSession session,
        SharedConnectionSessionEnd reason)
        => EndWhere(open => ReferenceEquals(open, session) ? reason : null);

    public List<SharedConnectionSession> EndWhere(
        Func<SharedConnectionSession, SharedConnectionSessionEnd?> reasonFor)
    {
        var ended = new List<SharedConnectionSession>();
        using (var scope = _sync.EnterScope())
        {
            // Copied because EndLocked removes entries during the loop; reasonFor runs under the
            // lock.
            foreach (var session in _sessions.Values.ToArray())
            {
                if (reasonFor(session) is { } reason)
                {
                    EndLocked(session, reason, ended);
                }
            }
        }

        StopCallsOf(ended);
        return ended;
    }

    public Task ShutDownAsync()
    {
        using var scope = _sync.EnterScope();
        _shuttingDown = true;
        // Reused so that repeated calls return the same task. Asynchronous continuations keep
        // awaiters from running inline while the lock is held.
        _drained ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (_active == 0)
        {
            _drained.TrySetResult();
        }

        return _drained.Task;
    }

    private void StopCallsOf(IEnumerable<SharedConnectionSession> ended)
    {
        var calls = new List<(BrokerCall Call, SharedConnectionSessionEnd Reason)>();
        using (var scope = _sync.EnterScope())
        {
            foreach (var session in ended)
            {
                // EndLocked set EndedBy on every ended session. Calls are read under the lock
                // because Release mutates them, and End runs after the lock is released.
                calls.AddRange(session.Calls.Select(call => (call, session.EndedBy!.Value)));
            }
        }

        foreach (var (call, reason) in calls)
        {
            call.End(reason);
        }
    }

    private SharedConnectionSession? Current(
        SharingPeer peer,
        Guid connectionId,
        SharingPermissions permissions,
        List<SharedConnectionSession> ended)
    {
        if (!_sessions.TryGetValue((peer, connectionId), out var existing))
        {
            return null;
        }

        // If the new permissions do not cover the recorded ones, the session ends as revoked and
        // the caller opens a fresh one; equal or broader permissions reuse it.
        if (!SharingRoles.Grants(permissions, existing.Permissions))
        {
            EndLocked(existing, SharedConnectionSessionEnd.Revoked, ended);
            return null;
        }

        existing.Permissions = permissions;
        return existing;
    }

    private SharedConnectionSession Open(
        SharingPeer peer,
        Guid connectionId,
        SharingPermissions permissions,
        DateTimeOffset now,
        List<SharedConnectionSession> started)
    {
        var created = new SharedConnectionSession(
            peer, connectionId, permissions, now, _options.MaximumSessionLifetime);
        _sessions[(peer, connectionId)] = created;
        started.Add(created);
        return created;
    }

    private static void Touch(SharedConnectionSession session, BrokerCall call, DateTimeOffset now)
    {
        session.Calls.Add(call);
        session.LastActivity = now;
        session.DisconnectedSince = null;
    }

    private void EndLocked(
        SharedConnectionSession session,
        SharedConnectionSessionEnd reason,
        List<SharedConnectionSession> ended)
    {
        // A failed removal means the session has already ended, so its first reason stays and it
        // is not listed twice.
        if (!_sessions.Remove((session.Peer, session.ConnectionId)))
        {
            return;
        }

        session.EndedBy = reason;
        ended.Add(session);
    }
}
