/*
 * Supplies the strings the Sharing section displays. Fixed text goes through Localized.Of, and
 * text with values goes through Localized.Format with numbered placeholders. Each property is
 * expression-bodied, so it calls Localized again on every read instead of caching a string here.
 */
using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>The words the sidebar's Sharing section shows.</summary>
public static class SharedResourcesText
{
    public static string SharedWithMeHeading => Localized.Of("Shared with me");

    public static string SharedByMeHeading => Localized.Of("Shared by me");

    public static string SharedWithMeListName => Localized.Of("Connections other devices share with this one");

    public static string SharedByMeListName => Localized.Of("What this device shares");

    public static string NothingSharedWithMeText => Localized.Of("No paired device shares anything with this one yet.");

    public static string NothingSharedByMeText => Localized.Of("This device shares nothing yet. Share a Workspace or a Connection from its menu.");

    /// <summary>
    /// Used in place of recipient lists when the paired devices could not be read, while the shared
    /// items themselves are still listed.
    /// </summary>
    public static string RecipientsUnreadableText => Localized.Of("The paired devices could not be read, so who each item is shared with is not shown.");

    public static string LoadFailedText => Localized.Of("What is shared could not be read.");

    public static string RefreshText => Localized.Of("Refresh shared items");

    public static string WorkspaceKindText => Localized.Of("Workspace");

    public static string ShowSectionText => Localized.Of("show");

    public static string HideSectionText => Localized.Of("hide");

    public static string InUseText => Localized.Of("In use now");

    public static string NeverUsedText => Localized.Of("Not used yet");

    public static string ManageText => Localized.Of("Manage sharing");

    public static string OwnerCheckingText => Localized.Of("Checking whether the owner is reachable...");

    public static string OwnerOnlineText => Localized.Of("Owner reachable");

    public static string OwnerOfflineText => Localized.Of("Owner not reachable");

    /// <summary>
    /// A count of 1 picks the singular text. Every other count, zero included, uses the plural
    /// format, so 0 gives "0 invitations waiting".
    /// </summary>
    public static string InvitationsWaitingFor(int count)
        => count == 1
            ? Localized.Of("1 invitation waiting")
            : Localized.Format("{0} invitations waiting", count);

    /// <summary>
    /// Same singular rule as above: 1 gives "1 Connection" and 4 gives "4 Connections".
    /// </summary>
    public static string ConnectionCountFor(int count)
        => count == 1
            ? Localized.Of("1 Connection")
            : Localized.Format("{0} Connections", count);

    /// <summary>
    /// The clock goes straight to TimestampText.Relative, which words the time relative to it. A
    /// null clock is passed on unchanged.
    /// </summary>
    public static string LastUsedFor(DateTimeOffset used, TimeProvider? clock)
        => Localized.Format("Last used {0}", TimestampText.Relative(used, clock));

    /// <summary>Where one recipient's invitation stands, in the word for what is shared.</summary>
    public static string StatusText(SharedRecipientStatus status, SharedResourceKind kind, int connectionCount) => status switch
    {
        SharedRecipientStatus.Waiting => Localized.Of("Invitation waiting for the device"),
        SharedRecipientStatus.Delivered => Localized.Of("Invitation delivered"),
        SharedRecipientStatus.Accepted => kind == SharedResourceKind.Workspace && connectionCount != 1
            ? Localized.Of("Accepted")
            : Localized.Of("Invitation accepted"),
        SharedRecipientStatus.Declined => Localized.Of("Invitation declined"),
        SharedRecipientStatus.Expired => Localized.Of("Invitation expired"),
        _ => Localized.Of("Shared"),
    };

    /// <summary>
    /// Joins four already localized parts into one line: the device name before the colon, then
    /// access, status and use in that order.
    /// </summary>
    public static string RecipientNameFor(string device, string access, string status, string use)
        => Localized.Format("{0}: {1}, {2}, {3}", device, access, status, use);

    public static string SharedItemNameFor(string name, string owner)
        => Localized.Format("{0}, shared by {1}", name, owner);

    public static string ManageNameFor(string name) => Localized.Format("Manage sharing of {0}", name);

    public static string RecipientsNameFor(string name) => Localized.Format("Devices {0} is shared with", name);

    /// <summary>
    /// Same singular rule: 1 gives "Shared with 1 device", and 0 or 2 use the plural format.
    /// </summary>
    public static string SharedWithCountFor(int count)
        => count == 1
            ? Localized.Of("Shared with 1 device")
            : Localized.Format("Shared with {0} devices", count);
}
