using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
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

namespace Allalin.Tests.UI.F;

/// <summary>
/// The sidebar's Sharing section over the services AppServices builds: a Connection a paired device shares
/// with this one, and one this device shares with a paired device while it is away.
/// </summary>
[Collection(DataCollection.Name)]
public sealed class SidebarSharingTests : IDisposable
{
    private readonly string? _previousStore = Environment.GetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE");
    private readonly DataFolder _data = new();
    private readonly ServiceProvider _services;

    private static CancellationToken Token => TestContext.Current.CancellationToken;

    public SidebarSharingTests()
    {
        Environment.SetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE", "file");
        _services = AppServices.Build();
        AppDatabase.Migrate(_services);
    }

    public void Dispose()
    {
        _services.Dispose();
        _data.Dispose();
        Environment.SetEnvironmentVariable("ALLALIN_CREDENTIAL_STORE", _previousStore);
    }

    [AvaloniaFact]
    public async Task The_sidebar_shows_what_is_shared_with_this_device_and_what_it_shares_with_whose_and_what_access()
    {
        // Shared with me: the desk's Photos, accepted read-only.
        var references = _services.GetRequiredService<SharedConnectionReferenceRepository>();
        var desk = new SharingPeer(Guid.NewGuid(), DateTimeOffset.UtcNow);
        var offer = new SharingInvitationMessage(Guid.NewGuid(), "Photos", ProviderType.Sftp, SharingRoles.ReadOnly);
        var received = await references.ReceiveAsync(desk, "Desk", offer, DateTimeOffset.UtcNow, Token);
        await references.ChangeAsync(received.Reference.Id, reference => reference.Accept(SharingRoles.ReadOnly, DateTimeOffset.UtcNow), Token);

        // Shared by me: Reports, offered read-only to the paired laptop, which is not on the network now.
        var (_, added) = await _data.WorkspaceWithAsync(DataFolder.Sftp());
        await _services.GetRequiredService<ConnectionRepository>().UpdateDetailsAsync(added[0].Id, "", "Reports", Token);
        using var laptopVault = EncryptedFileCredentialStore.OpenOrCreate(Path.Combine(_data.Path, "laptop.vault"), RandomNumberGenerator.GetBytes(32));
        using var laptopIdentity = new DeviceIdentityStore(laptopVault);
        var laptop = await _services.GetRequiredService<TrustedDeviceStore>()
            .TrustAsync(await laptopIdentity.GetPublicIdentityAsync(Token), "Laptop", Token);
        await _services.GetRequiredService<ConnectionSharingService>()
            .ShareAsync(added[0].Id, [laptop], SharingRole.ReadOnly, SharingPermissions.None, Token);

        var sidebar = _services.GetRequiredService<SidebarViewModel>();
        var view = new Sidebar { DataContext = sidebar };
        var window = new Window { Content = view, Width = 320, Height = 900 };
        window.Show();
        await sidebar.LoadAsync(Token);
        var shared = sidebar.SharedResources!;
        await shared.LoadAsync(cancellationToken: Token);
        shared.IsSharedWithMeExpanded = shared.IsSharedByMeExpanded = true;
        Dispatcher.UIThread.RunJobs();

        var withMe = TextsIn(view.FindControl<ItemsControl>("SharedWithMeList")!);
        Assert.Equal(["Photos", "Desk", "Read only"], withMe);
        var dot = view.FindControl<ItemsControl>("SharedWithMeList")!.GetVisualDescendants().OfType<Avalonia.Controls.Shapes.Ellipse>().Single();
        Assert.Equal("Owner not reachable", ToolTip.GetTip(dot));
        var byMe = TextsIn(view.FindControl<ItemsControl>("SharedByMeList")!);
        Assert.Equal(["Reports", "SFTP", "Laptop", "Read only", "Invitation waiting for the device", "Not used yet", "Manage sharing"], byMe);
        window.Close();
    }

    private static List<string> TextsIn(Control list)
        => [.. list.GetVisualDescendants().OfType<TextBlock>()
            .Where(text => text.IsEffectivelyVisible && !string.IsNullOrEmpty(text.Text)).Select(text => text.Text!)];
}
