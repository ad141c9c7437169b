using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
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

/// <summary>
/// The hosts page over the sidebar's workspaces, joined as AppServices joins them: the connections show as
/// cards whose menu runs the connection's own actions, and editing one opens its form in the details panel.
/// </summary>
[Collection(DataCollection.Name)]
public sealed class HostsViewTests : IDisposable
{
    private readonly DataFolder _data = new();
    private readonly CredentialVault _vault;

    public HostsViewTests()
    {
        Environment.SetEnvironmentVariable(CredentialVaultProbe.StoreOverrideVariable, CredentialVaultProbe.EncryptedFileStoreValue);
        _vault = CredentialVault.Open(AppDataPaths.GetCredentialVaultPath(), AppDataPaths.GetCredentialVaultKeyPath());
    }

    public void Dispose()
    {
        _vault.Dispose();
        _data.Dispose();
    }

    [AvaloniaFact]
    public async Task The_hosts_page_shows_the_connections_whose_card_menu_acts_on_them_and_edits_one_in_place()
    {
        var connection = Connection.Create(ProviderType.Ssh, "vault:ssh", "/srv");
        await _data.WorkspaceWithAsync(connection);
        var editing = new StoredConnectionEditing(new ConnectionRepository(_data.Contexts), _vault.Store, NullLogger<StoredConnectionEditing>.Instance);
        var sidebar = new SidebarViewModel(_data.Contexts, new UiStateStore(_data.Contexts), new ActiveContext(), editing,
            new DialogConnectionEditPrompts(editing, NullLogger<EditConnectionViewModel>.Instance, NullLogger<DialogConnectionEditPrompts>.Instance),
            NullLogger<SidebarViewModel>.Instance);
        await sidebar.LoadAsync();
        var hosts = new HostsViewModel(sidebar, new RelayCommand(() => { }), new RelayCommand(() => { })) { IsOnScreen = true };
        var view = new HostsView { DataContext = hosts };
        new Window { Content = view, Width = 1400, Height = 900 }.Show();
        Dispatcher.UIThread.RunJobs();

        var cards = view.FindControl<ListBox>("ConnectionCards")!;
        var node = Assert.IsType<ConnectionNodeViewModel>(Assert.Single(cards.Items));
        var card = (Control)cards.ContainerFromIndex(0)!;
        var owner = card.GetVisualDescendants().OfType<Border>().First(border => border.ContextMenu is not null);
        var menu = owner.ContextMenu!;
        menu.Open(owner);
        Dispatcher.UIThread.RunJobs();
        Assert.All(menu.Items.Cast<MenuItem>(), item => Assert.NotNull(item.Command));
        Assert.Contains(menu.Items.Cast<MenuItem>(), item => ReferenceEquals(item.Command, node.OpenTerminalCommand));
        menu.Close();

        hosts.SelectedConnection = node;
        await ((IAsyncRelayCommand)hosts.EditInPlaceCommand).ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();

        Assert.True(hosts.IsEditingInPlace);
        Assert.Equal(HostsView.FormPanelWidth, view.FindControl<Border>("DetailsPanel")!.Width);
    }
}
