using Allalin.Core;
using Allalin.Providers;

namespace Allalin.UI;

/// <summary>
/// The provider behind each storage kind, built without connecting, so what a kind can do is known
/// before any connection of it is opened.
/// </summary>
internal static class ProviderModules
{
    /// <summary>An unconnected provider of <paramref name="providerType"/>, or null for a kind with none.</summary>
    public static ICloudProvider? CreateFor(ProviderType providerType) => providerType switch
    {
        ProviderType.AmazonS3 => new S3Provider(config => config.CreateClient()),
        ProviderType.AzureBlob => new AzureBlobProvider(config => config.CreateContainerClient()),
        ProviderType.GoogleCloudStorage => new GcsProvider(),
        ProviderType.Sftp => new SftpProvider(NoTrustedHostKeys.Instance),
        ProviderType.Ftp => new FtpProvider(),
        ProviderType.Ssh => new SshProvider(NoTrustedHostKeys.Instance),
        ProviderType.GoogleDrive => new GoogleDriveProvider(),
        ProviderType.Dropbox => new DropboxProvider(),
        ProviderType.OneDrive => new OneDriveProvider(),
        _ => null,
    };
}
