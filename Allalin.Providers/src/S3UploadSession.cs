using System.Text.Json;

namespace Allalin.Providers;

/// <summary>An S3 multipart session. Parts are PartSize long (≥ 5 MiB except the last).</summary>
/// <param name="Kind">Always <see cref="KindName"/>.</param>
/// <param name="Bucket">Destination bucket.</param>
/// <param name="Key">Destination key.</param>
/// <param name="UploadId">Multipart upload id.</param>
/// <param name="PartSize">Part size in bytes.</param>
/// <param name="Length">Declared total source length.</param>
/// <param name="SourceVersion">Source version id / etag, or "" for a live object.</param>
internal sealed record S3UploadSession(string Kind, string Bucket, string Key, string UploadId, long PartSize, long Length, string SourceVersion)
{
    /// <summary>The <c>Kind</c> value for an S3 multipart session.</summary>
    public const string KindName = "s3-multipart";
}
