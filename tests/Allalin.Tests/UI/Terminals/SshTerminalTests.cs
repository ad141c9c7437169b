/*
 * Runs SSH terminals and tunnels against the test sshd through the program's services. Each test
 * begins from Shell.SshConnectionAsync, which saves the connection with its host key already
 * trusted. The terminal tests cover running a command and a snippet on the server, opening a fresh
 * session after the server dropped the connection, and reopening a remembered terminal from stored
 * sessions. The tunnel theory pushes five bytes through a tunnel of each kind to a local echo
 * listener and back. It then checks the byte count and that the listening port closes after the
 * stop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Allalin.Core;
using Allalin.Tests.Data;
using Allalin.Tests.Providers;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Xunit;

namespace Allalin.Tests.UI.Terminals;

/// <summary>
/// SSH terminals and tunnels on a saved SSH connection to the test sshd (.ci/services/sshd.sh), as the program joins
/// them: a terminal opened from the connection's row, and the tunnel manager.
/// </summary>
[Collection(DataCollection.Name)]
public sealed class SshTerminalTests
{
    /// <summary>
    /// Every network call and wait uses the test's token, so a cancelled test stops them.
    /// </summary>
    private static CancellationToken Token => TestContext.Current.CancellationToken;

    [AvaloniaFact]
    public async Task An_ssh_terminal_runs_a_command_and_a_snippet_on_the_server()
    {
        // The snippet run further down needs a confirmation, answered yes by
        // SnippetRunTests.Prompts.
        using var shell = await Shell.StartAsync(services => services.AddSingleton<SnippetPrompts>(new SnippetRunTests.Prompts(confirm: true)));
        var node = await shell.SshConnectionAsync();

        await node.OpenTerminalCommand.ExecuteAsync(null);
        var tab = Assert.IsType<TerminalTabViewModel>(shell.Main.SelectedTab);

        // Polling continues until the remote shell writes something; IsLive is only asserted after
        // that, with Problem as the failure message.
        await Shell.Until(() => tab.Output.Length > 0);
        Assert.True(tab.IsLive, tab.Problem);
        await tab.SendSnippetAsync("whoami", runNow: true, Token);
        // whoami prints the account the session signed in as, which must be the test server's
        // user.
        await Shell.Until(() => tab.Output.Contains(TestSshServer.User));

        // As in the local test, only the remote shell can turn $((6 * 7)) into 42.
        var snippet = await shell.Service<SnippetLibrary>().CreateAsync(new SnippetDraft("Answer", "echo ssh-$((6 * 7))", "", "", [], null, false), Token);
        var outcome = await shell.Service<SnippetRunner>().RunAsync(snippet, tab, Token);

        Assert.True(outcome.Succeeded, outcome.Message);
        await Shell.Until(() => tab.Output.Contains("ssh-42"));
    }

    [AvaloniaFact]
    public async Task A_new_ssh_terminal_signs_in_again_after_the_connection_was_lost()
    {
        using var shell = await Shell.StartAsync();
        var node = await shell.SshConnectionAsync();
        await node.OpenTerminalCommand.ExecuteAsync(null);
        var first = Assert.IsType<TerminalTabViewModel>(shell.Main.SelectedTab);
        await Shell.Until(() => first.IsLive);

        // The shell ends the server's side of its own connection, as a restarted sshd would.
        await first.SendSnippetAsync("kill $PPID", runNow: true, Token);
        // Waits until the connection service marks the connection lost, so the next terminal has
        // to sign in again instead of reusing the old connection.
        await Shell.Until(() => shell.Service<SshConnectionService>().GetStatus(node.Id).State == SshConnectionState.ConnectionLost);
        await node.OpenTerminalCommand.ExecuteAsync(null);
        var second = Assert.IsType<TerminalTabViewModel>(shell.Main.SelectedTab);

        // Stopping on Failed as well ends the wait early, so the assertion below reports Problem
        // instead of waiting out the full twenty seconds.
        await Shell.Until(() => second.IsLive || second.State == TerminalTabState.Failed);
        Assert.True(second.IsLive, second.Problem);
    }

    [AvaloniaFact]
    public async Task An_ssh_terminal_left_open_with_the_drawer_folded_reopens_at_the_next_start()
    {
        using var shell = await Shell.StartAsync();
        var connection = (await shell.SshConnectionAsync()).Id;
        // The stored layout has the transfer drawer folded, which is the condition the test name
        // refers to.
        await shell.Service<ShellSessionStore>().SaveAsync(new ShellSession([], null, ShellLayout.None with { TransferQueueExpanded = false }));
        await shell.Service<TerminalSessionStore>().SaveAsync(new TerminalSession([RememberedTerminal.Ssh(connection)], 0));

        // A second main view model, built from the same services, reads the stored terminal
        // session as the next start would.
        using var next = shell.Service<MainViewModel>();
        await next.InitializeAsync(Token);

        // The one remembered SSH terminal comes back as the only tab, bound to the same
        // connection.
        Assert.Equal(connection, Assert.IsType<TerminalTabViewModel>(Assert.Single(next.Tabs)).RemoteConnectionId);
    }

    [AvaloniaTheory]
    [InlineData(SshTunnelKind.Local)]
    [InlineData(SshTunnelKind.Remote)]
    [InlineData(SshTunnelKind.Dynamic)]
    public async Task A_tunnel_carries_a_connection_and_stops_listening_when_stopped(SshTunnelKind kind)
    {
        using var shell = await Shell.StartAsync();
        var connection = (await shell.SshConnectionAsync()).Id;
        // Port 0 lets the system choose a free port. The chosen port is read back from the bound
        // endpoint.
        using var echo = new TcpListener(IPAddress.Loopback, 0);
        echo.Start();
        var echoPort = ((IPEndPoint)echo.LocalEndpoint).Port;
        var listenPort = FreePort();
        var tunnels = shell.Service<SshTunnelManager>();
        await tunnels.LoadAsync(Token);
        // A dynamic tunnel has no fixed destination, so host and port are null. The SOCKS request
        // below names the echo port instead.
        var tunnel = await tunnels.AddAsync(new SshTunnelDraft($"{kind} tunnel", connection, kind, "127.0.0.1", listenPort,
            kind is SshTunnelKind.Dynamic ? null : "127.0.0.1", kind is SshTunnelKind.Dynamic ? null : echoPort, false), Token);

        await tunnels.StartAsync(tunnel!.Id);

        Assert.Equal(SshTunnelState.Active, tunnels.GetStatus(tunnel.Id).State);
        // Started before the client connects, so an accept is already pending when the tunnel
        // forwards the connection.
        var echoed = EchoOnceAsync(echo);
        using (var client = new TcpClient())
        {
            await client.ConnectAsync(IPAddress.Loopback, listenPort, Token);
            var stream = client.GetStream();
            if (kind is SshTunnelKind.Dynamic)
            {
                // For the dynamic kind the tunnel's listener speaks SOCKS5, so the destination has
                // to be requested before any data is sent.
                await Socks5ConnectAsync(stream, echoPort);
            }

            await stream.WriteAsync("hello"u8.ToArray(), Token);
            var back = new byte[5];
            // ReadExactlyAsync waits for all five bytes even if they arrive in several pieces.
            await stream.ReadExactlyAsync(back, Token);
            Assert.Equal("hello", Encoding.ASCII.GetString(back));
        }

        // Awaited after the client is closed, which also surfaces any failure on the echo side.
        await echoed;
        // Five bytes out plus five bytes back gives at least 10.
        Assert.True(tunnels.GetTraffic(tunnel.Id).BytesTransferred >= 10);
        await tunnels.StopAsync(tunnel.Id);
        Assert.Equal(SshTunnelState.Stopped, tunnels.GetStatus(tunnel.Id).State);
        // Stopping may release the port a moment later, so Until polls for it to close.
        await Shell.Until(() => !Listening(listenPort));
    }

    private static async Task EchoOnceAsync(TcpListener listener)
    {
        // Accepts exactly one connection, echoes exactly five bytes and closes.
        using var accepted = await listener.AcceptTcpClientAsync(Token);
        var stream = accepted.GetStream();
        var buffer = new byte[5];
        await stream.ReadExactlyAsync(buffer, Token);
        await stream.WriteAsync(buffer, Token);
    }

    /// <summary>The SOCKS5 greeting, without authentication, and a CONNECT to 127.0.0.1:<paramref name="port"/>.</summary>
    private static async Task Socks5ConnectAsync(NetworkStream stream, int port)
    {
        // The greeting: version 5, one method offered, method 0 (no authentication).
        await stream.WriteAsync(new byte[] { 5, 1, 0 }, Token);
        var choice = new byte[2];
        await stream.ReadExactlyAsync(choice, Token);
        // The server must answer with version 5 and choose method 0.
        Assert.Equal(new byte[] { 5, 0 }, choice);
        await stream.WriteAsync(new byte[] { 5, 1, 0, 1, 127, 0, 0, 1, (byte)(port >> 8), (byte)port }, Token);
        // The reply is ten bytes for an IPv4 bound address: version, status, reserved, address
        // type, four address bytes, two port bytes.
        var reply = new byte[10];
        await stream.ReadExactlyAsync(reply, Token);
        // Status 0 means the connect succeeded.
        Assert.Equal(0, reply[1]);
    }

    private static int FreePort()
    {
        // Binds to port 0 to let the system pick a free port, and frees it on dispose so the
        // tunnel can listen there.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    private static bool Listening(int port)
    {
        using var client = new TcpClient();
        try
        {
            // A refused connection throws SocketException, which here means nothing is listening.
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
