using System.Net;
using System.Net.Sockets;

namespace Allalin.Core;

/// <summary>
/// One resource record of a Multicast DNS message: a host address (A/AAAA), a pointer (PTR), a service
/// location (SRV) or text entries (TXT), with its lifetime and cache-flush bit (RFC 6762 §10.2).
/// </summary>
internal sealed class MdnsRecord
{
    private readonly MdnsName? _target;

    private MdnsRecord(MdnsName name, MdnsRecordType type, uint timeToLiveSeconds, bool cacheFlush,
        IPAddress? address = null, MdnsName? target = null, ushort port = 0, IReadOnlyList<string>? text = null)
    {
        ArgumentNullException.ThrowIfNull(name);
        Name = name;
        Type = type;
        TimeToLiveSeconds = timeToLiveSeconds;
        CacheFlush = cacheFlush;
        Address = address;
        _target = target;
        Port = port;
        Text = text ?? [];
    }

    public MdnsName Name { get; }

    public MdnsRecordType Type { get; }

    /// <summary>How long the record may be cached; zero is a goodbye (§10.1).</summary>
    public uint TimeToLiveSeconds { get; }

    /// <summary>The record replaces every cached record of its name and type (§10.2): set for a unique record set.</summary>
    public bool CacheFlush { get; }

    /// <summary>The address of an A or AAAA record; <see langword="null"/> for any other type.</summary>
    public IPAddress? Address { get; }

    /// <summary>The name a PTR record points at, or the host an SRV record names.</summary>
    public MdnsName Target => _target ?? throw new InvalidOperationException($"A {Type} record has no target.");

    /// <summary>The port of an SRV record; zero for any other type.</summary>
    public ushort Port { get; }

    /// <summary>The entries of a TXT record; empty for any other type.</summary>
    public IReadOnlyList<string> Text { get; }

    /// <summary>An A record for an IPv4 address, an AAAA record for an IPv6 one.</summary>
    public static MdnsRecord HostAddress(MdnsName name, IPAddress address, uint timeToLiveSeconds, bool uniqueSet = false)
    {
        ArgumentNullException.ThrowIfNull(address);
        var type = address.AddressFamily switch
        {
            AddressFamily.InterNetwork => MdnsRecordType.A,
            AddressFamily.InterNetworkV6 => MdnsRecordType.Aaaa,
            _ => throw new ArgumentException("Only IPv4 and IPv6 addresses have address records.", nameof(address)),
        };
        return new MdnsRecord(name, type, timeToLiveSeconds, uniqueSet, address: address);
    }

    /// <summary>A PTR record: shared, so it never carries the cache-flush bit (§10.2).</summary>
    public static MdnsRecord Pointer(MdnsName name, MdnsName target, uint timeToLiveSeconds)
    {
        ArgumentNullException.ThrowIfNull(target);
        return new MdnsRecord(name, MdnsRecordType.Ptr, timeToLiveSeconds, false, target: target);
    }

    public static MdnsRecord Service(MdnsName name, MdnsName target, ushort port, uint timeToLiveSeconds, bool uniqueSet = false)
    {
        ArgumentNullException.ThrowIfNull(target);
        return new MdnsRecord(name, MdnsRecordType.Srv, timeToLiveSeconds, uniqueSet, target: target, port: port);
    }

    public static MdnsRecord TextEntries(MdnsName name, IReadOnlyList<string> entries, uint timeToLiveSeconds, bool uniqueSet = false)
    {
        ArgumentNullException.ThrowIfNull(entries);
        return new MdnsRecord(name, MdnsRecordType.Txt, timeToLiveSeconds, uniqueSet, text: [.. entries]);
    }

    /// <summary>The same record with another lifetime and, when given, another cache-flush bit.</summary>
    public MdnsRecord With(uint timeToLiveSeconds, bool? flush = null) =>
        new(Name, Type, timeToLiveSeconds, flush ?? CacheFlush, Address, _target, Port, Text);

    /// <summary>
    /// Whether <paramref name="other"/> is the same name, type and data, whatever its lifetime and
    /// cache-flush bit: the test of a Known Answer (§7.1) and of a duplicate.
    /// </summary>
    public bool HasSameDataAs(MdnsRecord other)
    {
        ArgumentNullException.ThrowIfNull(other);
        if (Type != other.Type || !Name.Equals(other.Name))
            return false;
        return Type switch
        {
            MdnsRecordType.A or MdnsRecordType.Aaaa =>
                Address!.GetAddressBytes().AsSpan().SequenceEqual(other.Address!.GetAddressBytes()),
            MdnsRecordType.Ptr => Target.Equals(other.Target),
            MdnsRecordType.Srv => Port == other.Port && Target.Equals(other.Target),
            MdnsRecordType.Txt => Text.SequenceEqual(other.Text, StringComparer.Ordinal),
            _ => false,
        };
    }

    public override string ToString() => Type switch
    {
        MdnsRecordType.A or MdnsRecordType.Aaaa => $"{Name} {Type} {Address} ttl={TimeToLiveSeconds}",
        MdnsRecordType.Ptr => $"{Name} PTR {Target} ttl={TimeToLiveSeconds}",
        MdnsRecordType.Srv => $"{Name} SRV {Target}:{Port} ttl={TimeToLiveSeconds}",
        _ => $"{Name} {Type} [{Text.Count}] ttl={TimeToLiveSeconds}",
    };
}
