using Xunit;

namespace Allalin.Tests.UI.Sharing;

/// <summary>
/// Two Allalin instances, each in its own network namespace with a private address (10.47.27.x)
/// and its own data folder, finding each other over mDNS, pairing, and sharing a Connection.
/// </summary>
[Collection(TwoInstancesCollection.Name)]
public sealed class SharingBetweenInstancesTests : IAsyncLifetime
{
    private readonly string _folder = Directory.CreateTempSubdirectory("allalin-two-").FullName;
    private Instance _desk = null!;
    private Instance _laptop = null!;
    // Names of their own, so that no other run's instances or files are ever mistaken for these.
    private readonly string _run = Guid.NewGuid().ToString("N")[..8];

    public async ValueTask InitializeAsync()
    {
        _desk = await Instance.StartAsync("allalin-a", "Desk-" + _run, Path.Combine(_folder, "desk"));
        _laptop = await Instance.StartAsync("allalin-b", "Laptop-" + _run, Path.Combine(_folder, "laptop"));
    }

    public async ValueTask DisposeAsync()
    {
        await _desk.DisposeAsync();
        await _laptop.DisposeAsync();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task Two_instances_find_each_other_at_their_private_addresses()
    {
        // Each is found at the private address of its own namespace, the only one its network has.
        Assert.StartsWith("10.47.27.2:", await _desk.AskAsync($"nearby {_laptop.Name}"));
        Assert.StartsWith("10.47.27.1:", await _laptop.AskAsync($"nearby {_desk.Name}"));
    }

    [Fact]
    public async Task A_shared_connection_is_offered_accepted_used_through_its_owner_and_revoked()
    {
        await PairAsync();
        await _desk.AskAsync("add-connection Reports allalin-shared");
        await _desk.AskAsync($"put Reports {_run}/report.txt quarterly figures");

        Assert.Equal("delivered", await _desk.AskAsync($"share Reports {_laptop.Name} ReadOnly"));
        Assert.Equal("Reports/Browse, Download", await _laptop.AskAsync("invitations"));
        Assert.Equal("Accepted", await _laptop.AskAsync("accept Reports"));
        Assert.Equal("Reports/Active waiting=0", await _laptop.AskAsync("shared-with-me"));
        Assert.Equal($"Reports:{_laptop.Name}/Accepted", await _desk.AskAsync("shared-by-me"));

        // The laptop browses and downloads through the desk, which holds the Connection's keys, with the
        // provider its own factory opens for the Connection's "Shared with me" entry.
        Assert.Contains(_run, (await _laptop.AskAsync("list Reports")).Split(','));
        Assert.Equal("report.txt", await _laptop.AskAsync($"list Reports {_run}"));
        Assert.Equal("quarterly figures", await _laptop.AskAsync($"download Reports {_run}/report.txt"));

        // Left only browsing, the laptop still lists the files; the desk refuses the download.
        Assert.Equal("delivered", await _desk.AskAsync($"share Reports {_laptop.Name} Custom Browse"));
        Assert.Equal("report.txt", await _laptop.AskAsync($"list Reports {_run}"));
        var refused = await _laptop.RefusedAsync($"download Reports {_run}/report.txt");
        Assert.Contains("refused", refused);

        await _desk.AskAsync($"stop-sharing Reports {_laptop.Name}");
        Assert.Equal(" waiting=0", await _laptop.AskAsync("shared-with-me"));
        Assert.Equal("", await _desk.AskAsync("shared-by-me"));
        // The desk refuses what the laptop still asks of it, and the listing says so as the download did.
        Assert.Equal(refused, await _laptop.RefusedAsync("list Reports"));
        // What the laptop listed was not cached, since the cache keys on the laptop's own Connections.
        Assert.DoesNotContain("could not cache", File.ReadAllText(Path.Combine(_laptop.DataFolder, "logs", "peer.log")));
    }

    [Fact]
    public async Task An_invitation_waits_while_the_device_is_away_and_arrives_when_it_is_found()
    {
        await PairAsync();
        await _desk.AskAsync("add-connection Reports allalin-shared");
        var (laptopName, laptopFolder) = (_laptop.Name, _laptop.DataFolder);
        await _laptop.DisposeAsync();

        Assert.Equal("waiting", await _desk.AskAsync($"share Reports {_laptop.Name} ReadOnly"));
        Assert.Equal($"Reports:{_laptop.Name}/Waiting", await _desk.AskAsync("shared-by-me"));

        // The laptop comes back; the desk finds it on the network and hands the invitation over.
        _laptop = await Instance.StartAsync("allalin-b", laptopName, laptopFolder);
        await _desk.AskAsync($"nearby {_laptop.Name}");
        for (var attempt = 0; attempt < 50 && await _desk.AskAsync("shared-by-me") != $"Reports:{_laptop.Name}/Delivered"; attempt++)
            await Task.Delay(200);
        Assert.Equal($"Reports:{_laptop.Name}/Delivered", await _desk.AskAsync("shared-by-me"));
        Assert.Equal("Reports/Browse, Download", await _laptop.AskAsync("invitations"));
    }

    [Fact]
    public async Task A_shared_workspace_offers_its_connections_and_the_ones_added_later()
    {
        await PairAsync();
        await _desk.AskAsync("add-connection Reports allalin-shared");

        Assert.Equal("delivered", await _desk.AskAsync($"share-workspace {_laptop.Name} ReadWrite"));
        Assert.Equal("Reports/Browse, Download, Upload, CreateFolder, Rename, Move, Delete in My Workspace",
            await _laptop.AskAsync("invitations"));

        // A Connection saved in the Workspace later is offered without anyone sharing it.
        Assert.Equal("True", await _desk.AskAsync("share-new-connections"));
        await _desk.AskAsync("add-connection Photos allalin-shared");
        for (var attempt = 0; attempt < 50 && !(await _laptop.AskAsync("invitations")).Contains("Photos"); attempt++)
            await Task.Delay(200);
        Assert.StartsWith("Photos/Browse, Download, Upload", await _laptop.AskAsync("invitations"));
    }

    private async Task PairAsync()
    {
        // Each has found the other on the network, as after a search on the Devices page.
        await _desk.AskAsync($"nearby {_laptop.Name}");
        await _laptop.AskAsync($"nearby {_desk.Name}");
        Assert.Equal($"Trusted {_desk.Name}", await _laptop.AskAsync($"pair {_desk.Name}"));
        Assert.Equal($"{_laptop.Name}/{_laptop.DeviceId}", await _desk.AskAsync("trusted ids"));
    }
}
