namespace Allalin.Core;

/// <summary>
/// A provider that uploads in a session the storage keeps, so an interrupted upload sends only what it
/// had not sent yet (<see cref="CapabilityFlag.ResumableUploadSession"/>).
/// </summary>
public interface IResumableUploadProvider
{
    /// <summary>
    /// Uploads <paramref name="source"/>, carrying on the session <paramref name="journal"/> recorded when it is
    /// for the same file.
    /// </summary>
    Task<TransferResult> UploadInSessionAsync(
        ResumableUploadSource source,
        string destinationPath,
        IUploadSessionJournal journal,
        IProgress<TransferProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>Gives up the session a journal recorded, so the storage frees what it kept for it.</summary>
    Task<Result> AbandonUploadSessionAsync(string sessionState, CancellationToken cancellationToken = default);
}
