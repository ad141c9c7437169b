using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Renci.SshNet;
using Renci.SshNet.Common;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// The settings an SSH connection signs in with: the same server, account and sign-in as an SFTP
/// connection, under the SSH kind. Build it with <see cref="FromCredentials"/>.
/// </summary>
public sealed class SshProviderConfig
{
    private readonly SftpProviderConfig _sftp;

    private SshProviderConfig(SftpProviderConfig sftp) => _sftp = sftp;

    public string Host => _sftp.Host;

    public int Port => _sftp.Port;

    public string Username => _sftp.Username;

    public SftpAuthMethod AuthMethod => _sftp.AuthMethod;

    /// <summary>"host:port", as messages and the connection's status name the server.</summary>
    public string Server => _sftp.Server;

    /// <exception cref="ArgumentException">The credentials are another kind's, or a value is missing or malformed.</exception>
    public static SshProviderConfig FromCredentials(ProviderCredentials credentials)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        return new SshProviderConfig(SftpProviderConfig.FromCredentials(SshProvider.ToSftpCredentials(credentials)));
    }

    public ConnectionInfo CreateConnectionInfo() => _sftp.CreateConnectionInfo();

    public override string ToString() => _sftp.ToString().Replace(nameof(SftpProviderConfig), nameof(SshProviderConfig), StringComparison.Ordinal);
}

/// <summary>A host-key policy that trusts nothing: every server is new to it, so every connection is refused.</summary>
public sealed class NoTrustedHostKeys : ISshHostKeyVerifier
{
    public static NoTrustedHostKeys Instance { get; } = new();

    private NoTrustedHostKeys()
    {
    }

    public SshHostKeyCheck Check(SshHostKey presented) => SshHostKeyCheck.New(presented);
}

/// <summary>
/// An SSH server: a signed-in session for commands, terminals and tunnels (<see cref="Session"/>),
/// and the server's files over SFTP on the same account.
/// </summary>
public sealed class SshProvider : ICloudProvider
{
    private readonly ISshHostKeyVerifier _hostKeys;
    private readonly Func<ConnectionInfo, ISshHostKeyVerifier, ISshSessionClient> _createClient;
    private readonly ProviderLifetime _lifetime = new(nameof(SshProvider));
    private SftpProvider? _files;

    /// <param name="hostKeys">Decides whether a server's host key is trusted; an unknown key is refused.</param>
    /// <param name="createClient">Makes the SSH transport; SSH.NET's unless a test says otherwise.</param>
    public SshProvider(ISshHostKeyVerifier hostKeys, Func<ConnectionInfo, ISshHostKeyVerifier, ISshSessionClient>? createClient = null)
    {
        ArgumentNullException.ThrowIfNull(hostKeys);
        _hostKeys = hostKeys;
        _createClient = createClient ?? ((info, keys) => new SshNetSessionClient(info, keys));
    }

    /// <summary>The open session, once connected; null before and after.</summary>
    public SshSession? Session { get; private set; }

    /// <summary>An SSH Connection's credentials in the SFTP form, for its files and its drive.</summary>
    public static ProviderCredentials ToSftpCredentials(ProviderCredentials credentials)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        if (credentials.ProviderType != ProviderType.Ssh)
        {
            throw new ArgumentException($"Expected Ssh credentials but got {credentials.ProviderType}.", nameof(credentials));
        }

        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in new[] { "Host", "Port", "Username", "AuthMethod", "Password", "PrivateKeyPath", "PrivateKeyPassphrase" })
        {
            if (credentials.TryGetValue(key, out var value))
            {
                values[key] = value;
            }
        }

        return ProviderCredentials.Create(credentials.ConnectionId, ProviderType.Sftp, credentials.RootPath, values);
    }

    public async Task<ProviderSession> ConnectAsync(ProviderCredentials credentials, CancellationToken cancellationToken = default)
    {
        using var operation = _lifetime.Begin(cancellationToken);
        cancellationToken = operation.Token;
        var config = SshProviderConfig.FromCredentials(credentials);
        ResetSession();

        var client = _createClient(config.CreateConnectionInfo(), _hostKeys);
        try
        {
            await client.ConnectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not SshHostKeyException && !(exception is OperationCanceledException && cancellationToken.IsCancellationRequested))
        {
            client.Dispose();
            throw new ProviderException(SftpErrorMapping.ToErrorReason(exception),
                SftpErrorMapping.ToErrorReason(exception) == ErrorReason.AuthFailure
                    ? $"The SSH server at {config.Server} refused to sign {config.Username} in. Check the password or the private key."
                    : $"Allalin could not open an SSH session with {config.Server}: {exception.Message}",
                exception, SftpErrorMapping.ToFailureScope(exception));
        }
        catch
        {
            client.Dispose();
            throw;
        }

        var files = new SftpProvider(_hostKeys);
        try
        {
            await files.ConnectAsync(ToSftpCredentials(credentials), cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            client.Dispose();
            await files.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        _files = files;
        Session = new SshSession(credentials.ConnectionId, config.Server, client);
        return ProviderSession.Create(credentials.ConnectionId, credentials.ProviderType, credentials.RootPath);
    }

    public IAsyncEnumerable<StorageItem> ListAsync(string path, CancellationToken cancellationToken = default) => Files.ListAsync(path, cancellationToken);

    public Task<TransferResult> UploadAsync(Stream source, string destinationPath, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default) =>
        Files.UploadAsync(source, destinationPath, progress, cancellationToken);

    public Task<TransferResult> DownloadAsync(string sourcePath, Stream destination, long startOffset = 0, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default) =>
        Files.DownloadAsync(sourcePath, destination, startOffset, progress, cancellationToken);

    public Task<Result> DeleteAsync(string path, CancellationToken cancellationToken = default) => Files.DeleteAsync(path, cancellationToken);

    public Task<Result> MoveAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken = default) =>
        Files.MoveAsync(sourcePath, destinationPath, cancellationToken);

    public Task<FolderCreationResult> CreateFolderAsync(string path, CancellationToken cancellationToken = default) => Files.CreateFolderAsync(path, cancellationToken);

    public Task<StorageItemMetadata> GetMetadataAsync(string path, CancellationToken cancellationToken = default) => Files.GetMetadataAsync(path, cancellationToken);

    public bool SupportsCapability(CapabilityFlag capability) => Files.SupportsCapability(capability);

    public bool IsDisposed => _lifetime.IsDisposed;

    public ValueTask DisposeAsync() => new(_lifetime.DisposeAsync(ResetSession));

    public void Dispose() => _lifetime.Dispose(ResetSession);

    private SftpProvider Files
    {
        get
        {
            _lifetime.ThrowIfDisposed();
            return _files ?? throw new InvalidOperationException("ConnectAsync must be called before any other operation on SshProvider.");
        }
    }

    private void ResetSession()
    {
        Session?.Close();
        Session = null;
        _files?.Dispose();
        _files = null;
    }
}

/// <summary>
/// One signed-in SSH session: commands, an interactive shell and port forwards run on it, and it
/// says when the server or the network ends it.
/// </summary>
public sealed class SshSession
{
    private readonly ISshSessionClient _client;
    private readonly List<SshPortForward> _forwards = [];
    private int _lost;

    internal SshSession(Guid connectionId, string server, ISshSessionClient client)
    {
        ConnectionId = connectionId;
        Server = server;
        _client = client;
        _client.ConnectionLost += OnConnectionLost;
    }

    public Guid ConnectionId { get; }

    /// <summary>"host:port" of the server.</summary>
    public string Server { get; }

    /// <summary>Raised once when the session ends without having been closed.</summary>
    public event EventHandler? ConnectionLost;

    /// <summary>Whether the session has been lost; read after subscribing, for a loss that came first.</summary>
    public bool WasLost => Volatile.Read(ref _lost) != 0;

    /// <summary>What ended the session, when it was lost and the transport said why.</summary>
    public Exception? LossCause { get; private set; }

    /// <summary>The server's version string, when it reports one.</summary>
    public string? ServerVersion => _client.ServerVersion;

    /// <summary>Runs one command and returns what it printed and how it exited.</summary>
    public async Task<SshCommandResult> RunCommandAsync(string commandText, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(commandText);
        RequireOpen();
        try
        {
            return await _client.RunCommandAsync(commandText, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is SshException or SocketException or ObjectDisposedException)
        {
            throw new ProviderException(ErrorReason.NetworkFailure,
                $"The SSH session with {Server} could not run the command: {exception.Message}", exception, FailureScope.Endpoint);
        }
    }

    /// <summary>Opens an interactive shell for a terminal.</summary>
    public ISshShellChannel OpenShell(string terminalType, int columns, int rows)
    {
        RequireOpen();
        return _client.OpenShell(terminalType, columns, rows);
    }

    /// <summary>Starts a port forward on this session.</summary>
    /// <exception cref="SshForwardException">The forward could not start; its <see cref="SshForwardException.Failure"/> says why.</exception>
    public async Task<SshPortForward> OpenForwardAsync(SshForwardRequest request, CancellationToken cancellationToken = default)
    {
        // The method is async so that every refusal below faults the task it returns rather than
        // throwing from the call; the forward itself opens at once.
        await Task.CompletedTask;
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        RequireOpen();

        // What this computer will refuse is said before the server is asked anything.
        if (request.Kind is not SshTunnelKind.Remote)
        {
            if (!IPAddress.TryParse(request.BindAddress, out var address) && request.BindAddress != "localhost")
            {
                throw new SshForwardException(SshForwardFailure.AddressUnavailable, $"{request.BindAddress} is not an address of this computer.");
            }

            if (address is not null && !IPAddress.IsLoopback(address) && !address.Equals(IPAddress.Any) && !address.Equals(IPAddress.IPv6Any)
                && !NetworkInterface.GetAllNetworkInterfaces().SelectMany(nic => nic.GetIPProperties().UnicastAddresses).Any(unicast => unicast.Address.Equals(address)))
            {
                throw new SshForwardException(SshForwardFailure.AddressUnavailable, $"{request.BindAddress} is not an address of this computer.");
            }

            if (request.BindPort != 0 && !SshPortForward.IsLocalPortFree(request.BindAddress, request.BindPort))
            {
                throw new SshForwardException(SshForwardFailure.PortInUse, $"Port {request.BindPort} is already in use on {request.BindAddress}.");
            }
        }

        try
        {
            var forward = SshPortForward.Open(_client, request);
            lock (_forwards)
            {
                _forwards.Add(forward);
            }

            if (WasLost)
            {
                forward.End(connectionLost: true);
            }

            return forward;
        }
        catch (SocketException exception) when (exception.SocketErrorCode == SocketError.AddressAlreadyInUse)
        {
            throw new SshForwardException(SshForwardFailure.PortInUse, exception.Message, exception);
        }
        catch (SocketException exception) when (exception.SocketErrorCode == SocketError.AccessDenied)
        {
            throw new SshForwardException(SshForwardFailure.PermissionDenied, exception.Message, exception);
        }
        catch (SocketException exception) when (exception.SocketErrorCode == SocketError.AddressNotAvailable)
        {
            throw new SshForwardException(SshForwardFailure.AddressUnavailable, exception.Message, exception);
        }
        catch (SshConnectionException exception)
        {
            throw new SshForwardException(SshForwardFailure.SessionEnded, exception.Message, exception);
        }
        catch (SshException exception)
        {
            // The server said no: forwarding is off there, or its port is taken.
            throw new SshForwardException(SshForwardFailure.ServerRefused, exception.Message, exception);
        }
    }

    /// <summary>Ends the session on purpose: its forwards end, and no loss is reported.</summary>
    internal void Close()
    {
        _client.ConnectionLost -= OnConnectionLost;
        EndForwards(connectionLost: false);
        _client.Dispose();
    }

    private void OnConnectionLost(object? sender, Exception? cause)
    {
        if (Interlocked.Exchange(ref _lost, 1) != 0)
        {
            return;
        }

        LossCause = cause;
        EndForwards(connectionLost: true);
        ConnectionLost?.Invoke(this, EventArgs.Empty);
    }

    private void EndForwards(bool connectionLost)
    {
        SshPortForward[] forwards;
        lock (_forwards)
        {
            forwards = [.. _forwards];
            _forwards.Clear();
        }

        foreach (var forward in forwards)
        {
            forward.End(connectionLost);
        }
    }

    private void RequireOpen()
    {
        if (WasLost || !_client.IsConnected)
        {
            throw new InvalidOperationException($"The SSH session with {Server} has ended.");
        }
    }
}

/// <summary>One running port forward of an <see cref="SshSession"/>.</summary>
/// <remarks>
/// Every connection passes through a relay of the forward's own, because the forward the SSH client
/// opens reports nothing of what it carries. For a local or SOCKS tunnel the relay listens where the
/// tunnel does and hands each connection to the client's forward on a loopback port; for a remote
/// tunnel the server's connections come to the relay on a loopback port and go on to the destination.
/// </remarks>
public sealed class SshPortForward : IDisposable
{
    private const int BufferSize = 16 * 1024;

    private readonly ISshPortForwardChannel _channel;
    private readonly TcpListener _relay;
    private readonly string _onwardHost;
    private readonly int _onwardPort;
    private readonly bool _remote;
    private readonly CancellationTokenSource _stopping = new();
    private long _bytes;
    private long _connections;
    private int _active;
    private int _ended;

    private SshPortForward(ISshPortForwardChannel channel, TcpListener relay, string onwardHost, int onwardPort, bool remote)
    {
        _channel = channel;
        _relay = relay;
        _onwardHost = onwardHost;
        _onwardPort = onwardPort;
        _remote = remote;
        _channel.RequestFailed += OnRequestFailed;
        _ = AcceptAsync();
    }

    /// <summary>The port the forward listens on, which the system picks when 0 was asked for.</summary>
    public int ListeningPort => _remote ? _channel.BoundPort : ((IPEndPoint)_relay.LocalEndpoint).Port;

    /// <summary>Raised once when the forward stops because its session ended.</summary>
    public event EventHandler? Ended;

    /// <summary>Raised for a connection through the forward that could not be carried; the forward goes on.</summary>
    public event EventHandler<Exception>? ConnectionFailed;

    /// <summary>Whether the forward has ended; read after subscribing, for an end that came first.</summary>
    public bool HasEnded => Volatile.Read(ref _ended) != 0;

    /// <summary>Whether it ended because its session was lost rather than closed.</summary>
    public bool WasConnectionLost { get; private set; }

    /// <summary>The bytes carried both ways, across every connection.</summary>
    public long BytesTransferred => Interlocked.Read(ref _bytes);

    /// <summary>The connections open through the forward now.</summary>
    public int ActiveConnections => Volatile.Read(ref _active);

    /// <summary>The connections made through the forward since it started.</summary>
    public long ConnectionCount => Interlocked.Read(ref _connections);

    /// <summary>Whether this computer can listen on <paramref name="bindPort"/> of <paramref name="bindAddress"/> now.</summary>
    public static bool IsLocalPortFree(string bindAddress, int bindPort)
    {
        var address = bindAddress == "localhost" ? IPAddress.Loopback : IPAddress.TryParse(bindAddress, out var parsed) ? parsed : null;
        if (address is null)
        {
            return false;
        }

        try
        {
            var probe = new TcpListener(address, bindPort);
            probe.Start();
            probe.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>Starts the relay and the client's forward behind it.</summary>
    internal static SshPortForward Open(ISshSessionClient client, SshForwardRequest request)
    {
        var remote = request.Kind is SshTunnelKind.Remote;
        var relay = remote
            ? new TcpListener(IPAddress.Loopback, 0)
            : new TcpListener(request.BindAddress == "localhost" ? IPAddress.Loopback : IPAddress.Parse(request.BindAddress), request.BindPort);
        relay.Start();
        try
        {
            var relayPort = ((IPEndPoint)relay.LocalEndpoint).Port;
            if (remote)
            {
                var channel = client.OpenForward(request.Kind, request.BindAddress, request.BindPort, IPAddress.Loopback.ToString(), relayPort);
                return new SshPortForward(channel, relay, request.DestinationHost ?? string.Empty, request.DestinationPort ?? 0, remote);
            }

            var forward = client.OpenForward(request.Kind, IPAddress.Loopback.ToString(), 0,
                request.DestinationHost ?? string.Empty, request.DestinationPort ?? 0);
            return new SshPortForward(forward, relay, IPAddress.Loopback.ToString(), forward.BoundPort, remote);
        }
        catch
        {
            relay.Stop();
            throw;
        }
    }

    /// <summary>Stops the forward; it does not count as ended by its session.</summary>
    public void Dispose()
    {
        Interlocked.Exchange(ref _ended, 1);
        Stop();
        _channel.Dispose();
    }

    internal void End(bool connectionLost)
    {
        if (Interlocked.Exchange(ref _ended, 1) != 0)
        {
            return;
        }

        WasConnectionLost = connectionLost;
        Stop();
        try
        {
            _channel.Dispose();
        }
        catch (Exception)
        {
            // The session is gone, and what it held with it.
        }

        Ended?.Invoke(this, EventArgs.Empty);
    }

    private void Stop()
    {
        _channel.RequestFailed -= OnRequestFailed;
        _stopping.Cancel();
        _relay.Stop();
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                _ = CarryAsync(await _relay.AcceptTcpClientAsync(_stopping.Token).ConfigureAwait(false));
            }
        }
        catch (Exception exception) when (exception is OperationCanceledException or SocketException or ObjectDisposedException)
        {
            // The relay was stopped.
        }
    }

    /// <summary>Carries one connection both ways until each side has finished sending.</summary>
    private async Task CarryAsync(TcpClient incoming)
    {
        Interlocked.Increment(ref _connections);
        Interlocked.Increment(ref _active);
        try
        {
            using (incoming)
            using (var onward = new TcpClient())
            {
                try
                {
                    await onward.ConnectAsync(_onwardHost, _onwardPort, _stopping.Token).ConfigureAwait(false);
                }
                catch (SocketException exception)
                {
                    ConnectionFailed?.Invoke(this, exception);
                    return;
                }

                await Task.WhenAll(Pump(incoming.Client, onward.Client), Pump(onward.Client, incoming.Client)).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // The forward stopped while the connection was open.
        }
        finally
        {
            Interlocked.Decrement(ref _active);
        }
    }

    private async Task Pump(Socket from, Socket to)
    {
        var buffer = new byte[BufferSize];
        try
        {
            int read;
            while ((read = await from.ReceiveAsync(buffer, SocketFlags.None, _stopping.Token).ConfigureAwait(false)) > 0)
            {
                await to.SendAsync(buffer.AsMemory(0, read), SocketFlags.None, _stopping.Token).ConfigureAwait(false);
                Interlocked.Add(ref _bytes, read);
            }

            // The sender has finished; the other side hears so, and may still answer.
            to.Shutdown(SocketShutdown.Send);
        }
        catch (Exception exception) when (exception is SocketException or ObjectDisposedException)
        {
            // One side reset the connection, so neither way carries anything more.
            from.Dispose();
            to.Dispose();
        }
    }

    private void OnRequestFailed(object? sender, Exception exception) => ConnectionFailed?.Invoke(this, exception);
}

/// <summary>A port forward that could not start, with why in <see cref="Failure"/>.</summary>
public sealed class SshForwardException(SshForwardFailure failure, string message, Exception? innerException = null)
    : Exception(message, innerException)
{
    public SshForwardFailure Failure { get; } = failure;
}
