using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>The words the Share workspace window shows.</summary>
public static class WorkspaceSharingText
{
    /// <summary>
    /// Each of these is computed on every read, so it follows whatever Localized gives at that
    /// moment; a caller that stores the string keeps the wording it read.
    /// </summary>
    public static string MenuText => Localized.Of("Share workspace...");

    public static string Title => Localized.Of("Share workspace");

    public static string Intro => Localized.Of("Choose the paired devices this Workspace is shared with, the access each gets by default, and which of its Connections they may use. They use them through this computer, so credentials never leave it.");

    public static string LoadingText => Localized.Of("Reading who this Workspace is shared with...");

    public static string LoadFailedText => Localized.Of("Who this Workspace is shared with could not be read.");

    public static string ShareNewConnectionsText => Localized.Of("Share new Connections in this Workspace automatically");

    public static string ShareNewConnectionsHint => Localized.Of("A Connection added to this Workspace later is offered to every device it is shared with, with that device's default access.");

    public static string RecipientsHeading => Localized.Of("Shared with");

    public static string RecipientsListName => Localized.Of("Devices this Workspace is shared with");

    public static string NoRecipientsText => Localized.Of("This Workspace is not shared with any device.");

    public static string AddDevicesHeading => Localized.Of("Share with more devices");

    public static string NoMoreDevicesText => Localized.Of("Every paired device already has this Workspace. Pair another in Settings, under Devices.");

    public static string NewConnectionsHeading => Localized.Of("Connections they may use");

    public static string NewConnectionsHint => Localized.Of("A Connection left not shared stays on this computer only.");

    public static string NewConnectionsListName => Localized.Of("Connections to share");

    public static string AddText => Localized.Of("Share workspace");

    public static string ConnectionsHeading => Localized.Of("Connections");

    public static string AllConnectionsText => Localized.Of("Share all");

    public static string NoConnectionsButtonText => Localized.Of("Share none");

    public static string RemoveText => Localized.Of("Stop sharing workspace");

    public static string RemovedText => Localized.Of("Sharing stopped. The device has no access to this Workspace now.");

    public static string RemoveQuestionDetail => Localized.Of("The device loses access to every Connection of this Workspace at once, including any transfer it has in progress.");

    /// <summary>
    /// The device's name goes in as {0}, here and in the other For methods that take only a device.
    /// </summary>
    public static string DefaultAccessFor(string device) => Localized.Format("Default access for {0}", device);

    /// <summary>
    /// For 2 shared of 5 the English reads "2 of 5 Connections shared"; shared is {0} and total is
    /// {1}.
    /// </summary>
    public static string SharedCountFor(int shared, int total) => Localized.Format("{0} of {1} Connections shared", shared, total);

    public static string ConnectionsNameFor(string device) => Localized.Format("Connections {0} may use", device);

    public static string AllConnectionsNameFor(string device) => Localized.Format("Share every Connection with {0}", device);

    public static string NoConnectionsNameFor(string device) => Localized.Format("Share no Connection with {0}", device);

    public static string RemoveNameFor(string device) => Localized.Format("Stop sharing this Workspace with {0}", device);

    /// <summary>
    /// The workspace fills {0} and the device {1}; a translation that reorders the sentence must
    /// keep each number with its meaning.
    /// </summary>
    public static string RemoveQuestionFor(string workspace, string device) => Localized.Format("Stop sharing {0} with {1}?", workspace, device);
}
