using Allalin.Core;

namespace Allalin.UI;

/// <summary>The words the Permissions screen shows.</summary>
public static class SharingPermissionsText
{
	/// <summary>What the screen is called.</summary>
	public static string PermissionsText => Localization.Localized.Of("Permissions");
	/// <summary>What the screen is for.</summary>
	public static string Explanation => Localization.Localized.Of("Choose what this device can do with each Workspace and Connection. Nothing is shared until you allow it. A Workspace's access is the default for the Connections you share from it, and each Connection can follow that default or have its own. Changes apply to the device's next request without pairing it again.");
	/// <summary>What is shown before there is anything to share.</summary>
	public static string NoWorkspacesText => Localization.Localized.Of("There are no Workspaces to share yet.");
	/// <summary>Saves edited permissions.</summary>
	public static string SaveText => Localization.Localized.Of("Save permissions");
	/// <summary>Reported once permissions are saved.</summary>
	public static string SavedText => Localization.Localized.Of("Permissions saved. The device's next request uses them.");
	/// <summary>Reported when permissions cannot be saved.</summary>
	public static string SaveFailedText => Localization.Localized.Of("The permissions could not be saved.");
	/// <summary>Reported when permissions cannot be read.</summary>
	public static string LoadFailedText => Localization.Localized.Of("The permissions could not be read.");

	/// <summary>The state a role is reported as.</summary>
	public static string RoleLabel(SharingRole? role, SharingScope scope) => role switch
	{
		null => NotSharedText,
		SharingRole.NoAccess => NotSharedText,
		SharingRole.ReadOnly => ReadOnlyText,
		SharingRole.ReadWrite => ReadWriteText,
		SharingRole.SameAsWorkspace => SameAsWorkspaceText,
		_ => CustomText
	};

	/// <summary>The state of a scope that is not shared with the device.</summary>
	public static string NotSharedText => Localization.Localized.Of("Not shared");
	/// <summary>No access.</summary>
	public static string NoAccessText => Localization.Localized.Of("No access");
	/// <summary>Read only.</summary>
	public static string ReadOnlyText => Localization.Localized.Of("Read only");
	/// <summary>Read and write.</summary>
	public static string ReadWriteText => Localization.Localized.Of("Read and write");
	/// <summary>Permissions the named presets do not cover.</summary>
	public static string CustomText => Localization.Localized.Of("Custom");
	/// <summary>A Connection taking its Workspace's permissions.</summary>
	public static string SameAsWorkspaceText => Localization.Localized.Of("Same as its Workspace");

	/// <summary>Browsing files.</summary>
	public static string BrowseText => Localization.Localized.Of("Browse");
	/// <summary>Downloading files.</summary>
	public static string DownloadText => Localization.Localized.Of("Download");
	/// <summary>Uploading files.</summary>
	public static string UploadText => Localization.Localized.Of("Upload");
	/// <summary>Creating folders.</summary>
	public static string CreateFolderText => Localization.Localized.Of("Create folders");
	/// <summary>Renaming files.</summary>
	public static string RenameText => Localization.Localized.Of("Rename");
	/// <summary>Moving files.</summary>
	public static string MoveText => Localization.Localized.Of("Move");
	/// <summary>Deleting files.</summary>
	public static string DeleteText => Localization.Localized.Of("Delete");

	/// <summary>The accessible name of one device's card.</summary>
	public static string PermissionsNameFor(string device) => Localization.Localized.Format("Permissions for {0}", device);
	/// <summary>The accessible name of a scope's radio group.</summary>
	public static string AccessNameFor(string scope) => Localization.Localized.Format("Access to {0}", scope);
	/// <summary>The accessible name of one permission's checkbox.</summary>
	public static string PermissionNameFor(SharingPermissions permission, string scope) => permission switch
	{
		SharingPermissions.Browse => Localization.Localized.Format("Allow browsing {0}", scope),
		SharingPermissions.Download => Localization.Localized.Format("Allow downloading from {0}", scope),
		SharingPermissions.Upload => Localization.Localized.Format("Allow uploading to {0}", scope),
		SharingPermissions.CreateFolder => Localization.Localized.Format("Allow creating folders in {0}", scope),
		SharingPermissions.Rename => Localization.Localized.Format("Allow renaming in {0}", scope),
		SharingPermissions.Move => Localization.Localized.Format("Allow moving in {0}", scope),
		_ => Localization.Localized.Format("Allow deleting in {0}", scope)
	};
	/// <summary>The accessible name of one Connection's card.</summary>
	public static string ConnectionsNameFor(string workspace) => Localization.Localized.Format("Connections in {0}", workspace);
}
