namespace Allalin.Core;

/// <summary>
/// The CRC-32 (IEEE, polynomial 0xEDB88320, reflected – zlib's) behind
/// <see cref="ChecksumAlgorithm.Crc32"/>.
/// </summary>
/// <remarks>
/// A companion of <see cref="Crc32C"/> with the same table-driven fold and a different polynomial.
/// </remarks>
public static class Crc32Ieee
{
    private const uint Polynomial = 0xEDB88320;

    private static readonly uint[] Table = BuildTable();

    /// <summary>The CRC of <paramref name="data"/> extending <paramref name="crc"/>.</summary>
    public static uint Append(uint crc, ReadOnlySpan<byte> data)
    {
        // Same complement scheme as Crc32C, so 0 starts a fresh CRC and calls can be chained.
        // There is no hardware path; every byte goes through the table.
        var value = ~crc;

        foreach (var b in data)
        {
            value = Table[(int)(value ^ b) & 0xFF] ^ (value >> 8);
        }

        return ~value;
    }

    private static uint[] BuildTable()
    {
        var table = new uint[256];

        for (var i = 0U; i < 256; i++)
        {
            var entry = i;

            for (var bit = 0; bit < 8; bit++)
            {
                // Built like Crc32C's table; only the polynomial differs.
                entry = (entry & 1) != 0u ? (entry >> 1) ^ Polynomial : entry >> 1;
            }

            table[i] = entry;
        }

        return table;
    }
}
