/*
 * Brokers remote connections from an inner factory in one of three ways, chosen per request. Local
 * connections, requests made while credentials are not ready, and provider types with no reuse go
 * straight to the inner factory. Shared types get one connection per profile, counted by leases.
 * Exclusive types borrow an idle session from a per-profile pool or open a new one. All pool state
 * lives in two dictionaries guarded by one lock, and each provider handed out carries return and
 * discard callbacks that lead back into Release/Retire or Return/DiscardSession. A one-shot timer
 * closes what stayed idle too long or grew too old, and closes run in the background and are
 * tracked so DisposeAsync can await them.
 */
using Allalin.Core;
using Allalin.Providers;

namespace Allalin.UI;

/// <summary>
/// Wraps a <see cref="ConnectionProviderFactory"/> so that remote connections are shared
/// or lent out and reused instead of being opened again for every request.
/// </summary>
public sealed class SharedConnectionProviderFactory : ConnectionProviderFactory, IConnectionProviderCache, IDisposable, IAsyncDisposable
{
    private readonly ConnectionProviderFactory _inner;
    private readonly ConnectionProviderReuseOptions _reuse;
    private readonly TimeProvider _clock;
    private readonly CredentialReadiness _credentials;
    /// <summary>
    /// Guards every field below; each method with a Locked suffix expects the caller to hold it.
    /// </summary>
    private readonly Lock _sync = new();
    /// <summary>
    /// At most one entry per connection id. A retired entry leaves this map but lives on until its
    /// last lease is released.
    /// </summary>
    private readonly Dictionary<Guid, SharedEntry> _shared = [];
    /// <summary>
    /// Holds both lent and idle sessions per profile. A list is dropped from the map as soon as it
    /// becomes empty.
    /// </summary>
    private readonly Dictionary<Guid, List<Session>> _sessions = [];
    /// <summary>
    /// Pending close tasks. Completed ones are pruned only when ClosesInFlight is read.
    /// </summary>
    private readonly List<Task> _closing = [];
    /// <summary>
    /// Shared connects run on this token rather than on a caller's, so only Dispose cancels them.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Created lazily on the first idle return and reused after that; each schedule is one-shot.
    /// </summary>
    private ITimer? _sweep;
    /// <summary>
    /// Bumped by every forget, so a session that finished opening after a bump never enters the
    /// pool.
    /// </summary>
    private long _epoch;
    private bool _disposed;

    public SharedConnectionProviderFactory(
        ConnectionProviderFactory inner,
        ConnectionProviderReuseOptions? reuse = null,
        TimeProvider? timeProvider = null,
        CredentialReadiness? credentials = null)
    {
        ArgumentNullException.ThrowIfNull(inner);
        _inner = inner;
        _reuse = reuse ?? ConnectionProviderReuseOptions.Default;
        _reuse.Validate();
        _clock = timeProvider ?? TimeProvider.System;
        _credentials = credentials ?? CredentialReadiness.AlwaysReady;
        ForTransfers = new TransferFactory(this);
        // The default readiness is never subscribed to, because it can never lock.
        if (_credentials != CredentialReadiness.AlwaysReady)
        {
            _credentials.BecameLocked += OnCredentialsLocked;
        }
    }

    /// <summary>The real factory ties are leased over.</summary>
    public ConnectionProviderFactory Inner => _inner;

    /// <summary>
    /// The same broker for transfer engines: a transfer operates on its own providers, so
    /// the engine closes what it receives instead of lending the caller's live connection.
    /// </summary>
    public ConnectionProviderFactory ForTransfers { get; }

    /// <summary>
    /// Counts shared entries plus pooled sessions, whether lent or idle. Retired entries still held
    /// by a lease are no longer in the map and are not counted.
    /// </summary>
    internal int OpenProviders
    {
        get
        {
            lock (_sync)
            {
                var count = _shared.Count;
                foreach (var sessions in _sessions.Values)
                {
                    count += sessions.Count;
                }

                return count;
            }
        }
    }

    internal int LeasesHeld(Guid connectionId)
    {
        lock (_sync)
        {
            return _shared.TryGetValue(connectionId, out var entry) ? entry.Leases : 0;
        }
    }

    internal int IdleSessions(Guid connectionId)
    {
        lock (_sync)
        {
            return _sessions.TryGetValue(connectionId, out var sessions)
                ? sessions.FindAll(static session => !session.Lent).Count
                : 0;
        }
    }

    /// <summary>
    /// Returns a snapshot: closes queued after this read are not part of the returned task.
    /// </summary>
    internal Task ClosesInFlight
    {
        get
        {
            lock (_sync)
            {
                _closing.RemoveAll(static task => task.IsCompleted);
                return Task.WhenAll(_closing.ToArray());
            }
        }
    }

    public override Task<ConnectionProvider> ConnectAsync(
        ActiveConnection connection, CancellationToken cancellationToken = default)
    {
        // The public path lends pooled sessions; ForTransfers calls the same method with
        // lendsSessions false.
        return ConnectAsync(connection, lendsSessions: true, cancellationToken);
    }

    /// <summary>
    /// Retires every idle connection to one profile - its settings were edited, removed, or
    /// its secret changed - and retires any that is still in use the moment it returns.
    /// </summary>
    public void Forget(Guid connectionId)
    {
        lock (_sync)
        {
            // The epoch is shared by all profiles, so forgetting any one profile also keeps every
            // session still opening, for any profile, out of the pool.
            _epoch++;
            if (_shared.TryGetValue(connectionId, out var entry))
            {
                // Closes the entry now only if no lease holds it; otherwise the last Release
                // closes it.
                RetireLocked(entry);
            }

            if (_sessions.TryGetValue(connectionId, out var sessions))
            {
                RetireSessionsLocked(sessions);
            }
        }
    }

    /// <summary>Retires every idle connection, and closes each one the moment it is returned.</summary>
    public void ForgetAll()
    {
        lock (_sync)
        {
            ForgetAllLocked();
        }
    }

    public void Dispose()
    {
        // Unsubscribed before taking the lock, so a relock arriving during disposal no longer
        // triggers ForgetAll.
        _credentials.BecameLocked -= OnCredentialsLocked;
        lock (_sync)
        {
            // A second call returns here, leaving state and the token source untouched.
            if (_disposed)
            {
                return;
            }

            ForgetAllLocked();
            _disposed = true;
            _sweep?.Dispose();
            _sweep = null;
        }

        // Cancelled outside the lock; shared connects still in progress observe this and fault,
        // and their close continuations then skip disposal.
        _shutdown.Cancel();
    }

    public async ValueTask DisposeAsync()
    {
        Dispose();
        try
        {
            // Waits for closes started by Dispose and by earlier retirements.
            await ClosesInFlight.ConfigureAwait(false);
        }
        catch (Exception)
        {
            // a provider that would not close is not worth failing shutdown for
        }
    }

    private void ForgetAllLocked()
    {
        _epoch++;
        // Copies the values first because RetireLocked removes entries from _shared while the loop
        // runs.
        foreach (var entry in new List<SharedEntry>(_shared.Values))
        {
            RetireLocked(entry);
        }

        foreach (var sessions in new List<List<Session>>(_sessions.Values))
        {
            RetireSessionsLocked(sessions);
        }
    }

    private Task<ConnectionProvider> ConnectAsync(
        ActiveConnection connection, bool lendsSessions, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // A connection that cannot unlock its secret right now - the vault is locked - is
        // built fresh: it reads the secret the moment it connects, so it must not be handed
        // a session that was opened while the vault was still unlocked.
        var reuse = connection.IsLocal || !_credentials.IsReady
            ? ConnectionProviderReuse.None
            : _reuse.ReuseFor(connection.ProviderType);
        // For example, an exclusive type requested through ForTransfers skips both pools and
        // reaches the inner factory directly, so the transfer owns and closes that provider.
        return reuse switch
        {
            ConnectionProviderReuse.Shared => LeaseSharedAsync(connection, cancellationToken),
            // A transfer gets its own providers: it closes the one it receives, so lending
            // it the caller's live session would hand the caller a dead connection.
            ConnectionProviderReuse.Exclusive when lendsSessions => BorrowSessionAsync(
                connection, cancellationToken),
            _ => _inner.ConnectAsync(connection, cancellationToken),
        };
    }

    /// <summary>A credential vault just relocked: every session that might use its secrets goes.</summary>
    private void OnCredentialsLocked(object? sender, EventArgs args) => ForgetAll();

    private async Task<ConnectionProvider> LeaseSharedAsync(
        ActiveConnection connection, CancellationToken cancellationToken)
    {
        // Checked before Acquire so a request that is already cancelled never takes a lease.
        cancellationToken.ThrowIfCancellationRequested();
        var entry = Acquire(connection);
        // Null only after disposal; the caller then gets an unpooled connection.
        if (entry is null)
        {
            return await _inner.ConnectAsync(connection, cancellationToken).ConfigureAwait(false);
        }

        try
        {
            // The caller's token abandons only this wait; the shared connect itself keeps running
            // for other lease holders.
            var resolved = await entry.Connecting.WaitAsync(cancellationToken).ConfigureAwait(false);
            return new ConnectionProvider(
                resolved.Provider,
                resolved.Session,
                returnToPool: () => Release(entry),
                discardFromPool: () => Retire(entry));
        }
        catch (Exception)
        {
            // Only a failed or cancelled connect retires the entry so the next caller starts
            // fresh; if only this caller's wait was cancelled, the entry stays for others.
            if (entry.Connecting.IsFaulted || entry.Connecting.IsCanceled)
            {
                Retire(entry);
            }

            // Undoes the lease taken in Acquire. If the entry was retired and this was the last
            // lease, Release closes it.
            Release(entry);
            throw;
        }
    }

    private SharedEntry? Acquire(ActiveConnection connection)
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return null;
            }

            var now = _clock.GetUtcNow();
            if (_shared.TryGetValue(connection.ConnectionId, out var entry))
            {
                // An entry is replaced if the profile's provider type or root path changed, its
                // connect failed or was cancelled, or it reached MaximumAge. An entry still
                // connecting is reused, and its callers wait on the same task.
                if (!entry.Serves(connection) || entry.Connecting.IsFaulted ||
                    entry.Connecting.IsCanceled || now - entry.OpenedAt >= _reuse.MaximumAge)
                {
                    RetireLocked(entry);
                    entry = null;
                }
            }

            entry ??= CreateLocked(connection, now);
            // Counted under the same lock as the lookup, so a sweep cannot close the entry between
            // the lookup and the lease.
            entry.Leases++;
            return entry;
        }
    }

    private SharedEntry CreateLocked(ActiveConnection connection, DateTimeOffset now)
    {
        // Task.Run keeps the inner connect off the caller's context, and the shutdown token is
        // used because the entry outlives any one caller.
        var entry = new SharedEntry(
            connection,
            now,
            Task.Run(() => _inner.ConnectAsync(connection, _shutdown.Token)));
        _shared[connection.ConnectionId] = entry;
        return entry;
    }

    private void Retire(SharedEntry entry)
    {
        lock (_sync)
        {
            RetireLocked(entry);
        }
    }

    private void RetireLocked(SharedEntry entry)
    {
        // Idempotent, so the discard callback, Forget and Sweep can each retire the same entry
        // safely.
        if (entry.Retired)
        {
            return;
        }

        entry.Retired = true;
        // An old lease's discard callback may run after a newer entry took the same id; the
        // reference check keeps that newer entry in place.
        if (_shared.TryGetValue(entry.ConnectionId, out var current) && ReferenceEquals(current, entry))
        {
            _shared.Remove(entry.ConnectionId);
        }

        if (entry.Leases == 0)
        {
            CloseLocked(entry);
        }
    }

    private void Release(SharedEntry entry)
    {
        lock (_sync)
        {
            entry.Leases--;
            // Updated on every release, even while other leases remain, so idle time counts from
            // the most recent return.
            entry.IdleSince = _clock.GetUtcNow();
            // For example, with two leases, the first release leaves one and returns here; the
            // second reaches zero and either closes the entry or arms the sweep for IdleTimeout.
            if (entry.Leases > 0)
            {
                return;
            }

            if (entry.Retired || _disposed)
            {
                CloseLocked(entry);
            }
            else
            {
                ScheduleSweepLocked(_reuse.IdleTimeout);
            }
        }
    }

    private async Task<ConnectionProvider> BorrowSessionAsync(
        ActiveConnection connection, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Each pass claims one idle session under the lock, checks its health outside the lock,
        // then lends it or discards it and tries the next one.
        while (true)
        {
            long epoch;
            Session? candidate;
            lock (_sync)
            {
                if (_disposed)
                {
                    // After disposal, the loop exits to the unpooled connect at the end.
                    break;
                }

                // Captured together with the claim, so OpenSessionAsync can tell whether a forget
                // ran while it was connecting.
                epoch = _epoch;
                candidate = ClaimIdleLocked(connection);
            }

            if (candidate is null)
            {
                return await OpenSessionAsync(connection, epoch, cancellationToken).ConfigureAwait(false);
            }

            bool alive;
            try
            {
                // The health probe may block, so it runs on the thread pool and the lock is not
                // held.
                alive = await Task.Run(() => IsAlive(candidate), cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A cancelled or failed probe gives the claimed session back to the pool before
                // rethrowing.
                Return(candidate);
                throw;
            }

            lock (_sync)
            {
                // The session may have been retired by a forget while its probe was running.
                if (alive && !candidate.Retired && !_disposed)
                {
                    return Lend(candidate);
                }

                // Lent is cleared first so that DiscardSession closes the session rather than
                // waiting for a return that will never come.
                candidate.Lent = false;
            }

            DiscardSession(candidate);
        }

        return await _inner.ConnectAsync(connection, cancellationToken).ConfigureAwait(false);
    }

    private Session? ClaimIdleLocked(ActiveConnection connection)
    {
        if (!_sessions.TryGetValue(connection.ConnectionId, out var sessions))
        {
            return null;
        }

        var now = _clock.GetUtcNow();
        // Scans from the end so the most recently added session is tried first, and so that
        // removing stale sessions during the scan keeps the remaining indices valid.
        for (var i = sessions.Count - 1; i >= 0; i--)
        {
            var session = sessions[i];
            if (session.Lent)
            {
                continue;
            }

            // Stale idle sessions met during the scan are removed and closed here instead of
            // waiting for the sweep.
            if (!session.Serves(connection) || now - session.OpenedAt >= _reuse.MaximumAge ||
                now - session.IdleSince >= _reuse.ExclusiveIdleTimeout)
            {
                RemoveSessionLocked(session);
                CloseLocked(session);
                continue;
            }

            // Marked lent while still under the lock, so no concurrent borrower can claim the same
            // session.
            session.Lent = true;
            return session;
        }

        return null;
    }

    private async Task<ConnectionProvider> OpenSessionAsync(
        ActiveConnection connection, long epoch, CancellationToken cancellationToken)
    {
        // Runs outside the lock; a connect that fails or is cancelled adds nothing to the pool.
        var connected = await _inner.ConnectAsync(connection, cancellationToken).ConfigureAwait(false);
        lock (_sync)
        {
            var session = new Session(connection, _clock.GetUtcNow(), connected) { Lent = true };
            // For example, if epoch 4 was captured and a forget raised it to 5, the session is
            // lent but kept out of the pool, and Return closes it.
            if (_disposed || _epoch != epoch)
            {
                session.Retired = true;
            }
            else
            {
                if (!_sessions.TryGetValue(connection.ConnectionId, out var sessions))
                {
                    sessions = [];
                    _sessions[connection.ConnectionId] = sessions;
                }

                sessions.Add(session);
            }

            return Lend(session);
        }
    }

    /// <summary>
    /// The two callbacks route the caller's return or discard back into this session's pool
    /// bookkeeping.
    /// </summary>
    private ConnectionProvider Lend(Session session) => new(
        session.Connected.Provider,
        session.Connected.Session,
        returnToPool: () => Return(session),
        discardFromPool: () => DiscardSession(session));

    private void Return(Session session)
    {
        lock (_sync)
        {
            // Cleared before the idle count is taken, so this session counts toward the limit. For
            // example, with MaximumIdleSessions at 2 and two sessions already idle, the count is 3
            // and this session is closed.
            session.Lent = false;
            session.IdleSince = _clock.GetUtcNow();
            if (session.Retired || _disposed || IdleCountLocked(session.ConnectionId) > _reuse.MaximumIdleSessions)
            {
                RemoveSessionLocked(session);
                CloseLocked(session);
            }
            else
            {
                ScheduleSweepLocked(_reuse.ExclusiveIdleTimeout);
            }
        }
    }

    private void DiscardSession(Session session)
    {
        lock (_sync)
        {
            session.Retired = true;
            RemoveSessionLocked(session);
            // A session that is still lent is only marked and removed here; it is closed when it
            // is returned.
            if (!session.Lent)
            {
                CloseLocked(session);
            }
        }
    }

    private void RetireSessionsLocked(List<Session> sessions)
    {
        // Iterates over a copy because RemoveSessionLocked shrinks the same list.
        foreach (var session in sessions.ToArray())
        {
            session.Retired = true;
            RemoveSessionLocked(session);
            if (!session.Lent)
            {
                CloseLocked(session);
            }
        }
    }

    private int IdleCountLocked(Guid connectionId) => _sessions.TryGetValue(connectionId, out var sessions)
        ? sessions.FindAll(static session => !session.Lent).Count
        : 0;

    private void RemoveSessionLocked(Session session)
    {
        if (_sessions.TryGetValue(session.ConnectionId, out var sessions) && sessions.Remove(session) &&
            sessions.Count == 0)
        {
            // Empty lists are dropped so that lookups and counts see no key for the profile.
            _sessions.Remove(session.ConnectionId);
        }
    }

    private static bool IsAlive(Session session)
    {
        try
        {
            // Providers without a health check are assumed alive, and a check that throws counts
            // as dead.
            return session.Connected.Provider is not IConnectionHealth health || health.IsConnectionAlive;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void ScheduleSweepLocked(TimeSpan due)
    {
        if (_disposed)
        {
            return;
        }

        // Created dormant, with infinite due time and period, and reused after that.
        _sweep ??= _clock.CreateTimer(
            static state => ((SharedConnectionProviderFactory)state!).Sweep(),
            this,
            Timeout.InfiniteTimeSpan,
            Timeout.InfiniteTimeSpan);
        // Replaces any pending due time rather than keeping the sooner one; a negative remainder
        // fires at once.
        _sweep.Change(due < TimeSpan.Zero ? TimeSpan.Zero : due, Timeout.InfiniteTimeSpan);
    }

    private void Sweep()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            var now = _clock.GetUtcNow();
            TimeSpan? next = null;
            // Copies the values because RetireLocked removes from _shared during the loop.
            foreach (var entry in new List<SharedEntry>(_shared.Values))
            {
                if (entry.Leases > 0)
                {
                    continue;
                }

                var idle = now - entry.IdleSince;
                // Anything with leases is skipped. For example, with IdleTimeout at 60s and 45s
                // idle, the entry stays and the next sweep is due in 15s.
                if (idle >= _reuse.IdleTimeout || now - entry.OpenedAt >= _reuse.MaximumAge)
                {
                    RetireLocked(entry);
                }
                else
                {
                    // The remaining time counts only idleness; age is checked again on the next
                    // run.
                    next = Sooner(next, _reuse.IdleTimeout - idle);
                }
            }

            foreach (var sessions in new List<List<Session>>(_sessions.Values))
            {
                foreach (var session in sessions.ToArray())
                {
                    if (session.Lent)
                    {
                        continue;
                    }

                    var idle = now - session.IdleSince;
                    if (idle >= _reuse.ExclusiveIdleTimeout || now - session.OpenedAt >= _reuse.MaximumAge)
                    {
                        RemoveSessionLocked(session);
                        CloseLocked(session);
                    }
                    else
                    {
                        next = Sooner(next, _reuse.ExclusiveIdleTimeout - idle);
                    }
                }
            }

            // With nothing idle left, the timer is not rearmed until the next return.
            if (next is { } wait)
            {
                ScheduleSweepLocked(wait);
            }
        }
    }

    /// <summary>
    /// A null current takes the candidate; otherwise the smaller of the two wins.
    /// </summary>
    private static TimeSpan Sooner(TimeSpan? current, TimeSpan candidate) =>
        current is { } value && value <= candidate ? value : candidate;

    private void CloseLocked(SharedEntry entry)
    {
        // Guards against a second close by the discard callback, a forget or a sweep.
        if (entry.Closed)
        {
            return;
        }

        entry.Closed = true;
        // Disposal waits for the connect to finish, so an entry retired mid-connect is still
        // closed once it connects. A failed connect has its exception read so it is observed, and
        // Unwrap yields the inner task of the async lambda.
        _closing.Add(entry.Connecting.ContinueWith(
            static async task =>
            {
                if (task.IsCompletedSuccessfully)
                {
                    await DisposeQuietlyAsync(task.Result).ConfigureAwait(false);
                }
                else
                {
                    _ = task.Exception;
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default).Unwrap());
    }

    private void CloseLocked(Session session)
    {
        if (session.Closed)
        {
            return;
        }

        session.Closed = true;
        // Run on the thread pool so that disposing never happens while the lock is held.
        _closing.Add(Task.Run(() => DisposeQuietlyAsync(session.Connected)));
    }

    private static async Task DisposeQuietlyAsync(ConnectionProvider provider)
    {
        try
        {
            // Swallowed so one failing close cannot fault ClosesInFlight or DisposeAsync.
            await provider.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // a connection that could not be closed is not a reason to fail the caller
        }
    }

    /// <summary>
    /// Shared types are still leased through this factory; only exclusive types bypass the session
    /// pool.
    /// </summary>
    private sealed class TransferFactory(SharedConnectionProviderFactory owner) : ConnectionProviderFactory
    {
        public override Task<ConnectionProvider> ConnectAsync(
            ActiveConnection connection, CancellationToken cancellationToken = default)
        {
            return owner.ConnectAsync(connection, lendsSessions: false, cancellationToken);
        }
    }

    /// <summary>
    /// Copies the profile's identity when created. Serves compares the provider type and,
    /// ordinally, the root path, so editing either makes the entry unusable. Leases and flags
    /// change only under _sync.
    /// </summary>
    private sealed class SharedEntry
    {
        public SharedEntry(ActiveConnection connection, DateTimeOffset openedAt, Task<ConnectionProvider> connecting)
        {
            ConnectionId = connection.ConnectionId;
            ProviderType = connection.ProviderType;
            RootPath = connection.RootPath;
            OpenedAt = openedAt;
            Connecting = connecting;
            IdleSince = openedAt;
        }

        public Guid ConnectionId { get; }

        public ProviderType ProviderType { get; }

        public string? RootPath { get; }

        public DateTimeOffset OpenedAt { get; }

        public Task<ConnectionProvider> Connecting { get; }

        public DateTimeOffset IdleSince { get; set; }

        public int Leases { get; set; }

        public bool Retired { get; set; }

        public bool Closed { get; set; }

        public bool Serves(ActiveConnection connection) =>
            connection.ProviderType == ProviderType && string.Equals(connection.RootPath, RootPath, StringComparison.Ordinal);
    }

    /// <summary>
    /// Mirrors SharedEntry, but holds an already connected provider. Lent marks a session as
    /// checked out by one borrower, and IdleSince starts at OpenedAt.
    /// </summary>
    private sealed class Session
    {
        public Session(ActiveConnection connection, DateTimeOffset openedAt, ConnectionProvider connected)
        {
            ConnectionId = connection.ConnectionId;
            ProviderType = connection.ProviderType;
            RootPath = connection.RootPath;
            OpenedAt = openedAt;
            Connected = connected;
            IdleSince = openedAt;
        }

        public Guid ConnectionId { get; }

        public ProviderType ProviderType { get; }

        public string? RootPath { get; }

        public DateTimeOffset OpenedAt { get; }

        public ConnectionProvider Connected { get; }

        public DateTimeOffset IdleSince { get; set; }

        public bool Lent { get; set; }

        public bool Retired { get; set; }

        public bool Closed { get; set; }

        public bool Serves(ActiveConnection connection) =>
            connection.ProviderType == ProviderType && string.Equals(connection.RootPath, RootPath, StringComparison.Ordinal);
    }
}
