using System.Buffers.Binary;
using System.Net;
using Renci.SshNet;
using Renci.SshNet.Common;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// SSH.NET's <see cref="SshClient"/>, presented as <see cref="ISshSessionClient"/>.
/// </summary>
/// <remarks>
/// Holding a host-key guard means that if the key is untrusted the connect fails early - without
/// sending a password - and the connect throws an <see cref="SshHostKeyException"/> that carries why.
/// </remarks>
public sealed class SshNetSessionClient : ISshSessionClient
{
    /// <summary>How often a keep-alive is sent, so idle tunnels and terminals stay connected.</summary>
    public static readonly TimeSpan DefaultKeepAliveInterval = TimeSpan.FromSeconds(30);

    /// <summary>The connect timeout used when none is given.</summary>
    public static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(30);

    private readonly SshClient _client;

    /// <summary>Creates a client over <paramref name="connectionInfo"/>, with the host-key guard attached.</summary>
    public SshNetSessionClient(
        ConnectionInfo connectionInfo,
        ISshHostKeyVerifier hostKeys,
        TimeSpan? keepAliveInterval = null,
        TimeSpan? connectTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(connectionInfo);
        ArgumentNullException.ThrowIfNull(hostKeys);

        // Apply Allalin's bound before creating the client, so a bare ConnectAsync honours it
        // too rather than relying on every caller to pass a timeout.
        connectionInfo.Timeout = connectTimeout ?? DefaultConnectTimeout;

        // The timeout is already on connectionInfo by this point. KeepAliveInterval is set on the
        // client itself, and null falls back to 30 seconds.
        _client = new SshClient(connectionInfo)
        {
            KeepAliveInterval = keepAliveInterval ?? DefaultKeepAliveInterval,
        };

        // This is detached in Dispose before the client is disposed, so nothing raised during
        // teardown reaches ConnectionLost subscribers.
        _client.ErrorOccurred += OnErrorOccurred;
        // The guard is attached in the constructor, before any ConnectAsync can run. A handshake
        // that started without it would reach authentication with no host-key decision made.
        SshHostKeyGuard.Attach(_client, connectionInfo.Host, connectionInfo.Port, hostKeys);
    }

    /// <inheritdoc />
    public event EventHandler<Exception>? ConnectionLost;

    /// <inheritdoc />
    public bool IsConnected => _client.IsConnected;

    /// <inheritdoc />
    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        // Only a failure for which the guard recorded a refusal is rethrown as
        // SshHostKeyException. Network errors, authentication errors and cancellation pass through
        // unchanged.
        try
        {
            await _client.ConnectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (SshHostKeyGuard.RefusalFor(_client) is { } refusal)
        {
            // An untrusted key fails the handshake with a disconnect and an exception; the
            // guard remembered why, and that is the thing Allalin can act on.
            throw new SshHostKeyException(refusal, ex);
        }
    }

    /// <inheritdoc />
    public async Task<SshCommandResult> RunCommandAsync(string commandText, CancellationToken cancellationToken)
    {
        // The command is disposed when this method returns, so its Result and Error are read into
        // the record before that happens.
        using var command = _client.CreateCommand(commandText);
        await command.ExecuteAsync(cancellationToken).ConfigureAwait(false);

        // A missing exit status, for example when the channel closed without reporting one,
        // becomes -1. No real exit code is negative.
        return new SshCommandResult(command.ExitStatus ?? -1, command.Result, command.Error);
    }

    /// <inheritdoc />
    public string ServerVersion => _client.ConnectionInfo.ServerVersion;

    /// <inheritdoc />
    public ISshShellChannel OpenShell(string terminalType, int columns, int rows)
    {
        // These checks run before the uint casts below. Without them, zero or negative sizes would
        // wrap to huge values.
        ArgumentException.ThrowIfNullOrWhiteSpace(terminalType);
        ArgumentOutOfRangeException.ThrowIfLessThan(columns, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(rows, 1);

        // An empty terminal modes dictionary leaves every mode at the server's own default.
        var stream = _client.CreateShellStream(
            terminalType, (uint)columns, (uint)rows, 0, 0, ShellBufferSize, new Dictionary<TerminalModes, uint>());

        return new SshNetShellChannel(stream);
    }

    /// <summary>
    /// The 65536-byte buffer is passed to SSH.NET's shell stream and is not used by this class
    /// itself.
    /// </summary>
    private const int ShellBufferSize = 65536;

    /// <inheritdoc />
    public ISshPortForwardChannel OpenForward(
        SshTunnelKind kind,
        string bindAddress,
        int bindPort,
        string destinationHost,
        int destinationPort)
    {
        // Destinations are checked per branch below, because a dynamic forward has none.
        ArgumentException.ThrowIfNullOrWhiteSpace(bindAddress);

        // Port values are cast to uint without a range check here. A negative port would wrap
        // rather than throw, so callers must pass 0 to 65535.
        var port = kind switch
        {
            // Local: the same mapping as `ssh -L bindAddress:bindPort:destinationHost:destinationPort`.
            SshTunnelKind.Local => (ForwardedPort)new ForwardedPortLocal(
                bindAddress,
                (uint)bindPort,
                destinationHost ?? throw new ArgumentNullException(nameof(destinationHost)),
                (uint)destinationPort),

            // Remote: `ssh -R bindAddress:bindPort:destinationHost:destinationPort` - the server listens
            // on `bindAddress` and each connection there is forwarded to the destination from
            // this machine's side of the network.
            SshTunnelKind.Remote => IPAddress.TryParse(bindAddress, out var listen)
                && IPAddress.TryParse(destinationHost, out var target)
                    ? new ForwardedPortRemote(listen, (uint)bindPort, target, (uint)destinationPort)

                    // Otherwise the form that takes host names.
                    : new ForwardedPortRemote(
                        bindAddress,
                        (uint)bindPort,
                        destinationHost ?? throw new ArgumentNullException(nameof(destinationHost)),
                        (uint)destinationPort),

            // Dynamic: a SOCKS4/5 proxy on the bind address; no fixed destination to begin with.
            SshTunnelKind.Dynamic => new ForwardedPortDynamic(bindAddress, (uint)bindPort),

            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown tunnel kind."),
        };

        // The forward is built here but not started. Starting and stopping it belong to the
        // returned channel, which holds the shared client.
        return new SshNetPortForwardChannel(_client, port);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Unhooking happens before disposal so that the client's own shutdown errors are not
        // reported as a lost connection.
        _client.ErrorOccurred -= OnErrorOccurred;
        _client.Dispose();
    }

    /// <summary>
    /// The event is raised on whatever thread SSH.NET raised ErrorOccurred on.
    /// </summary>
    private void OnErrorOccurred(object? sender, ExceptionEventArgs args)
        => ConnectionLost?.Invoke(this, args.Exception);
}

/// <summary>
/// An SSH shell, exposing SSH.NET's <see cref="ShellStream"/>.
/// </summary>
internal sealed class SshNetShellChannel : ISshShellChannel
{
    private readonly ShellStream _stream;
    private readonly Action? _unsubscribe;
    /// <summary>
    /// -1 means no exit status has been received yet. ExitStatus maps every negative value to null.
    /// </summary>
    private int _exitStatus = -1;

    public SshNetShellChannel(ShellStream stream)
    {
        _stream = stream;
        _stream.Closed += OnClosed;

        // The status arrives on SSH.NET's thread. Interlocked.Exchange publishes it to readers on
        // other threads, and the last reported code wins.
        _unsubscribe = SshExitStatus.Follow(stream, code => Interlocked.Exchange(ref _exitStatus, code));
    }

    /// <inheritdoc />
    public event EventHandler? Closed;

    /// <inheritdoc />
    public Stream Stream => _stream;

    /// <inheritdoc />
    public int? ExitStatus
    {
        get
        {
            // Volatile.Read pairs with the Interlocked write in the constructor.
            var code = Volatile.Read(ref _exitStatus);
            return code < 0 ? null : code;
        }
    }

    /// <inheritdoc />
    public void Resize(int columns, int rows)
        => _stream.ChangeWindowSize((uint)Math.Max(1, columns), (uint)Math.Max(1, rows), 0, 0);

    /// <inheritdoc />
    public void Dispose()
    {
        // Both subscriptions are removed before the stream is disposed, so its own close does not
        // raise Closed or report an exit code after Dispose.
        _stream.Closed -= OnClosed;
        _unsubscribe?.Invoke();
        _stream.Dispose();
    }

    private void OnClosed(object? sender, EventArgs args)
        => Closed?.Invoke(this, EventArgs.Empty);
}
