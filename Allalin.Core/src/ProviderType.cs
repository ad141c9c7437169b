namespace Allalin.Core;

/// <summary>
/// The kind of storage a Connection reaches: one member per kind, so the add-connection wizard,
/// drive mounting, icons and the provider factory all name a kind the same way.
/// </summary>
public enum ProviderType
{
    /// <summary>
    /// Unknown is the zero default and names no kind.
    /// </summary>
    Unknown,
    AmazonS3,
    AzureBlob,
    GoogleCloudStorage,
    Sftp,
    Ftp,
    Ssh,
    GoogleDrive,
    Dropbox,
    OneDrive,

    /// <summary>
    /// The members below are named only by icons, categories and reuse rules; no form creates them.
    /// </summary>
    S3Compatible,
    AliyunOss,
    WebDav,
    Box,
    SharePoint,
    RClone,
}
