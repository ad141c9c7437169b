using Allalin.Core;

namespace Allalin.UI;

/// <summary>Asks an <see cref="IFeatureGate"/> about a storage kind: each kind is offered under the
/// <see cref="Feature"/> of its provider.</summary>
public static class FeatureGates
{
    public static bool IsAllowed(IFeatureGate gate, ProviderType providerType)
    {
        ArgumentNullException.ThrowIfNull(gate);
        return gate.Check(FeatureOf(providerType)).IsAllowed;
    }

    /// <summary>A kind with no provider feature of its own is <see cref="Feature.Unknown"/>, which no gate refuses.</summary>
    public static Feature FeatureOf(ProviderType providerType) => providerType switch
    {
        ProviderType.AmazonS3 or ProviderType.S3Compatible => Feature.S3CompatibleProvider,
        ProviderType.AzureBlob => Feature.AzureBlobProvider,
        ProviderType.GoogleCloudStorage => Feature.GoogleCloudStorageProvider,
        ProviderType.Sftp => Feature.SftpProvider,
        ProviderType.Ftp => Feature.FtpProvider,
        ProviderType.Ssh => Feature.SshProvider,
        ProviderType.GoogleDrive => Feature.GoogleDriveProvider,
        ProviderType.Dropbox => Feature.DropboxProvider,
        ProviderType.OneDrive => Feature.OneDriveProvider,
        _ => Feature.Unknown,
    };
}
