using Allalin.Core;

namespace Allalin.UI;

/// <summary>The words the sharing screens show.</summary>
public static class SharingText
{
	/// <summary>The action that opens the panel.</summary>
	public static string ShareMenuText => Localization.Localized.Of("Share connection...");
	/// <summary>What a shared Connection's action says instead, for Connections shared with this device.</summary>
	public static string ManageMenuText => Localization.Localized.Of("Manage sharing...");
	/// <summary>Title of the panel for a Connection it has not been shared with.</summary>
	public static string ShareTitle => Localization.Localized.Of("Share connection");
	/// <summary>Title of the panel for a Connection that has already been shared.</summary>
	public static string ManageTitle => Localization.Localized.Of("Manage sharing");
	/// <summary>Tells the user what sharing does with one Connection.</summary>
	public static string ShareIntro => Localization.Localized.Of("Choose the paired devices to share this Connection with and what they may do. They use it through this computer, so its credentials and settings never leave it.");
	/// <summary>Tells the user what the panel with shares already is.</summary>
	public static string ManageIntro => Localization.Localized.Of("These devices can use this Connection through this computer. Change what each may do, send its invitation again or stop sharing with it.");
	/// <summary>Heading of the list of paired devices.</summary>
	public static string DevicesHeading => Localization.Localized.Of("Paired devices");
	/// <summary>Accessible name of the list of devices the Connection may be shared with.</summary>
	public static string DevicesListName => Localization.Localized.Of("Paired devices to share with");
	/// <summary>Accessible name of the list of devices the Connection is already shared with.</summary>
	public static string RecipientsListName => Localization.Localized.Of("Devices this Connection is shared with");
	/// <summary>Heading of the access a device is offered.</summary>
	public static string AccessHeading => Localization.Localized.Of("Access");
	/// <summary>Shown when there is no paired device to share with.</summary>
	public static string NoPairedDevicesText => Localization.Localized.Of("No devices are paired with this computer yet. Pair one in Settings, under Security, then share this Connection with it.");
	/// <summary>Shown when the Connection is shared with no one.</summary>
	public static string NotSharedText => Localization.Localized.Of("This Connection is not shared with any device.");
	/// <summary>Shown while the paired devices are being read.</summary>
	public static string LoadingText => Localization.Localized.Of("Reading paired devices...");
	/// <summary>Shown when the paired devices cannot be read.</summary>
	public static string LoadFailedText => Localization.Localized.Of("The paired devices could not be read.");
	/// <summary>The action that checks the network for paired devices again.</summary>
	public static string SearchText => Localization.Localized.Of("Look again");
	/// <summary>The accessible name of that action.</summary>
	public static string SearchName => Localization.Localized.Of("Look for paired devices on this network again");
	/// <summary>Says an availability check is under way.</summary>
	public static string CheckingText => Localization.Localized.Of("Looking on this network...");
	/// <summary>Badge for a paired device found open on this network.</summary>
	public static string OnNetworkText => Localization.Localized.Of("On this network");
	/// <summary>Badge for a paired device that is not running on this network.</summary>
	public static string NotOnNetworkText => Localization.Localized.Of("Not found on this network");
	/// <summary>The action that sends the invitations.</summary>
	public static string SendText => Localization.Localized.Of("Send invitations");
	/// <summary>The action that dismisses a panel.</summary>
	public static string CloseText => Localization.Localized.Of("Close");
	/// <summary>Shown while shares are being recorded.</summary>
	public static string SendingText => Localization.Localized.Of("Sharing...");
	/// <summary>Shown when the shares cannot be recorded.</summary>
	public static string ShareFailedText => Localization.Localized.Of("The Connection could not be shared.");
	/// <summary>Shown when the user has not chosen a device.</summary>
	public static string SelectDevicesText => Localization.Localized.Of("Choose at least one device to share with.");
	/// <summary>Shown when a device would receive no access at all.</summary>
	public static string CustomNeedsPermissionText => Localization.Localized.Of("Choose at least one thing the devices may do.");
	/// <summary>Reports that every recipient has its invitation now.</summary>
	public static string DeliveredText => Localization.Localized.Of("Shared, and the device was told.");
	/// <summary>Reports that at least one recipient is asleep.</summary>
	public static string WaitingText => Localization.Localized.Of("Shared. The device is told when it is next found on this network.");
	/// <summary>A row's state once its invitation has been delivered.</summary>
	public static string InvitationDeliveredText => Localization.Localized.Of("Invitation delivered");
	/// <summary>A row's state while its invitation is waiting for the device.</summary>
	public static string InvitationWaitingText => Localization.Localized.Of("Invitation waiting for the device");
	/// <summary>A row's state for a share made directly in Settings.</summary>
	public static string NoInvitationText => Localization.Localized.Of("Shared through Settings");
	/// <summary>A Connection that takes its workspace's access.</summary>
	public static string ThroughWorkspaceText => Localization.Localized.Of("Through its Workspace");
	/// <summary>Saves a device's access.</summary>
	public static string SaveText => Localization.Localized.Of("Save access");
	/// <summary>Sends a device its invitation again.</summary>
	public static string ResendText => Localization.Localized.Of("Send again");
	/// <summary>Stops sharing with one device.</summary>
	public static string StopText => Localization.Localized.Of("Stop sharing");
	/// <summary>Shown when a change cannot be saved.</summary>
	public static string SaveFailedText => Localization.Localized.Of("The change could not be saved.");
	/// <summary>Reports a device no longer has access.</summary>
	public static string StoppedText => Localization.Localized.Of("Sharing stopped. The device has no access now.");
	/// <summary>The extra words that make stopping a share a considered act.</summary>
	public static string StopQuestionDetail => Localization.Localized.Of("The device loses access at once, including any transfer it has in progress. You can share the Connection with it again later.");
	/// <summary>Title shown for a Connection shared with this computer.</summary>
	public static string SharedWithYouTitle => Localization.Localized.Of("Connection shared with you");

	/// <summary>The state of a share once the device has accepted.</summary>
	public static string AlreadySharedFor(string role) => Localization.Localized.Format("Already shared: {0}", role);
	/// <summary>The accessible name of the action that shares with one device.</summary>
	public static string ShareWithName(string device) => Localization.Localized.Format("Share with {0}", device);
	/// <summary>The accessible name of a device's save action.</summary>
	public static string SaveNameFor(string device) => Localization.Localized.Format("Save access for {0}", device);
	/// <summary>The accessible name of a device's resend action.</summary>
	public static string ResendNameFor(string device) => Localization.Localized.Format("Send the invitation to {0} again", device);
	/// <summary>The accessible name of a device's stop action.</summary>
	public static string StopNameFor(string device) => Localization.Localized.Format("Stop sharing with {0}", device);
	/// <summary>The question asked before a share is stopped.</summary>
	public static string StopQuestionFor(string connection, string device) => Localization.Localized.Format("Stop sharing {0} with {1}?", connection, device);
	/// <summary>Reports how many recipients were reached.</summary>
	public static string SharedResultFor(int delivered, int total) => Localization.Localized.Format("Shared with {0} of {1} devices now; the rest are told when they are next found on this network.", delivered, total);
	/// <summary>Reports that every recipient was reached.</summary>
	public static string SharedAllText => Localization.Localized.Of("Shared, and every device was told.");

	/// <summary>A sharing invitation's state once it has been accepted.</summary>
	public static string InvitationAcceptedText => Localization.Localized.Of("Invitation accepted");
	/// <summary>A sharing invitation's state once it has been declined.</summary>
	public static string InvitationDeclinedText => Localization.Localized.Of("Invitation declined");
	/// <summary>A sharing invitation's state once it has expired.</summary>
	public static string InvitationExpiredText => Localization.Localized.Of("Invitation expired. Send it again to offer access.");

	/// <summary>The title shown with the invitation notice.</summary>
	public static string InvitationTitle => Localization.Localized.Of("Invitation to a shared Connection");
	/// <summary>The title shown when an invitation has been withdrawn.</summary>
	public static string InvitationWithdrawnTitle => Localization.Localized.Of("Invitation withdrawn");
	/// <summary>The title shown when a share is revoked after it was accepted.</summary>
	public static string SharingStoppedTitle => Localization.Localized.Of("Connection no longer shared");
	/// <summary>The status-centre action that opens the pending work.</summary>
	public static string ReviewText => Localization.Localized.Of("Review");
	/// <summary>The heading of the panel listing sharing invitations.</summary>
	public static string InvitationsTitle => Localization.Localized.Of("Sharing invitations");
	/// <summary>The action in Settings that opens the panel.</summary>
	public static string InvitationsMenuText => Localization.Localized.Of("Sharing invitations...");
	/// <summary>Tells the user what the panel is for.</summary>
	public static string InvitationsIntro => Localization.Localized.Of("Paired devices have offered these Connections to this computer. A Connection is added only after you accept it. It is used through the owner's computer, so its credentials never reach this one.");
	/// <summary>The accessible name of the list of invitations.</summary>
	public static string InvitationsListName => Localization.Localized.Of("Invitations to shared Connections");
	/// <summary>Shown when there are no invitations.</summary>
	public static string NoInvitationsText => Localization.Localized.Of("There are no invitations waiting for an answer.");
	/// <summary>Shown while the invitations are read.</summary>
	public static string InvitationsLoadingText => Localization.Localized.Of("Reading invitations...");
	/// <summary>Shown when the invitations cannot be read.</summary>
	public static string InvitationsLoadFailedText => Localization.Localized.Of("The invitations could not be read.");
	/// <summary>The action that accepts an invitation.</summary>
	public static string AcceptText => Localization.Localized.Of("Accept");
	/// <summary>The action that declines an invitation.</summary>
	public static string DeclineText => Localization.Localized.Of("Decline");
	/// <summary>The action that clears a finished invitation.</summary>
	public static string DismissText => Localization.Localized.Of("Dismiss");
	/// <summary>Shown while the answer is sent to the owner.</summary>
	public static string AcceptingText => Localization.Localized.Of("Asking the owner to confirm...");
	/// <summary>Shown while the refusal is sent to the owner.</summary>
	public static string DecliningText => Localization.Localized.Of("Declining...");
	/// <summary>Reported once the owner has confirmed the acceptance.</summary>
	public static string AcceptedResultText => Localization.Localized.Of("Accepted. The Connection is now shared with this computer.");
	/// <summary>Reported once the owner has been told the invitation was declined.</summary>
	public static string DeclinedResultText => Localization.Localized.Of("Declined. The owner is told when it can be reached.");
	/// <summary>Reported when the invitation ran out.</summary>
	public static string ExpiredResultText => Localization.Localized.Of("This invitation has expired. Ask the owner to send it again.");
	/// <summary>Reported when the owner no longer shares the Connection.</summary>
	public static string RevokedResultText => Localization.Localized.Of("The owner no longer shares this Connection, so it was not added.");
	/// <summary>Reported when the Connection or its permissions changed since the invitation was seen.</summary>
	public static string OfferChangedResultText => Localization.Localized.Of("The owner changed the access offered. Check it, then accept again.");
	/// <summary>Reported when nothing is waiting because the invitation was already answered.</summary>
	public static string NotWaitingResultText => Localization.Localized.Of("This invitation has already been answered.");
	/// <summary>Reported when the answer cannot be recorded locally.</summary>
	public static string AnswerFailedText => Localization.Localized.Of("The invitation could not be answered. Try again.");

	/// <summary>Tells the user who offered what.</summary>
	public static string InvitationMessageFor(string device, string connection) => Localization.Localized.Format("{0} wants to share {1} with this computer. Review the invitation to accept or decline it.", device, connection);
	/// <summary>Tells the user that an already-received offer was replaced.</summary>
	public static string InvitationChangedMessageFor(string device, string connection) => Localization.Localized.Format("{0} changed its invitation to share {1}. Review it before you accept.", device, connection);
	/// <summary>Tells the user that an accepted share was edited.</summary>
	public static string AccessChangedMessageFor(string device, string connection) => Localization.Localized.Format("{0} changed what this computer may do with {1}.", device, connection);
	/// <summary>Tells the user a pending invitation is gone.</summary>
	public static string InvitationWithdrawnMessageFor(string device, string connection) => Localization.Localized.Format("{0} withdrew its invitation to share {1}.", device, connection);
	/// <summary>Tells the user a revocation was received.</summary>
	public static string SharingStoppedMessageFor(string device, string connection) => Localization.Localized.Format("{0} stopped sharing {1} with this computer.", device, connection);

	/// <summary>Summarises the work waiting in the status centre.</summary>
	public static string InvitationsWaitingMessageFor(int count)
		=> count == 1
			? Localization.Localized.Of("1 invitation to a shared Connection is waiting for your answer.")
			: Localization.Localized.Format("{0} invitations to shared Connections are waiting for your answer.", count);

	/// <summary>Names the computer that offered the Connection.</summary>
	public static string FromDeviceFor(string device) => Localization.Localized.Format("From {0}", device);
	/// <summary>Names the access in plain words.</summary>
	public static string AccessSummaryFor(string access) => Localization.Localized.Format("Access: {0}", access);
	/// <summary>States when an offer stops being answerable.</summary>
	public static string ExpiresOnFor(string when) => Localization.Localized.Format("Expires {0}", when);
	/// <summary>Explains why the owner could not be asked, while leaving the user able to try again.</summary>
	public static string OwnerUnavailableFor(string device) => Localization.Localized.Format("{0} cannot be reached right now. Make sure Allalin is running on it on this network, then try again.", device);

	/// <summary>Accessible name of an invitation's answer action.</summary>
	public static string AcceptNameFor(string connection, string device) => Localization.Localized.Format("Accept {0} from {1}", connection, device);
	/// <summary>Accessible name of an invitation's refusal action.</summary>
	public static string DeclineNameFor(string connection, string device) => Localization.Localized.Format("Decline {0} from {1}", connection, device);
	/// <summary>Accessible name of an invitation's dismissal action.</summary>
	public static string DismissNameFor(string connection, string device) => Localization.Localized.Format("Dismiss {0} from {1}", connection, device);

	/// <summary>Summarises the recipients of a Connection.</summary>
	public static string SharedWithCountFor(int count)
		=> count == 1
			? Localization.Localized.Of("Shared with 1 device")
			: Localization.Localized.Format("Shared with {0} devices", count);

	/// <summary>Renders a permission set in plain words.</summary>
	public static string AccessDescriptionFor(SharingPermissions permissions)
	{
		// The two presets are matched exactly first, so a set equal to one of them reads as its
		// plain name rather than a list of its parts.
		if (permissions == SharingRoles.ReadOnly)
		{
			return SharingPermissionsText.ReadOnlyText;
		}

		if (permissions == SharingRoles.All)
		{
			return SharingPermissionsText.ReadWriteText;
		}

		// A set that matches neither preset is listed part by part, in the fixed order of the
		// array below, whatever order the flags were combined in.
		var names = new List<string>();

		// This array decides both which permissions can appear in the description and the order
		// they are named in; a flag not listed here is never shown.
		foreach (var (permission, name) in new (SharingPermissions Permission, string Name)[]
		{
			(SharingPermissions.Browse, SharingPermissionsText.BrowseText),
			(SharingPermissions.Download, SharingPermissionsText.DownloadText),
			(SharingPermissions.Upload, SharingPermissionsText.UploadText),
			(SharingPermissions.CreateFolder, SharingPermissionsText.CreateFolderText),
			(SharingPermissions.Rename, SharingPermissionsText.RenameText),
			(SharingPermissions.Move, SharingPermissionsText.MoveText),
			(SharingPermissions.Delete, SharingPermissionsText.DeleteText)
		})
		{
			// Each flag is tested through SharingRoles.Grants rather than by a bit test here, so
			// the description follows whatever that method counts as granted.
			if (SharingRoles.Grants(permissions, permission))
			{
				names.Add(name);
			}
		}

		// An empty set still gets the Custom label, followed by empty parentheses. For example,
		// browse plus upload alone gives "Custom (Browse, Upload)".
		return SharingPermissionsText.CustomText + " (" + string.Join(", ", names) + ")";
	}

	/// <summary>Renders a named role for Connections, where it may mean the Workspace's access.</summary>
	public static string RoleText(SharingRole role)
		=> SharingPermissionsText.RoleLabel(role, SharingScope.Connection);
}
