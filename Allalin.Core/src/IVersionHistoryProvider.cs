namespace Allalin.Core;

/// <summary>
/// A provider whose storage keeps earlier versions of a file (<see cref="CapabilityFlag.VersionHistory"/>).
/// </summary>
public interface IVersionHistoryProvider
{
    /// <summary>The versions the storage keeps of the file, newest first.</summary>
    Task<VersionHistoryResult> ListVersionsAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>Makes an earlier version the file's current content.</summary>
    Task<Result> RestoreVersionAsync(string path, string versionId, CancellationToken cancellationToken = default);
}
