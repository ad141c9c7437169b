using System.Text.Json;

namespace Allalin.Providers;

/// <summary>
/// A GCS resumable-upload session. GCS already issues a <see cref="SessionUri"/> when initiating the
/// upload - we persist it verbatim instead of inventing our own upload id.
/// </summary>
/// <param name="Kind">Always <see cref="KindName"/>.</param>
/// <param name="Bucket">Destination bucket.</param>
/// <param name="ObjectName">Destination object name.</param>
/// <param name="SessionUri">GCS-issued resumable session URI.</param>
/// <param name="Length">Declared total source length.</param>
/// <param name="SourceVersion">Source generation, or "" for a live object.</param>
internal sealed record GcsUploadSession(string Kind, string Bucket, string ObjectName, string SessionUri, long Length, string SourceVersion)
{
    /// <summary>The <c>Kind</c> value for a GCS resumable session.</summary>
    public const string KindName = "gcs-resumable";
}
