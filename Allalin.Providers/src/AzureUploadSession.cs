using System.Text.Json;

namespace Allalin.Providers;

/// <summary>An Azure block-blob session.</summary>
/// <param name="Kind">Always <see cref="KindName"/>.</param>
/// <param name="Container">Destination container.</param>
/// <param name="Blob">Destination blob.</param>
/// <param name="Nonce">One-shot unique block-id prefix.</param>
/// <param name="BlockSize">Block size in bytes.</param>
/// <param name="Length">Declared total source length.</param>
/// <param name="SourceVersion">Source version id / etag, or "" for a live blob.</param>
internal sealed record AzureUploadSession(string Kind, string Container, string Blob, string Nonce, long BlockSize, long Length, string SourceVersion)
{
    /// <summary>The <c>Kind</c> value for an Azure block-blob session.</summary>
    public const string KindName = "azure-blocks";
}
