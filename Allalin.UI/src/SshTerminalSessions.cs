using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Porta.Pty;
using Allalin.Providers;

namespace Allalin.UI;

/// <summary>
/// The shells of SSH terminals, and the holds that keep an SSH connection's session open while a
/// terminal or a tunnel uses it.
/// </summary>
/// <remarks>
/// A connection is signed in to when the first terminal or tunnel needs it and let go when the
/// last of them is done with it, so an SSH session stays open exactly as long as something runs
/// over it.
/// </remarks>
public sealed class SshTerminalSessions
{
    /// <summary>The terminal type a shell is asked for.</summary>
    public const string TerminalType = "xterm-256color";

    private readonly SshConnectionService _connections;
    private readonly ILogger<SshTerminalSessions> _logger;
    private readonly object _sync = new();
    private readonly Dictionary<Guid, int> _holds = [];
    private Task _disconnects = Task.CompletedTask;

    public SshTerminalSessions(SshConnectionService connections, ILogger<SshTerminalSessions> logger)
    {
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(logger);

        _connections = connections;
        _logger = logger;
    }

    /// <summary>The disconnects started when a connection's last hold went; a new sign-in waits for them.</summary>
    public Task DisconnectsInFlight
    {
        get
        {
            lock (_sync)
            {
                return _disconnects;
            }
        }
    }

    /// <summary>Keeps the connection's session open until the returned hold is disposed.</summary>
    public IDisposable HoldConnection(Guid connectionId)
    {
        lock (_sync)
        {
            _holds[connectionId] = _holds.GetValueOrDefault(connectionId) + 1;
        }

        return new Hold(this, connectionId);
    }

    /// <summary>Opens a shell on the SSH connection, signing in first when nothing else has.</summary>
    /// <exception cref="TerminalStartException">The connection could not be signed in to, or refused a shell.</exception>
    public async Task<IPtyConnection> StartAsync(Guid connectionId, int columns, int rows, CancellationToken cancellationToken)
    {
        var hold = HoldConnection(connectionId);
        try
        {
            await DisconnectsInFlight.WaitAsync(cancellationToken).ConfigureAwait(false);
            var status = await _connections.ConnectAsync(connectionId, cancellationToken).ConfigureAwait(false);
            if ((status.IsConnected ? _connections.SessionFor(connectionId) : null) is not { } session)
            {
                throw new TerminalStartException(status.Message ?? SshConnectionService.UnexpectedFailureText, null, status.Reason);
            }

            ISshShellChannel channel;
            try
            {
                channel = await Task.Run(() => session.OpenShell(TerminalType, columns, rows), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogWarning(exception, "The SSH server at {Server} did not open a shell", session.Server);
                throw new TerminalStartException(exception.Message, exception);
            }

            _logger.LogInformation("Opened a shell on the SSH connection {ConnectionId} at {Server}", connectionId, session.Server);
            return new ShellConnection(channel, hold);
        }
        catch
        {
            hold.Dispose();
            throw;
        }
    }

    private void Release(Guid connectionId)
    {
        lock (_sync)
        {
            var holds = _holds.GetValueOrDefault(connectionId) - 1;
            if (holds > 0)
            {
                _holds[connectionId] = holds;
                return;
            }

            _holds.Remove(connectionId);
            _disconnects = Task.WhenAll(_disconnects, DisconnectAsync(connectionId));
        }
    }

    private async Task DisconnectAsync(Guid connectionId)
    {
        try
        {
            await _connections.DisconnectAsync(connectionId).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Letting go of the SSH connection {ConnectionId} failed", connectionId);
        }
    }

    private sealed class Hold(SshTerminalSessions owner, Guid connectionId) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                owner.Release(connectionId);
            }
        }
    }

    /// <summary>An SSH shell presented as the pseudo-terminal a terminal tab reads and types into.</summary>
    private sealed class ShellConnection : IPtyConnection
    {
        private readonly ISshShellChannel _channel;
        private readonly IDisposable _hold;
        private readonly TaskCompletionSource _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public ShellConnection(ISshShellChannel channel, IDisposable hold)
        {
            _channel = channel;
            _hold = hold;
            _channel.Closed += OnClosed;
        }

        public event EventHandler<PtyExitedEventArgs>? ProcessExited;

        public Stream ReaderStream => _channel.Stream;

        public Stream WriterStream => _channel.Stream;

        /// <summary>The shell runs on the server, so there is no process here.</summary>
        public int Pid => 0;

        /// <summary>The shell's exit status, or -1 when the server reported none.</summary>
        public int ExitCode => _channel.ExitStatus ?? -1;

        public bool WaitForExit(int milliseconds) => _exited.Task.Wait(milliseconds);

        public void Kill() => Dispose();

        public void Resize(int cols, int rows) => _channel.Resize(cols, rows);

        public void Dispose()
        {
            _channel.Closed -= OnClosed;
            _channel.Dispose();
            _exited.TrySetResult();
            _hold.Dispose();
        }

        private void OnClosed(object? sender, EventArgs args)
        {
            if (_exited.TrySetResult())
            {
                // Nothing runs over the connection for this shell any more.
                _hold.Dispose();
                // Porta.Pty makes its exit arguments itself; one is made here the same way, with the
                // shell's exit status.
                var exited = (PtyExitedEventArgs)RuntimeHelpers.GetUninitializedObject(typeof(PtyExitedEventArgs));
                exited.ExitCode = ExitCode;
                ProcessExited?.Invoke(this, exited);
            }
        }
    }
}
