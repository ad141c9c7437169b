using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Allalin.Core;

/// <summary>
/// The fixed part of what one device announces about itself: a random <see cref="Id"/> that identifies the process
/// rather than the machine, a display name, the TXT data carrying them, and the names its records live under.
/// </summary>
internal sealed class LanServiceAdvertisement
{
    private const string FallbackName = "Allalin";
    private const string IdKey = "id";
    private const string NameKey = "name";
    private const string VersionKey = "pv";
    private const string MinimumVersionKey = "pvmin";
    private const int IdLength = 32;

    public static readonly MdnsName ServiceType = MdnsName.Parse(LanSharingProtocol.ServiceType + ".local");
    public static readonly MdnsName ServiceEnumeration = MdnsName.Parse("_services._dns-sd._udp.local");

    /// <summary>
    /// Keeps the device name well under the 255-octet limit of one TXT string.
    /// </summary>
    public const int MaxDeviceNameBytes = 200;

    private readonly LanDiscoveryOptions _options;
    private int _attempt = 1;

    public LanServiceAdvertisement(LanDiscoveryOptions options, string? id = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        // Sixteen random bytes give the 32 lowercase hex characters that TryReadText requires of a
        // peer id.
        Id = id ?? Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        DeviceName = CleanName(options.DeviceName, MaxDeviceNameBytes);
        // Twelve hex characters keep the host name short; it never changes across renames, only
        // the instance name does.
        HostName = MdnsName.Parse("allalin-" + Id[..12] + ".local");
        InstanceName = ServiceType.Prepend(InstanceLabel(DeviceName, _attempt));
    }

    public string Id { get; }

    public string DeviceName { get; }

    public MdnsName HostName { get; }

    public MdnsName InstanceName { get; private set; }

    /// <summary>
    /// Whole seconds, truncated, and never below 1; for example 120.9 seconds becomes 120.
    /// </summary>
    public uint TimeToLiveSeconds => (uint)Math.Max(1, (int)_options.RecordTimeToLive.TotalSeconds);

    /// <summary>
    /// Moves this advertisement to the next <see cref="InstanceLabel">label</see> after its current instance name
    /// was found to be in use.
    /// </summary>
    public void RenameAfterConflict()
    {
        // Attempt 2 is the first suffixed label, so a name "Desk" becomes "Desk (2)", then "Desk
        // (3)".
        _attempt++;
        InstanceName = ServiceType.Prepend(InstanceLabel(DeviceName, _attempt));
    }

    /// <summary>
    /// <see langword="true"/> when <paramref name="name"/> belongs to this advertisement rather than to another
    /// instance on the network, which is how a record received back over multicast is recognised as our own loopback.
    /// </summary>
    public bool IsOwnName(MdnsName name) => name.Equals(InstanceName) || name.Equals(HostName);

    public MdnsRecord EnumerationPointer(uint ttl) => MdnsRecord.Pointer(ServiceEnumeration, ServiceType, ttl);

    public MdnsRecord Pointer(uint ttl) => MdnsRecord.Pointer(ServiceType, InstanceName, ttl);

    public MdnsRecord Service(uint ttl) =>
        MdnsRecord.Service(InstanceName, HostName, (ushort)_options.Port, ttl, uniqueSet: true);

    public MdnsRecord Text(uint ttl) => MdnsRecord.TextEntries(InstanceName, TextEntries(), ttl, uniqueSet: true);

    /// <summary>
    /// With A, keeps only IPv4 addresses; with AAAA or any other type, keeps only non-IPv4 ones;
    /// Any keeps all.
    /// </summary>
    public IEnumerable<MdnsRecord> Addresses(LanInterface via, uint ttl, MdnsRecordType type = MdnsRecordType.Any) =>
        via.Addresses
            .Where(a => type == MdnsRecordType.Any ||
                        type == MdnsRecordType.A == (a.AddressFamily == AddressFamily.InterNetwork))
            .Select(a => MdnsRecord.HostAddress(HostName, WithoutScope(a), ttl, uniqueSet: true));

    /// <summary>
    /// Order is pointer, enumeration pointer, SRV, TXT, then one address record per interface
    /// address.
    /// </summary>
    public IReadOnlyList<MdnsRecord> AllRecords(LanInterface via, uint ttl) =>
        [Pointer(ttl), EnumerationPointer(ttl), Service(ttl), Text(ttl), .. Addresses(via, ttl)];

    /// <summary>
    /// Matches on the id inside the TXT data rather than the record name, so our own text is
    /// recognised even after a rename.
    /// </summary>
    public bool IsOwnText(MdnsRecord text) =>
        TryReadText(text.Text, out var details) && string.Equals(details.Id, Id, StringComparison.OrdinalIgnoreCase);

    public static bool TryReadText(
        IReadOnlyList<string> entries,
        [NotNullWhen(true)] out LanTextDetails? details)
    {
        details = null;
        string? id = null;
        string? name = null;
        int? version = null;
        int? minimum = null;

        foreach (var entry in entries)
        {
            var separator = entry.IndexOf('=');
            // Skips entries with no '=' or with an empty key.
            if (separator <= 0)
            {
                continue;
            }

            var key = entry[..separator];
            var value = entry[(separator + 1)..];

            if (key.Equals(IdKey, StringComparison.OrdinalIgnoreCase))
            {
                // The first occurrence of each key wins, so later duplicates are ignored.
                id ??= value;
            }
            else if (key.Equals(NameKey, StringComparison.OrdinalIgnoreCase))
            {
                name ??= value;
            }
            else if (key.Equals(VersionKey, StringComparison.OrdinalIgnoreCase))
            {
                version ??= ParseVersion(value);
            }
            else if (key.Equals(MinimumVersionKey, StringComparison.OrdinalIgnoreCase))
            {
                minimum ??= ParseVersion(value);
            }
        }

        // A record without a valid 32-hex id or a positive version is rejected outright; the name
        // and minimum are optional.
        if (id is null || id.Length != IdLength || !id.All(char.IsAsciiHexDigit) || version is not > 0)
        {
            return false;
        }

        details = new LanTextDetails(
            id.ToLowerInvariant(),
            name is null ? null : CleanName(name, MaxDeviceNameBytes),
            version.Value,
            minimum is > 0 ? minimum.Value : version.Value);
        return true;
    }

    public static string CleanName(string name, int maxBytes)
    {
        var builder = new StringBuilder(name.Length);
        // Starting true drops leading separators, and each run of separators collapses into one
        // space.
        var separatorOpen = true;

        foreach (var rune in name.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            var isSeparator = Rune.IsWhiteSpace(rune) || Rune.IsControl(rune)
                || category is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
                    or UnicodeCategory.Format;

            if (isSeparator)
            {
                if (!separatorOpen)
                {
                    builder.Append(' ');
                    separatorOpen = true;
                }

                continue;
            }

            builder.Append(rune.ToString());
            separatorOpen = false;
        }

        var cleaned = TruncateToBytes(builder.ToString().Trim(), maxBytes).TrimEnd();
        // A name that is empty after cleaning becomes the fallback, so DeviceName is never empty.
        return cleaned.Length == 0 ? FallbackName : cleaned;
    }

    /// <summary>
    /// The first attempt uses the plain name and later attempts add a numbered suffix; the result fits in one
    /// 63-octet DNS label. <see cref="DeviceName"/> is always the unsuffixed name, which is what the UI shows.
    /// </summary>
    public static string InstanceLabel(string deviceName, int attempt)
    {
        var suffix = attempt <= 1 ? string.Empty : string.Create(CultureInfo.InvariantCulture, $" ({attempt})");
        // The suffix bytes are reserved first; for " (2)", four bytes, the body gets at most 59.
        var body = TruncateToBytes(deviceName, 63 - Encoding.UTF8.GetByteCount(suffix)).TrimEnd();
        return (body.Length == 0 ? FallbackName : body) + suffix;
    }

    /// <summary>
    /// Every entry is at or under 255 octets, the mDNS limit on one token-string.
    /// </summary>
    private IReadOnlyList<string> TextEntries() =>
    [
        "txtvers=1",
        $"{VersionKey}={_options.ProtocolVersion.ToString(CultureInfo.InvariantCulture)}",
        $"{MinimumVersionKey}={_options.MinimumProtocolVersion.ToString(CultureInfo.InvariantCulture)}",
        $"{IdKey}={Id}",
        $"{NameKey}={TruncateToBytes(DeviceName, 255 - NameKey.Length - 1)}",
    ];

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators, so "-1" or " 2" yields null.
    /// </summary>
    private static int? ParseVersion(string value) =>
        int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;

    /// <summary>
    /// Cuts at a text-element boundary, so a combining sequence or emoji ZWJ sequence is never split and never left
    /// orphaned as a replacement character.
    /// </summary>
    private static string TruncateToBytes(string text, int maxBytes)
    {
        // The fast path keeps text already within the limit, untouched.
        if (Encoding.UTF8.GetByteCount(text) <= maxBytes)
        {
            return text;
        }

        var builder = new StringBuilder();
        var bytes = 0;
        var elements = StringInfo.GetTextElementEnumerator(text);
        while (elements.MoveNext())
        {
            var element = elements.GetTextElement();
            var elementBytes = Encoding.UTF8.GetByteCount(element);
            if (bytes + elementBytes > maxBytes)
            {
                // Stops at the first element that does not fit, so the result can be shorter than
                // maxBytes.
                break;
            }

            builder.Append(element);
            bytes += elementBytes;
        }

        return builder.ToString();
    }

    /// <summary>
    /// A scope ID only means something on this machine, so address records carry the address without it.
    /// </summary>
    private static IPAddress WithoutScope(IPAddress address) =>
        address.AddressFamily == AddressFamily.InterNetworkV6 && address.ScopeId != 0
            ? new IPAddress(address.GetAddressBytes())
            : address;
}
