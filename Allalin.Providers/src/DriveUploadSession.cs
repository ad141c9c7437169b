using System.Text.Json;

namespace Allalin.Providers;

/// <summary>
/// A Drive / Dropbox / OneDrive resumable session. <see cref="Path"/> is the DESTINATION path;
/// <see cref="Handle"/> is the provider-specific handle.
/// </summary>
/// <param name="Kind">Which session flavour: <see cref="GoogleDriveKind"/>, <see cref="DropboxKind"/>, or <see cref="OneDriveKind"/></param>
/// <param name="Path">Destination path.</param>
/// <param name="Handle">Provider-specific session handle.</param>
/// <param name="Length">Declared total source length.</param>
/// <param name="SourceVersion">Source version/etag, or "" for a live object.</param>
/// <param name="TargetId">
/// Google Drive file id for a drive-to-drive resume. Only meaningful for <see cref="GoogleDriveKind"/>; null otherwise.
/// </param>
/// <param name="Offset">Acked progress through the upload.</param>
internal sealed record DriveUploadSession(string Kind, string Path, string Handle, long Length, string SourceVersion, string? TargetId = null, long Offset = 0)
{
    /// <summary>The <c>Kind</c> value for a Google Drive resumable session.</summary>
    public const string GoogleDriveKind = "gdrive-resumable";

    /// <summary>The <c>Kind</c> value for a Dropbox session.</summary>
    public const string DropboxKind = "dropbox-session";

    /// <summary>The <c>Kind</c> value for a OneDrive session.</summary>
    public const string OneDriveKind = "onedrive-session";

    /// <summary>Describes the session without its provider handle.</summary>
    public override string ToString() => $"DriveUploadSession {{ Kind = {Kind}, Path = {Path}, Length = {Length}, Offset = {Offset} }}";
}
