using System.Net;
using Allalin.Core;
using Xunit;

namespace Allalin.Tests.Core;

public class MdnsMessageTests
{
    private static readonly MdnsName Instance = LanServiceAdvertisement.ServiceType.Prepend("Desk (2)");
    private static readonly MdnsName Host = MdnsName.Parse("allalin-0123456789ab.local");

    [Fact]
    public void A_response_survives_encoding_and_reading_back()
    {
        var sent = new MdnsMessage
        {
            IsResponse = true,
            Answers = [MdnsRecord.Pointer(LanServiceAdvertisement.ServiceType, Instance, 120)],
            Additionals =
            [
                MdnsRecord.Service(Instance, Host, 47827, 120, uniqueSet: true),
                MdnsRecord.TextEntries(Instance, ["txtvers=1", "name=Desk"], 120, uniqueSet: true),
                MdnsRecord.HostAddress(Host, IPAddress.Parse("192.168.1.20"), 120, uniqueSet: true),
                MdnsRecord.HostAddress(Host, IPAddress.Parse("fe80::1"), 120, uniqueSet: true),
            ],
        };

        var packet = sent.Encode();

        Assert.True(MdnsMessage.TryParse(packet, out var read));
        Assert.True(read.IsResponse);
        Assert.Equal(sent.AllRecords.Count(), read.AllRecords.Count());
        Assert.All(sent.AllRecords.Zip(read.AllRecords), pair =>
        {
            Assert.True(pair.First.HasSameDataAs(pair.Second));
            Assert.Equal(pair.First.TimeToLiveSeconds, pair.Second.TimeToLiveSeconds);
            Assert.Equal(pair.First.CacheFlush, pair.Second.CacheFlush);
        });
        // The repeated names go out as pointers to their first occurrence.
        Assert.True(packet.Length < 200, $"{packet.Length} bytes");
    }

    [Fact]
    public void A_question_keeps_its_unicast_bit()
    {
        var packet = new MdnsMessage { Questions = [new MdnsQuestion(Instance, MdnsRecordType.Srv, UnicastResponse: true)] }.Encode();

        Assert.True(MdnsMessage.TryParse(packet, out var read));
        Assert.Equal(new MdnsQuestion(Instance, MdnsRecordType.Srv, true), Assert.Single(read.Questions));
    }

    [Theory]
    [InlineData(new byte[] { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0xC0, 0x0C, 0, 1, 0, 1 })] // a name pointing at itself
    [InlineData(new byte[] { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 5, (byte)'l', (byte)'o' })] // a label running off the end
    [InlineData(new byte[] { 0, 0, 0x78, 0, 0, 0, 0, 0, 0, 0, 0, 0 })] // an opcode other than zero
    public void Packets_a_neighbour_made_up_are_refused(byte[] packet)
    {
        Assert.False(MdnsMessage.TryParse(packet, out _));
    }
}

public class LanDeviceTableTests
{
    private static readonly LanInterface Via = new("eth0", 2, 2, [IPAddress.Parse("192.168.1.10")]);
    private static readonly DateTimeOffset Now = new(2025, 1, 1, 12, 0, 0, TimeSpan.Zero);

    private static IReadOnlyList<MdnsRecord> Announcement(string id, string name, string address, uint ttl = 120)
    {
        var advertisement = new LanServiceAdvertisement(new LanDiscoveryOptions { DeviceName = name }, id);
        var via = new LanInterface("eth0", 2, 2, [IPAddress.Parse(address)]);
        return advertisement.AllRecords(via, ttl);
    }

    [Fact]
    public void A_peer_appears_when_resolved_and_is_lost_on_its_goodbye()
    {
        var table = new LanDeviceTable(new string('a', 32), false, 16, TimeSpan.FromSeconds(10));
        var peer = new string('b', 32);

        var appeared = table.Apply(Announcement(peer, "Laptop", "192.168.1.20"), Via, Now);
        var change = Assert.Single(appeared.Changes);
        Assert.Equal(LanDeviceChangeKind.Appeared, change.Kind);
        Assert.Equal("Laptop", change.Device.Name);
        Assert.Equal(LanSharingProtocol.DefaultPort, change.Device.Port);
        Assert.Equal(IPAddress.Parse("192.168.1.20"), Assert.Single(change.Device.Addresses));

        var lost = table.Apply(Announcement(peer, "Laptop", "192.168.1.20", ttl: 0), Via, Now.AddSeconds(5));
        Assert.Equal(LanDeviceChangeKind.Lost, Assert.Single(lost.Changes).Kind);
        Assert.Empty(table.Devices);
    }

    [Theory]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", "192.168.1.20")] // our own advertisement, heard back
    [InlineData("bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb", "203.0.113.7")] // a peer on a public network
    public void Own_and_public_advertisements_never_become_devices(string id, string address)
    {
        var table = new LanDeviceTable(new string('a', 32), false, 16, TimeSpan.FromSeconds(10));

        var update = table.Apply(Announcement(id, "Somebody", address), Via, Now);

        Assert.Empty(update.Changes);
        Assert.Empty(table.Devices);
    }

    [Fact]
    public void An_expiring_peer_is_asked_again_and_then_forgotten()
    {
        var table = new LanDeviceTable(new string('a', 32), false, 16, TimeSpan.FromSeconds(10));
        table.Apply(Announcement(new string('b', 32), "Laptop", "192.168.1.20"), Via, Now);

        var refresh = table.Maintain(Now.AddSeconds(97));
        Assert.Contains(refresh.Questions, question => question.Type == MdnsRecordType.Ptr);

        var expired = table.Maintain(Now.AddSeconds(121));
        Assert.Equal(LanDeviceChangeKind.Lost, Assert.Single(expired.Changes).Kind);
    }
}
