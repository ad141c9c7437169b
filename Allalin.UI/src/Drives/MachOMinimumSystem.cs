using System.Buffers.Binary;

using System.Runtime.InteropServices;

namespace Allalin.UI.Drives;

/// <summary>
/// Reads the oldest macOS a Mach-O executable is allowed to run on, from the
/// header alone.
/// </summary>
internal static class MachOMinimumSystem
{
    private const uint ThinMagic64 = 0xFEEDFACF;
    private const uint FatMagic = 0xCAFEBABE;
    private const uint FatMagic64 = 0xCAFEBABF;

    // CPU_TYPE_X86_64 | CPU_ARCH_ABI64 and CPU_TYPE_ARM64 | CPU_ARCH_ABI64.
    private const int CpuTypeX64 = 0x0100_0007;
    private const int CpuTypeArm64 = 0x0100_000C;

    // mach-o/loader.h: the two that carry a minimum OS, and the platform named in
    // BUILD_VERSION rather than inferred from the command that carries it.
    private const uint LoadBuildVersion = 0x32;
    private const uint LoadVersionMinMacOs = 0x24;
    private const uint PlatformMacOs = 1;

    /// <summary>
    /// The load commands are small and sit at the front of the binary; there is
    /// no reason to read more than this.
    /// </summary>
    private const int MostBytesRead = 1 << 20;

    /// <summary>
    /// Whether the minimum is newer than the machine running it, compared the
    /// way macOS composes versions: <c>10.14</c> is <c>10.14.0</c>, and
    /// <c>14</c> is <c>14.0.0</c>.
    /// </summary>
    internal static bool IsNewerThan(Version required, Version running)
    {
        return Normalize(required).CompareTo(Normalize(running)) > 0;
    }

    private static Version Normalize(Version version)
    {
        // Version reports a missing component as -1; clamping it to 0 makes "10.14" compare equal
        // to "10.14.0".
        return new Version(version.Major, Math.Max(0, version.Minor), Math.Max(0, version.Build));
    }

    /// <summary>
    /// The offset of the slice that will actually run, or <c>null</c> when the
    /// table is not one in this process's own architecture.
    /// </summary>
    /// <remarks>
    /// A universal binary's header names its minimum once per slice, and they are
    /// not required to agree: judging it by the first entry would refuse, on an
    /// Intel Mac, a release whose x86_64 slice is quite able to run there.
    /// </remarks>
    private static long? SliceOffset(Stream stream, bool wide, uint count, Architecture machine)
    {
        // fat_arch entries are 20 bytes and fat_arch_64 entries are 32; in both, the offset starts
        // at byte 8.
        var entrySize = wide ? 32 : 20;

        // A table larger than a handful of entries is a mis-sized header, not a
        // binary with that many slices, and must not be allocated for.
        if (count > 32 || count == 0)
        {
            return null;
        }

        var table = new byte[entrySize * (int)count];
        if (stream.ReadAtLeast(table, table.Length, throwOnEndOfStream: false) < table.Length)
        {
            return null;
        }

        long? mine = null;
        long? intel = null;
        for (var index = 0; index < count; index++)
        {
            var entry = table.AsSpan(index * entrySize, entrySize);

            var cpu = BinaryPrimitives.ReadInt32BigEndian(entry);
            // The fat table is big-endian, unlike the little-endian thin header.
            var offset = (long)(wide
                ? BinaryPrimitives.ReadUInt64BigEndian(entry[8..])
                : BinaryPrimitives.ReadUInt32BigEndian(entry[8..]));

            if ((cpu == CpuTypeArm64 && machine == Architecture.Arm64) ||
                (cpu == CpuTypeX64 && machine == Architecture.X64))
            {
                // When several entries match, the last one wins.
                mine = offset;
            }
            else if (cpu == CpuTypeX64)
            {
                intel = offset;
            }
        }

        // The translated case: an Intel binary runs on Apple silicon, under
        // Rosetta. Its slice is the one the platform will execute, so it is the
        // one that must clear the requirement - not the arm64 one beside it.
        return mine ?? (machine == Architecture.Arm64 ? intel : null);
    }

    private static Version? ReadThin(Stream stream, long offset)
    {
        stream.Position = offset;

        // One read of the whole 32-byte mach_header_64.
        var header = new byte[32];
        if (stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length ||
            BinaryPrimitives.ReadUInt32LittleEndian(header) != ThinMagic64)
        {
            return null;
        }

        // ncmds is at byte 16 and sizeofcmds at byte 20 of mach_header_64.
        var count = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(16));
        var size = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(20));
        // The cap keeps a corrupt size from causing a huge allocation or an int overflow in the
        // cast below.
        if (size > MostBytesRead)
        {
            return null;
        }

        var commands = new byte[(int)size];
        if (stream.ReadAtLeast(commands, commands.Length, throwOnEndOfStream: false) < commands.Length)
        {
            return null;
        }

        // The loop stops on whichever comes first: the command count or the end of the buffer
        // where an 8-byte command header no longer fits.
        for (long position = 0L, index = 0L; index < count && position + 8 <= commands.Length; index++)
        {
            var cursor = (int)position;
            var kind = BinaryPrimitives.ReadUInt32LittleEndian(commands.AsSpan(cursor));
            var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(commands.AsSpan(cursor + 4));
            // A length under 8 would never move the cursor forward, and a length past the buffer
            // would read outside it, so either gives null.
            if (length < 8 || position + length > commands.Length)
            {
                return null;
            }

            // A BUILD_VERSION for a platform other than macOS is skipped and the search goes on.
            if (kind == LoadBuildVersion && length >= 16 &&
                BinaryPrimitives.ReadUInt32LittleEndian(commands.AsSpan(cursor + 8)) == PlatformMacOs)
            {
                return Decode(BinaryPrimitives.ReadUInt32LittleEndian(commands.AsSpan(cursor + 12)));
            }

            if (kind == LoadVersionMinMacOs && length >= 12)
            {
                return Decode(BinaryPrimitives.ReadUInt32LittleEndian(commands.AsSpan(cursor + 8)));
            }

            position = cursor + length;
        }

        return null;
    }

    /// <summary>
    /// Three components: the major version in the high sixteen bits, then the
    /// minor and patch versions a byte each.
    /// </summary>
    private static Version Decode(uint packed)
    {
        // For example, 0x000E0200 decodes as 14.2.0.
        return new Version((int)(packed >> 16), (int)(packed >> 8) & 0xFF, (int)packed & 0xFF);
    }
}
