namespace Allalin.UI;

using System.Threading;
using System.Threading.Tasks;

using Allalin.Core;
using Allalin.Data;

/// <summary>
/// Leases the provider a Transfer endpoint names, built from the application's
/// configured Connection.
/// </summary>
/// <remarks>
/// <para>
/// Every lease looks the Connection up with
/// <see cref="ConnectionRepository.FindConnectionAsync"/>, so deleting the
/// Connection still stops a Transfer.
/// </para>
/// </remarks>
public sealed class ConnectionTransferProviderSource : ITransferProviderSource, IConnectionProviderCache
{
    private readonly ConnectionRepository _connections;
    private readonly ConnectionProviderFactory _providerFactory;
    private readonly TransferProviderReuseOptions _reuse;
    private readonly TimeProvider _clock;
    private readonly CredentialReadiness _credentials;
    private readonly SharedConnectionReferenceRepository? _sharedWithMe;
    private readonly object _sync = new();
    private readonly Dictionary<Guid, Entry> _entries = [];
    private readonly CancellationTokenSource _shutdown = new();
    private ITimer? _sweep;
    private bool _disposed;

    /// <summary>
    /// What a Transfer is told when its Connection has been removed while it waits.
    /// </summary>
    public static string UnknownConnectionText => Localization.Localized.Of("That Connection is no longer configured, so the Transfer has nowhere to go.");

    /// <param name="connections">The configured Connections.</param>
    /// <param name="providerFactory">The application's Connection-provider pipeline.</param>
    /// <param name="reuse">How long connected providers are retained and
    /// discarded; <see langword="null"/> uses the defaults.</param>
    /// <param name="timeProvider">Schedules the idle sweep; <see langword="null"/>
    /// uses the system clock.</param>
    /// <param name="credentialReadiness">Tells the source when the credentials its
    /// providers were built from stop being usable.
    /// <see langword="null"/> leaves the source with no opinion.</param>
    /// <param name="sharedWithMe">The Connections other devices share with this one, which a Transfer
    /// names by their reference's id; <see langword="null"/> leaves them out.</param>
    public ConnectionTransferProviderSource(ConnectionRepository connections, ConnectionProviderFactory providerFactory, TransferProviderReuseOptions? reuse = null, TimeProvider? timeProvider = null,
        CredentialReadiness? credentialReadiness = null, SharedConnectionReferenceRepository? sharedWithMe = null)
    {
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(providerFactory);
        _connections = connections;
        _providerFactory = providerFactory;
        _reuse = reuse ?? TransferProviderReuseOptions.Default;
        // Options are validated once here, since the timeouts and ages read later are never
        // checked again.
        _reuse.Validate();
        _clock = timeProvider ?? TimeProvider.System;
        _credentials = credentialReadiness ?? CredentialReadiness.AlwaysReady;
        _sharedWithMe = sharedWithMe;
        // The shared ready instance never locks, so it is not subscribed to; Dispose still
        // unsubscribes, which does nothing when no handler was added.
        if (!ReferenceEquals(_credentials, CredentialReadiness.AlwaysReady))
        {
            _credentials.BecameLocked += OnCredentialsLocked;
        }
    }

    /// <summary>How many Connections a provider is being held open for right now.</summary>
    internal int OpenProviders { get { lock (_sync) { return _entries.Count; } } }

    /// <summary>The number of active leases on one Connection's provider.</summary>
    internal int LeasesHeld(Guid connectionId)
    {
        lock (_sync)
        {
            return _entries.TryGetValue(connectionId, out Entry? entry) ? entry.Leases : 0;
        }
    }

    /// <summary>
    /// Looks up the Connection and connects to it. A Connection that has been removed
    /// is forgotten and reported as unavailable rather than building a provider for a
    /// location it no longer names. Waits out a credential store that is currently
    /// locked rather than trying to unlock it.
    /// </summary>
    public async ValueTask<ITransferProviderLease> LeaseAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        if (connectionId == Guid.Empty)
        {
            throw new ArgumentException("Connection id must not be empty.", nameof(connectionId));
        }

        // The Connection is looked up on every lease, so a deletion takes effect even while a
        // pooled provider for it is still open.
        Connection? connection = await _connections.FindConnectionAsync(connectionId, cancellationToken).ConfigureAwait(false);
        ActiveConnection? active = connection is null
            ? null
            : new ActiveConnection(connection.Id, connection.ProviderType, connection.RootPath, ConnectionName.LabelFor(connection));
        // A Connection shared with this device is opened through the device that owns it.
        if (active is null && _sharedWithMe is not null
            && await _sharedWithMe.FindAsync(connectionId, cancellationToken).ConfigureAwait(false) is { } reference)
        {
            active = SharedWithMeProviderFactory.ActiveConnectionFor(reference);
        }

        if (active is null)
        {
            // Any pooled provider is retired, so it cannot outlive the Connection it was built
            // for.
            Forget(connectionId);
            throw new ProviderUnavailableException(UnknownConnectionText);
        }

        // The loop only repeats when the store locked during the connect; cancellation or a
        // failure while ready leaves it through the exception.
        while (true)
        {
            // A locked store is waited out here, not unlocked; the wait ends early only through
            // cancellation.
            await _credentials.WaitUntilReadyAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await LeaseConnectedAsync(active, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception) when (!_credentials.IsReady && !cancellationToken.IsCancellationRequested)
            {
                // The connect failed because the store locked between the
                // wait and the connect; going round again waits for the unlock.
            }
        }
    }

    private async Task<ITransferProviderLease> LeaseConnectedAsync(ActiveConnection active, CancellationToken cancellationToken)
    {
        // Provider types that are not reused get a provider of their own, which the lease disposes
        // when it is returned.
        if (!_reuse.Reuses(active.ProviderType))
        {
            return new Lease(await _providerFactory.ConnectAsync(active, cancellationToken).ConfigureAwait(false));
        }

        // Acquire counts the lease before the await, so a sweep or Forget running meanwhile does
        // not close the provider from under this caller.
        Entry entry = Acquire(active);
        try
        {
            // Cancelling this wait abandons only this caller; the shared connect runs on under the
            // shutdown token for the other waiters.
            ConnectionProvider connected = await entry.Connecting.WaitAsync(cancellationToken).ConfigureAwait(false);
            return new PooledLease(this, entry, connected.Provider);
        }
        catch (Exception)
        {
            // Only a failed or cancelled connect is retired; if just this caller was cancelled,
            // the entry stays for the others.
            if (entry.Connecting.IsFaulted || entry.Connecting.IsCanceled)
            {
                Retire(entry);
            }

            // The lease count taken in Acquire is always given back, whether or not the entry was
            // retired.
            Release(entry);
            throw;
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// A leased entry is only closed once its last lease is returned, so a
    /// Transfer already calling through it finishes. The next lease connects
    /// afresh under whatever the Connection then says.
    /// </remarks>
    public void Forget(Guid connectionId)
    {
        lock (_sync)
        {
            if (_entries.TryGetValue(connectionId, out Entry? entry))
            {
                RetireLocked(entry);
            }
        }
    }

    /// <summary>Retires every held provider; idle ones are closed at once,
    /// leased ones when their last lease is returned.</summary>
    /// <remarks>
    /// Wired to the credential store locking: the providers were built from
    /// credentials that are no longer readable, so the next lease has to
    /// connect afresh.
    /// </remarks>
    public void ForgetAll()
    {
        lock (_sync)
        {
            // A snapshot is iterated because RetireLocked removes entries from the dictionary.
            foreach (Entry entry in new List<Entry>(_entries.Values))
            {
                RetireLocked(entry);
            }
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Unsubscribing first means a lock arriving during disposal does not walk entries that are
        // being cleared.
        _credentials.BecameLocked -= OnCredentialsLocked;
        var idle = new List<Entry>();
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Leased entries are only marked retired here; Release closes each one when its last
            // lease comes back, since _disposed is set.
            foreach (Entry entry in _entries.Values)
            {
                entry.Retired = true;
                if (entry.Leases is 0)
                {
                    idle.Add(entry);
                }
            }

            _entries.Clear();
            _sweep?.Dispose();
            _sweep = null;
        }

        // Cancelled after the lock is released, so connects still running stop, and Close then
        // disposes whatever they did produce.
        _shutdown.Cancel();

        foreach (Entry entry in idle)
        {
            Close(entry);
        }
    }

    private void OnCredentialsLocked(object? sender, EventArgs e) => ForgetAll();

    private Entry Acquire(ActiveConnection active)
    {
        lock (_sync)
        {
            // No new entries may be made once disposed, since nothing would close them.
            ObjectDisposedException.ThrowIf(_disposed, this);

            DateTimeOffset now = _clock.GetUtcNow();
            if (_entries.TryGetValue(active.ConnectionId, out Entry? current))
            {
                // An entry is replaced when the Connection now names a different provider or root,
                // when its connect failed, or when it has reached MaximumAge; for example, with a
                // MaximumAge of 30 minutes, an entry opened 31 minutes ago is retired even though
                // it is in use.
                if (current.ProviderType != active.ProviderType
                    || !string.Equals(current.RootPath, active.RootPath, StringComparison.Ordinal)
                    || current.Connecting.IsFaulted
                    || current.Connecting.IsCanceled
                    || now - current.OpenedAt >= _reuse.MaximumAge)
                {
                    RetireLocked(current);
                    current = null;
                }
            }

            if (current is null)
            {
                current = new Entry(
                    active.ConnectionId,
                    active.ProviderType,
                    active.RootPath,
                    now,
                    Task.Run(() => _providerFactory.ConnectAsync(active, _shutdown.Token)));
                _entries[active.ConnectionId] = current;
            }

            current.Leases++;
            return current;
        }
    }

    private void Retire(Entry entry)
    {
        lock (_sync)
        {
            RetireLocked(entry);
        }
    }

    private void RetireLocked(Entry entry)
    {
        if (entry.Retired)
        {
            return;
        }

        entry.Retired = true;
        // The entry is only removed if it is still the current one, so retiring a replaced entry
        // never evicts its successor.
        if (_entries.TryGetValue(entry.ConnectionId, out Entry? current) && ReferenceEquals(current, entry))
        {
            _entries.Remove(entry.ConnectionId);
        }

        // A leased entry is closed when its last lease is returned.
        if (entry.Leases is 0)
        {
            Close(entry);
        }
    }

    private void Release(Entry entry)
    {
        lock (_sync)
        {
            entry.Leases--;
            // IdleSince is stamped on every release; the sweep measures idle time from the last
            // release.
            entry.IdleSince = _clock.GetUtcNow();
            if (entry.Leases > 0)
            {
                return;
            }

            if (entry.Retired || _disposed)
            {
                Close(entry);
                return;
            }

            // Reaching zero leases arms the sweep for the full idle timeout. This can push back a
            // sweep already due sooner, but a later sweep still catches every idle entry.
            ScheduleSweepLocked(_reuse.IdleTimeout);
        }
    }

    private void ScheduleSweepLocked(TimeSpan due)
    {
        if (_disposed)
        {
            return;
        }

        // The timer is created disarmed and is only started by Change, so each arming is a single
        // shot.
        _sweep ??= _clock.CreateTimer(static state => ((ConnectionTransferProviderSource)state!).Sweep(), this, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        // A negative due time is clamped to zero, because Change would reject it.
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

            DateTimeOffset now = _clock.GetUtcNow();
            TimeSpan? nextIdleIn = null;
            foreach (Entry entry in new List<Entry>(_entries.Values))
            {
                if (entry.Leases > 0)
                {
                    continue;
                }

                // Example: with an IdleTimeout of 5 minutes, an entry idle for 3 minutes survives,
                // and the next sweep is set for 2 minutes from now.
                TimeSpan idle = now - entry.IdleSince;
                if (idle >= _reuse.IdleTimeout || now - entry.OpenedAt >= _reuse.MaximumAge)
                {
                    RetireLocked(entry);
                    continue;
                }

                TimeSpan untilIdle = _reuse.IdleTimeout - idle;
                // The nearest expiry among the surviving idle entries wins. When none are left,
                // the timer is not rearmed until the next release.
                nextIdleIn = nextIdleIn is { } pending && pending <= untilIdle ? pending : untilIdle;
            }

            if (nextIdleIn is { } due)
            {
                ScheduleSweepLocked(due);
            }
        }
    }

    /// <summary>
    /// Closed guards against disposing twice, since Forget, a sweep, Release and Dispose can all
    /// reach the same entry.
    /// </summary>
    private static void Close(Entry entry)
    {
        if (entry.Closed)
        {
            return;
        }

        entry.Closed = true;
        // Disposal waits for the connect to finish, so an entry still connecting is closed as soon
        // as its provider exists.
        entry.Connecting.ContinueWith(
            static task =>
            {
                if (task.IsCompletedSuccessfully)
                {
                    _ = DisposeQuietlyAsync(task.Result);
                    return;
                }

                // Reading the exception marks it observed, so a failed connect is not raised later
                // as an unobserved task exception.
                _ = task.Exception;
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private static async Task DisposeQuietlyAsync(ConnectionProvider provider)
    {
        try
        {
            await provider.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Disposal is a local concern after lifetime eviction; no caller
            // still holds a lease and no credential or path may be logged.
        }
    }

    /// <summary>
    /// An authentication or permission refusal keeps the provider, because it is about the request,
    /// not the connection; a null reason, like any other reason, discards it.
    /// </summary>
    private static bool LeavesTheConnectionUsable(ErrorReason? reason) => reason
        is ErrorReason.AuthFailure or ErrorReason.PermissionDenied;

    private sealed class Entry
    {
        public Entry(Guid connectionId, ProviderType providerType, string rootPath, DateTimeOffset openedAt, Task<ConnectionProvider> connecting)
        {
            ConnectionId = connectionId;
            ProviderType = providerType;
            RootPath = rootPath;
            OpenedAt = openedAt;
            Connecting = connecting;
            IdleSince = openedAt;
        }

        public Guid ConnectionId { get; }

        public ProviderType ProviderType { get; }

        public string RootPath { get; }

        public DateTimeOffset OpenedAt { get; }

        public Task<ConnectionProvider> Connecting { get; }

        public DateTimeOffset IdleSince { get; set; }

        public int Leases { get; set; }

        public bool Retired { get; set; }

        public bool Closed { get; set; }
    }

    private sealed class PooledLease : ITransferProviderLease
    {
        private readonly ConnectionTransferProviderSource _owner;
        private readonly Entry _entry;
        private int _released;

        public PooledLease(ConnectionTransferProviderSource owner, Entry entry, ICloudProvider provider)
        {
            _owner = owner;
            _entry = entry;
            Provider = provider;
        }

        public ICloudProvider Provider { get; }

        public void ReportFailure(ErrorReason? reason)
        {
            if (!LeavesTheConnectionUsable(reason))
            {
                _owner.Retire(_entry);
                // Only a provider whose connect succeeded can be discarded; a failed connect has
                // nothing to throw away.
                if (_entry.Connecting.IsCompletedSuccessfully)
                {
                    _entry.Connecting.Result.Discard();
                }
            }
        }

        public ValueTask DisposeAsync()
        {
            // Exchange makes release happen once, so disposing a lease twice cannot take the count
            // below zero.
            if (Interlocked.Exchange(ref _released, 1) is 0)
            {
                _owner.Release(_entry);
            }

            return ValueTask.CompletedTask;
        }
    }

    private sealed class Lease : ITransferProviderLease
    {
        private readonly ConnectionProvider _connected;

        public Lease(ConnectionProvider connected)
            => _connected = connected;

        public ICloudProvider Provider => _connected.Provider;

        public void ReportFailure(ErrorReason? reason)
        {
            if (!LeavesTheConnectionUsable(reason))
            {
                _connected.Discard();
            }
        }

        /// <summary>
        /// An unpooled provider belongs to its lease alone, so returning the lease closes it.
        /// </summary>
        public ValueTask DisposeAsync() => _connected.DisposeAsync();
    }
}
