#nullable enable

using System.Security.Cryptography;

namespace Allalin.Core;

/// <summary>
/// Dropbox's definition of a content hash, computed over a stream.
/// </summary>
/// <remarks>
/// Cut the content into 4 MiB blocks from its start; SHA-256 each block; SHA-256 the
/// concatenated block hashes; spell that as hex. <c>ContentHasher</c> computes the same
/// value in a single pass alongside other digests.
/// </remarks>
public static class DropboxContentHash
{
    /// <summary>The block size Dropbox's definition is built on: 4 MiB.</summary>
    public const int BlockBytes = 4 * 1024 * 1024;

    /// <summary>Hashes <paramref name="content"/> in Dropbox's own terms.</summary>
    public static async Task<string> OfAsync(Stream content, CancellationToken cancellationToken)
    {
        using var overall = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // One whole block is held in memory, 4 MiB per call.
        var buffer = new byte[BlockBytes];

        int filled;
        do
        {
            filled = 0;

            // ReadAsync may return fewer bytes than asked, so reading continues until the block is
            // full. Blocks must break at exactly 4 MiB however the reads split.
            while (filled < buffer.Length)
            {
                var read = await content.ReadAsync(buffer.AsMemory(filled), cancellationToken).ConfigureAwait(false);

                if (read == 0)
                {
                    break;
                }

                filled += read;
            }

            // No empty block is hashed. For empty content the result is the SHA-256 of nothing,
            // and a length that is a multiple of 4 MiB adds no extra block.
            if (filled == 0)
            {
                break;
            }

            // A block shorter than 4 MiB means the stream ended, so the loop stops after hashing
            // it.
            overall.AppendData(SHA256.HashData(buffer.AsSpan(0, filled)));
        }
        while (filled >= buffer.Length);

        return Convert.ToHexStringLower(overall.GetHashAndReset());
    }
}
