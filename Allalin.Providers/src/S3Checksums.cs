using Amazon.S3.Model;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>The checksums an S3 object's details carry.</summary>
internal static class S3Checksums
{
    /// <summary>The algorithms an S3 bucket may report for an object.</summary>
    public static IReadOnlyCollection<ChecksumAlgorithm> Algorithms { get; } =
        [ChecksumAlgorithm.Crc32, ChecksumAlgorithm.Crc32C, ChecksumAlgorithm.Sha1, ChecksumAlgorithm.Sha256, ChecksumAlgorithm.Md5];

    /// <summary>
    /// The checksums stored with the object; the ETag counts as its MD5 only on Amazon S3 itself and
    /// only for an object uploaded in one piece (a multipart ETag carries a dash).
    /// </summary>
    public static IReadOnlyList<ContentChecksum> From(GetObjectMetadataResponse response, bool etagIsMd5)
    {
        var checksums = new List<ContentChecksum>();
        Add(checksums, ChecksumAlgorithm.Crc32, response.ChecksumCRC32);
        Add(checksums, ChecksumAlgorithm.Crc32C, response.ChecksumCRC32C);
        Add(checksums, ChecksumAlgorithm.Sha1, response.ChecksumSHA1);
        Add(checksums, ChecksumAlgorithm.Sha256, response.ChecksumSHA256);
        if (etagIsMd5 && StorageItem.NormalizeTag(response.ETag) is { } etag && !etag.Contains('-')
            && ContentChecksum.TryFromHex(ChecksumAlgorithm.Md5, etag) is { } md5)
        {
            checksums.Add(md5);
        }

        return checksums;
    }

    private static void Add(List<ContentChecksum> checksums, ChecksumAlgorithm algorithm, string? base64)
    {
        // A composite checksum of a multipart upload ends in "-<parts>" and is not the object's own.
        if (!string.IsNullOrEmpty(base64) && !base64.Contains('-')
            && ContentChecksum.TryFromBase64(algorithm, base64) is { } checksum)
        {
            checksums.Add(checksum);
        }
    }
}
