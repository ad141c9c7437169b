using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;
using Allalin.Providers;
using Allalin.Security;
using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>
/// Owns the one live <see cref="SshSession"/> of each SSH connection.
///
/// The <see cref="VaultConnectionProviderFactory"/> can make an SSH provider like any other, but an SFTP session's lifetime matches no single operation: it
/// is opened, used by a browse, a transfer or an item operation, and sits idle in between. So the shell opens an SSH connection ahead of time (connecting
/// when it is added, and again when one that has gone is retried), parks its open session here, and the operations of that connection reuse it rather than
/// signing in again each time. Behind <c>ConnectionProviders</c> the rest of the shell does not know the provider differs from any other at all.
/// </summary>
public sealed class SshConnectionService : IDisposable
{
	/// <summary>How long connecting to an SSH server may take before it is reported as unreachable; thirty seconds.</summary>
	public static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(30);

	/// <summary>How long disconnecting waits before giving up on the courtesies and simply letting the session go; ten seconds.</summary>
	public static readonly TimeSpan DefaultDisconnectTimeout = TimeSpan.FromSeconds(10);

	/// <summary>The sentence reported when the saved connection cannot be found, for the icon tooltip and the connect failure status.</summary>
	public static string ConnectionGoneText => Localized.Of("Allalin could not find this connection. It may have been removed.");

	/// <summary>The sentence reported when the connection offered to the shell is not an SSH connection.</summary>
	public static string NotAnSshConnectionText => Localized.Of("This connection is not an SSH connection, so it cannot be opened as one.");

	/// <summary>The sentence reported when something in the connect pipeline failed in a way we did not anticipate; the full detail goes to the log.</summary>
	public static string UnexpectedFailureText => Localized.Of("Opening this SSH connection failed unexpectedly. The reason is in the log.");

	/// <summary>The sentence reported when an SSH session dies later against a provider the caller never disposed; retrying will sign in again.</summary>
	public static string ConnectionLostText => Localized.Of(
		"The SSH server closed the connection, or the network between this computer and it dropped. Connect again to carry on.");

	private readonly ConnectionRepository _connections;
	private readonly ICredentialStore _credentials;
	private readonly ILogger<SshConnectionService> _logger;
	private readonly ILogger<VaultConnectionProviderFactory> _factoryLogger;
	private readonly Func<SshProvider> _createProvider;
	private readonly TimeProvider _clock;
	private readonly SshHostKeyTrust? _hostKeyTrust;

	private readonly object _sync = new();
	private readonly Dictionary<Guid, Entry> _entries = [];
	private bool _disposed;

	/// <summary>Creates the service.</summary>
	/// <param name="connections">The lookup by which a connection id becomes the saved connection.</param>
	/// <param name="credentials">Where the connection's password comes from, in the same chain the data operations use.</param>
	/// <param name="loggers">Where session events and unexpected failures are recorded.</param>
	/// <param name="createProvider">
	/// Builds the <see cref="SshProvider"/> a session is opened on; by default one whose host-key decisions are <paramref name="hostKeyTrust"/>'s, or none when
	/// that is absent. Tests supply their own to control what a connection does.
	/// </param>
	/// <param name="clock">Drives the <see cref="SshConnectionStatus.Since"/> stamps; by default <see cref="TimeProvider.System"/>.</param>
	/// <param name="hostKeyTrust">
	/// Remembers the host keys a person has decided on, so a server's first connection is asked about once rather than failing forever. When <c>null</c> — tests,
	/// chiefly — a first connection is refused.
	/// </param>
	public SshConnectionService(
		ConnectionRepository connections,
		ICredentialStore credentials,
		ILoggerFactory loggers,
		Func<SshProvider>? createProvider = null,
		TimeProvider? clock = null,
		SshHostKeyTrust? hostKeyTrust = null)
	{
		ArgumentNullException.ThrowIfNull(connections);
		ArgumentNullException.ThrowIfNull(credentials);
		ArgumentNullException.ThrowIfNull(loggers);

		_connections = connections;
		_credentials = credentials;
		_logger = loggers.CreateLogger<SshConnectionService>();
		_factoryLogger = loggers.CreateLogger<VaultConnectionProviderFactory>();
		_hostKeyTrust = hostKeyTrust;

		ISshHostKeyVerifier hostKeys = (ISshHostKeyVerifier?)hostKeyTrust?.HostKeys ?? NoTrustedHostKeys.Instance;
		_createProvider = createProvider ?? (() => new SshProvider(hostKeys));
		_clock = clock ?? TimeProvider.System;
	}

	/// <summary>How long connecting to an SSH server may take before it is reported as a timeout.</summary>
	public TimeSpan ConnectTimeout { get; init; } = DefaultConnectTimeout;

	/// <summary>How long disconnecting waits before giving up on the courtesies and simply letting the session go.</summary>
	public TimeSpan DisconnectTimeout { get; init; } = DefaultDisconnectTimeout;

	/// <summary>Raised whenever a connection's state changes.</summary>
	public event EventHandler<SshConnectionStateChangedEventArgs>? StateChanged;

	/// <summary>The sentence reported when the server did not answer within the connect timeout, naming that timeout in whole seconds.</summary>
	public static string TimedOutTextFor(TimeSpan timeout)
	{
		return Localized.Format(
			"The SSH server did not answer within {0} seconds. Check the host or IP address and the port, and whether a firewall is in the way.",
			(int)Math.Ceiling(timeout.TotalSeconds));
	}

	/// <summary>The sentence reported when the connection's remote directory does not exist on the server it signed in to.</summary>
	/// <param name="server">The “host:port” the session signed in to.</param>
	/// <param name="directory">The remote directory the saved connection points at.</param>
	public static string RemoteDirectoryMissingTextFor(string server, string directory)
	{
		return Localized.Format(
			"Signed in to the SSH server at {0}, but the remote directory \"{1}\" does not exist there. Edit the connection to correct it.",
			server, directory);
	}

	/// <summary>The sentence reported when the connection's remote directory is a file rather than a directory on the server it signed in to.</summary>
	/// <param name="server">The “host:port” the session signed in to.</param>
	/// <param name="directory">The remote directory the saved connection points at.</param>
	public static string RemoteDirectoryIsAFileTextFor(string server, string directory)
	{
		return Localized.Format(
			"Signed in to the SSH server at {0}, but \"{1}\" is a file there, not a directory. Edit the connection to correct it.",
			server, directory);
	}

	/// <summary>The recorded state of a connection; one that has never been opened is <see cref="SshConnectionState.Disconnected"/>.</summary>
	/// <param name="connectionId">The connection's id.</param>
	public SshConnectionStatus GetStatus(Guid connectionId)
	{
		lock (_sync)
		{
			return _entries.TryGetValue(connectionId, out var entry)
				? entry.Status
				: new SshConnectionStatus(connectionId, SshConnectionState.Disconnected, _clock.GetUtcNow(), null, null, null);
		}
	}

	/// <summary>
	/// The live session of a connection, or <c>null</c> when it is not connected; the operations reuse it rather than signing in again.
	///
	/// The session is returned even after it has been lost to the network, so that the operation running on it reports its failure itself rather than quietly
	/// falling back to a fresh sign-in that would hide why the last one stopped — the shell watches the state change and marks the connection lost.
	/// </summary>
	/// <param name="connectionId">The connection's id.</param>
	public SshSession? SessionFor(Guid connectionId)
	{
		lock (_sync)
		{
			return _entries.TryGetValue(connectionId, out var entry) ? entry.Session : null;
		}
	}

	/// <summary>
	/// Opens the connection's SSH session if it is not already open, signing in and checking the remote directory.
	///
	/// Calling it again while a session is open, or while one is being opened, reports the result of the one that is. A failed open leaves the connection
	/// <see cref="SshConnectionState.Failed"/> so it can be tried again.
	/// </summary>
	/// <param name="connectionId">The connection's id.</param>
	/// <param name="cancellationToken">Observed while opening; cancelling releases the attempt like any other.</param>
	public Task<SshConnectionStatus> ConnectAsync(Guid connectionId, CancellationToken cancellationToken = default)
	{
		if (connectionId == Guid.Empty)
		{
			throw new ArgumentException("Connection id must not be empty.", nameof(connectionId));
		}

		SshConnectionStateChangedEventArgs? change;
		Task<SshConnectionStatus> attempt;

		lock (_sync)
		{
			ObjectDisposedException.ThrowIf(_disposed, this);

			var entry = EntryFor(connectionId);

			if (entry.InFlight is { IsCompleted: false } running)
			{
				// A second caller joins the running attempt; its token only abandons its own wait,
				// it never cancels the attempt other callers share.
				return running.WaitAsync(cancellationToken);
			}

			var state = entry.Status.State;
			// Only Connected counts as already settled here; a connect on a lost connection signs
			// in again, since the provider and session were cleared when it was lost.
			if (state is SshConnectionState.Connected)
			{
				return Task.FromResult(entry.Status);
			}

			// Opening, InFlight and the Connecting status are all set inside one lock, so a
			// concurrent DisconnectAsync either sees no attempt or sees one it can cancel.
			var opening = new CancellationTokenSource();
			entry.Opening = opening;
			change = SetLocked(entry, new SshConnectionStatus(connectionId, SshConnectionState.Connecting, _clock.GetUtcNow(), null, null, null));
			// Runs on the thread pool with CancellationToken.None so the attempt is owned by the
			// entry, not by this caller; a caller cancelling only stops its own wait, and
			// cancelling the attempt itself goes through Opening.
			attempt = Task.Run(() => OpenAsync(entry, opening), CancellationToken.None);
			entry.InFlight = attempt;
		}

		Raise(change);
		return attempt.WaitAsync(cancellationToken);
	}

	/// <summary>Any session and connection attempt of the connection are released, then the connection is left <see cref="SshConnectionState.Disconnected"/>.</summary>
	public async Task DisconnectAsync(Guid connectionId)
	{
		Task<SshConnectionStatus>? inFlight = null;
		ConnectionProvider? provider = null;
		SshSession? session = null;
		SshConnectionStateChangedEventArgs? change;

		lock (_sync)
		{
			if (!_entries.TryGetValue(connectionId, out var entry))
			{
				return;
			}

			var running = entry.InFlight;
			if (running is { IsCompleted: false })
			{
				// Cancelling does not change the status here; the attempt itself settles it to
				// Disconnected when it observes the cancellation, and this waits for that.
				entry.Opening?.Cancel();
				inFlight = running;
				change = null;
			}
			else if (entry.Provider is not null)
			{
				provider = entry.Provider;
				session = entry.Session;
				// Cleared under the lock so OnSessionLost, which checks that the entry still holds
				// this session, does nothing for a session being closed on purpose.
				entry.Provider = null;
				entry.Session = null;
				change = SetLocked(entry, entry.Status with
				{
					State = SshConnectionState.Disconnecting,
					Since = _clock.GetUtcNow(),
					Message = null,
					Reason = null,
				});
			}
			else
			{
				// Raises nothing when already Disconnected, so repeated disconnects do not produce
				// repeated events.
				change = entry.Status.State == SshConnectionState.Disconnected
					? null
					: SetLocked(entry, new SshConnectionStatus(connectionId, SshConnectionState.Disconnected, _clock.GetUtcNow(), null, null, null));
			}
		}

		Raise(change);

		if (inFlight is not null)
		{
			await inFlight.ConfigureAwait(false);
			return;
		}

		if (provider is null)
		{
			return;
		}

		if (session is not null)
		{
			// Unsubscribed before closing, because closing can itself end the session and would
			// otherwise be reported as a loss.
			session.ConnectionLost -= OnSessionLost;
		}

		await CloseAsync(provider, connectionId).ConfigureAwait(false);

		lock (_sync)
		{
			// EntryFor rather than a lookup: entries are never removed, so it only ever returns
			// the existing one here.
			var entry = EntryFor(connectionId);

			// A connect may have started while the session was being closed; it wins, as a user deciding to connect again after leaving means them.
			change = entry.Status.State == SshConnectionState.Disconnecting
				? SetLocked(entry, new SshConnectionStatus(connectionId, SshConnectionState.Disconnected, _clock.GetUtcNow(), null, null, null))
				: null;
		}

		Raise(change);
	}

	/// <summary>Cancels any attempt in progress and closes every session that is open.</summary>
	public void Dispose()
	{
		List<ConnectionProvider> providers;

		lock (_sync)
		{
			if (_disposed)
			{
				return;
			}

			_disposed = true;

			// Cancellation and unsubscribing happen under the lock; the disposals run after it is
			// released, so a slow or throwing provider cannot hold up other threads waiting on the
			// lock.
			foreach (var entry in _entries.Values)
			{
				entry.Opening?.Cancel();

				if (entry.Session is { } session)
				{
					session.ConnectionLost -= OnSessionLost;
				}
			}

			providers = _entries.Values.Select(entry => entry.Provider).OfType<ConnectionProvider>().ToList();

			foreach (var entry in _entries.Values)
			{
				entry.Provider = null;
				entry.Session = null;
			}
		}

		// Disposed synchronously with no timeout, unlike CloseAsync, because shutdown has nothing
		// to await on; each failure is logged so one provider cannot stop the others from closing.
		foreach (var provider in providers)
		{
			try
			{
				provider.Dispose();
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "Closing an SSH session while shutting down failed");
			}
		}
	}

	private async Task<SshConnectionStatus> OpenAsync(Entry entry, CancellationTokenSource opening)
	{
		var token = opening.Token;
		var connectionId = entry.ConnectionId;
		CancellationTokenSource? cancellationAndTimeout = null;
		SshConnectionStateChangedEventArgs? change;

		try
		{
			var saved = await _connections.FindConnectionAsync(connectionId, token).ConfigureAwait(false);
			if (saved is null)
			{
				return Fail(entry, ConnectionGoneText, ErrorReason.NotFound);
			}

			if (saved.ProviderType is not ProviderType.Ssh)
			{
				return Fail(entry, NotAnSshConnectionText, null);
			}

			var active = new ActiveConnection(saved.Id, saved.ProviderType, saved.RootPath, ConnectionName.LabelFor(saved));

			// Asking about an unknown host key mid-connect would mean reaching into the UI from inside the provider; so a key the trust store refused is asked
			// about here, after the connect has failed, and the connect is retried when the answer allows going on. Bounded, so a server whose key keeps changing
			// under its own name is not retried forever.
			const int MaximumAttempts = 3;

			for (var attempt = 1; ; attempt++)
			{
				// A fresh provider for every attempt, so a retry after a host-key decision never
				// reuses a half-opened session.
				var attemptProvider = _createProvider();

				var factory = new VaultConnectionProviderFactory(
					_credentials,
					_factoryLogger,
					type => type is ProviderType.Ssh ? attemptProvider : null,
					hostKeyTrust: null,
					activityLog: null);

				// The previous attempt's timeout source is disposed before a new one is linked, so
				// each attempt gets the full ConnectTimeout; with 3 attempts and 30 seconds each,
				// a connect can take about 90 seconds plus the time the person spends answering.
				cancellationAndTimeout?.Dispose();
				cancellationAndTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
				cancellationAndTimeout.CancelAfter(ConnectTimeout);

				var connecting = factory.ConnectAsync(active, cancellationAndTimeout.Token);

				ConnectionProvider provider;
				try
				{
					// WaitAsync lets the timeout end the wait even if the factory ignores the
					// token; the connect may still finish later, which ReleaseWhenItArrives
					// handles.
					provider = await connecting.WaitAsync(cancellationAndTimeout.Token).ConfigureAwait(false);
				}
				catch (OperationCanceledException)
				{
					// The caller going away takes the connection with it and we do not report that as our own failure; only the timeout is.
					ReleaseWhenItArrives(connecting);
					// When the caller's token fired, this throws and the outer handler records
					// Disconnected; otherwise only the timeout fired and it is reported as a
					// failure.
					token.ThrowIfCancellationRequested();
					_logger.LogInformation("The SSH connection {ConnectionId} did not answer within {Timeout}", connectionId, ConnectTimeout);
					return Fail(entry, TimedOutTextFor(ConnectTimeout), ErrorReason.NetworkFailure);
				}
				catch (ProviderUnavailableException ex)
				{
					// Retries only when the trust store refused the key and the person's answer
					// allows going on; any other refusal, or the last attempt, reports the
					// failure.
					if (attempt < MaximumAttempts && _hostKeyTrust is not null
						&& SshHostKeyTrust.RefusalIn(ex) is { } refusal && await _hostKeyTrust.ResolveAsync(refusal, token).ConfigureAwait(false))
					{
						// The key was not in the trust store; a person has now said what to do with it, and only a key they actually decided on is trusted for.
						continue;
					}

					// The reason is taken from the inner ProviderException, so it is null when the
					// unavailable error wraps anything else.
					return Fail(entry, ex.Message, (ex.InnerException as ProviderException)?.Reason);
				}

				var session = attemptProvider.Session;
				var server = session?.Server;

				// The directory the connection points at is checked right away so a bad path reads as such rather than as the first failure of some later
				// operation against it; this is the connect pipeline's own timeout, not the operation's.
				try
				{
					if (session is null)
					{
						throw new InvalidOperationException("The SSH provider connected without starting a session.");
					}

					// Uses the connect token that carries the timeout, so a hanging directory
					// check is reported as the same connect timeout.
					var missing = await CheckRemoteDirectoryAsync(attemptProvider, session.Server, saved.RootPath, cancellationAndTimeout.Token).ConfigureAwait(false);
					if (missing is not null)
					{
						// Each failure path disposes the provider before reporting, because
						// nothing else holds it yet and the session would otherwise stay open.
						await provider.DisposeAsync().ConfigureAwait(false);
						return Fail(entry, missing, ErrorReason.NotFound, server);
					}
				}
				catch (OperationCanceledException)
				{
					await provider.DisposeAsync().ConfigureAwait(false);
					token.ThrowIfCancellationRequested();
					return Fail(entry, TimedOutTextFor(ConnectTimeout), ErrorReason.NetworkFailure, server);
				}
				catch (ProviderException ex)
				{
					await provider.DisposeAsync().ConfigureAwait(false);
					return Fail(entry, ProviderFailureText.Compose(ProviderFailureText.HeadlineFor(ex.Reason), ex.Message), ex.Reason, server);
				}
				catch (Exception)
				{
					await provider.DisposeAsync().ConfigureAwait(false);
					throw;
				}

				lock (_sync)
				{
					// Rechecked under the lock just before publishing: a disconnect or shutdown
					// during the connect must not find a session it no longer knows to close.
					if (token.IsCancellationRequested || _disposed)
					{
						provider.Dispose();
						token.ThrowIfCancellationRequested();
						throw new ObjectDisposedException(nameof(SshConnectionService));
					}

					entry.Provider = provider;
					entry.Session = session;
					session.ConnectionLost += OnSessionLost;

					change = SetLocked(entry, new SshConnectionStatus(
						connectionId,
						SshConnectionState.Connected,
						_clock.GetUtcNow(),
						null,
						null,
						session.Server,
						saved.RootPath));
				}

				_logger.LogInformation("Opened the SSH session of connection {ConnectionId} at {Server}", connectionId, session.Server);

				Raise(change);

				// Checked after the handler is attached; the event may not fire again for a loss
				// that happened before, so the state would otherwise stay Connected.
				if (session.WasLost)
				{
					// It went in exactly the window between the connect returning and the handler being installed, so the transition is recorded directly.
					OnSessionLost(session, EventArgs.Empty);
				}

				// Read back rather than returning the Connected status, because the loss handling
				// just above may already have moved it on.
				return GetStatus(connectionId);
			}
		}
		catch (Exception ex) when (ex is OperationCanceledException || (ex is ObjectDisposedException && _disposed))
		{
			// A cancelled or shut-down attempt ends Disconnected rather than Failed, since nobody
			// failed; ObjectDisposedException counts only when this service was disposed.
			return SetAndRaise(entry, new SshConnectionStatus(connectionId, SshConnectionState.Disconnected, _clock.GetUtcNow(), null, null, null));
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Opening the SSH connection {ConnectionId} failed unexpectedly", connectionId);
			return Fail(entry, UnexpectedFailureText, null);
		}
		finally
		{
			cancellationAndTimeout?.Dispose();

			lock (_sync)
			{
				// Cleared only when it still belongs to this attempt, so a newer attempt's source
				// is never dropped by an older one finishing.
				if (ReferenceEquals(entry.Opening, opening))
				{
					entry.Opening = null;
				}
			}

			opening.Dispose();
		}
	}

	/// <summary>
	/// The sentence when the connection's remote directory is not an existing directory; <c>null</c> when it is one, or when the connection names no directory.
	/// </summary>
	private static async Task<string?> CheckRemoteDirectoryAsync(SshProvider ssh, string server, string remoteDirectory, CancellationToken cancellationToken)
	{
		// A blank path or one made only of slashes and spaces, such as "/" or " / ", names the
		// server's root and is not checked.
		if (string.IsNullOrWhiteSpace(remoteDirectory) || remoteDirectory.Trim('/', ' ').Length == 0)
		{
			return null;
		}

		try
		{
			var metadata = await ssh.GetMetadataAsync(remoteDirectory, cancellationToken).ConfigureAwait(false);

			return metadata.Kind is StorageItemKind.Folder ? null : RemoteDirectoryIsAFileTextFor(server, remoteDirectory);
		}
		catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
		{
			return RemoteDirectoryMissingTextFor(server, remoteDirectory);
		}
	}

	private void OnSessionLost(object? sender, EventArgs args)
	{
		if (sender is not SshSession session)
		{
			return;
		}

		ConnectionProvider? provider;
		SshConnectionStateChangedEventArgs? change;

		lock (_sync)
		{
			// The reference check ignores a loss raised by a session that was already closed on
			// purpose or replaced by a newer one.
			if (!_entries.TryGetValue(session.ConnectionId, out var entry) || !ReferenceEquals(entry.Session, session))
			{
				// Already closed deliberately, or a session that has since been replaced.
				return;
			}

			session.ConnectionLost -= OnSessionLost;

			provider = entry.Provider;
			entry.Provider = null;
			entry.Session = null;

			change = SetLocked(entry, entry.Status with
			{
				State = SshConnectionState.ConnectionLost,
				Since = _clock.GetUtcNow(),
				Message = ConnectionLostText,
				Reason = ErrorReason.NetworkFailure,
			});
		}

		_logger.LogWarning(session.LossCause, "The SSH session of connection {ConnectionId} at {Server} was lost", session.ConnectionId, session.Server);

		Raise(change);

		if (provider is not null)
		{
			// Fire and forget; nothing is waiting on it and closing logs its own failures.
			_ = CloseAsync(provider, session.ConnectionId);
		}
	}

	private async Task CloseAsync(ConnectionProvider provider, Guid connectionId)
	{
		try
		{
			// Task.Run keeps a provider that blocks inside DisposeAsync from holding this thread;
			// after DisconnectTimeout the wait gives up but the disposal keeps running.
			await Task.Run(() => provider.DisposeAsync().AsTask()).WaitAsync(DisconnectTimeout).ConfigureAwait(false);
		}
		catch (TimeoutException)
		{
			_logger.LogWarning("Closing the SSH session of connection {ConnectionId} took longer than {Timeout}; it is being left to finish on its own", connectionId, DisconnectTimeout);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Closing the SSH session of connection {ConnectionId} failed", connectionId);
		}
	}

	/// <summary>A connect that was cancelled still produces a session at some point, and that session must not be leaked.</summary>
	private void ReleaseWhenItArrives(Task<ConnectionProvider> connecting)
	{
		connecting.ContinueWith(
			static (task, state) =>
			{
				// Reading Exception marks a faulted connect as observed so it does not surface as
				// an unobserved task exception.
				if (task.IsCompletedSuccessfully)
				{
					task.Result.Dispose();
				}
				else
				{
					_ = task.Exception;
				}
			},
			state: null,
			cancellationToken: CancellationToken.None,
			continuationOptions: TaskContinuationOptions.ExecuteSynchronously,
			scheduler: TaskScheduler.Default);
	}

	private SshConnectionStatus Fail(Entry entry, string message, ErrorReason? reason, string? server = null)
	{
		return SetAndRaise(entry, new SshConnectionStatus(entry.ConnectionId, SshConnectionState.Failed, _clock.GetUtcNow(), message, reason, server));
	}

	private SshConnectionStatus SetAndRaise(Entry entry, SshConnectionStatus status)
	{
		SshConnectionStateChangedEventArgs change;
		lock (_sync)
		{
			change = SetLocked(entry, status);
		}

		Raise(change);
		return status;
	}

	/// <summary>
	/// Call only while holding the lock; the event it returns is raised by the caller after the
	/// lock is released, so listeners never run inside it.
	/// </summary>
	private SshConnectionStateChangedEventArgs SetLocked(Entry entry, SshConnectionStatus status)
	{
		var previous = entry.Status;
		entry.Status = status;
		return new SshConnectionStateChangedEventArgs(previous, status);
	}

	private void Raise(SshConnectionStateChangedEventArgs? change)
	{
		if (change is null)
		{
			return;
		}

		try
		{
			// Listener exceptions are logged and swallowed, so one bad listener cannot break a
			// connect or disconnect that has already changed state.
			StateChanged?.Invoke(this, change);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "A listener to SSH connection state changes threw");
		}
	}

	/// <remarks>Call only while holding the lock.</remarks>
	private Entry EntryFor(Guid connectionId)
	{
		if (!_entries.TryGetValue(connectionId, out var entry))
		{
			entry = new Entry(connectionId, new SshConnectionStatus(connectionId, SshConnectionState.Disconnected, _clock.GetUtcNow(), null, null, null));
			_entries[connectionId] = entry;
		}

		return entry;
	}

	/// <summary>What is known about one connection; it starts <see cref="SshConnectionState.Disconnected"/>.</summary>
	private sealed class Entry(Guid connectionId, SshConnectionStatus status)
	{
		public Guid ConnectionId { get; } = connectionId;

		public SshConnectionStatus Status { get; set; } = status;

		/// <summary>Cancels the attempt in progress, if any.</summary>
		public CancellationTokenSource? Opening { get; set; }

		/// <summary>The attempt in progress, present while <see cref="SshConnectionState.Connecting"/>; additional <see cref="ConnectAsync"/> calls join it rather than starting another.</summary>
		public Task<SshConnectionStatus>? InFlight { get; set; }

		/// <summary>The provider whose session is open, present while <see cref="SshConnectionState.Connected"/>.</summary>
		public ConnectionProvider? Provider { get; set; }

		/// <summary>The session itself, so its loss handler can be unsubscribed without unwrapping <see cref="Provider"/> again.</summary>
		public SshSession? Session { get; set; }
	}
}
