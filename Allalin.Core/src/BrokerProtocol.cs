/*
 * Defines the storage broker's operation names and size caps, and the pair of codecs that frame
 * its messages. BrokerWriter appends fields to a growable buffer in big-endian order, and starts
 * the message with a status byte unless null is passed. BrokerReader consumes the same fields from
 * a span, front to back. It throws InvalidDataException when a field is cut short, malformed or
 * out of range. Both ends must agree on each operation's field sequence, and a read is closed with
 * EnsureEnd or ReadRest.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text;

namespace Allalin.Core;

/// Named storage operations offered through the Mac's trusted broker.
/// 
/// The wire format is a compact, length-prefixed binary layout. Text operations, navigation,
/// and transfer chunks share the same channel.
public static class ConnectionBrokerProtocol
{
    public const string ListConnections = "storage.connections";
    public const string Browse = "storage.browse";
    public const string BrowseNext = "storage.browse.next";
    public const string Details = "storage.details";
    public const string Download = "storage.download";
    public const string DownloadRead = "storage.download.read";
    public const string Upload = "storage.upload";
    public const string UploadWrite = "storage.upload.write";
    public const string UploadComplete = "storage.upload.complete";
    public const string CreateFolder = "storage.create-folder";
    public const string Rename = "storage.rename";
    public const string Move = "storage.move";
    public const string Copy = "storage.copy";
    public const string Delete = "storage.delete";
    public const string Close = "storage.close";

    /// Largest transfer chunk, so broker memory stays bounded.
    public const int MaximumChunkBytes = 512 * 1024;

    /// Leaves room for a full page of items beside its cursor.
    public const int MaximumReplyBytes = 768 * 1024;

    /// <summary>
    /// Lists all fifteen operation constants above, in declaration order.
    /// </summary>
    public static IReadOnlyList<string> OperationNames { get; } =
    [
        ListConnections, Browse, BrowseNext, Details,
        Download, DownloadRead, Upload, UploadWrite, UploadComplete,
        CreateFolder, Rename, Move, Copy, Delete, Close
    ];

    /// <summary>
    /// A whole reply of one byte, the same first byte a default BrokerWriter would emit.
    /// </summary>
    internal static byte[] StatusOnly(ConnectionBrokerStatus status) =>
    [
        (byte)status
    ];
}

/// Writes the compact binary layout, checking every variable-length field against its limit.
internal sealed class BrokerWriter
{
    private readonly ArrayBufferWriter<byte> _buffer = new();

    /// A writer that begins with a status byte, used for every reply.
    public BrokerWriter(ConnectionBrokerStatus? status = ConnectionBrokerStatus.Ok)
    {
        // Null starts the buffer empty, for messages with no status byte; the default puts Ok
        // first.
        if (status is { } value)
        {
            WriteByte((byte)value);
        }
    }

    public int Length => _buffer.WrittenCount;

    public void WriteByte(byte value) =>
        _buffer.Write([value]);

    public void WriteBool(bool value) =>
        WriteByte(value ? (byte)1 : (byte)0);

    public void WriteInt32(int value)
    {
        // GetSpan(4) guarantees at least four free bytes and Advance commits them, so 258 is
        // stored as 00 00 01 02; skipping Advance would let the next write overwrite them.
        BinaryPrimitives.WriteInt32BigEndian(_buffer.GetSpan(4), value);
        _buffer.Advance(4);
    }

    public void WriteInt64(long value)
    {
        BinaryPrimitives.WriteInt64BigEndian(_buffer.GetSpan(8), value);
        _buffer.Advance(8);
    }

    public void WriteGuid(Guid value)
    {
        // Big-endian byte order matches ReadGuid, which also passes bigEndian: true; the success
        // flag can be discarded because GetSpan(16) supplies at least sixteen bytes.
        value.TryWriteBytes(_buffer.GetSpan(16), bigEndian: true, out _);
        _buffer.Advance(16);
    }

    public void WriteString(string value)
    {
        var bytes = Utf8.GetBytes(value);
        // The cap counts encoded bytes, not characters, because the prefix is an unsigned 16-bit
        // count: 30,000 three-byte characters encode to 90,000 bytes and are refused.
        if (bytes.Length > ushort.MaxValue)
        {
            throw new InvalidDataException("A text field is too long to send.");
        }

        BinaryPrimitives.WriteUInt16BigEndian(_buffer.GetSpan(2), (ushort)bytes.Length);
        _buffer.Advance(2);
        _buffer.Write(bytes);
    }

    public void WriteOptionalString(string? value)
    {
        // An optional field is a presence byte, 0 or 1, followed by the value only when it is 1,
        // so null costs one byte.
        WriteBool(value is not null);
        if (value is not null)
        {
            WriteString(value);
        }
    }

    public void WriteOptionalInt64(long? value)
    {
        WriteBool(value is not null);
        if (value is { } number)
        {
            WriteInt64(number);
        }
    }

    /// <summary>
    /// Only UTC ticks travel, so the original offset is lost and the reader returns offset zero.
    /// </summary>
    public void WriteOptionalTime(DateTimeOffset? value) =>
        WriteOptionalInt64(value?.UtcTicks);

    /// Writes bytes with no length prefix. Used only where the peer knows the length some other way.
    public void WriteRaw(ReadOnlySpan<byte> bytes) =>
        _buffer.Write(bytes);

    /// <summary>
    /// Field order must match ReadItem exactly: path, name, kind byte, size, modified time, content
    /// tag.
    /// </summary>
    public void WriteItem(StorageItem item)
    {
        WriteString(item.Path);
        WriteString(item.Name);
        WriteByte((byte)item.Kind);
        WriteOptionalInt64(item.SizeInBytes);
        WriteOptionalTime(item.LastModifiedAt);
        WriteOptionalString(item.ContentTag);
    }

    public byte[] ToArray() => _buffer.WrittenSpan.ToArray();

    /// <summary>
    /// No byte-order mark; throwing on invalid data also makes encoding a lone surrogate fail
    /// instead of substituting a replacement character.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);
}

/// Reads the compact binary layout with bounds checks on every field.
internal ref struct BrokerReader
{
    /// <summary>
    /// The unread tail; every read slices from its front, so the reader only moves forward.
    /// </summary>
    private ReadOnlySpan<byte> _rest;

    public BrokerReader(ReadOnlySpan<byte> bytes) => _rest = bytes;

    public readonly int Remaining => _rest.Length;

    public byte ReadByte() => Take(1)[0];

    /// <summary>
    /// Only 0 and 1 are accepted, so each bool has a single byte form.
    /// </summary>
    public bool ReadBool() => ReadByte() switch
    {
        0 => false,
        1 => true,
        _ => throw new InvalidDataException("A yes/no field held something else.")
    };

    public int ReadInt32() => BinaryPrimitives.ReadInt32BigEndian(Take(4));

    public long ReadInt64() => BinaryPrimitives.ReadInt64BigEndian(Take(8));

    public Guid ReadGuid() => new(Take(16), bigEndian: true);

    public string ReadString()
    {
        var length = BinaryPrimitives.ReadUInt16BigEndian(Take(2));
        try
        {
            // Take checks the length before decoding; malformed bytes raise
            // DecoderFallbackException, an ArgumentException subclass, which is caught below.
            return Utf8.GetString(Take(length));
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException("A text field is not well-formed UTF-8.", exception);
        }
    }

    public string? ReadOptionalString() =>
        ReadBool() ? ReadString() : null;

    public long? ReadOptionalInt64() =>
        ReadBool() ? ReadInt64() : null;

    public DateTimeOffset? ReadOptionalTime()
    {
        if (ReadOptionalInt64() is not { } ticks)
        {
            return null;
        }

        // Rejects tick counts DateTimeOffset cannot hold, so out-of-range input surfaces as
        // InvalidDataException like every other reader failure.
        if (ticks < DateTimeOffset.MinValue.UtcTicks || ticks > DateTimeOffset.MaxValue.UtcTicks)
        {
            throw new InvalidDataException("A time field is out of range.");
        }

        return new DateTimeOffset(ticks, TimeSpan.Zero);
    }

    /// A path as the broker will accept it, so callers may carry it straight into lookup and grants.
    public string ReadPath()
    {
        var path = ReadString();
        if (!SharedConnectionPath.IsValid(path))
        {
            throw new InvalidDataException("A path is not a valid shared path.");
        }

        return path;
    }

    public StorageItem ReadItem()
    {
        var path = ReadString();
        var name = ReadString();
        // The cast accepts any byte, so the IsDefined check is what rejects values StorageItemKind
        // does not declare.
        var kind = (StorageItemKind)ReadByte();
        if (!Enum.IsDefined(kind))
        {
            throw new InvalidDataException("An item is neither a file nor a folder.");
        }

        var size = ReadOptionalInt64();
        var modified = ReadOptionalTime();
        var tag = ReadOptionalString();
        return new StorageItem(path, name, kind, size, modified).WithContentTag(tag);
    }

    /// Everything left in the message, handed over untouched. Used for transfer chunks.
    public ReadOnlySpan<byte> ReadRest()
    {
        // Emptying _rest means a following EnsureEnd passes, since the chunk has consumed the
        // message.
        var rest = _rest;
        _rest = default;
        return rest;
    }

    public readonly void EnsureEnd()
    {
        if (!_rest.IsEmpty)
        {
            throw new InvalidDataException("A message carries unexpected trailing bytes.");
        }
    }

    private ReadOnlySpan<byte> Take(int count)
    {
        // Checking before slicing turns short input into InvalidDataException instead of the
        // slice's ArgumentOutOfRangeException.
        if (count > _rest.Length)
        {
            throw new InvalidDataException("A message ended early.");
        }

        var taken = _rest[..count];
        _rest = _rest[count..];
        return taken;
    }

    private static readonly Encoding Utf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);
}
