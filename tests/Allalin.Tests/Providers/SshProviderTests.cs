/*
 * Runs the server job tests through SshProvider, then uses its live SshSession for commands and
 * local port forwards. The forward tests open loopback listeners on port 0 and read back the port
 * actually assigned, so no fixed port is assumed.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Allalin.Core;
using Allalin.Providers;
using Xunit;

namespace Allalin.Tests.Providers;

/// <summary>An SSH connection to the test sshd: its files over SFTP, and its session's commands and tunnels.</summary>
public class SshProviderTests : ServerProviderJobTests
{
    protected override async Task<ICloudProvider> ConnectAsync(string root)
    {
        var provider = new SshProvider(TestSshServer.TrustingItsKey());
        await provider.ConnectAsync(Credentials(ProviderType.Ssh, TestSshServer.Settings(), root), Token);
        return provider;
    }

    /// <summary>
    /// The session of the provider connected in InitializeAsync; the null-forgiving operator relies
    /// on that connect having succeeded.
    /// </summary>
    private SshSession Session => ((SshProvider)Provider).Session!;

    [Fact]
    public async Task A_command_reports_its_output_and_exit_code()
    {
        // Standard output and standard error come back separately, each with its trailing newline,
        // and exit 3 becomes ExitStatus.
        var result = await Session.RunCommandAsync("echo hello; echo oops >&2; exit 3", Token);

        Assert.Equal((3, "hello\n", "oops\n"), (result.ExitStatus, result.Output, result.Error));
    }

    [Fact]
    public async Task A_local_forward_carries_a_connection_through_the_server()
    {
        using var destination = new TcpListener(IPAddress.Loopback, 0);
        destination.Start();
        var destinationPort = ((IPEndPoint)destination.LocalEndpoint).Port;
        // The destination accepts one connection and echoes exactly 5 bytes. Its task is awaited
        // at the end, so a failure inside it also fails the test.
        var echoed = Task.Run(async () =>
        {
            using var accepted = await destination.AcceptTcpClientAsync(Token);
            var stream = accepted.GetStream();
            var buffer = new byte[5];
            await stream.ReadExactlyAsync(buffer, Token);
            await stream.WriteAsync(buffer, Token);
        }, Token);

        // A listening port of 0 lets the forward pick a free local port, read back from
        // ListeningPort. A connection to that port is carried through the server to
        // destinationPort.
        using var forward = await Session.OpenForwardAsync(new SshForwardRequest(SshTunnelKind.Local, "127.0.0.1", 0, "127.0.0.1", destinationPort), Token);
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, forward.ListeningPort, Token);
        await client.GetStream().WriteAsync("hello"u8.ToArray(), Token);
        var back = new byte[5];
        await client.GetStream().ReadExactlyAsync(back, Token);

        Assert.Equal("hello", Encoding.ASCII.GetString(back));
        await echoed;
    }

    [Fact]
    public async Task A_forward_on_a_port_already_in_use_is_refused_as_such()
    {
        using var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();

        // The listener keeps its port bound, so a forward asking for that same port must fail with
        // PortInUse.
        var refusal = await Assert.ThrowsAsync<SshForwardException>(() => Session.OpenForwardAsync(
            new SshForwardRequest(SshTunnelKind.Local, "127.0.0.1", ((IPEndPoint)taken.LocalEndpoint).Port, "127.0.0.1", 9), Token));

        Assert.Equal(SshForwardFailure.PortInUse, refusal.Failure);
    }

    [Fact]
    public async Task Without_trusted_host_keys_the_connection_is_refused()
    {
        // NoTrustedHostKeys.Instance trusts nothing, so the server's key reads as New.
        using var provider = new SshProvider(NoTrustedHostKeys.Instance);

        var refusal = await Assert.ThrowsAsync<SshHostKeyException>(() =>
            provider.ConnectAsync(Credentials(ProviderType.Ssh, TestSshServer.Settings()), Token));

        Assert.Equal(SshHostKeyStatus.New, refusal.Check.Status);
    }
}
