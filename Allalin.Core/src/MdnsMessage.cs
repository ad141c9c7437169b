namespace Allalin.Core;

using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text;

/// <summary>One Multicast Datagram, as it arrived: its bytes plus where and on which interface.</summary>
/// <param name="Payload">The datagram's bytes.</param>
/// <param name="Source">Who sent it, and the port the reply must go back to.</param>
/// <param name="InterfaceIndex">The OS interface it arrived on.</param>
internal sealed record MdnsDatagram(
    ReadOnlyMemory<byte> Payload,
    IPEndPoint Source,
    int InterfaceIndex);

/// <summary>One Multicast Datagram this side can send or has just received, as bytes or as records (RFC 6762 §18).</summary>
internal sealed class MdnsMessage
{
    /// <summary>
    /// The largest packet this side will accept: a jumbo frame's payload.
    /// </summary>
    public const int MaxPacketBytes = 9000;

    /// <summary>
    /// The payload size a packet should stay within: one Ethernet MTU, over which the packet
    /// fragments (RFC 6762 §18.1).
    /// </summary>
    /// <remarks>Counted for plain IPv4, the least overhead an Ethernet packet can carry.</remarks>
    public const int PreferredPacketBytes = 1400;

    private const ushort ClassInternet = 1; //// Section 18.14
    private const ushort ClassAny = 255; //// Section 18.14: "*", valid only in a question
    private const ushort ClassMask = 0x7FFF; //// Section 18.14, Section 18.17: 0..14 class, 15 reserved
    private const ushort TopBit = 0x8000; //// Section 18.14, Section 18.15: QU for a question, cache-flush for a record
    private const ushort ResponseFlags = 0x8400; //// Section 18.2: QR=1 response, AA=1 authoritative
    private const ushort TruncatedFlag = 0x0200; //// Section 18.2: TC=1, more Known Answers follow in the next packet

    private const int HeaderBytes = 12; //// Section 18
    private const int MaxRecordsPerSection = 512; //// headroom over anything one screenful of a share list can carry, below ushort
    private const int MaxCompressionJumps = 64; //// a bound on the pointers followed for one name

    /// <summary>The message's ID field (Section 18.1).</summary>
    public ushort Id { get; init; }

    /// <summary>True for a response, false for a query.</summary>
    public bool IsResponse { get; init; }

    /// <summary>
    /// TC (Section 18.5): a question that did not fit, the rest following in another packet. When
    /// set on a question, its Known-Answer list is continued rather than complete.
    /// </summary>
    public bool IsTruncated { get; init; }

    /// <summary>The question section, in packet order (Section 5.1).</summary>
    public IReadOnlyList<MdnsQuestion> Questions { get; set; } = [];

    /// <summary>Answer section: what a question matched, and a question's Known Answers (Section 18.3).</summary>
    public IReadOnlyList<MdnsRecord> Answers { get; init; } = [];

    /// <summary>Authority section (Section 18.3).</summary>
    public IReadOnlyList<MdnsRecord> Authorities { get; set; } = [];

    /// <summary>
    /// Additional section: what the Answers point at, carried with them rather than asked for (Section 6).
    /// </summary>
    public IReadOnlyList<MdnsRecord> Additionals { get; init; } = [];

    /// <summary>Every record the packet carried, in the sections that can hold one (Section 18.3).</summary>
    public IEnumerable<MdnsRecord> AllRecords => Answers.Concat(Authorities).Concat(Additionals);

    /// <summary>Reads <paramref name="packet"/>, or reports that it is not a usable Multicast Datagram (Section 18).</summary>
    /// <remarks>
    /// This is the boundary for bytes a device on the LAN chose, so it takes a span and never
    /// throws. Everything a packet can get wrong reports as false:
    /// <list type="bullet">
    /// <item><description>The length is checked before any field is read, here and inside every nested read.</description></item>
    /// <item><description>The opcode and response code must be zero (Section 18.3), and the counts must hold inside the packet.</description></item>
    /// <item><description>A question or record that runs off the end of the packet fails the whole read rather than keeping what came before it.</description></item>
    /// <item><description>A question survives only with class IN or ANY, a record only with class IN (Section 18.14); others are skipped, not guessed at.</description></item>
    /// <item><description>A known type with data that does not have the length its type requires is discarded rather than misread.</description></item>
    /// </list>
    /// </remarks>
    public static bool TryParse(ReadOnlySpan<byte> packet, [NotNullWhen(true)] out MdnsMessage? message)
    {
        message = null;
        // Length is checked before any field: below 12 bytes there is no full header, and above
        // the jumbo limit the packet is refused outright.
        if (packet.Length < HeaderBytes || packet.Length > MaxPacketBytes)
            return false;

        var id = BinaryPrimitives.ReadUInt16BigEndian(packet);

        // The opcode and response code are zero in a Multicast DNS message (Section 18.3).
        var flags = BinaryPrimitives.ReadUInt16BigEndian(packet[2..]);
        // Opcode is bits 11 to 14 of the flags word and the response code bits 0 to 3; both must
        // be zero for an mDNS message.
        var opcode = (flags >> 11) & 0xF;
        var responseCode = flags & 0xF;
        if (opcode != 0 || responseCode != 0)
            return false;

        var questionCount = BinaryPrimitives.ReadUInt16BigEndian(packet[4..]);
        var answerCount = BinaryPrimitives.ReadUInt16BigEndian(packet[6..]);
        var authorityCount = BinaryPrimitives.ReadUInt16BigEndian(packet[8..]);
        var additionalCount = BinaryPrimitives.ReadUInt16BigEndian(packet[10..]);
        // Every section is capped before any list is sized from it, so a header claiming 65535
        // records cannot make this allocate room for them.
        if (questionCount > MaxRecordsPerSection || answerCount > MaxRecordsPerSection
            || authorityCount > MaxRecordsPerSection || additionalCount > MaxRecordsPerSection)
            return false;

        var offset = HeaderBytes;

        var questions = new List<MdnsQuestion>(questionCount);
        for (var i = 0; i < questionCount; i++)
        {
            // A name that fails to parse, or leaves fewer than 4 bytes for type and class, fails
            // the whole packet.
            if (!TryReadName(packet, ref offset, out var name) || offset + 4 > packet.Length)
                return false;

            var type = BinaryPrimitives.ReadUInt16BigEndian(packet[offset..]);
            var questionClass = BinaryPrimitives.ReadUInt16BigEndian(packet[(offset + 2)..]);
            offset += 4;

            {
                // The top bit, the unicast-response request, is masked off before the class is
                // compared, so 0x8001 still reads as IN.
                var v = questionClass & ClassMask;
                var needs = v == ClassInternet || v == ClassAny;
                if (needs)
                    questions.Add(new MdnsQuestion(name, (MdnsRecordType)type, (questionClass & TopBit) != 0));
            }

            // Answered or not, the question is consumed here: a packet that keeps reading as though
            // it did not would take the start of its own answer section for more of this one.
        }

        // The sections are read in header order from one shared offset, so each starts exactly
        // where the one before it ended.
        if (!TryReadRecords(packet, ref offset, answerCount, out var answers)
            || !TryReadRecords(packet, ref offset, authorityCount, out var authorities)
            || !TryReadRecords(packet, ref offset, additionalCount, out var additionals))
        {
            return false;
        }

        message = new MdnsMessage
        {
            Id = id,
            IsResponse = (flags & 0x8000) != 0,
            IsTruncated = (flags & TruncatedFlag) != 0,
            Questions = questions,
            Answers = answers,
            Authorities = authorities,
            Additionals = additionals,
        };
        return true;
    }

    /// <summary>Reads one record section, or reports that <paramref name="packet"/> has none left in it.</summary>
    private static bool TryReadRecords(
        ReadOnlySpan<byte> packet,
        scoped ref int offset,
        int count,
        out List<MdnsRecord> records)
    {
        records = new List<MdnsRecord>(count);
        for (var i = 0; i < count; i++)
        {
            // Ten fixed bytes follow the name: type 2, class 2, TTL 4 and data length 2.
            if (!TryReadName(packet, ref offset, out var name) || offset + 10 > packet.Length)
                return false;

            var type = (MdnsRecordType)BinaryPrimitives.ReadUInt16BigEndian(packet[offset..]);
            var rawClass = BinaryPrimitives.ReadUInt16BigEndian(packet[(offset + 2)..]);
            var timeToLive = BinaryPrimitives.ReadUInt32BigEndian(packet[(offset + 4)..]);
            var dataLength = BinaryPrimitives.ReadUInt16BigEndian(packet[(offset + 8)..]);
            offset += 10;

            var dataEnd = offset + dataLength;
            if (dataEnd > packet.Length)
                return false;

            // The cache-flush bit is masked off before comparing, so a class of 0x8001 is still
            // IN.
            var claimsIn = (rawClass & ClassMask) is ClassInternet;
            if (claimsIn && TryReadData(packet, offset, dataEnd, name, type, timeToLive,
                (rawClass & TopBit) is not 0, out var record))
            {
                records.Add(record);
            }

            // The offset moves to the end of the data even when the record was dropped, so an
            // unknown or malformed record is stepped over rather than failing the packet.
            offset = dataEnd;
        }

        return true;
    }

    /// <summary>Reads one record's data, given the bytes <c>RDLENGTH</c> says it has.</summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item><description>A record whose data is not the size its type says is dropped rather than guessed at.</description></item>
    /// <item><description>A name in the data may use compression, which reaches back anywhere before it in the packet, so it is read against the whole packet.</description></item>
    /// <item><description>A record of a type this does not know is dropped.</description></item>
    /// </list>
    /// </remarks>
    private static bool TryReadData(
        ReadOnlySpan<byte> packet,
        int offset,
        int dataEnd,
        MdnsName name,
        MdnsRecordType type,
        uint timeToLive,
        bool cacheFlush,
        [NotNullWhen(true)] out MdnsRecord? record)
    {
        record = null;
        var data = packet[offset..dataEnd];
        switch (type)
        {
            case MdnsRecordType.A:
                if (data.Length is not 4)
                    return false;
                record = MdnsRecord.HostAddress(name, new IPAddress(data), timeToLive, cacheFlush);
                return true;
            case MdnsRecordType.Aaaa:
                if (data.Length is not 16)
                    return false;
                record = MdnsRecord.HostAddress(name, new IPAddress(data), timeToLive, cacheFlush);
                return true;
            case MdnsRecordType.Ptr:
            {
                var pointerOffset = offset;
                // The target name has to end exactly at the data's end; trailing or missing bytes
                // drop the record.
                if (!TryReadName(packet, ref pointerOffset, out var target) || pointerOffset != dataEnd)
                    return false;
                record = MdnsRecord.Pointer(name, target, timeToLive).With(timeToLive, cacheFlush);
                return true;
            }
            case MdnsRecordType.Srv:
            {
                // SRV data is priority, weight and port, two bytes each, then a target name of at
                // least one byte, so 6 bytes or fewer cannot hold one.
                if (data.Length <= 6)
                    return false;
                var port = BinaryPrimitives.ReadUInt16BigEndian(data[4..]);
                var targetOffset = offset + 6;
                if (!TryReadName(packet, ref targetOffset, out var target) || targetOffset != dataEnd)
                    return false;
                record = MdnsRecord.Service(name, target, port, timeToLive, cacheFlush);
                return true;
            }
            case MdnsRecordType.Txt:
            {
                var entries = new List<string>();
                var index = 0;
                while (index < data.Length)
                {
                    var length = data[index];
                    // Each TXT string is a length byte plus that many bytes; a length running past
                    // the record's data drops the whole record.
                    if (index + 1 + length > data.Length)
                        return false;
                    // A zero-length string is skipped, so the single empty string of an otherwise
                    // empty TXT record yields no entries.
                    if (length > 0)
                        entries.Add(Encoding.UTF8.GetString(data.Slice(index + 1, length)));
                    index += 1 + length;
                }

                record = MdnsRecord.TextEntries(name, entries, timeToLive, cacheFlush);
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>Reads one possibly-compressed name, advancing <paramref name="offset"/> past it.</summary>
    /// <remarks>
    /// A name is either labels that run up to a zero, or a two-byte pointer carrying what is left
    /// over to the end of the name (Section 18.14). A pointer has to land before the position it
    /// was read from, and only a bounded number are followed so a crafted packet cannot loop forever.
    /// </remarks>
    private static bool TryReadName(ReadOnlySpan<byte> packet, scoped ref int offset, [NotNullWhen(true)] out MdnsName? name)
    {
        name = null;
        var labels = new List<string>();
        var position = offset;
        var wireSize = 1; //// the root
        var jumps = 0;
        var followedPointer = false;

        while (true)
        {
            if (position >= packet.Length)
                return false;

            var length = packet[position];
            if (length is 0)
            {
                // Once a pointer has been followed, the caller's offset already sits after that
                // pointer and must not move to where the pointed-at labels end.
                if (!followedPointer)
                    offset = position + 1;
                break;
            }

            if ((length & 0xC0) is 0xC0)
            {
                if (position + 1 >= packet.Length)
                    return false;
                // The low 6 bits of the first byte and all 8 of the second form a 14-bit offset:
                // 0xC0 0x0C points at byte 12.
                var target = ((length & 0x3F) << 8) | packet[position + 1];
                if (!followedPointer)
                    offset = position + 2;
                // Requiring the target to lie before the pointer means each jump moves strictly
                // backwards, so a loop can never form; the jump limit bounds the work as well.
                if (target >= position || ++jumps > MaxCompressionJumps)
                    return false;
                position = target;
                followedPointer = true;
                continue;
            }
            // The prefixes 01 and 10 are not defined for labels, so anything other than 00 or 11
            // fails the name.
            if ((length & 0xC0) is not 0 || position + 1 + length > packet.Length)
                return false;

            wireSize += length + 1;
            // A name's wire length, counting length bytes and the root, may not exceed 255 bytes.
            if (wireSize > 255)
                return false;

            labels.Add(Encoding.UTF8.GetString(packet.Slice(position + 1, length)));
            position += 1 + length;
        }

        try
        {
            // MdnsName may still reject the labels; that surfaces as false here, not as an
            // exception.
            name = new MdnsName(labels);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>Writes a message to its bytes, compressing a repeated name to an instance it already carries.</summary>
    public byte[] Encode()
    {
        var writer = new Writer();

        // The header carries every section's count up front (RFC 1035 Section 4.1.1).
        writer.WriteUInt16(Id);
        // A query goes out with every flag clear, and TC is never set when encoding, even when
        // IsTruncated is true.
        writer.WriteUInt16(IsResponse ? ResponseFlags : (ushort)0);
        // The counts are cast to ushort, so a list longer than 65535 would wrap in the header.
        writer.WriteUInt16((ushort)Questions.Count);
        writer.WriteUInt16((ushort)Answers.Count);
        writer.WriteUInt16((ushort)Authorities.Count);
        writer.WriteUInt16((ushort)Additionals.Count);

        foreach (var question in Questions)
        {
            writer.WriteName(question.Name, compress: true);
            writer.WriteUInt16((ushort)question.Type);
            writer.WriteUInt16(question.UnicastResponse ? (ushort)(ClassInternet | TopBit) : ClassInternet);
        }

        foreach (var record in AllRecords)
            writer.WriteRecord(record);

        return writer.ToArray();
    }

    /// <summary>
    /// Accumulates one message's bytes, remembering where every name went out in full so a later
    /// occurrence may point back at it (Section 18.14).
    /// </summary>
    private sealed class Writer
    {
        private readonly Dictionary<string, int> _suffixes = new(StringComparer.OrdinalIgnoreCase);
        private byte[] _buffer = new byte[512];
        private int _length;

        public void WriteUInt16(ushort value)
        {
            Ensure(2);
            BinaryPrimitives.WriteUInt16BigEndian(_buffer.AsSpan(_length), value);
            _length += 2;
        }

        public void WriteUInt32(uint value)
        {
            Ensure(4);
            BinaryPrimitives.WriteUInt32BigEndian(_buffer.AsSpan(_length), value);
            _length += 4;
        }

        public void WriteBytes(ReadOnlySpan<byte> bytes)
        {
            Ensure(bytes.Length);
            bytes.CopyTo(_buffer.AsSpan(_length));
            _length += bytes.Length;
        }

        /// <summary>
        /// Writes <paramref name="name"/>: labels that run up to a zero (Section 18.14), or a message
        /// compression pointer to a suffix already written.
        /// </summary>
        /// <remarks>
        /// <paramref name="compress"/> is off for an SRV record's target, which is written in full.
        /// </remarks>
        public void WriteName(MdnsName name, bool compress)
        {
            var labels = name.Labels;
            for (var i = 0; i < labels.Count; i++)
            {
                // The key joins the remaining labels with a NUL, so for a.b.local the suffixes
                // a.b.local, b.local and local each get their own entry, and the dictionary
                // compares them without regard to case.
                var key = string.Join('\0', labels.Skip(i));
                if (compress && _suffixes.TryGetValue(key, out var offset))
                {
                    WriteUInt16((ushort)(0xC000 | offset));
                    return;
                }

                //// A compression pointer holds a 14-bit offset, so a suffix beyond that could never
                //// be pointed at and is not remembered.
                if (_length < 0x3FFF)
                    _suffixes.TryAdd(key, _length);

                var label = Encoding.UTF8.GetBytes(labels[i]);
                Ensure(1 + label.Length);
                _buffer[_length++] = (byte)label.Length;
                WriteBytes(label);
            }

            // The zero root byte is written only when every label went out in full; a pointer ends
            // the name without one.
            Ensure(1);
            _buffer[_length++] = 0;
        }

        public void WriteRecord(MdnsRecord record)
        {
            WriteName(record.Name, compress: true);
            WriteUInt16((ushort)record.Type);
            WriteUInt16(record.CacheFlush ? (ushort)(ClassInternet | TopBit) : ClassInternet);
            WriteUInt32(record.TimeToLiveSeconds);

            var lengthAt = _length;
            // Writing the data may move the buffer, so only the offset is kept, and the length is
            // patched in through it afterwards.
            WriteUInt16(0); //// RDLENGTH, patched after the data is written

            var dataStart = _length;
            switch (record.Type)
            {
                case MdnsRecordType.A:
                case MdnsRecordType.Aaaa:
                    WriteBytes(record.Address.GetAddressBytes());
                    break;
                case MdnsRecordType.Ptr:
                    WriteName(record.Target, compress: true);
                    break;
                case MdnsRecordType.Srv:
                    WriteUInt16(0); //// priority
                    WriteUInt16(0); //// weight
                    WriteUInt16(record.Port);
                    // Only SRV targets are written uncompressed; the PTR target above may point
                    // back at an earlier name.
                    WriteName(record.Target, compress: false);
                    break;
                case MdnsRecordType.Txt:
                    //// At least one, empty, entry: an empty TXT record is not allowed.
                    if (record.Text.Count is 0)
                        WriteBytes(new byte[] { 0 });
                    foreach (var entry in record.Text)
                    {
                        var bytes = Encoding.UTF8.GetBytes(entry);
                        if (bytes.Length > 255)
                            throw new ArgumentException("A TXT entry must be at most 255 bytes.", nameof(record));
                        WriteBytes([(byte)bytes.Length]);
                        WriteBytes(bytes);
                    }

                    break;
                default:
                    throw new ArgumentException("This record type cannot be written.", nameof(record));
            }

            //// A record carries an explicit data length, patched in once the data is written.
            BinaryPrimitives.WriteUInt16BigEndian(
                _buffer.AsSpan(lengthAt),
                (ushort)(_length - dataStart));
        }

        public byte[] ToArray() => _buffer.AsSpan(0, _length).ToArray();

        private void Ensure(int extra)
        {
            if (_length + extra <= _buffer.Length)
                return;
            // Growth at least doubles the buffer, so many small writes copy it only a logarithmic
            // number of times.
            Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _length + extra));
        }
    }
}
