using Allalin.Core;

namespace Allalin.UI;

/// <summary>
/// Maps each provider type onto the storage-kind axis the card icon is drawn along.
///
/// The card's icon names what kind of <i>storage</i> a Connection is, not which product: object
/// storage, a file server, or a cloud drive. A new product therefore accrues an icon only when it
/// reads as a new kind.
/// </summary>
public static class StorageKinds
{
	/// <summary>
	/// The card icon family <paramref name="providerType"/> names. A provider type not listed
	/// here is refused rather than given a guessed family.
	/// </summary>
	public static StorageKind Of(ProviderType providerType) => providerType switch
	{
		ProviderType.AmazonS3 or ProviderType.S3Compatible or ProviderType.AliyunOss
			=> StorageKind.ObjectStorage,
		ProviderType.Ftp or ProviderType.Sftp or ProviderType.WebDav
			=> StorageKind.FileServer,
		ProviderType.GoogleDrive or ProviderType.Dropbox or ProviderType.OneDrive
			=> StorageKind.CloudDrive,
		_ => throw new ArgumentOutOfRangeException(nameof(providerType), providerType, null),
	};
}
