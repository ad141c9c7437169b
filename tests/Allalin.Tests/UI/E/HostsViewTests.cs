using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;
using Xunit;

namespace Allalin.Tests.UI.E;

/// <summary>
/// The hosts page as the window's sidebar shows it: the connections show as cards whose menu runs the connection's
/// own actions, and editing one opens its form in the details panel.
/// </summary>
[Collection(DataCollection.Name)]
public sealed class HostsViewTests
{
    [AvaloniaFact]
    public async Task The_hosts_page_shows_the_connections_whose_card_menu_acts_on_them_and_edits_one_in_place()
    {
        using var shell = await Shell.StartAsync();
        var node = await shell.SshConnectionAsync();
        var (hosts, view) = ShowPage(shell);

        var cards = view.FindControl<ListBox>("ConnectionCards")!;
        Assert.Same(node, Assert.Single(cards.Items));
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

    /// <summary>The hosts page as the window's sidebar shows it.</summary>
    private static (HostsViewModel Hosts, HostsView View) ShowPage(Shell shell)
    {
        var window = shell.Window();
        shell.Main.ShowPageCommand.Execute(shell.Main.Hosts);
        Dispatcher.UIThread.RunJobs();
        return (shell.Main.Hosts, window.GetVisualDescendants().OfType<HostsView>().Single());
    }
}
