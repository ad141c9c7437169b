/*
 * Lists product features by name; Unknown is zero, so an unset Feature reads as Unknown rather
 * than as a real feature.
 */
namespace Allalin.Core;

public enum Feature
{
    Unknown,
    AddConnection,
    WorkspaceManagement,
    SplitView,
    Sync,
    S3CompatibleProvider,
    AzureBlobProvider,
    GoogleCloudStorageProvider,
    SftpProvider,
    FtpProvider,
    SshProvider,
    Terminal,
    GoogleDriveProvider,
    DropboxProvider,
    OneDriveProvider,
}
