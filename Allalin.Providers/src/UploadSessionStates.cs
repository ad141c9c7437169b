/*
 * Turns four kinds of upload-session record into JSON through a source-generated context and reads
 * them back. Blank, malformed or implausible state comes back as null instead of throwing. Each
 * reader checks a Kind value plus the fields a resume needs, and IsForThisFile then checks that
 * the session still matches the source's length and version.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// Opaque resume states are wire-stable JSON; never rely on .NET type names or CLR-private fields
/// as cross-process compatibility contracts.
/// </summary>
internal static class UploadSessionStates
{
    public static string Write(S3UploadSession session) =>
        JsonSerializer.Serialize(session, UploadSessionJsonContext.Default.S3UploadSession);

    public static string Write(AzureUploadSession session) =>
        JsonSerializer.Serialize(session, UploadSessionJsonContext.Default.AzureUploadSession);

    public static string Write(GcsUploadSession session) =>
        JsonSerializer.Serialize(session, UploadSessionJsonContext.Default.GcsUploadSession);

    public static string Write(DriveUploadSession session) =>
        JsonSerializer.Serialize(session, UploadSessionJsonContext.Default.DriveUploadSession);

    /// <summary>
    /// The caller passes the expected kind, so one record type can serve several providers. Offset
    /// must not exceed Length: Offset 10 with Length 8 yields null.
    /// </summary>
    public static DriveUploadSession? ReadDrive(string? state, string kind)
    {
        var value = Read(state, UploadSessionJsonContext.Default.DriveUploadSession);
        return value is
            {
                Kind: var actual,
                Offset: >= 0,
                Length: >= 0
            }
            && string.Equals(actual, kind, StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(value.Handle)
            && !string.IsNullOrWhiteSpace(value.Path)
            && value.Offset <= value.Length
                ? value
                : null;
    }

    public static S3UploadSession? ReadS3(string? state)
    {
        var value = Read(state, UploadSessionJsonContext.Default.S3UploadSession);
        // A null or empty UploadId fails the property pattern and yields null.
        return value is { Kind: "s3-multipart", UploadId.Length: > 0 } ? value : null;
    }

    public static AzureUploadSession? ReadAzure(string? state)
    {
        var value = Read(state, UploadSessionJsonContext.Default.AzureUploadSession);
        return value is { Kind: "azure-blocks", Nonce.Length: > 0 } ? value : null;
    }

    public static GcsUploadSession? ReadGcs(string? state)
    {
        var value = Read(state, UploadSessionJsonContext.Default.GcsUploadSession);
        // Only absolute http or https session URIs are kept; a relative URI or any other scheme
        // yields null.
        return value is { Kind: "gcs-resumable" } &&
               Uri.TryCreate(value.SessionUri, UriKind.Absolute, out var uri) &&
               uri.Scheme is "https" or "http"
            ? value
            : null;
    }

    /// <summary>
    /// A source without a Version never matches, so resuming requires a known version; versions are
    /// compared ordinally and case-sensitively.
    /// </summary>
    public static bool IsForThisFile(long length, string? sourceVersion, ResumableUploadSource source) =>
        source.Version is not null &&
        length == source.Length &&
        string.Equals(sourceVersion, source.Version, StringComparison.Ordinal);

    private static T? Read<T>(string? state, JsonTypeInfo<T> type) where T : class
    {
        if (string.IsNullOrWhiteSpace(state)) return null;
        // Only JsonException is caught; a JSON null literal also comes back as null.
        try { return JsonSerializer.Deserialize(state, type); }
        catch (JsonException) { return null; }
    }
}
