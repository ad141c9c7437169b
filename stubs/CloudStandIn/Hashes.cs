// Part of the cloud stand-in (see Program.cs): the checksums each service reports for a stored file, and the
// byte store behind resumable uploads that every service's sessions share.
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace CloudStandIn;

/// <summary>The checksums of one file's bytes, in the forms the services report them.</summary>
internal sealed record FileHashes(string Md5Hex, string Md5Base64, string Sha1Hex, string Sha256Hex, string Crc32CBase64, string DropboxContentHash)
{
    private const int DropboxBlockBytes = 4 * 1024 * 1024;
    private static readonly ConcurrentDictionary<string, (long Length, DateTime Written, FileHashes Hashes)> Known = new();
    private static readonly uint[] Crc32CTable = Enumerable.Range(0, 256).Select(index =>
    {
        var crc = (uint)index;
        for (var bit = 0; bit < 8; bit++)
        {
            crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x82F63B78u : crc >> 1;
        }

        return crc;
    }).ToArray();

    /// <summary>The hashes of <paramref name="file"/>, worked out again whenever its length or time changed.</summary>
    public static FileHashes Of(string file)
    {
        var info = new FileInfo(file);
        if (Known.TryGetValue(file, out var known) && known.Length == info.Length && known.Written == info.LastWriteTimeUtc)
        {
            return known.Hashes;
        }

        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var blocks = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var block = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var crc = 0xFFFFFFFFu;
        var inBlock = 0;
        var buffer = new byte[64 * 1024];
        using (var stream = File.OpenRead(file))
        {
            int read;
            while ((read = stream.Read(buffer)) > 0)
            {
                var span = buffer.AsSpan(0, read);
                md5.AppendData(span);
                sha1.AppendData(span);
                sha256.AppendData(span);
                foreach (var value in span)
                {
                    crc = Crc32CTable[(crc ^ value) & 0xFF] ^ (crc >> 8);
                }

                // Dropbox hashes each 4 MiB block, then the concatenation of those block hashes.
                while (span.Length > 0)
                {
                    var take = Math.Min(span.Length, DropboxBlockBytes - inBlock);
                    block.AppendData(span[..take]);
                    inBlock += take;
                    span = span[take..];
                    if (inBlock == DropboxBlockBytes)
                    {
                        blocks.AppendData(block.GetHashAndReset());
                        inBlock = 0;
                    }
                }
            }
        }

        if (inBlock > 0)
        {
            blocks.AppendData(block.GetHashAndReset());
        }

        var md5Bytes = md5.GetHashAndReset();
        var crcBytes = BitConverter.GetBytes(~crc);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(crcBytes);
        }

        var hashes = new FileHashes(
            Convert.ToHexStringLower(md5Bytes),
            Convert.ToBase64String(md5Bytes),
            Convert.ToHexString(sha1.GetHashAndReset()),
            Convert.ToHexString(sha256.GetHashAndReset()),
            Convert.ToBase64String(crcBytes),
            Convert.ToHexStringLower(blocks.GetHashAndReset()));
        Known[file] = (info.Length, info.LastWriteTimeUtc, hashes);
        return hashes;
    }
}

/// <summary>
/// The bytes an upload session has received so far, kept in a file of the stand-in's data folder until the
/// session finishes.
/// </summary>
internal sealed class UploadBuffer
{
    public UploadBuffer(string folder)
    {
        Id = Reply.NewId(24);
        PartFile = Path.Combine(folder, Id + ".part");
        File.WriteAllBytes(PartFile, []);
    }

    public string Id { get; }

    public string PartFile { get; }

    /// <summary>How many bytes from the start are held.</summary>
    public long Received { get; private set; }

    /// <summary>The whole length, once a request has stated it.</summary>
    public long? Total { get; set; }

    /// <summary>The answer a finished session gives again when asked, or null while it is open.</summary>
    public object? Finished { get; set; }

    public DateTimeOffset Expires { get; set; } = DateTimeOffset.UtcNow.AddDays(7);

    /// <summary>
    /// Appends the request body, which starts at byte <paramref name="from"/>: bytes already held are
    /// skipped, and a start past what is held is refused with <see langword="false"/>.
    /// </summary>
    public async Task<bool> AppendAsync(Stream body, long from, CancellationToken cancellationToken)
    {
        if (from > Received)
        {
            return false;
        }

        var skip = Received - from;
        await using var part = new FileStream(PartFile, FileMode.Append, FileAccess.Write);
        var buffer = new byte[81920];
        int read;
        while ((read = await body.ReadAsync(buffer, cancellationToken)) > 0)
        {
            var start = (int)Math.Min(skip, read);
            skip -= start;
            await part.WriteAsync(buffer.AsMemory(start, read - start), cancellationToken);
            Received += read - start;
        }

        return true;
    }

    /// <summary>Moves the received bytes to <paramref name="file"/>, replacing what was there.</summary>
    public void MoveTo(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.Move(PartFile, file, overwrite: true);
    }

    public void Discard() => File.Delete(PartFile);

    /// <summary>
    /// Reads a <c>Content-Range</c> of the form <c>bytes a-b/total</c>, <c>bytes a-b/*</c> or <c>bytes */total</c>.
    /// </summary>
    public static bool TryParseRange(string? header, out long? from, out long? to, out long? total)
    {
        from = to = total = null;
        if (header is null || !header.StartsWith("bytes ", StringComparison.Ordinal))
        {
            return false;
        }

        var spec = header[6..].Trim();
        var slash = spec.IndexOf('/');
        if (slash < 0)
        {
            return false;
        }

        var range = spec[..slash];
        var size = spec[(slash + 1)..];
        if (size != "*")
        {
            if (!long.TryParse(size, out var whole))
            {
                return false;
            }

            total = whole;
        }

        if (range == "*")
        {
            return true;
        }

        var dash = range.IndexOf('-');
        if (dash <= 0 || !long.TryParse(range[..dash], out var first) || !long.TryParse(range[(dash + 1)..], out var last) || last < first)
        {
            return false;
        }

        from = first;
        to = last;
        return total is null || last < total;
    }
}
