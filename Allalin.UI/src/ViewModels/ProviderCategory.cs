namespace Allalin.UI.ViewModels;

/// <summary>The three groups the add-connection dialog's provider screen is split into — headings, not a second column of navigation.</summary>
public enum ProviderCategory
{
    /// <summary>Amazon S3-compatible services, including every S3-compatible endpoint — there's no tile per vendor, the generic entry covers them.</summary>
    ObjectStorage = 1,

    /// <summary>Remote protocols. This enum is presentation grouping only.</summary>
    RemoteProtocol,

    /// <summary>Cloud drives — distinct from object storage.</summary>
    CloudDrive,
}
