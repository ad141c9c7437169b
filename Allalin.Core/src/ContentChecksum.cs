#nullable enable

using System.Buffers;
using System.Buffers.Binary;

namespace Allalin.Core;

/// <summary>
/// A checksum computed – or asked for – in a particular
/// <see cref="ChecksumAlgorithm"/>, carried as lower-case hex.
/// </summary>
/// <remarks>
/// <para>
/// A record over (algorithm, hex) compares and hashes by value, so checksums can be used as
/// keys in any collection.
/// </para>
/// <para>
/// Hex rather than raw bytes because it is what a user reads when diagnosing a disagreement
/// and what costs nothing to print. Raw bytes and base64 are parsed as well, so a value
/// reported in another encoding converts once at the boundary rather than carrying both forms.
/// </para>
/// </remarks>
public sealed record ContentChecksum
{
    /// <summary>Which digest this is.</summary>
    public ChecksumAlgorithm Algorithm { get; }

    /// <summary>The digest, lower-cased hex, of the length <see cref="Algorithm"/> implies.</summary>
    public string Hex { get; }

    /// <summary>
    /// Private so that every instance comes from a factory, which keeps Hex lower-case and exactly
    /// twice the algorithm's digest length.
    /// </summary>
    private ContentChecksum(ChecksumAlgorithm algorithm, string hex)
    {
        Algorithm = algorithm;
        Hex = hex;
    }

    /// <summary>A checksum of <paramref name="value"/> bytes that must be the length the algorithm's digest is.</summary>
    public static ContentChecksum FromBytes(ChecksumAlgorithm algorithm, ReadOnlySpan<byte> value)
    {
        RequireDefined(algorithm);

        // The length must match exactly. An MD5 is 16 bytes and gives 32 hex characters; 15 or 17
        // bytes throws.
        if (value.Length != LengthOf(algorithm))
        {
            throw new ArgumentException(
                $"A {algorithm} checksum is {LengthOf(algorithm)} bytes long, not {value.Length}.",
                nameof(value));
        }

        return new ContentChecksum(algorithm, Convert.ToHexStringLower(value));
    }

    /// <summary>
    /// A checksum from hex, or <see langword="null"/> for text that is not exactly the hex one
    /// of that algorithm's digest is. Case-insensitive.
    /// </summary>
    public static ContentChecksum? TryFromHex(ChecksumAlgorithm algorithm, string? hex)
    {
        RequireDefined(algorithm);

        // Quotes around the digest, as ETags carry them, are not part of it.
        var trimmed = hex?.Trim().Trim('"');
        // Hex is two characters per byte, so a SHA-1 of 20 bytes needs exactly 40. Any other
        // length returns null without attempting a decode.
        if (string.IsNullOrEmpty(trimmed) || trimmed.Length != LengthOf(algorithm) * 2)
        {
            return null;
        }

        try
        {
            // FromHexString accepts either case, and the output is lower-cased. A non-hex
            // character at the right length throws FormatException, which turns into null.
            return FromBytes(algorithm, Convert.FromHexString(trimmed));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// A checksum from base64, or <see langword="null"/> when the text does not decode to
    /// exactly the digest's own bytes.
    /// </summary>
    public static ContentChecksum? TryFromBase64(ChecksumAlgorithm algorithm, string? base64)
    {
        RequireDefined(algorithm);

        var trimmed = base64?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        // The largest digest is 32 bytes. Text that decodes to more than 64 bytes fails
        // TryFromBase64String, and anything between 33 and 64 fails the length test. Both return
        // null.
        Span<byte> decoded = stackalloc byte[64]; // larger than any digest
        return Convert.TryFromBase64String(trimmed, decoded, out var written)
            && written == LengthOf(algorithm)
                ? FromBytes(algorithm, decoded[..written])
                : null;
    }

    /// <summary>A CRC's four bytes, big-endian, as a checksum of the CRC's own algorithm.</summary>
    public static ContentChecksum FromCrc(ChecksumAlgorithm algorithm, uint crc)
    {
        // Big-endian, so the hex reads as the CRC's number: 0x0A0B0C0D gives "0a0b0c0d". Only
        // Crc32 and Crc32C pass FromBytes; any other algorithm throws on the 4-byte length.
        Span<byte> bytes = stackalloc byte[sizeof(uint)];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, crc);
        return FromBytes(algorithm, bytes);
    }

    /// <summary>How many bytes a digest of <paramref name="algorithm"/> is.</summary>
    public static int LengthOf(ChecksumAlgorithm algorithm) => algorithm switch
    {
        ChecksumAlgorithm.Md5 => 128 / 8,
        ChecksumAlgorithm.Crc32 or ChecksumAlgorithm.Crc32C => sizeof(uint),
        ChecksumAlgorithm.Sha1 => 160 / 8,
        ChecksumAlgorithm.Sha256 or ChecksumAlgorithm.DropboxContentHash => 256 / 8,
        _ => throw new ArgumentOutOfRangeException(nameof(algorithm), algorithm, "Not a checksum algorithm."),
    };

    /// <summary>
    /// How much proof a digest of <paramref name="algorithm"/> is worth in a comparison, 0–5.
    /// </summary>
    /// <remarks>
    /// <see cref="ChecksumAlgorithm.DropboxContentHash"/> is built on SHA-256 and ranks equal to
    /// <see cref="ChecksumAlgorithm.Sha256"/>.
    /// </remarks>
    public static int StrengthOf(ChecksumAlgorithm algorithm) => algorithm switch
    {
        ChecksumAlgorithm.Sha256 or ChecksumAlgorithm.DropboxContentHash => 5,
        ChecksumAlgorithm.Sha1 => 4,
        ChecksumAlgorithm.Md5 => 3,
        ChecksumAlgorithm.Crc32C => 2,
        ChecksumAlgorithm.Crc32 => 1,
        _ => 0,
    };

    /// <summary>What an algorithm is called, as a user would write it.</summary>
    public static string NameOf(ChecksumAlgorithm algorithm) => algorithm switch
    {
        ChecksumAlgorithm.Md5 => "MD5",
        ChecksumAlgorithm.Crc32C => "CRC32C",
        ChecksumAlgorithm.Crc32 => "CRC32",
        ChecksumAlgorithm.Sha1 => "SHA-1",
        ChecksumAlgorithm.Sha256 => "SHA-256",
        ChecksumAlgorithm.DropboxContentHash => "Dropbox content hash",
        _ => algorithm.ToString(),
    };

    public override string ToString() => NameOf(Algorithm) + " " + Hex;

    private static void RequireDefined(ChecksumAlgorithm algorithm)
    {
        // Rejects the enum's zero value as well as any number cast from outside the enum.
        if (algorithm == default || !Enum.IsDefined(algorithm))
        {
            throw new ArgumentOutOfRangeException(nameof(algorithm), algorithm, "Not a checksum algorithm.");
        }
    }
}
