using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;

namespace Allalin.Core;

/// <summary>
/// The CRC-32C (Castagnoli, polynomial 0x82F63B78, reflected) reported as
/// <c>ChecksumCRC32C</c>.
/// </summary>
/// <remarks>
/// <para>
/// The hardware CRC32 instructions are used where the runtime says they are supported, and a
/// byte table for what remains. The two are equal on every input.
/// </para>
/// <para>
/// The complement on each side makes two chained applications equal applying the whole at once,
/// so a CRC can be extended with further bytes.
/// </para>
/// </remarks>
public static class Crc32C
{
    private const uint Polynomial = 0x82F63B78;

    private static readonly uint[] Table = BuildTable();

    /// <summary>The CRC of <paramref name="data"/> extending <paramref name="crc"/>.</summary>
    /// <remarks>
    /// Folds eight bytes at a time where the hardware allows, then the remaining bytes through
    /// the table.
    /// </remarks>
    public static uint Append(uint crc, ReadOnlySpan<byte> data)
    {
        // Complementing on entry and exit lets a starting crc of 0 mean a fresh CRC. It also makes
        // Append(Append(0, a), b) equal Append(0, a followed by b).
        var value = ~crc;

        if (Sse42.X64.IsSupported)
        {
            // The 64-bit instruction keeps the upper half of the accumulator zero, so truncating
            // back to uint loses nothing.
            var x = (ulong)value;

            while (data.Length >= sizeof(ulong))
            {
                // Read little-endian because the reflected CRC consumes the lowest byte first. One
                // step equals eight table steps.
                x = Sse42.X64.Crc32(x, BinaryPrimitives.ReadUInt64LittleEndian(data));
                data = data[sizeof(ulong)..];
            }

            value = (uint)x;
        }
        else if (Crc32.Arm64.IsSupported)
        {
            while (data.Length >= sizeof(ulong))
            {
                value = Crc32.Arm64.ComputeCrc32C(value, BinaryPrimitives.ReadUInt64LittleEndian(data));
                data = data[sizeof(ulong)..];
            }
        }

        // What neither folds – the tail of the bytes, or a machine that folds none of them.
        foreach (var b in data)
        {
            // Each table step folds one byte: index by the low byte of value XOR input, then shift
            // the rest down 8.
            value = Table[(int)(value ^ b) & 0xFF] ^ (value >> 8);
        }

        return ~value;
    }

    // Byte at a time, the form the hardware fold must equal.
    internal static uint AppendWithTable(uint crc, ReadOnlySpan<byte> data)
    {
        var value = ~crc;

        foreach (var b in data)
        {
            value = Table[(int)(value ^ b) & 0xFF] ^ (value >> 8);
        }

        return ~value;
    }

    /// <summary>The CRC-32C of everything in <paramref name="stream"/>, read from its current position.</summary>
    public static async Task<uint> OfAsync(Stream stream, CancellationToken cancellationToken)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(256 * 1024);

        try
        {
            // Starts fresh at 0 and reads from the current position without rewinding.
            uint crc = 0;
            int read;

            while ((read = await stream.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
            {
                crc = Append(crc, buffer.AsSpan(0, read));
            }

            return crc;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>CRC-32C's four bytes, big-endian, as base64.</summary>
    public static string ToBase64(uint crc)
    {
        Span<byte> bytes = stackalloc byte[sizeof(uint)];
        // Big-endian like ContentChecksum.FromCrc. Four bytes always give 8 base64 characters
        // ending in "==".
        BinaryPrimitives.WriteUInt32BigEndian(bytes, crc);
        return Convert.ToBase64String(bytes);
    }

    private static uint[] BuildTable()
    {
        var table = new uint[256];

        for (var i = 0U; i < 256; i++)
        {
            var entry = i;

            for (var bit = 0; bit < 8; bit++)
            {
                // Reflected form: shift right, and XOR the polynomial when the bit shifted out is
                // 1. Eight shifts per byte value.
                entry = (entry & 1) != 0u ? (entry >> 1) ^ Polynomial : entry >> 1;
            }

            table[i] = entry;
        }

        return table;
    }
}
