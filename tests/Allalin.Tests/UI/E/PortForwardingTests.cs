using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Extensions.Logging.Abstractions;
using Allalin.Core;
using Allalin.Data;
using Allalin.Security;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;
using Xunit;

namespace Allalin.Tests.UI.E;

/// <summary>The port forwarding page: a tunnel made in its editor is saved and listed, and deleted once confirmed.</summary>
[Collection(DataCollection.Name)]
public sealed class PortForwardingTests : IDisposable
{
    private readonly DataFolder _data = new();

    public void Dispose() => _data.Dispose();

    [AvaloniaFact]
    public async Task A_tunnel_made_in_the_editor_is_listed_and_deleted_once_confirmed()
    {
        var connection = Connection.Create(ProviderType.Ssh, "vault:ssh", "/");
        await _data.WorkspaceWithAsync(connection);
        Environment.SetEnvironmentVariable(CredentialVaultProbe.StoreOverrideVariable, CredentialVaultProbe.EncryptedFileStoreValue);
        using var vault = CredentialVault.Open(Path.Combine(_data.Path, "credentials.vault"), Path.Combine(_data.Path, "credentials.vault.key"));
        using var connections = new SshConnectionService(new ConnectionRepository(_data.Contexts), vault.Store, NullLoggerFactory.Instance);
        await using var tunnels = new SshTunnelManager(new SshTunnelRepository(_data.Contexts), new ConnectionRepository(_data.Contexts),
            connections, new SshTerminalSessions(connections, NullLogger<SshTerminalSessions>.Instance), NullLogger<SshTunnelManager>.Instance);
        using var page = new PortForwardingViewModel(tunnels, AvaloniaUiDispatcher.Instance, NullLogger<PortForwardingViewModel>.Instance, new ConfirmingPrompts());
        var view = new PortForwardingView { DataContext = page };
        new Window { Content = view }.Show();
        await page.LoadAsync();

        page.NewTunnelCommand.Execute(null);
        var editor = page.Editor!;
        await Until(() => editor.HasHosts);
        editor.SelectedHost = editor.Hosts[0];
        editor.Name = "Web";
        editor.BindPortText = "8081";
        editor.DestinationHost = "127.0.0.1";
        editor.DestinationPortText = "80";
        await editor.SaveCommand.ExecuteAsync(null);

        Assert.Null(page.Editor);
        await Until(() => page.Cards.Count == 1);
        Assert.Equal("Web", page.Cards[0].Name);
        Assert.NotNull(view.FindControl<ItemsControl>("TunnelList")!.ContainerFromIndex(0));

        await ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)page.Cards[0].DeleteCommand).ExecuteAsync(null);
        await Until(() => page.Cards.Count == 0);
        Assert.Empty(await new SshTunnelRepository(_data.Contexts).ListAsync());
    }

    private static async Task Until(Func<bool> condition)
    {
        for (var wait = 0; wait < 100 && !condition(); wait++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }

        Assert.True(condition());
    }

    private sealed class ConfirmingPrompts : TunnelPrompts
    {
        public override Task<bool> ConfirmTunnelDeleteAsync(string tunnelName, bool isRunning, CancellationToken cancellationToken = default) =>
            Task.FromResult(true);
    }
}
