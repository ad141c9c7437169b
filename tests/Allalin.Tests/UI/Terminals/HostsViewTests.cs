/*
 * Each test starts the Shell harness, adds an SSH connection, shows the hosts page with the
 * sidebar's ShowPageCommand, and then acts through named buttons in the HostsView while checking
 * the HostsViewModel. Shell.Until polls for asynchronous results. ReloadInFlight is awaited after
 * a save or close, so the page's pending reload has finished before results are read.
 */
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using Allalin.Security;
using Allalin.Tests.Data;
using Allalin.Tests.Providers;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;
using Xunit;

namespace Allalin.Tests.UI.Terminals;

/// <summary>
/// The hosts page as the window's sidebar shows it: the connections show as cards whose menu runs the connection's
/// own actions, and a connection's forms open in the details panel, where their buttons save and send.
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
        // The cards list holds the connection node object itself as its item.
        Assert.Same(node, Assert.Single(cards.Items));
        var card = cards.ContainerFromIndex(0)!;
        // A card's menu is taken from the first Border inside it that carries a ContextMenu.
        var owner = card.GetVisualDescendants().OfType<Border>().First(border => border.ContextMenu is not null);
        var menu = owner.ContextMenu!;
        menu.Open(owner);
        Dispatcher.UIThread.RunJobs();
        Assert.All(menu.Items.Cast<MenuItem>(), item => Assert.NotNull(item.Command));
        // ReferenceEquals shows the menu reuses the node's own OpenTerminalCommand instance rather
        // than a copy.
        Assert.Contains(menu.Items.Cast<MenuItem>(), item => ReferenceEquals(item.Command, node.OpenTerminalCommand));
        menu.Close();

        hosts.SelectedConnection = node;
        await hosts.EditInPlaceCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();

        Assert.True(hosts.IsEditingInPlace);
        // While a form is open in place, the details panel takes the view's FormPanelWidth.
        Assert.Equal(HostsView.FormPanelWidth, view.FindControl<Border>("DetailsPanel")!.Width);
        hosts.EditScreen!.Name = "Renamed";
        Click(view, "SaveChangesButton");
        await Shell.Until(() => hosts.StatusMessage == HostsViewModel.ChangesSavedText);
        await hosts.ReloadInFlight;
        // The sidebar shows the new name only after the reload is awaited.
        Assert.Equal("Renamed", Assert.Single(shell.Main.Sidebar.AllConnections).DisplayName);
        Assert.Equal(HostsViewModel.ChangesSavedText, hosts.StatusMessage);
    }

    [AvaloniaFact]
    public async Task New_credentials_are_saved_from_the_form_unchecked_once_the_server_refuses_them_and_checked()
    {
        using var shell = await Shell.StartAsync();
        var node = await shell.SshConnectionAsync();
        var (hosts, view) = ShowPage(shell);
        hosts.SelectedConnection = node;

        // A wrong password first: saving checks it against the server, the refusal offers saving
        // without checking, and that stores the wrong password anyway.
        await Credentials("wrong-password");
        Click(view, "SaveCredentialsButton");
        await Shell.Until(() => hosts.CredentialsScreen!.OffersSaveWithoutChecking);
        Click(view, "SaveWithoutCheckingButton");
        await Shell.Until(() => !hosts.IsChangingCredentialsInPlace);
        Assert.Equal("wrong-password", (await shell.Service<ICredentialStore>().GetAsync(node.Id))!["Password"]);

        // The server's real password is then saved straight through the check, replacing the
        // stored one.
        await Credentials(TestSshServer.Password);
        Click(view, "SaveCredentialsButton");
        await Shell.Until(() => !hosts.IsChangingCredentialsInPlace);
        Assert.Equal(TestSshServer.Password, (await shell.Service<ICredentialStore>().GetAsync(node.Id))!["Password"]);

        // Opens the credentials form in place and waits for its fields before setting the one
        // keyed "Password".
        async Task Credentials(string password)
        {
            await hosts.ChangeCredentialsInPlaceCommand.ExecuteAsync(null);
            var screen = hosts.CredentialsScreen!;
            await Shell.Until(() => screen.HasFields);
            screen.Fields.Single(field => field.Key == "Password").Field.Value = password;
        }
    }

    [AvaloniaFact]
    public async Task A_share_is_sent_to_a_paired_device_from_the_form_and_the_sharing_form_closes()
    {
        using var shell = await Shell.StartAsync();
        var node = await shell.SshConnectionAsync();
        // A second vault with 32 random bytes gives a separate device identity. Trusting its
        // public identity as "Laptop" makes it the one device the share form lists.
        using var laptopVault = EncryptedFileCredentialStore.OpenOrCreate(Path.Combine(shell.DataPath, "laptop.vault"), RandomNumberGenerator.GetBytes(32));
        await shell.Service<TrustedDeviceStore>().TrustAsync(await new DeviceIdentityStore(laptopVault).GetPublicIdentityAsync(), "Laptop");
        var (hosts, view) = ShowPage(shell);

        await node.ShareCommand.ExecuteAsync(null);
        var share = hosts.ShareScreen!;
        await Shell.Until(() => share.VisibleDevices.Count == 1);
        share.VisibleDevices[0].IsSelected = true;
        Click(view, "ShareSendButton");
        await Shell.Until(() => share.HasShared);
        Assert.Equal(SharingText.SharedResultFor(0, 1), share.StatusMessage);
        Click(view, "CloseShareButton");
        await hosts.ReloadInFlight;

        // Sharing management then lists one recipient, the device just shared with.
        await hosts.SelectedConnection!.ManageSharingCommand.ExecuteAsync(null);
        await Shell.Until(() => hosts.ManageSharingScreen!.Recipients.Count == 1);
        Click(view, "CloseSharingButton");
        Assert.False(hosts.IsShowingAForm);
    }

    /// <summary>The hosts page as the window's sidebar shows it.</summary>
    private static (HostsViewModel Hosts, HostsView View) ShowPage(Shell shell)
    {
        // The window is fetched before the page is shown, so the HostsView can be found in its
        // visual tree.
        var window = shell.Window();
        shell.Main.ShowPageCommand.Execute(shell.Main.Hosts);
        Dispatcher.UIThread.RunJobs();
        return (shell.Main.Hosts, window.GetVisualDescendants().OfType<HostsView>().Single());
    }

    /// <summary>Presses the page's button named <paramref name="name"/>, which must be on screen and enabled.</summary>
    private static void Click(HostsView view, string name)
    {
        Dispatcher.UIThread.RunJobs();
        var button = view.FindControl<Button>(name)!;
        Assert.True(button.IsEffectivelyVisible && button.IsEffectivelyEnabled, name);
        // The button's own command and parameter run directly, after checks that it could have
        // been clicked.
        button.Command!.Execute(button.CommandParameter);
    }
}
