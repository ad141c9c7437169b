namespace Allalin.Core;

public enum CapabilityFlag
{
    /// <summary>
    /// Numbering starts at 1, so a zero value names no capability.
    /// </summary>
    ResumableDownload = 1,
    DirectoryRename = 2,
    ServerSideCopy = 3,
    ServerSideMove = 4,
    ResumableUpload = 5,
    ResumableUploadSession = 6,
    ParallelUpload = 7,
    CoarseListingTimes = 8,
    ShareLinks = 9,
    VersionHistory = 10,

    /// <summary>Folders are items of their own: one can be created empty, and it stays when emptied.</summary>
    Folders = 11,
}
