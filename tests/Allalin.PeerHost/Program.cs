using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Allalin.Core;
using Allalin.Data;
using Allalin.Security;
using Allalin.UI;
using Allalin.UI.ViewModels;

namespace Allalin.PeerHost;

/// <summary>
/// One Allalin's pairing, LAN discovery and sharing, from the container AppServices builds and started
/// as the program starts them, driven line by line on standard input by the tests that run two of
/// these side by side, each in its own network namespace. Each command answers one line:
/// "ok ..." or "error ...".
/// </summary>
public static class Program
{
    public static async Task<int> Main()
    {
        AppDataPaths.EnsureApplicationDataDirectoryExists();
        // Each side's log goes to its own data folder, where a failing test's reader finds it.
        await using var log = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(Path.Combine(AppDataPaths.EnsureLogsDirectoryExists(), "peer.log"))
            .CreateLogger();
        // The services as AppServices joins them; only the person confirming pairing codes is this host.
        await using var services = new ServiceCollection().AddAllalinServices(log)
            .AddSingleton<DevicePairingPrompts, ApprovingPairingPrompts>()
            .BuildServiceProvider();
        AppDatabase.Migrate(services);
        var host = new Peer(services);
        string? line;
        while ((line = await Console.In.ReadLineAsync()) is not null)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                continue;
            if (words[0] == "quit")
                break;
            try
            {
                Console.WriteLine("ok " + await host.RunAsync(words[0], words[1..]));
            }
            catch (Exception failure)
            {
                Console.WriteLine($"error {failure.GetType().Name}: {failure.Message}".ReplaceLineEndings(" "));
            }
        }

        return 0;
    }

    /// <summary>The person in front of this device, who confirms every pairing code shown.</summary>
    private sealed class ApprovingPairingPrompts : DevicePairingPrompts
    {
        public override Task<bool> ApproveAsync(DevicePairingRequest request, CancellationToken cancellationToken)
            => Task.FromResult(true);
    }

    /// <summary>The jobs, each as the program starts it.</summary>
    private sealed class Peer(IServiceProvider services)
    {
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);

        private T Get<T>() where T : notnull => services.GetRequiredService<T>();

        public async Task<string> RunAsync(string command, string[] arguments)
        {
            using var timeout = new CancellationTokenSource(Patience);
            var token = timeout.Token;
            switch (command)
            {
                case "start":
                {
                    // As Program.StartDevicePairing and Program.StartLanDiscovery do.
                    var pairing = Get<DevicePairing>();
                    pairing.StartListening();
                    var sharing = Get<DeviceSharingService>();
                    Get<ConnectionBrokerService>().Attach(sharing);
                    Get<SharedConnectionInbox>().Attach(sharing);
                    Get<ConnectionSharingService>().Attach(sharing);
                    sharing.Start();
                    var discovery = Get<LanDiscovery>();
                    var connectionSharing = Get<ConnectionSharingService>();
                    discovery.DeviceChanged += (_, change) =>
                    {
                        if (change.Kind != LanDeviceChangeKind.Lost)
                            _ = Task.Run(() => connectionSharing.DeliverPendingAsync());
                    };
                    await discovery.StartAsync(token);
                    var identity = await Get<DeviceIdentityStore>().GetPublicIdentityAsync(token);
                    return $"{identity.DeviceId} {discovery.State}";
                }
                case "nearby":
                {
                    // Searches until a device of the given name answers, as the Devices page's search does.
                    var discovery = Get<LanDiscovery>();
                    while (true)
                    {
                        var devices = await discovery.DiscoverAsync(TimeSpan.FromSeconds(3), token);
                        var found = devices.FirstOrDefault(device => device.Name == arguments[0] && device.IsCompatible);
                        if (found is not null)
                            return string.Join(' ', found.Addresses.Select(address => $"{address}:{found.Port}"));
                    }
                }
                case "pair":
                {
                    var device = Get<LanDiscovery>().Devices.First(device => device.Name == arguments[0]);
                    var result = await Get<DevicePairing>().PairAsync(
                        [.. device.Addresses.Select(address => new IPEndPoint(address, device.Port))], token);
                    return $"{result.Outcome} {result.Device?.Name}";
                }
                case "trusted":
                    return string.Join(",", (await Get<TrustedDeviceStore>().ListAsync(token)).Select(device => device.Name + (arguments.Length > 0 ? "/" + device.DeviceId : "")));
                case "add-connection":
                {
                    // An S3 Connection to the bucket named, on the storage of this namespace, saved as the
                    // Add connection wizard saves one: its keys in the vault.
                    var created = await Get<IConnectionCreation>().CreateAsync(NewConnectionDetails.Create(ProviderType.AmazonS3, "",
                        new Dictionary<string, string>
                        {
                            ["AccessKey"] = "allalin",
                            ["SecretKey"] = "allalin-secret",
                            ["Bucket"] = arguments[1],
                            ["ServiceUrl"] = "http://127.0.0.1:5000",
                        }, name: arguments[0]), token);
                    return created.Succeeded ? created.ConnectionId.ToString()! : throw new InvalidOperationException(created.Message);
                }
                case "share-workspace":
                {
                    // The Share workspace window's Add: a default role, every Connection following it.
                    var workspaces = Get<WorkspaceSharingService>();
                    var device = (await Get<TrustedDeviceStore>().ListAsync(token)).First(device => device.Name == arguments[0]);
                    var workspaceId = (await Get<ConnectionRepository>().FindFirstWorkspaceIdAsync(token))!.Value;
                    var state = await workspaces.LoadAsync(workspaceId, token);
                    var deliveries = await workspaces.ShareAsync(workspaceId, [device], Enum.Parse<SharingRole>(arguments[1]),
                        SharingPermissions.None,
                        [.. state.Connections.Select(connection => new WorkspaceConnectionAccess(connection.Id, SharingRole.SameAsWorkspace))],
                        token);
                    return deliveries.Single().Delivered ? "delivered" : "waiting";
                }
                case "share-new-connections":
                {
                    var workspaceId = (await Get<ConnectionRepository>().FindFirstWorkspaceIdAsync(token))!.Value;
                    return (await Get<WorkspaceSharingService>().SetSharesNewConnectionsAsync(workspaceId, true, token)).ToString();
                }
                case "put":
                {
                    // A file written into one of this device's own Connections, through the provider the broker is lent.
                    var source = new BrokeredConnectionProviderSource(Get<ConnectionRepository>(),
                        Get<SharedConnectionProviderFactory>(), Get<CredentialReadiness>());
                    await using var lease = await source.LeaseAsync(
                        await ConnectionIdAsync(arguments[0], token), token);
                    var text = string.Join(' ', arguments[2..]);
                    var stored = await lease.Provider.UploadAsync(new MemoryStream(Encoding.UTF8.GetBytes(text)), arguments[1],
                        cancellationToken: token);
                    return stored.IsSuccess ? stored.BytesTransferred.ToString() : throw new IOException(stored.ErrorMessage);
                }
                case "share":
                {
                    // A Custom role names its permissions after it, as "Custom Browse".
                    var device = (await Get<TrustedDeviceStore>().ListAsync(token)).First(device => device.Name == arguments[1]);
                    var deliveries = await Get<ConnectionSharingService>().ShareAsync(
                        await ConnectionIdAsync(arguments[0], token), [device], Enum.Parse<SharingRole>(arguments[2]),
                        arguments.Length > 3 ? Enum.Parse<SharingPermissions>(arguments[3]) : SharingPermissions.None, token);
                    return deliveries.Single().Delivered ? "delivered" : "waiting";
                }
                case "stop-sharing":
                {
                    var device = (await Get<TrustedDeviceStore>().ListAsync(token)).First(device => device.Name == arguments[1]);
                    await Get<ConnectionSharingService>().StopSharingAsync(await ConnectionIdAsync(arguments[0], token), device, token);
                    return "stopped";
                }
                case "shared-by-me":
                {
                    var byMe = await Get<SharedResourcesReader>().ReadSharedByMeAsync(token);
                    return string.Join(',', byMe.Resources.Select(resource =>
                        $"{resource.Name}:{string.Join('+', resource.Recipients.Select(recipient => $"{recipient.DeviceName}/{recipient.Status}"))}"));
                }
                case "invitations":
                    return string.Join(',', (await Get<SharedConnectionInbox>().ListInvitationsAsync(token))
                        .OrderBy(reference => reference.Name)
                        .Select(reference => $"{reference.Name}/{reference.Permissions}"
                            + (reference.WorkspaceName is null ? "" : $" in {reference.WorkspaceName}")));
                case "accept":
                {
                    var inbox = Get<SharedConnectionInbox>();
                    var invitation = (await inbox.ListInvitationsAsync(token)).First(reference => reference.Name == arguments[0]);
                    return (await inbox.AcceptAsync(invitation.Id, token)).ToString();
                }
                case "shared-with-me":
                {
                    var withMe = await Get<SharedResourcesReader>().ReadSharedWithMeAsync(token);
                    return string.Join(',', withMe.Connections.Select(reference => $"{reference.Name}/{reference.State}"))
                        + $" waiting={withMe.InvitationsWaiting}";
                }
                case "list":
                {
                    // As the Connection's tab lists a folder, saying why when it cannot.
                    var files = Get<FileListViewModel>();
                    await files.ShowAsync(await SharedAsync(arguments[0], token), arguments.Length > 1 ? arguments[1] : null);
                    return files.LoadFailureMessage is null
                        ? string.Join(',', files.Items.Select(item => item.Name))
                        : throw new IOException(files.LoadFailureMessage);
                }
                case "download":
                {
                    await using var shared = await Get<ConnectionProviderFactory>().ConnectAsync(await SharedAsync(arguments[0], token), token);
                    using var file = new MemoryStream();
                    var received = await shared.Provider.DownloadAsync(arguments[1], file, cancellationToken: token);
                    return received.IsSuccess ? Encoding.UTF8.GetString(file.ToArray()) : throw new IOException(received.ErrorMessage);
                }
                default:
                    throw new ArgumentException($"No command {command}.");
            }
        }

        private async Task<Guid> ConnectionIdAsync(string name, CancellationToken token)
            => (await Get<ConnectionRepository>().ListConnectionsAsync(token)).First(connection => connection.Name == name).Id;

        /// <summary>
        /// A Connection shared with this device, as its "Shared with me" entry opens it: the file list and
        /// the program's own provider factory reach the owner's device with it.
        /// </summary>
        private async Task<ActiveConnection> SharedAsync(string name, CancellationToken token)
        {
            // The last reference of that name, in whatever state: the owner's device decides what it may still do.
            var reference = (await Get<SharedConnectionReferenceRepository>().ListAsync(token))
                .Last(reference => reference.Name == name);
            return SharedWithMeProviderFactory.ActiveConnectionFor(reference);
        }
    }
}
