/*
 * Converts plaintext messages into numbered AES-GCM records and back, with a separate key and
 * counter for each direction. Seal and Open each use their direction's current counter for both
 * the header and the nonce, and advance it only after success, so both peers' counters must start
 * together and stay in step record by record. A client instance seals with the client-to-server
 * key and opens with the other key; a server instance swaps them.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Allalin.Security;

/// <summary>
/// Directional AES-GCM over the stream's own records. The header's sequence number is part of
/// the associated data and, with the direction, part of the nonce. No record can therefore be
/// replayed, reordered or reflected, and a failed attempt consumes nothing.
/// </summary>
internal sealed class DeviceSessionCipher : IDisposable
{
    public byte Version { get; }

    private const int NonceBytes = 12;
    private const byte ClientToServer = 1;
    private const byte ServerToClient = 2;

    private readonly AesGcm _sealing;
    private readonly AesGcm _opening;
    private readonly byte[] _sessionId;
    private readonly byte _sealDirection;
    private readonly byte _openDirection;
    /// <summary>
    /// Number of the next record to seal, written into both its header and its nonce.
    /// </summary>
    private ulong _sealed;
    /// <summary>
    /// Number of the next record expected from the peer; only a record carrying exactly this value
    /// is decrypted.
    /// </summary>
    private ulong _opened;

    public DeviceSessionCipher(
        byte version,
        byte[] sessionId,
        byte[] clientToServerKey,
        byte[] serverToClientKey,
        bool isClient
    )
    {
        Version = version;
        _sessionId = sessionId;
        _sealDirection = isClient ? ClientToServer : ServerToClient;
        _openDirection = isClient ? ServerToClient : ClientToServer;
        // Tags are 16 bytes, matching the fixed trailer that Open slices off and Seal appends.
        _sealing = new AesGcm(isClient ? clientToServerKey : serverToClientKey, 16);
        _opening = new AesGcm(isClient ? serverToClientKey : clientToServerKey, 16);
    }

    public byte[]? Open(ReadOnlySpan<byte> record)
    {
        // Returns null without decrypting for records shorter than the 10-byte header plus 16-byte
        // tag, a wrong first byte or version, an exhausted counter, or a sequence other than the
        // next one expected.
        if (
            record.Length < 10 + 16
            || record[0] != 4
            || record[1] != Version
            || _opened == ulong.MaxValue
            || BinaryPrimitives.ReadUInt64BigEndian(record[2..]) != _opened
        )
        {
            return null;
        }

        var header = record[..(2 + sizeof(ulong))];
        var encrypted = record[10..^16];
        var tag = record[^16..];
        var plaintext = new byte[encrypted.Length];
        Span<byte> nonce = stackalloc byte[NonceBytes];
        WriteNonce(nonce, _openDirection, _opened);
        try
        {
            // On a bad tag the plaintext buffer is dropped and _opened stays unchanged, so the
            // next record is still checked against the same number.
            _opening.Decrypt(nonce, encrypted, tag, plaintext, AssociatedData(header, _openDirection));
        }
        catch (CryptographicException)
        {
            return null;
        }

        _opened++;
        return plaintext;
    }

    public byte[] Seal(ReadOnlySpan<byte> plaintext)
    {
        // Stops before the counter would wrap, since a repeated sequence would reuse a nonce under
        // the same key.
        if (_sealed == ulong.MaxValue)
        {
            throw new DeviceSessionException(DeviceSessionFailure.ProtocolViolation);
        }

        var header = new byte[2 + sizeof(ulong)];
        header[0] = 4;
        header[1] = Version;
        BinaryPrimitives.WriteUInt64BigEndian(header.AsSpan(2), _sealed);

        var encrypted = new byte[plaintext.Length];
        var tag = new byte[16];
        Span<byte> nonce = stackalloc byte[NonceBytes];
        WriteNonce(nonce, _sealDirection, _sealed);
        _sealing.Encrypt(
            nonce,
            plaintext,
            encrypted,
            tag,
            AssociatedData(header, _sealDirection)
        );

        var record = new byte[header.Length + encrypted.Length + tag.Length];
        header.CopyTo(record.AsSpan(0, header.Length));
        encrypted.CopyTo(record.AsSpan(header.Length, encrypted.Length));
        tag.CopyTo(record.AsSpan(record.Length - tag.Length));
        _sealed++;
        return record;
    }

    public void Dispose()
    {
        _sealing.Dispose();
        _opening.Dispose();
    }

    /// <summary>
    /// Layout is the 10-byte header, then the session id, then one direction byte; with a 16-byte
    /// id the array is 27 bytes.
    /// </summary>
    private byte[] AssociatedData(ReadOnlySpan<byte> header, byte direction)
    {
        var separator = _sessionId;
        var associatedData = new byte[1 + header.Length + separator.Length];
        var offset = 0;
        header.CopyTo(associatedData.AsSpan(offset, header.Length));
        offset += header.Length;
        separator.CopyTo(associatedData.AsSpan(offset, separator.Length));
        offset += separator.Length;
        associatedData[offset] = direction;
        return associatedData;
    }

    /// <summary>
    /// For direction 1 and sequence 5 the nonce is 00 00 00 01 followed by 00 00 00 00 00 00 00 05.
    /// </summary>
    private static void WriteNonce(Span<byte> nonce, byte direction, ulong sequence)
    {
        nonce[..4].Clear();
        nonce[3] = direction;
        BinaryPrimitives.WriteUInt64BigEndian(nonce[4..], sequence);
    }
}
