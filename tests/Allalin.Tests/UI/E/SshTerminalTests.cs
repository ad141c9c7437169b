using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Allalin.Core;
using Allalin.Data;
using Allalin.Providers;
using Allalin.Security;
using Allalin.Tests.Data;
using Allalin.Tests.Providers;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Xunit;

namespace Allalin.Tests.UI.E;

/// <summary>
/// SSH terminals and tunnels on a saved SSH connection to the test sshd (.ci/services/sshd.sh), joined as
/// AppServices joins them: the connection and its credentials in the vault, the connection service, the
/// terminal sessions and the tunnel manager.
/// </summary>
[Collection(DataCollection.Name)]
public sealed class SshTerminalTests : IAsyncDisposable
{
    private static CancellationToken Token => TestContext.Current.CancellationToken;

    private readonly DataFolder _data = new();
    private readonly CredentialVault _vault;
    private readonly TrustingPrompts _prompts = new();
    private readonly SshConnectionService _connections;
    private readonly SshTerminalSessions _sessions;

    public SshTerminalTests()
    {
        Environment.SetEnvironmentVariable(CredentialVaultProbe.StoreOverrideVariable, CredentialVaultProbe.EncryptedFileStoreValue);
        _vault = CredentialVault.Open(Path.Combine(_data.Path, "credentials.vault"), Path.Combine(_data.Path, "credentials.vault.key"));
        var trust = new SshHostKeyTrust(new KnownHostsFile(Path.Combine(_data.Path, "known_hosts")), _prompts, NullLogger<SshHostKeyTrust>.Instance);
        _connections = new SshConnectionService(new ConnectionRepository(_data.Contexts), _vault.Store, NullLoggerFactory.Instance, hostKeyTrust: trust);
        _sessions = new SshTerminalSessions(_connections, NullLogger<SshTerminalSessions>.Instance);
    }

    public ValueTask DisposeAsync()
    {
        _connections.Dispose();
        _vault.Dispose();
        _data.Dispose();
        return ValueTask.CompletedTask;
    }

    [Fact]
    public async Task An_ssh_terminal_runs_a_command_and_a_snippet_on_the_server()
    {
        var connection = await SavedConnectionAsync();
        using var tab = new TerminalTabViewModel("sshd", "SSH", (columns, rows, token) => _sessions.StartAsync(connection, columns, rows, token),
            connection, scrollback: 100, new LocalTerminalTests.InlineDispatcher(), _ => { }, _ => { });

        await tab.StartAsync();

        Assert.True(tab.IsLive, tab.Problem);
        Assert.Single(_prompts.Asked);
        await LocalTerminalTests.Eventually(() => tab.Output.Length > 0);
        await tab.SendSnippetAsync("whoami", runNow: true, Token);
        await LocalTerminalTests.Eventually(() => tab.Output.Contains(TestSshServer.User));

        var library = new SnippetLibrary(new SnippetRepository(_data.Contexts), NullLogger<SnippetLibrary>.Instance);
        await library.LoadAsync(Token);
        var snippet = await library.CreateAsync(new SnippetDraft("Answer", "echo ssh-$((6 * 7))", "", "", [], null, false), Token);
        var outcome = await new SnippetRunner(library, new SnippetRunTests.Prompts(confirm: true), null, NullLogger.Instance).RunAsync(snippet, tab, Token);

        Assert.True(outcome.Succeeded, outcome.Message);
        await LocalTerminalTests.Eventually(() => tab.Output.Contains("ssh-42"));
    }

    [Theory]
    [InlineData(SshTunnelKind.Local)]
    [InlineData(SshTunnelKind.Remote)]
    [InlineData(SshTunnelKind.Dynamic)]
    public async Task A_tunnel_carries_a_connection_and_stops_listening_when_stopped(SshTunnelKind kind)
    {
        var connection = await SavedConnectionAsync();
        using var echo = new TcpListener(IPAddress.Loopback, 0);
        echo.Start();
        var echoPort = ((IPEndPoint)echo.LocalEndpoint).Port;
        var listenPort = FreePort();
        await using var tunnels = new SshTunnelManager(new SshTunnelRepository(_data.Contexts), new ConnectionRepository(_data.Contexts),
            _connections, _sessions, NullLogger<SshTunnelManager>.Instance);
        await tunnels.LoadAsync(Token);
        var tunnel = await tunnels.AddAsync(new SshTunnelDraft($"{kind} tunnel", connection, kind, "127.0.0.1", listenPort,
            kind is SshTunnelKind.Dynamic ? null : "127.0.0.1", kind is SshTunnelKind.Dynamic ? null : echoPort, false), Token);

        await tunnels.StartAsync(tunnel!.Id);

        Assert.Equal(SshTunnelState.Active, tunnels.GetStatus(tunnel.Id).State);
        var echoed = EchoOnceAsync(echo);
        using (var client = new TcpClient())
        {
            await client.ConnectAsync(IPAddress.Loopback, listenPort, Token);
            var stream = client.GetStream();
            if (kind is SshTunnelKind.Dynamic)
            {
                await Socks5ConnectAsync(stream, echoPort);
            }

            await stream.WriteAsync("hello"u8.ToArray(), Token);
            var back = new byte[5];
            await stream.ReadExactlyAsync(back, Token);
            Assert.Equal("hello", Encoding.ASCII.GetString(back));
        }

        await echoed;
        Assert.True(tunnels.GetTraffic(tunnel.Id).BytesTransferred >= 10);
        await tunnels.StopAsync(tunnel.Id);
        Assert.Equal(SshTunnelState.Stopped, tunnels.GetStatus(tunnel.Id).State);
        await LocalTerminalTests.Eventually(() => !Listening(listenPort));
    }

    /// <summary>An SSH connection to the test sshd, saved with its sign-in in the vault.</summary>
    private async Task<Guid> SavedConnectionAsync()
    {
        var saved = Connection.Create(ProviderType.Ssh, "vault:ssh", "/");
        await _data.WorkspaceWithAsync(saved);
        await _vault.Store.SaveAsync(saved.Id, TestSshServer.Settings(), Token);
        return saved.Id;
    }

    private static async Task EchoOnceAsync(TcpListener listener)
    {
        using var accepted = await listener.AcceptTcpClientAsync(Token);
        var stream = accepted.GetStream();
        var buffer = new byte[5];
        await stream.ReadExactlyAsync(buffer, Token);
        await stream.WriteAsync(buffer, Token);
    }

    /// <summary>The SOCKS5 greeting, without authentication, and a CONNECT to 127.0.0.1:<paramref name="port"/>.</summary>
    private static async Task Socks5ConnectAsync(NetworkStream stream, int port)
    {
        await stream.WriteAsync(new byte[] { 5, 1, 0 }, Token);
        var choice = new byte[2];
        await stream.ReadExactlyAsync(choice, Token);
        Assert.Equal(new byte[] { 5, 0 }, choice);
        await stream.WriteAsync(new byte[] { 5, 1, 0, 1, 127, 0, 0, 1, (byte)(port >> 8), (byte)port }, Token);
        var reply = new byte[10];
        await stream.ReadExactlyAsync(reply, Token);
        Assert.Equal(0, reply[1]);
    }

    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    private static bool Listening(int port)
    {
        using var client = new TcpClient();
        try
        {
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>Trusts the key the server presents the first time, as a person would at the prompt.</summary>
    private sealed class TrustingPrompts : HostKeyPrompts
    {
        public List<SshHostKeyCheck> Asked { get; } = [];

        public override Task<HostKeyDecision> DecideAsync(SshHostKeyCheck check, CancellationToken cancellationToken = default)
        {
            Asked.Add(check);
            return Task.FromResult(HostKeyDecision.Trust);
        }
    }
}
