/*
 * Drives the sidebar's Sharing section and related sharing services through the container
 * AppServices.Build creates. Each test first forces a file credential store and migrates the
 * database. DesksPhotosAsync seeds an invitation from a random desk peer and can accept it.
 * ReportsAndLaptopAsync adds a local SFTP Connection named Reports and trusts a laptop identity
 * taken from a throwaway vault of its own. The Avalonia tests render Sidebar in a headless window,
 * load its view models, expand the lists and read the visible texts. Until pumps the UI dispatcher
 * while it polls for results that arrive asynchronously.
 */
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Allalin.Core;
using Allalin.Data;
using Allalin.Security;
using Allalin.Tests.Data;
using Allalin.UI;
using Allalin.UI.ViewModels;
using Allalin.UI.Views;
using Xunit;

namespace Allalin.Tests.UI.Sharing;

/// <summary>
/// The sidebar's Sharing section over the services AppServices builds: a Connection a paired device shares
/// with this one, and one this device shares with a paired device while it is away.
/// </summary>
[Collection(DataCollection.Name)]
public sealed class SidebarSharingTests : IDisposable
{
    /// <summary>
    /// Kept so Dispose can restore it, since environment variables are process-wide and other tests
    /// in the collection read them.
    /// </summary>
    private readonly string? _previousStore = Environment.GetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE");
    private readonly DataFolder _data = new();
    private readonly ServiceProvider _services;

    private static CancellationToken Token => TestContext.Current.CancellationToken;

    public SidebarSharingTests()
    {
        // Set before Build, so the container built here uses the file credential store.
        Environment.SetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE", "file");
        _services = AppServices.Build();
        // The schema must exist before any repository in the container touches the database.
        AppDatabase.Migrate(_services);
    }

    public void Dispose()
    {
        // The services are disposed before the data folder they use is deleted.
        _services.Dispose();
        _data.Dispose();
        // A null previous value removes the variable again, restoring the unset state.
        Environment.SetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE", _previousStore);
    }

    [AvaloniaFact]
    public async Task The_sidebar_shows_what_is_shared_with_this_device_and_what_it_shares_with_whose_and_what_access()
    {
        // Shared with me: the desk's Photos, accepted read-only.
        await DesksPhotosAsync(accepted: true);

        // Shared by me: Reports, offered read-only to the paired laptop, which is not on the network now.
        var (reports, laptop) = await ReportsAndLaptopAsync();
        // Shares with the laptop while it is away, so the by-me entry shows a waiting invitation.
        await _services.GetRequiredService<ConnectionSharingService>()
            .ShareAsync(reports, [laptop], SharingRole.ReadOnly, SharingPermissions.None, Token);

        var sidebar = _services.GetRequiredService<SidebarViewModel>();
        var view = new Sidebar { DataContext = sidebar };
        var window = new Window { Content = view, Width = 320, Height = 900 };
        window.Show();
        // The sidebar is loaded before SharedResources is read; that view model is then loaded
        // separately.
        await sidebar.LoadAsync(Token);
        var shared = sidebar.SharedResources!;
        await shared.LoadAsync(cancellationToken: Token);
        // Both lists are expanded and jobs are run, because TextsIn keeps only effectively visible
        // text.
        shared.IsSharedWithMeExpanded = shared.IsSharedByMeExpanded = true;
        Dispatcher.UIThread.RunJobs();

        var withMe = TextsIn(view.FindControl<ItemsControl>("SharedWithMeList")!);
        // The texts come in visual order: the Connection's name, the owner's device name, then the
        // access.
        Assert.Equal(["Photos", "Desk", "Read only"], withMe);
        // Exactly one status dot, on the Photos entry; the desk is a random peer that is never on
        // the network.
        var dot = view.FindControl<ItemsControl>("SharedWithMeList")!.GetVisualDescendants().OfType<Avalonia.Controls.Shapes.Ellipse>().Single();
        Assert.Equal("Owner not reachable", ToolTip.GetTip(dot));
        var byMe = TextsIn(view.FindControl<ItemsControl>("SharedByMeList")!);
        // The texts are the name, provider type, device, access, invitation state, usage and the
        // manage action, in visual order.
        Assert.Equal(["Reports", "SFTP", "Laptop", "Read only", "Invitation waiting for the device", "Not used yet", "Manage sharing"], byMe);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_connection_shared_with_this_device_opens_from_its_entry_in_a_tab_through_its_owner()
    {
        var photos = await DesksPhotosAsync(accepted: true);
        var shell = _services.GetRequiredService<MainViewModel>();
        var view = new Sidebar { DataContext = shell.Sidebar };
        var window = new Window { Content = view, Width = 320, Height = 900 };
        window.Show();
        await shell.Sidebar.LoadAsync(Token);
        await shell.Sidebar.SharedResources!.LoadAsync(cancellationToken: Token);
        shell.Sidebar.SharedResources.IsSharedWithMeExpanded = true;
        Dispatcher.UIThread.RunJobs();

        var entry = view.FindControl<ItemsControl>("SharedWithMeList")!.GetVisualDescendants().OfType<Border>()
            .First(border => border.DataContext is SharedConnectionEntryViewModel);
        // Enter on the entry's Border opens the entry, just as a click would.
        entry.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });

        var tab = Assert.IsType<ConnectionTabViewModel>(shell.SelectedTab);
        Assert.Equal(photos, tab.ConnectionId);
        // The desk is not on this network: the tab says so, where a Connection of this device's own would
        // have been looked for in the vault.
        await Until(() => tab.Primary.FileList.LoadFailureMessage is not null);
        Assert.Equal(SharingText.OwnerUnavailableFor("Desk"), tab.Primary.FileList.LoadFailureMessage);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_transfer_on_a_connection_shared_with_this_device_is_in_the_drawer_of_the_active_workspace()
    {
        var photos = await DesksPhotosAsync(accepted: true);
        // Gives this device a Workspace of its own with a Connection in it.
        await _data.WorkspaceWithAsync(DataFolder.Sftp());
        var shell = _services.GetRequiredService<MainViewModel>();
        await shell.Sidebar.LoadAsync(Token);

        // The download, trying to reach the desk, is drawn on the Active tab the drawer opens on, as this Workspace's.
        await _services.GetRequiredService<TransferQueueController>()
            .EnqueueAsync(photos, TransferOperation.Download, "beach.jpg", Path.Combine(_data.Path, "beach.jpg"), Token);
        // The queued download appears even though it cannot reach the desk.
        await Until(() => shell.TransferQueue.VisibleItems.Count == 1);
    }

    [AvaloniaFact]
    public async Task The_shared_with_me_list_follows_the_invitations_without_a_refresh()
    {
        // Left unaccepted, it counts as one invitation waiting.
        var photos = await DesksPhotosAsync(accepted: false);
        var shared = _services.GetRequiredService<SidebarViewModel>().SharedResources!;
        await shared.LoadAsync(cancellationToken: Token);
        Assert.Equal(1, shared.InvitationsWaiting);

        // Declines through the inbox and never reloads the view model, so any change must arrive
        // by notification.
        await _services.GetRequiredService<SharedConnectionInbox>().DeclineAsync(photos, Token);

        await Until(() => shared.InvitationsWaiting == 0);
    }

    [AvaloniaFact]
    public async Task Sharing_a_connection_with_a_device_that_already_has_that_access_still_invites_it()
    {
        // Read-only access given on the Devices page's Permissions first, which offers nothing by itself.
        var (reports, laptop) = await ReportsAndLaptopAsync();
        // The grant is written straight to the repository from the trusted device's id and pairing
        // time, with no invitation sent.
        await _services.GetRequiredService<SharingGrantRepository>().ApplyAsync(new SharingPeer(laptop.DeviceId, laptop.PairedAt),
            [new SharingGrantUpdate(SharingScope.Connection, reports, SharingRole.ReadOnly)], Token);

        var delivery = await _services.GetRequiredService<ConnectionSharingService>()
            .ShareAsync(reports, [laptop], SharingRole.ReadOnly, SharingPermissions.None, Token);

        // The laptop is away, so its invitation waits for it rather than the share saying it was told.
        Assert.False(Assert.Single(delivery).Delivered);
        // Even with the access already granted, an invitation record exists and is Pending.
        var invitation = await _services.GetRequiredService<SharingInvitationRepository>().FindAsync(laptop.DeviceId, reports, Token);
        Assert.Equal(SharingInvitationState.Pending, invitation!.State);
    }

    [AvaloniaFact]
    public async Task Share_all_on_a_workspace_recipient_updates_its_count_of_shared_connections()
    {
        var (reports, laptop) = await ReportsAndLaptopAsync();
        // Reports is the only Connection, so its Workspace is the one shared.
        var workspace = (await _services.GetRequiredService<ConnectionRepository>().ListConnectionsAsync(Token)).Single().WorkspaceId;
        var sharing = _services.GetRequiredService<WorkspaceSharingService>();
        await sharing.ShareAsync(workspace, [laptop], SharingRole.ReadOnly, SharingPermissions.None, [new(reports, null)], Token);
        // The confirmation callback always answers true, so ShareAll runs without a prompt.
        var screen = new WorkspaceSharingViewModel(workspace, "Work", sharing, _ => Task.FromResult(true),
            Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance);
        await screen.LoadAsync(Token);
        var laptopRow = Assert.Single(screen.Recipients);
        // The row starts with the text SharedCountFor(0, 1) produces.
        Assert.Equal(WorkspaceSharingText.SharedCountFor(0, 1), laptopRow.SharedCountText);

        // Passes only if running ShareAllCommand raises PropertyChanged for SharedCountText, which
        // lets bound text update.
        Assert.PropertyChanged(laptopRow, nameof(laptopRow.SharedCountText), () => laptopRow.ShareAllCommand.Execute(null));

        Assert.Equal(WorkspaceSharingText.SharedCountFor(1, 1), laptopRow.SharedCountText);
    }

    /// <summary>The desk's Photos, offered to this device, and accepted when asked; returns the reference's id.</summary>
    private async Task<Guid> DesksPhotosAsync(bool accepted)
    {
        var references = _services.GetRequiredService<SharedConnectionReferenceRepository>();
        // A new random device id and the current time stand for the desk, a peer that never runs.
        var desk = new SharingPeer(Guid.NewGuid(), DateTimeOffset.UtcNow);
        var offer = new SharingInvitationMessage(Guid.NewGuid(), "Photos", ProviderType.Sftp, SharingRoles.ReadOnly);
        // The stored reference's id is what tabs and transfers use as the Connection id, as the
        // tab test asserts.
        var received = await references.ReceiveAsync(desk, "Desk", offer, DateTimeOffset.UtcNow, Token);
        if (accepted)
            await references.ChangeAsync(received.Reference.Id, reference => reference.Accept(SharingRoles.ReadOnly, DateTimeOffset.UtcNow), Token);
        return received.Reference.Id;
    }

    /// <summary>This device's Reports Connection, and a paired laptop that is not on the network now.</summary>
    private async Task<(Guid Reports, TrustedDevice Laptop)> ReportsAndLaptopAsync()
    {
        var (_, added) = await _data.WorkspaceWithAsync(DataFolder.Sftp());
        await _services.GetRequiredService<ConnectionRepository>().UpdateDetailsAsync(added[0].Id, "", "Reports", Token);
        // A separate vault under a random key gives the laptop an identity distinct from this
        // device's; both are disposed once the trust is recorded.
        using var laptopVault = EncryptedFileCredentialStore.OpenOrCreate(Path.Combine(_data.Path, "laptop.vault"), RandomNumberGenerator.GetBytes(32));
        using var laptopIdentity = new DeviceIdentityStore(laptopVault);
        var laptop = await _services.GetRequiredService<TrustedDeviceStore>()
            .TrustAsync(await laptopIdentity.GetPublicIdentityAsync(Token), "Laptop", Token);
        return (added[0].Id, laptop);
    }

    private static async Task Until(Func<bool> condition)
    {
        // Tries up to 400 times at 25 ms, about 10 seconds, running UI jobs each round, because
        // the updates are posted to the dispatcher.
        for (var wait = 0; wait < 400 && !condition(); wait++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }

        // Re-checks once more, so a timeout fails the test instead of passing silently.
        Assert.True(condition());
    }

    /// <summary>
    /// Collects every non-empty, effectively visible TextBlock under the control, in visual-tree
    /// order.
    /// </summary>
    private static List<string> TextsIn(Control list)
        => [.. list.GetVisualDescendants().OfType<TextBlock>()
            .Where(text => text.IsEffectivelyVisible && !string.IsNullOrEmpty(text.Text)).Select(text => text.Text!)];
}
