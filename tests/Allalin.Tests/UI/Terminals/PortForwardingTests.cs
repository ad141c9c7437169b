/*
 * Tests drive the port forwarding page through the Shell harness with one SSH host stored.
 * SaveTunnelAsync fills the tunnel editor and waits for the new card. The first test registers
 * ConfirmingPrompts so deletion goes ahead without asking. The second holds a loopback port with a
 * TcpListener, so starting a tunnel on it fails as a port conflict.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Allalin.Data;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;
using Xunit;

namespace Allalin.Tests.UI.Terminals;

/// <summary>The port forwarding page: a tunnel made in its editor is saved, listed and started, and deleted once confirmed.</summary>
[Collection(DataCollection.Name)]
public sealed class PortForwardingTests
{
    [AvaloniaFact]
    public async Task A_tunnel_made_in_the_editor_is_listed_and_deleted_once_confirmed()
    {
        // ConfirmingPrompts is registered as the TunnelPrompts service, so the delete confirmation
        // always answers yes.
        using var shell = await Shell.StartAsync(services => services.AddSingleton<TunnelPrompts>(new ConfirmingPrompts()));
        await shell.SshConnectionAsync();
        var page = shell.Main.PortForwarding;

        var view = await SaveTunnelAsync(shell, bindPort: 8081);

        Assert.Equal("Web", page.Cards[0].Name);
        Assert.NotNull(view.FindControl<ItemsControl>("TunnelList")!.ContainerFromIndex(0));
        // The command is cast to IAsyncRelayCommand so the test can await the deletion.
        await ((IAsyncRelayCommand)page.Cards[0].DeleteCommand).ExecuteAsync(null);
        await Shell.Until(() => page.Cards.Count == 0);
        // The repository is checked as well as the cards, so the tunnel is gone from storage too.
        Assert.Empty(await shell.Service<SshTunnelRepository>().ListAsync());
    }

    [AvaloniaFact]
    public async Task A_tunnel_on_a_port_another_program_holds_says_the_port_is_in_use()
    {
        using var shell = await Shell.StartAsync();
        await shell.SshConnectionAsync();
        // Port 0 lets the system choose a free port, which the listener then keeps busy for the
        // rest of the test.
        using var holder = new TcpListener(IPAddress.Loopback, 0);
        holder.Start();
        var page = shell.Main.PortForwarding;
        await SaveTunnelAsync(shell, ((IPEndPoint)holder.LocalEndpoint).Port);

        await ((IAsyncRelayCommand)page.Cards[0].StartCommand).ExecuteAsync(null);

        await Shell.Until(() => page.Cards[0].IsFailed);
        // The card's status message is passed as the failure text if the port conflict flag is not
        // set.
        Assert.True(page.Cards[0].IsPortConflict, page.Cards[0].StatusMessage);
    }

    /// <summary>Shows the page from the sidebar and saves a local tunnel named Web on <paramref name="bindPort"/> through its editor.</summary>
    private static async Task<PortForwardingView> SaveTunnelAsync(Shell shell, int bindPort)
    {
        var window = shell.Window();
        var page = shell.Main.PortForwarding;
        shell.Main.ShowPageCommand.Execute(page);
        page.NewTunnelCommand.Execute(null);
        var editor = page.Editor!;
        // The test waits for the editor to load its hosts. The first one is the SSH connection
        // stored by the test.
        await Shell.Until(() => editor.HasHosts);
        editor.SelectedHost = editor.Hosts[0];
        editor.Name = "Web";
        editor.BindPortText = bindPort.ToString();
        editor.DestinationHost = "127.0.0.1";
        editor.DestinationPortText = "80";
        await editor.SaveCommand.ExecuteAsync(null);

        // A successful save closes the editor, leaving Editor null.
        Assert.Null(page.Editor);
        await Shell.Until(() => page.Cards.Count == 1);
        Dispatcher.UIThread.RunJobs();
        return window.GetVisualDescendants().OfType<PortForwardingView>().Single();
    }

    private sealed class ConfirmingPrompts : TunnelPrompts
    {
        public override Task<bool> ConfirmTunnelDeleteAsync(string tunnelName, bool isRunning, CancellationToken cancellationToken = default) =>
            Task.FromResult(true);
    }
}
