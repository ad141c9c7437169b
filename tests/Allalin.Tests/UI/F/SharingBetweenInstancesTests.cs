using Xunit;

namespace Allalin.Tests.UI.F;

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

    public async ValueTask InitializeAsync()
    {
        _desk = await Instance.StartAsync("allalin-a", "Desk", Path.Combine(_folder, "desk"));
        _laptop = await Instance.StartAsync("allalin-b", "Laptop", Path.Combine(_folder, "laptop"));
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
        // Each advertises the port it pairs on, at the address of its own namespace.
        Assert.Contains("10.47.27.2:47827", await _desk.AskAsync("nearby Laptop"));
        Assert.Contains("10.47.27.1:47827", await _laptop.AskAsync("nearby Desk"));
    }

    [Fact]
    public async Task A_shared_connection_is_paired_for_offered_accepted_and_revoked()
    {
        await PairAsync();
        await _desk.AskAsync("add-connection Reports allalin-shared");

        Assert.Equal("delivered", await _desk.AskAsync("share Reports Laptop ReadOnly"));
        Assert.Equal("Reports/Browse, Download", await _laptop.AskAsync("invitations"));
        Assert.Equal("Accepted", await _laptop.AskAsync("accept Reports"));
        Assert.Equal("Reports/Active waiting=0", await _laptop.AskAsync("shared-with-me"));
        Assert.Equal("Reports:Laptop/Accepted", await _desk.AskAsync("shared-by-me"));

        await _desk.AskAsync("stop-sharing Reports Laptop");
        Assert.Equal(" waiting=0", await _laptop.AskAsync("shared-with-me"));
        Assert.Equal("", await _desk.AskAsync("shared-by-me"));
    }

    [Fact]
    public async Task An_invitation_waits_while_the_device_is_away_and_arrives_when_it_is_found()
    {
        await PairAsync();
        await _desk.AskAsync("add-connection Reports allalin-shared");
        var laptopFolder = _laptop.DataFolder;
        await _laptop.DisposeAsync();

        Assert.Equal("waiting", await _desk.AskAsync("share Reports Laptop ReadOnly"));
        Assert.Equal("Reports:Laptop/Waiting", await _desk.AskAsync("shared-by-me"));

        // The laptop comes back; the desk finds it on the network and hands the invitation over.
        _laptop = await Instance.StartAsync("allalin-b", "Laptop", laptopFolder);
        await _desk.AskAsync("nearby Laptop");
        for (var attempt = 0; attempt < 50 && await _laptop.AskAsync("invitations") == ""; attempt++)
            await Task.Delay(200);
        Assert.Equal("Reports/Browse, Download", await _laptop.AskAsync("invitations"));
        Assert.Equal("Reports:Laptop/Delivered", await _desk.AskAsync("shared-by-me"));
    }

    private async Task PairAsync()
    {
        await _laptop.AskAsync("nearby Desk");
        Assert.Equal("Trusted Desk", await _laptop.AskAsync("pair Desk"));
        Assert.Equal("Laptop", await _desk.AskAsync("trusted"));
    }
}
