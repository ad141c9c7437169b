using System.Net;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;
using Allalin.Providers;
using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>The running side of the SSH tunnels.</summary>
/// <remarks>
/// A tunnel is a listener plus a forward set up over one connection to an SSH server. While a tunnel runs it
/// keeps a hold on that connection, so the connection panel cannot end the session the listener uses, and a
/// loop that reports what happens, including coming back up with capped exponential backoff when the
/// connection drops. Both go when the tunnel stops, when Allalin shuts down, or when the session is lost and
/// reconnecting is off. Each running tunnel works to its own cancellation token.
/// </remarks>
public class SshTunnelManager : IDisposable, IAsyncDisposable
{
    /// <summary>How long the server gets to set up one forward before it counts as failed and is retried.</summary>
    public static readonly TimeSpan DefaultForwardOpenTimeout = TimeSpan.FromSeconds(30);

    /// <summary>The wait before reconnecting a tunnel after its session is lost; the first wait, doubling after each failed attempt up to <see cref="DefaultLongestReconnectDelay"/>.</summary>
    public static readonly TimeSpan DefaultFirstReconnectDelay = TimeSpan.FromSeconds(2);

    /// <summary>The longest wait between two reconnection attempts.</summary>
    public static readonly TimeSpan DefaultLongestReconnectDelay = TimeSpan.FromSeconds(60);

    /// <summary>The lines remembered per tunnel; the panel shows only the newest, so a long session stays flat in memory.</summary>
    public const int MaxLogEntries = 200;

    private readonly SshTunnelRepository _repository;
    private readonly ConnectionRepository _connectionRows;
    private readonly SshConnectionService _connections;
    private readonly SshTerminalSessions _sessions;
    private readonly ILogger<SshTunnelManager> _logger;
    private readonly TimeProvider _clock;
    private readonly object _sync = new();
    private readonly SemaphoreSlim _loading = new(1, 1);
    private readonly Dictionary<Guid, Runtime> _runtimes = new();
    private IReadOnlyList<SshTunnel> _tunnels = [];
    private bool _disposed;

    /// <summary>Creates a manager over the saved tunnels.</summary>
    public SshTunnelManager(SshTunnelRepository repository, ConnectionRepository connectionRows, SshConnectionService connections, SshTerminalSessions sessions, ILogger<SshTunnelManager> logger, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(repository);
        ArgumentNullException.ThrowIfNull(connectionRows);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(sessions);
        ArgumentNullException.ThrowIfNull(logger);
        _repository = repository;
        _connectionRows = connectionRows;
        _connections = connections;
        _sessions = sessions;
        _logger = logger;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>Raised when a tunnel is saved, edited, deleted, or starts or stops, so a list can refresh on the UI thread.</summary>
    public event EventHandler? TunnelsChanged;

    /// <summary>Raised when one tunnel's status, byte counts, or log changes, to the tunnel's id.</summary>
    public event EventHandler<Guid>? TunnelChanged;

    /// <summary>How long the server gets to set up one forward before it counts as failed and is retried.</summary>
    public TimeSpan ForwardOpenTimeout { get; init; } = DefaultForwardOpenTimeout;

    /// <summary>The first wait before reconnecting a tunnel whose session was lost.</summary>
    public TimeSpan FirstReconnectDelay { get; init; } = DefaultFirstReconnectDelay;

    /// <summary>The longest wait between two reconnection attempts.</summary>
    public TimeSpan LongestReconnectDelay { get; init; } = DefaultLongestReconnectDelay;

    /// <summary>Whether the saved tunnels have been read.</summary>
    public bool IsLoaded { get; private set; }

    /// <summary>The saved tunnels in the order the user arranged them.</summary>
    public IReadOnlyList<SshTunnel> Tunnels
    {
        get
        {
            lock (_sync)
            {
                return _tunnels;
            }
        }
    }

    /// <param name="failure">What the forward step reported.</param>
    /// <param name="tunnel">The tunnel whose listen or open step failed.</param>
    /// <param name="server">The server that refused, or null when none answered.</param>
    /// <param name="detail">The provider's own message, shown when there is no specific cause.</param>
    /// <remarks>Every message here follows the interface language, so switching languages redoes the next failed start, reconnection, or log line.</remarks>
    public static string FailureTextFor(SshForwardFailure failure, SshTunnel tunnel, string? server, string? detail) => failure switch
    {
        SshForwardFailure.PortInUse => Localized.Format("Port {0} is already in use on {1}. Stop the program using it or choose another port.", tunnel.BindPort, tunnel.BindAddress),
        SshForwardFailure.PermissionDenied => Localized.Format("This computer does not allow listening on port {0}. Ports below 1024 usually need administrator rights, so choose a higher port.", tunnel.BindPort),
        SshForwardFailure.AddressUnavailable => Localized.Format("{0} is not an address of this computer. Use 127.0.0.1 to listen only on this computer.", tunnel.BindAddress),
        SshForwardFailure.ServerRefused => Localized.Format("The SSH server at {0} refused to listen on {1}:{2}. The port may be taken or below 1024 there, or the server may not allow port forwarding.", server ?? string.Empty, tunnel.BindAddress, tunnel.BindPort),
        SshForwardFailure.SessionEnded => Localized.Of("The SSH connection closed while the tunnel was starting."),
        _ => detail is null ? UnexpectedFailureText : Localized.Format("The tunnel could not start: {0}", detail),
    };

    /// <summary>The status text shown while a tunnel waits to reconnect, with the reason it is down.</summary>
    /// <remarks>The whole sentence is translated at once, because one composed from translated parts reads poorly in other languages.</remarks>
    public static string RetryingTextFor(TimeSpan delay, string reason) =>
        Localized.Format("Reconnecting in {0} seconds. {1}", (int)Math.Ceiling(delay.TotalSeconds), reason);

    /// <summary>Why a tunnel stopped when its SSH connection dropped, kept so only this one wording is translated.</summary>
    public static string ConnectionLostText => Localized.Of("The SSH connection of this tunnel dropped, so it stopped forwarding.");

    /// <summary>Why a tunnel stopped when its SSH session ended, kept so only this one wording is translated.</summary>
    public static string SessionClosedText => Localized.Of("The SSH session of this tunnel was closed, so the tunnel stopped.");

    /// <summary>Why setting one forward up took too long, kept so only this one wording is translated.</summary>
    public static string ForwardTimedOutText => Localized.Of("The SSH server did not set up the forward in time. Try starting the tunnel again.");

    /// <summary>Why a tunnel could not start for an unusual reason, kept so only this one wording is translated.</summary>
    public static string UnexpectedFailureText => Localized.Of("The tunnel could not start because of an unexpected problem. The reason is in the log.");

    /// <summary>Why a tunnel could not reconnect because its host no longer exists, kept so only this one wording is translated.</summary>
    public static string HostGoneText => Localized.Of("The SSH host of this tunnel no longer exists. Edit the tunnel and choose another host.");

    /// <summary>Why a tunnel could not get its SSH session, for the status line and the log.</summary>
    public static string NotConnectedText => Localized.Of("Allalin could not sign in to the SSH host of this tunnel, so it cannot forward anything.");

    /// <summary>The tunnel with that id, or null when it is gone.</summary>
    public SshTunnel? Find(Guid tunnelId) => Tunnels.FirstOrDefault(tunnel => tunnel.Id == tunnelId);

    /// <summary>The running state of one tunnel; a tunnel that was never started is stopped.</summary>
    public SshTunnelStatus GetStatus(Guid tunnelId)
    {
        lock (_sync)
        {
            // A tunnel with no runtime reports Stopped, timestamped with the current time.
            return _runtimes.TryGetValue(tunnelId, out var runtime)
                ? runtime.Status
                : new SshTunnelStatus(tunnelId, SshTunnelState.Stopped, _clock.GetUtcNow());
        }
    }

    /// <summary>The bytes and connections one tunnel carried, across every listener it has had.</summary>
    public SshTunnelTraffic GetTraffic(Guid tunnelId)
    {
        lock (_sync)
        {
            if (!_runtimes.TryGetValue(tunnelId, out var runtime))
            {
                return new SshTunnelTraffic(0, 0, 0);
            }

            var forward = runtime.Forward;
            // Carried counts come from earlier forwards of the same tunnel, and the live forward
            // adds its own. For example, 1000 bytes carried plus 500 on the live forward gives
            // 1500. Active connections come from the live forward only.
            return new SshTunnelTraffic(runtime.CarriedBytes + (forward?.BytesTransferred ?? 0), forward?.ActiveConnections ?? 0, runtime.CarriedConnections + (forward?.ConnectionCount ?? 0));
        }
    }

    /// <summary>The tunnel's log, oldest first, remembered across reconnections.</summary>
    public IReadOnlyList<SshTunnelLogEntry> LogFor(Guid tunnelId)
    {
        lock (_sync)
        {
            // A copy is returned, so the caller can enumerate it while workers keep appending.
            return _runtimes.TryGetValue(tunnelId, out var runtime) ? [.. runtime.Log] : [];
        }
    }

    /// <summary>Forgets everything a tunnel remembers about its last runs, so the next start begins a fresh log.</summary>
    public void ClearLog(Guid tunnelId)
    {
        lock (_sync)
        {
            if (!_runtimes.TryGetValue(tunnelId, out var runtime))
            {
                return;
            }

            runtime.Log.Clear();
        }

        RaiseTunnelChanged(tunnelId);
    }

    /// <summary>Reads the saved tunnels. Safe to call again to pick up changes made elsewhere; tunnels no longer saved are stopped and forgotten.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        List<Guid> stale;
        // Loads run one at a time through the semaphore, because `_sync` cannot be held across the
        // awaited read. Disposal is checked only after the read, since it can happen while the
        // read is in progress.
        await _loading.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var saved = await _repository.ListAsync(cancellationToken).ConfigureAwait(false);
            lock (_sync)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                _tunnels = saved;
                IsLoaded = true;
                var kept = saved.Select(tunnel => tunnel.Id).ToHashSet();
                stale = _runtimes.Keys.Where(id => !kept.Contains(id)).ToList();
            }
        }
        finally
        {
            _loading.Release();
        }

        // Stale tunnels are stopped after the semaphore is released, so a slow stop does not hold
        // up the next load.
        foreach (var id in stale)
        {
            await StopAsync(id).ConfigureAwait(false);
            lock (_sync)
            {
                // The runtime is removed only after `StopAsync`, because Stop looks the runtime up
                // again to release its lease and would otherwise skip that step.
                _runtimes.Remove(id);
            }
        }

        RaiseTunnelsChanged();
    }

    /// <summary>The saved SSH connections a tunnel can run over, in list order.</summary>
    public async Task<IReadOnlyList<SshTunnelHost>> ListHostsAsync(CancellationToken cancellationToken = default)
    {
        var rows = await _connectionRows.ListConnectionsAsync(cancellationToken).ConfigureAwait(false);
        return rows.Where(row => row.ProviderType == ProviderType.Ssh)
            .Select(row => new SshTunnelHost(row.Id, ConnectionName.LabelFor(row.Name, row.ProviderType, row.RootPath), row.WorkspaceName, _connections.GetStatus(row.Id)))
            .ToList();
    }

    /// <summary>The name of the tunnel that already listens on the port and address the edited settings pick, or null when they are free.</summary>
    /// <remarks>A remote tunnel listens on its SSH server, so it clashes only with another remote tunnel over the same connection; every other tunnel listens on this computer and clashes with any other tunnel listening here.</remarks>
    public string? ConflictFor(SshTunnelDraft draft, Guid? exceptTunnelId = null)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var address = SshTunnelRules.CleanHost(draft.BindAddress);
        foreach (var tunnel in Tunnels)
        {
            // Only tunnels on the same port are compared, and the tunnel being edited is left out
            // so it does not clash with itself.
            if (tunnel.Id == exceptTunnelId || tunnel.BindPort != draft.BindPort)
            {
                continue;
            }

            // Local and SOCKS tunnels both listen on this computer, so either kind clashes with
            // the other.
            var localClash = draft.Kind != SshTunnelKind.Remote && tunnel.Kind != SshTunnelKind.Remote;
            // Remote tunnels listen on the server, so two of them clash only over the same
            // connection.
            var remoteClash = draft.Kind == SshTunnelKind.Remote && tunnel.Kind == SshTunnelKind.Remote && tunnel.ConnectionId == draft.ConnectionId;
            if ((localClash || remoteClash) && AddressesOverlap(address, tunnel.BindAddress))
            {
                return tunnel.Name;
            }
        }

        return null;
    }

    /// <summary>Whether nothing on this computer is listening on the address and port, for the editor's gentle warning before Start.</summary>
    public static bool IsLocalPortFree(string bindAddress, int bindPort)
    {
        // Input that is not a valid port or host returns true, so no warning about a busy port is
        // shown for it.
        if (!SshTunnelRules.IsValidPort(bindPort) || !SshTunnelRules.IsValidHost(SshTunnelRules.CleanHost(bindAddress)))
        {
            return true;
        }

        return SshPortForward.IsLocalPortFree(SshTunnelRules.CleanHost(bindAddress), bindPort);
    }

    /// <summary>Saves a new tunnel and shows it; null when the chosen connection is gone.</summary>
    public async Task<SshTunnel?> AddAsync(SshTunnelDraft draft, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var tunnel = SshTunnel.Create(draft.Name, draft.ConnectionId, draft.Kind, draft.BindAddress, draft.BindPort, draft.DestinationHost, draft.DestinationPort, draft.AutoReconnect, _clock.GetUtcNow());
        if (!await _repository.AddAsync(tunnel, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        lock (_sync)
        {
            // The list is replaced rather than changed in place, so a list already handed out by
            // `Tunnels` never changes under its reader.
            _tunnels = [.. _tunnels, tunnel];
        }

        _logger.LogInformation("Saved the new SSH tunnel {TunnelId} ({Kind})", tunnel.Id, tunnel.Kind);
        AddLog(tunnel.Id, SshTunnelLogLevel.Information, Localized.Of("Tunnel saved."));
        RaiseTunnelsChanged();
        return tunnel;
    }

    /// <summary>Changes a tunnel's settings, restarting it when it is running so the listener picks them up; null when it is gone.</summary>
    public async Task<SshTunnel?> UpdateAsync(Guid tunnelId, SshTunnelDraft draft, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var now = _clock.GetUtcNow();
        var changed = await _repository.ChangeAsync(tunnelId, tunnel => tunnel.Edit(draft.Name, draft.ConnectionId, draft.Kind, draft.BindAddress, draft.BindPort, draft.DestinationHost, draft.DestinationPort, draft.AutoReconnect, now), cancellationToken).ConfigureAwait(false);
        if (changed is null)
        {
            return null;
        }

        bool restart;
        lock (_sync)
        {
            _tunnels = [.. _tunnels.Select(tunnel => tunnel.Id == tunnelId ? changed : tunnel)];
            // Only a tunnel that is running is restarted. A stopped or failed tunnel picks up the
            // new settings on its next start.
            restart = _runtimes.TryGetValue(tunnelId, out var runtime) && runtime.Status.IsRunning;
        }

        AddLog(tunnelId, SshTunnelLogLevel.Information, Localized.Of("Tunnel settings changed."));
        RaiseTunnelsChanged();
        if (restart)
        {
            // Stop fully finishes, lease included, before the start. Because Stop clears the
            // lease, the start then takes a new hold, on the connection the edit picked.
            await StopAsync(tunnelId).ConfigureAwait(false);
            await StartAsync(tunnelId).ConfigureAwait(false);
        }

        return changed;
    }

    /// <summary>Stops a tunnel and removes it and its log.</summary>
    public async Task<bool> DeleteAsync(Guid tunnelId, CancellationToken cancellationToken = default)
    {
        // The tunnel is stopped before its row is deleted, so no listener is left running for a
        // tunnel that no longer exists.
        await StopAsync(tunnelId).ConfigureAwait(false);
        var deleted = await _repository.DeleteAsync(tunnelId, cancellationToken).ConfigureAwait(false);
        lock (_sync)
        {
            _tunnels = [.. _tunnels.Where(tunnel => tunnel.Id != tunnelId)];
            // The runtime is removed along with the tunnel, so its log and traffic totals are
            // forgotten too.
            _runtimes.Remove(tunnelId);
        }

        if (deleted)
        {
            _logger.LogInformation("Deleted the SSH tunnel {TunnelId}", tunnelId);
        }

        RaiseTunnelsChanged();
        return deleted;
    }

    /// <summary>Starts a tunnel: holds its connection, sets up its forward, and keeps reporting what happens until it stops.</summary>
    public Task StartAsync(Guid tunnelId)
    {
        Task work;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var tunnel = _tunnels.FirstOrDefault(candidate => candidate.Id == tunnelId);
            if (tunnel is null)
            {
                return Task.CompletedTask;
            }

            var runtime = RuntimeFor(tunnelId);
            // A tunnel that cannot start returns the current worker's task, so the caller still
            // awaits the run already in progress.
            if (!runtime.Status.CanStart)
            {
                // Start is tolerant of double clicks and of a list row left enabled while it is starting.
                return runtime.Work;
            }

            // Every worker and callback carries the generation it was started under, and a changed
            // number tells it that it is stale. The start bumps it so that anything left from an
            // earlier run can no longer change the status.
            runtime.Generation++;
            runtime.Run = new CancellationTokenSource();
            // Held for the whole run, reconnections included, so the panel cannot end the session the listener uses.
            runtime.Lease ??= _sessions.HoldConnection(tunnel.ConnectionId);
            runtime.Status = new SshTunnelStatus(tunnelId, SshTunnelState.Starting, _clock.GetUtcNow());
            AddLogLocked(runtime, SshTunnelLogLevel.Information, Localized.Format("Starting the tunnel: {0}.", RouteText(tunnel)));
            var generation = runtime.Generation;
            // Captured once: Stop and Dispose cancel and clear the source, and cancelling a disposed source throws.
            var token = runtime.Run.Token;
            // `CancellationToken.None` makes sure the work always runs. A pre-cancelled token
            // would leave the status at Starting with no worker to change it.
            work = Task.Run(() => RunAsync(tunnel, runtime, generation, reconnecting: false, token), CancellationToken.None);
            runtime.Work = work;
        }

        RaiseTunnelChanged(tunnelId);
        return work;
    }

    /// <summary>Stops a tunnel: closes its listener and releases the connection. Stopping one that is not running is a success.</summary>
    /// <remarks>The forward is closed off the UI thread and disposal comes back before reporting Stopped, so a tunnel that cannot be reached anymore reports Stopping until the close attempt has finished.</remarks>
    public async Task StopAsync(Guid tunnelId)
    {
        bool wasActive;
        CancellationTokenSource? run;
        SshPortForward? forward;
        Task work;
        lock (_sync)
        {
            if (!_runtimes.TryGetValue(tunnelId, out var runtime))
            {
                return;
            }

            // A tunnel that is already Stopped still goes through the same cleanup, but it raises
            // no events and writes no log lines.
            wasActive = runtime.Status.State is not SshTunnelState.Stopped;
            // The bump is made before the lock is released, so a worker that is setting up a
            // forward sees the mismatch and closes what it opened.
            runtime.Generation++;
            run = runtime.Run;
            runtime.Run = null;
            // Detaching the forward here, under the lock, folds its counts into the carried totals
            // and unhooks its events. A listener ending during the close therefore cannot start a
            // reconnect.
            forward = TakeForwardLocked(runtime);
            work = runtime.Work;
            if (wasActive)
            {
                runtime.Status = new SshTunnelStatus(tunnelId, SshTunnelState.Stopping, _clock.GetUtcNow());
            }
        }

        if (wasActive)
        {
            RaiseTunnelChanged(tunnelId);
        }

        run?.Cancel();
        if (forward is not null)
        {
            // Closing a forward can block on the network, so it runs on the thread pool instead of
            // the caller's thread, which may be the UI thread.
            await Task.Run(forward.Dispose).ConfigureAwait(false);
        }

        try
        {
            // Stop waits for the worker to finish, so the lease is not released while an attempt
            // may still be signing in. Errors from that worker are only logged, because the tunnel
            // is stopping anyway.
            await work.ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "A stopped SSH tunnel's start ended with an error");
        }

        // The token source is disposed only after the worker has ended, because the worker still
        // reads its token until then.
        run?.Dispose();
        IDisposable? lease;
        lock (_sync)
        {
            if (!_runtimes.TryGetValue(tunnelId, out var runtime))
            {
                return;
            }

            // The tunnel may have been deleted or forgotten while Stop was waiting. In that case
            // the runtime is gone and this block is skipped.
            lease = runtime.Lease;
            runtime.Lease = null;
            if (wasActive)
            {
                runtime.Status = new SshTunnelStatus(tunnelId, SshTunnelState.Stopped, _clock.GetUtcNow());
                AddLogLocked(runtime, SshTunnelLogLevel.Information, Localized.Of("Tunnel stopped. Its listener was closed."));
            }
        }

        // The lease is released outside the lock because releasing it may call back into the
        // session holder.
        lease?.Dispose();
        if (wasActive)
        {
            _logger.LogInformation("Stopped the SSH tunnel {TunnelId}", tunnelId);
            RaiseTunnelChanged(tunnelId);
        }
    }

    /// <summary>Stops and forgets the tunnels over connections that are about to be forgotten, so no listener is left holding them.</summary>
    public async Task ForgetConnectionsAsync(IReadOnlyCollection<Guid> connectionIds)
    {
        ArgumentNullException.ThrowIfNull(connectionIds);
        var gone = new List<Guid>();
        lock (_sync)
        {
            gone.AddRange(_tunnels.Where(tunnel => connectionIds.Contains(tunnel.ConnectionId)).Select(tunnel => tunnel.Id));
        }

        if (gone.Count == 0)
        {
            return;
        }

        // Tunnels are stopped in parallel, so one slow listener does not hold up the rest.
        await Task.WhenAll(gone.Select(StopAsync)).ConfigureAwait(false);
        lock (_sync)
        {
            _tunnels = [.. _tunnels.Where(tunnel => !gone.Contains(tunnel.Id))];
            foreach (var id in gone)
            {
                _runtimes.Remove(id);
            }
        }

        _logger.LogInformation("Stopped and forgot {Count} SSH tunnel(s) of removed connections", gone.Count);
        RaiseTunnelsChanged();
    }

    /// <summary>Stops every running tunnel; Allalin calls this before its own connections are closed at exit.</summary>
    public async Task StopAllAsync()
    {
        List<Guid> ids;
        lock (_sync)
        {
            ids = [.. _runtimes.Where(pair => pair.Value.Status.State is not SshTunnelState.Stopped).Select(pair => pair.Key)];
        }

        await Task.WhenAll(ids.Select(StopAsync)).ConfigureAwait(false);
    }

    /// <summary>Cancels every tunnel and closes its listener; Allalin stops them first, this closes whatever remains.</summary>
    public void Dispose()
    {
        List<(SshPortForward? Forward, CancellationTokenSource? Run)> closing;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            // After this flag is set, `StartAsync` and `LoadAsync` throw. `OnForwardEnded` stops
            // scheduling reconnects.
            _disposed = true;
            closing = [];
            foreach (var runtime in _runtimes.Values)
            {
                // The generation bump makes every running worker stale, so none of them writes a
                // status after disposal.
                runtime.Generation++;
                closing.Add((TakeForwardLocked(runtime), runtime.Run));
                runtime.Run = null;
                runtime.Lease = null;
            }
        }

        foreach (var (forward, run) in closing)
        {
            try
            {
                // Each tunnel is closed inside its own try, so one listener that fails to close
                // does not keep the others open.
                run?.Cancel();
                forward?.Dispose();
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Closing an SSH tunnel while shutting down failed");
            }
        }

        GC.SuppressFinalize(this);
    }

    /// <summary>Releases everything without blocking; nothing here needs to outlive the call.</summary>
    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>Sets up one forward, keeps it, and keeps coming back while reconnecting is allowed, ending within one backoff window of Stop.</summary>
    private async Task RunAsync(SshTunnel tunnel, Runtime runtime, int generation, bool reconnecting, CancellationToken token)
    {
        var attempt = 0;
        while (!token.IsCancellationRequested)
        {
            Outcome outcome;
            try
            {
                outcome = await OpenOnceAsync(tunnel, runtime, generation, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            catch (Exception exception)
            {
                // An unexpected exit still reports itself, so the panel never shows Starting forever.
                _logger.LogError(exception, "Starting the SSH tunnel {TunnelId} failed unexpectedly", tunnel.Id);
                outcome = Outcome.Fatal(UnexpectedFailureText, null);
            }

            // `Opened` is also set by `Outcome.Done` when a stale forward was thrown away. Either
            // way the loop ends here. A live forward is watched from now on by `OnForwardEnded`,
            // not by this loop.
            if (outcome.Opened || token.IsCancellationRequested)
            {
                return;
            }

            // A first start never retries, and neither does a fatal outcome or a tunnel with
            // reconnecting switched off. Any of these turns into a Failed status.
            if (!reconnecting || !outcome.Retryable || !tunnel.AutoReconnect)
            {
                Fail(tunnel.Id, runtime, generation, outcome.Message, outcome.Failure);
                return;
            }

            attempt++;
            // With a 2 s first wait and a 60 s cap: attempt 1 waits 4 s, attempt 3 waits 16 s, and
            // attempt 5 would be 64 s, so it is capped to 60. The exponent stops at 10, so
            // `Math.Pow` stays small however long the loop runs.
            var wait = ReconnectDelay(attempt);
            // False means Stop or another run took over while this attempt was in flight, so the
            // worker quits without touching the status.
            if (!SetStatus(runtime, generation, new SshTunnelStatus(tunnel.Id, SshTunnelState.Reconnecting, _clock.GetUtcNow(), RetryingTextFor(wait, outcome.Message)), SshTunnelLogLevel.Warning, RetryingTextFor(wait, outcome.Message)))
            {
                return;
            }

            try
            {
                // The delay runs on the injected clock, so a fake `TimeProvider` can advance the
                // backoff. Cancelling the token ends the wait at once, which keeps Stop within one
                // backoff window.
                await Task.Delay(wait, _clock, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>One attempt from the connection's session to a live forward, with the time a server may take capped.</summary>
    private async Task<Outcome> OpenOnceAsync(SshTunnel tunnel, Runtime runtime, int generation, CancellationToken token)
    {
        // Disconnects still in progress finish before this attempt signs in.
        await _sessions.DisconnectsInFlight.WaitAsync(token).ConfigureAwait(false);
        var status = await _connections.ConnectAsync(tunnel.ConnectionId, token).ConfigureAwait(false);
        var session = status.IsConnected ? _connections.SessionFor(tunnel.ConnectionId) : null;
        if (session is null)
        {
            // A connection problem or a dropped session is worth retrying; other sign-in failures are final.
            var retryable = status.Reason == ErrorReason.NetworkFailure || status.State is SshConnectionState.ConnectionLost;
            // A not-found failure with no server means the saved connection itself is gone, and
            // that has its own wording. Otherwise the connection service's message is preferred
            // over the generic sign-in text.
            var reason = status.Reason == ErrorReason.NotFound && status.Server is null ? HostGoneText : status.Message ?? NotConnectedText;
            return retryable ? Outcome.Retry(reason) : Outcome.Fatal(reason, null);
        }

        var request = new SshForwardRequest(tunnel.Kind, tunnel.BindAddress, tunnel.BindPort, tunnel.DestinationHost, tunnel.DestinationPort);
        // The timeout is linked to the run's token, so either a Stop or the timer cancels the
        // open. The two cases are told apart by `token.IsCancellationRequested` in the catch
        // filters.
        using var openTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        openTimeout.CancelAfter(ForwardOpenTimeout);
        var opening = session.OpenForwardAsync(request, openTimeout.Token);
        SshPortForward opened;
        try
        {
            // The wait is bounded by `WaitAsync` as well as by the token passed in, so a provider
            // that ignores the token still gives up after `ForwardOpenTimeout`. The forward it may
            // still hand over is closed by `DisposeWhenItArrives`.
            opened = await opening.WaitAsync(openTimeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            DisposeWhenItArrives(opening);
            throw;
        }
        catch (OperationCanceledException)
        {
            DisposeWhenItArrives(opening);
            _logger.LogWarning("The SSH tunnel {TunnelId} did not open within {Timeout}", tunnel.Id, ForwardOpenTimeout);
            return Outcome.Retry(ForwardTimedOutText);
        }
        catch (SshForwardException exception)
        {
            _logger.LogWarning(exception, "The SSH tunnel {TunnelId} could not start ({Failure})", tunnel.Id, exception.Failure);
            var text = FailureTextFor(exception.Failure, tunnel, session.Server, exception.Message);
            // Only a connection that dropped mid-open is retried. A port in use, a privileged
            // port, a non-local address or a server refusal would fail the same way again, so they
            // are final and keep their `SshForwardFailure` for the status.
            return exception.Failure is SshForwardFailure.SessionEnded ? Outcome.Retry(text) : Outcome.Fatal(text, exception.Failure);
        }
        catch (Exception exception) when (exception is ProviderException or InvalidOperationException)
        {
            _logger.LogWarning(exception, "The SSH tunnel {TunnelId} could not start", tunnel.Id);
            var text = exception is ProviderException exceptionWithReason ? Localized.Format("The tunnel could not start: {0}", exceptionWithReason.Message) : Localized.Of("The SSH connection closed while the tunnel was starting.");
            // An `InvalidOperationException` from `OpenForwardAsync` is treated as a session that
            // closed under the request and is retried. A `ProviderException` is retried only when
            // its reason is `Connection`.
            return exception is ProviderException { Reason: ErrorReason.NetworkFailure } or InvalidOperationException ? Outcome.Retry(text) : Outcome.Fatal(text, null);
        }

        lock (_sync)
        {
            // A Stop, a Dispose or a newer start each raise the generation, so a mismatch means
            // this forward arrived for a run that no longer owns the tunnel. The forward is closed
            // here rather than kept, and Done is returned so the loop ends without reporting a
            // failure over the newer state.
            if (runtime.Generation != generation || token.IsCancellationRequested)
            {
                // Stop or a newer start won while the forward was being set up.
                opened.Dispose();
                return Outcome.Done;
            }

            runtime.Forward = opened;
            // Both handlers are hooked under the lock, in the same step as the forward is
            // published, because both handlers find their tunnel by matching `runtime.Forward` by
            // reference. An event raised before this line is caught by the `HasEnded` check below.
            opened.Ended += OnForwardEnded;
            opened.ConnectionFailed += OnForwardConnectionFailed;
            var now = _clock.GetUtcNow();
            runtime.Status = new SshTunnelStatus(tunnel.Id, SshTunnelState.Active, now, null, null, session.Server, now);
            AddLogLocked(runtime, SshTunnelLogLevel.Information, Localized.Format("Tunnel active through {0}: {1}.", session.Server, RouteText(tunnel, opened.ListeningPort)));
        }

        _logger.LogInformation("The SSH tunnel {TunnelId} ({Kind}) is forwarding through {Server}", tunnel.Id, tunnel.Kind, session.Server);
        RaiseTunnelChanged(tunnel.Id);
        // `HasEnded` is read after the lock is left, so a forward that ended between the server's
        // answer and the hook-up is still reported. `OnForwardEnded` does nothing when
        // `TakeForwardLocked` has already detached this forward, so a report from both paths is
        // harmless.
        if (opened.HasEnded)
        {
            // The session died between the server's answer and this point; the exit event already fired and nobody
            // was listening. Reporting it here keeps the tunnel from showing Active over a dead session.
            OnForwardEnded(opened, EventArgs.Empty);
        }

        return Outcome.Done;
    }

    /// <summary>Reports a forward that ended on its own and either restarts it or makes the failure visible.</summary>
    private void OnForwardEnded(object? sender, EventArgs args)
    {
        if (sender is not SshPortForward forward)
        {
            return;
        }

        Guid tunnelId;
        Task? next = null;
        IDisposable? releasing = null;
        lock (_sync)
        {
            // Forwards are matched by reference. A forward already detached by Stop or Fail
            // matches no runtime, so its late event is ignored.
            var pair = _runtimes.FirstOrDefault(pair => ReferenceEquals(pair.Value.Forward, forward));
            if (pair.Value is not { } runtime)
            {
                return;
            }

            tunnelId = pair.Key;
            TakeForwardLocked(runtime);
            var tunnel = _tunnels.FirstOrDefault(candidate => candidate.Id == tunnelId);
            var now = _clock.GetUtcNow();
            // The tunnel reconnects only when the session was lost rather than closed, the tunnel
            // still exists and allows reconnecting, and the run has not been cancelled (`Run` is
            // cleared by Stop, Fail and Dispose). Any one of these missing leads to the
            // final-state branch below.
            if (forward.WasConnectionLost && tunnel is not null && tunnel.AutoReconnect && runtime.Run is { } run && !_disposed)
            {
                // Bumping the generation makes any worker from the previous run fail its next
                // `SetStatus` or `Fail` check, so only this reconnect loop can change the status
                // from here on.
                runtime.Generation++;
                var generation = runtime.Generation;
                var reason = ConnectionLostText;
                runtime.Status = new SshTunnelStatus(tunnelId, SshTunnelState.Reconnecting, now, RetryingTextFor(FirstReconnectDelay, reason));
                AddLogLocked(runtime, SshTunnelLogLevel.Warning, RetryingTextFor(FirstReconnectDelay, reason));
                var token = run.Token;
                next = Task.Run(async () =>
                {
                    try
                    {
                        // The first wait after a drop is always `FirstReconnectDelay`. `RunAsync`
                        // then counts its own attempts, so with the defaults the waits go 2 s,
                        // then 4, 8, 16, 32, then 60 s for every attempt after that.
                        await Task.Delay(FirstReconnectDelay, _clock, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }

                    // `reconnecting: true` is what lets retryable outcomes loop. A first start
                    // from `StartAsync` passes false, so it fails straight away instead of
                    // retrying.
                    await RunAsync(tunnel, runtime, generation, reconnecting: true, token).ConfigureAwait(false);
                }, CancellationToken.None);
                runtime.Work = next;
            }
            else
            {
                runtime.Generation++;
                releasing = runtime.Lease;
                runtime.Lease = null;
                // The run's token source is disposed here because no worker remains to observe it.
                // This branch ends the run the same way `Fail` does: the lease is released, and
                // the generation is bumped so late callbacks are ignored.
                runtime.Run?.Dispose();
                runtime.Run = null;
                var lost = forward.WasConnectionLost;
                runtime.Status = lost
                    ? new SshTunnelStatus(tunnelId, SshTunnelState.Failed, now, ConnectionLostText)
                    : new SshTunnelStatus(tunnelId, SshTunnelState.Stopped, now, SessionClosedText);
                AddLogLocked(runtime, lost ? SshTunnelLogLevel.Error : SshTunnelLogLevel.Warning, lost ? ConnectionLostText : SessionClosedText);
            }
        }

        // The log call and the events happen outside the lock, so listeners can read back the new
        // state without deadlocking.
        _logger.LogWarning("The SSH tunnel {TunnelId} stopped forwarding because its session {How}", tunnelId, forward.WasConnectionLost ? "was lost" : "was closed");

        releasing?.Dispose();
        RaiseTunnelChanged(tunnelId);
    }

    /// <summary>Logs a connection through the tunnel that could not be completed, which never takes the tunnel down.</summary>
    private void OnForwardConnectionFailed(object? sender, Exception exception)
    {
        if (sender is not SshPortForward forward)
        {
            return;
        }

        Guid tunnelId;
        lock (_sync)
        {
            var pair = _runtimes.FirstOrDefault(pair => ReferenceEquals(pair.Value.Forward, forward));
            if (pair.Value is not { } runtime)
            {
                return;
            }

            tunnelId = pair.Key;
            AddLogLocked(runtime, SshTunnelLogLevel.Warning, Localized.Format("A connection through the tunnel failed: {0}", exception.Message));
        }

        _logger.LogDebug(exception, "A connection through the SSH tunnel {TunnelId} failed", tunnelId);
        RaiseTunnelChanged(tunnelId);
    }

    private void Fail(Guid tunnelId, Runtime runtime, int generation, string message, SshForwardFailure? failure)
    {
        IDisposable? releasing;
        lock (_sync)
        {
            // A failure from a stale run is dropped, so it cannot overwrite the state that Stop or
            // a newer start has already set.
            if (runtime.Generation != generation)
            {
                return;
            }

            // The bump marks the run as finished, and clearing `Run` lets `CanStart` allow a fresh
            // start.
            runtime.Generation++;
            releasing = runtime.Lease;
            runtime.Lease = null;
            runtime.Run?.Dispose();
            runtime.Run = null;
            runtime.Status = new SshTunnelStatus(tunnelId, SshTunnelState.Failed, _clock.GetUtcNow(), message, failure);
            AddLogLocked(runtime, SshTunnelLogLevel.Error, message);
        }

        releasing?.Dispose();
        RaiseTunnelChanged(tunnelId);
    }

    /// <summary>Moves the runtime to another state only while it still belongs to this run, so Stop can close a tunnel whose worker is waiting.</summary>
    private bool SetStatus(Runtime runtime, int generation, SshTunnelStatus status, SshTunnelLogLevel level, string text)
    {
        lock (_sync)
        {
            // This is the point where a worker that is waiting to retry gives up, after Stop has
            // changed the generation.
            if (runtime.Generation != generation)
            {
                return false;
            }

            runtime.Status = status;
            AddLogLocked(runtime, level, text);
        }

        RaiseTunnelChanged(status.TunnelId);
        return true;
    }

    /// <summary>Detaches a runtime's forward, unhooking its events, and folds its byte and connection counts into what the tunnel carried.</summary>
    private SshPortForward? TakeForwardLocked(Runtime runtime)
    {
        var forward = runtime.Forward;
        if (forward is null)
        {
            return null;
        }

        // The events are unhooked before the forward is closed, so closing it cannot raise `Ended`
        // into this manager.
        forward.Ended -= OnForwardEnded;
        forward.ConnectionFailed -= OnForwardConnectionFailed;
        // The counts are folded in before the forward is dropped, so the traffic totals keep
        // growing across reconnects instead of resetting.
        runtime.CarriedBytes += forward.BytesTransferred;
        runtime.CarriedConnections += forward.ConnectionCount;
        runtime.Forward = null;
        return forward;
    }

    /// <summary>The wait before reconnection attempt number <paramref name="attempt"/>, doubling from the first wait up to the longest.</summary>
    private TimeSpan ReconnectDelay(int attempt) =>
        TimeSpan.FromSeconds(Math.Min(FirstReconnectDelay.TotalSeconds * Math.Pow(2, Math.Min(attempt, 10)), LongestReconnectDelay.TotalSeconds));

    /// <summary>Whether two listen addresses bind the same sockets and so clash; the all-interfaces words and an empty address listen on every address.</summary>
    private static bool AddressesOverlap(string first, string second)
    {
        // The wildcard addresses and an empty address listen on every address, so each of them
        // clashes with any address.
        static bool IsAny(string address) => address is "0.0.0.0" or "::" or "*" || string.IsNullOrEmpty(address);
        if (IsAny(first) || IsAny(second))
        {
            return true;
        }

        // The same computer may be written "::1" and "127.0.0.1", which listen on different families: clash when both are the very same address, or when either is a name that cannot be compared.
        if (SshTunnelRules.IsLoopback(first) && SshTunnelRules.IsLoopback(second))
        {
            return !IPAddress.TryParse(first, out var left) || !IPAddress.TryParse(second, out var right) || left.Equals(right);
        }

        // Any other two addresses are compared as text, ignoring case.
        return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A tunnel's route in words, in the same order the form uses: where it listens, then where it goes.</summary>
    private static string RouteText(SshTunnel tunnel, int? listeningPort = null)
    {
        var listen = $"{tunnel.BindAddress}:{listeningPort ?? tunnel.BindPort}";
        return tunnel.Kind switch
        {
            SshTunnelKind.Local => Localized.Format("local {0} to {1}:{2} through the server", listen, tunnel.DestinationHost ?? string.Empty, tunnel.DestinationPort ?? 0),
            SshTunnelKind.Remote => Localized.Format("server {0} to {1}:{2} on this computer", listen, tunnel.DestinationHost ?? string.Empty, tunnel.DestinationPort ?? 0),
            _ => Localized.Format("SOCKS5 proxy on {0}", listen),
        };
    }

    /// <summary>Releases a forward that arrives after the wait for it was given up, so no listener outlives its tunnel.</summary>
    private static void DisposeWhenItArrives(Task<SshPortForward> opening) => opening.ContinueWith(
        task =>
        {
            // A forward that arrives after the wait was given up is closed, so its listener does
            // not stay open with no tunnel.
            if (task.IsCompletedSuccessfully)
            {
                task.Result.Dispose();
            }
            else
            {
                // Reading the exception marks it as observed, so a failed late open is not
                // reported as an unobserved task exception.
                _ = task.Exception;
            }
        },
        CancellationToken.None,
        TaskContinuationOptions.ExecuteSynchronously,
        TaskScheduler.Default);

    private void AddLog(Guid tunnelId, SshTunnelLogLevel level, string message)
    {
        lock (_sync)
        {
            AddLogLocked(RuntimeFor(tunnelId), level, message);
        }

        RaiseTunnelChanged(tunnelId);
    }

    private void AddLogLocked(Runtime runtime, SshTunnelLogLevel level, string message)
    {
        runtime.Log.Add(new SshTunnelLogEntry(_clock.GetUtcNow(), level, message));
        // The log keeps only the newest `MaxLogEntries` lines. At 201 lines, the oldest one is
        // removed.
        if (runtime.Log.Count > MaxLogEntries)
        {
            runtime.Log.RemoveRange(0, runtime.Log.Count - MaxLogEntries);
        }
    }

    private Runtime RuntimeFor(Guid tunnelId)
    {
        // Runtimes are created on first use, so logging for a saved tunnel that was never started
        // also creates its runtime, in the Stopped state.
        if (!_runtimes.TryGetValue(tunnelId, out var runtime))
        {
            runtime = new Runtime(new SshTunnelStatus(tunnelId, SshTunnelState.Stopped, _clock.GetUtcNow()));
            _runtimes[tunnelId] = runtime;
        }

        return runtime;
    }

    private void RaiseTunnelsChanged()
    {
        // A listener that throws is only logged, so a broken UI handler cannot stop state changes
        // from being applied.
        try
        {
            TunnelsChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "A listener to SSH tunnel list changes threw");
        }
    }

    private void RaiseTunnelChanged(Guid tunnelId)
    {
        try
        {
            TunnelChanged?.Invoke(this, tunnelId);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "A listener to SSH tunnel changes threw");
        }
    }

    private sealed class Runtime(SshTunnelStatus status)
    {
        public SshTunnelStatus Status { get; set; } = status;

        /// <summary>
        /// This counter is compared by workers, `Fail` and `SetStatus` to tell whether they still
        /// own the tunnel. It only ever increases.
        /// </summary>
        public int Generation { get; set; }

        public CancellationTokenSource? Run { get; set; }

        /// <summary>
        /// This starts as a completed task, so Stop can always await it, even for a tunnel that
        /// never ran.
        /// </summary>
        public Task Work { get; set; } = Task.CompletedTask;

        public SshPortForward? Forward { get; set; }

        public IDisposable? Lease { get; set; }

        /// <summary>
        /// These totals hold the counts of closed forwards only. The live forward's counts are
        /// added when they are read.
        /// </summary>
        public long CarriedBytes { get; set; }

        public long CarriedConnections { get; set; }

        public List<SshTunnelLogEntry> Log { get; } = [];
    }

    /// <summary>What one attempt left behind: a live forward, or how the next decision goes when it fails.</summary>
    private readonly record struct Outcome(bool Opened, bool Retryable, string Message, SshForwardFailure? Failure)
    {
        /// <summary>
        /// Done counts as opened, so `RunAsync` ends after it, even when the forward was thrown
        /// away because it was stale.
        /// </summary>
        public static Outcome Done => new(true, false, string.Empty, null);

        public static Outcome Retry(string message) => new(false, true, message, null);

        public static Outcome Fatal(string message, SshForwardFailure? failure) => new(false, false, message, failure);
    }
}
