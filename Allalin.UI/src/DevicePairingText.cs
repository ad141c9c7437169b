using System.Globalization;
using Allalin.Security;
using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>
/// The words and numbers Allalin shows while two devices are being paired, in one place.
/// </summary>
/// <remarks>
/// Two jobs. The first is keeping the wording in one place, because it has to do exactly one
/// job: tell the person which device is asking and show them the code to compare with the
/// other screen. The second is translating the verdicts of a failed device link into
/// something a person can act on.
/// </remarks>
public static class DevicePairingText
{
    /// <summary>The heading of the incoming-request dialog.</summary>
    public static string IncomingTitle => Localized.Of("Pair with another device?");

    /// <summary>The heading of the screen on the device that asked.</summary>
    public static string OutgoingTitle => Localized.Of("Confirm the pairing code");

    /// <summary>The label above the name the other device announced.</summary>
    public static string DeviceLabel => Localized.Of("Device");

    /// <summary>The label above the fingerprint of that device's identity.</summary>
    public static string FingerprintLabel => Localized.Of("Fingerprint");

    /// <summary>The label above the code both devices show.</summary>
    public static string CodeLabel => Localized.Of("Pairing code");

    /// <summary>Approves a pairing. Always a phrase about the code, never a bare verb.</summary>
    public static string ApproveText => Localized.Of("The codes match, pair");

    /// <summary>Declines a pairing.</summary>
    public static string DeclineText => Localized.Of("Do not pair");

    /// <summary>The warning shown when the announced name matches a device already trusted here.</summary>
    public static string ReplacesTrustedKeysWarning => Localized.Of(
        "This device was paired before with different keys. Unless Allalin was reinstalled "
        + "or reset on it, someone may be pretending to be it. Do not pair if you are unsure.");

    /// <summary>The name shown for a device that announced none.</summary>
    public static string UnnamedDevice => Localized.Of("Unnamed device");

    /// <summary>The heading of the list of paired devices.</summary>
    public static string PairedHeading => Localized.Of("Paired devices");

    /// <summary>Why the list is worth reading: who can open a connection to this device.</summary>
    public static string PairedExplanation => Localized.Of(
        "These devices can open an encrypted connection to this one. Remove a device to stop "
        + "trusting it; it then has to be paired again before it can connect.");

    /// <summary>Shown when there is nothing paired yet.</summary>
    public static string NoPairedDevicesText => Localized.Of("No devices are paired yet.");

    /// <summary>The heading of the list of Allalin devices found on the local network.</summary>
    public static string NearbyHeading => Localized.Of("Allalin devices nearby");

    /// <summary>Why the list is worth reading, and what pairing does about it.</summary>
    public static string NearbyExplanation => Localized.Of(
        "Other Allalin devices on this private network. Pairing asks a person on both devices "
        + "to check that they show the same code.");

    /// <summary>Shown when a search finished and found no other device.</summary>
    public static string NoNearbyDevicesText => Localized.Of("No other Allalin devices have been found on this network.");

    /// <summary>The verb on each nearby device's pairing button.</summary>
    public static string PairText => Localized.Of("Pair");

    /// <summary>The verb on the search button.</summary>
    public static string SearchText => Localized.Of("Search again");

    /// <summary>The verb on each paired device's remove button.</summary>
    public static string RemoveText => Localized.Of("Remove");

    /// <summary>The heading of the confirmation dialog asked before a removal.</summary>
    public static string RemoveTitle => Localized.Of("Remove paired device");

    /// <summary>
    /// The paragraph of that dialog, naming the consequence of the removal.
    /// </summary>
    public static string RemoveDetail => Localized.Of(
        "Allalin will refuse connections from this device until the two are paired again. "
        + "Nothing on the other device is changed.");

    /// <summary>Closes a request that was declined: nothing was trusted on either side.</summary>
    public static string DeclinedHereText => Localized.Of("Pairing was cancelled. No device was trusted.");

    /// <summary>Shown when the list of paired devices cannot be read.</summary>
    public static string ListUnreadableText => Localized.Of("Allalin could not read its list of paired devices. The reason is in the log.");

    /// <summary>Shown when removing a device from the list failed.</summary>
    public static string RemoveFailedText => Localized.Of("Allalin could not update its list of paired devices. The reason is in the log.");

    /// <summary>Shown when a pairing attempt failed.</summary>
    public static string PairFailedText => Localized.Of("Allalin could not pair with that device. The reason is in the log.");

    /// <summary>A name, or the placeholder for a device that announced none.</summary>
    public static string NameOrUnnamed(string? name) =>
        string.IsNullOrEmpty(name) ? UnnamedDevice : name;

    /// <summary>States who asked, entirely in terms a person can check.</summary>
    public static string IncomingExplanationFor(string? name) =>
        Localized.Format(
            "“{0}” wants to pair with this device. Approve only if you started the pairing on "
            + "that device and it shows exactly the same code as below.",
            NameOrUnnamed(name));

    /// <summary>States the instruction the device that asked has to carry out.</summary>
    public static string OutgoingExplanationFor(string? name) =>
        Localized.Format(
            "Check that “{0}” shows exactly the same code as below, and approve the pairing "
            + "there too. If the codes differ, do not pair: someone may be intercepting the "
            + "connection.",
            NameOrUnnamed(name));

    /// <summary>The label on a nearby device's pair button.</summary>
    public static string PairNameFor(string? name) =>
        Localized.Format("Pair with {0}", NameOrUnnamed(name));

    /// <summary>The label on a paired device's remove button.</summary>
    public static string RemoveNameFor(string? name) =>
        Localized.Format("Remove the paired device {0}", NameOrUnnamed(name));

    /// <summary>The question the removal dialog opens with, naming the device.</summary>
    public static string RemoveQuestionFor(string? name) =>
        Localized.Format("Stop trusting {0}?", NameOrUnnamed(name));

    /// <summary>When a device was paired, shown as its second line.</summary>
    public static string PairedOnFor(string date) =>
        Localized.Format("Paired {0}", date);

    /// <summary>The pairing screen while it is waiting on the two codes to match.</summary>
    public static string PairingWithFor(string? name) =>
        Localized.Format("Pairing with {0}. Compare the code on both devices.", NameOrUnnamed(name));

    /// <summary>The confirmation line after two devices end up paired.</summary>
    public static string PairedWithFor(string? name) =>
        Localized.Format("Paired with {0}.", NameOrUnnamed(name));

    /// <summary>Shown on the requesting device when the other device declined.</summary>
    public static string DeclinedByPeerFor(string? name) =>
        Localized.Format("{0} did not approve the pairing. No device was trusted.", NameOrUnnamed(name));

    /// <summary>
    /// The translated form of a verdict, for the screen.
    /// </summary>
    public static string FailureText(DeviceLinkFailure failure, int? port = null) => failure switch {
        DeviceLinkFailure.VerificationFailed => Localized.Of(
            "That device could not prove its identity, so Allalin closed the connection."),
        DeviceLinkFailure.NotTrusted => Localized.Of(
            "That device does not trust this one. Pair the two devices again."),
        DeviceLinkFailure.PeerBusy => Localized.Of(
            "That device is busy with another pairing request. Try again in a moment."),
        DeviceLinkFailure.IncompatibleVersion => Localized.Of(
            "That device runs a version of Allalin that cannot pair with this one."),
        DeviceLinkFailure.TimedOut => Localized.Of(
            "The pairing timed out before both devices approved it."),
        DeviceLinkFailure.SameDevice => Localized.Of(
            "That is this device."),
        DeviceLinkFailure.Unavailable => Localized.Of(
            "That device is not accepting connections right now."),
        DeviceLinkFailure.ConnectionRefused => Localized.Of(
            "That device is on the network, but Allalin is not accepting connections there. "
            + "Make sure Allalin is open on that device, then try again."),
        DeviceLinkFailure.ConnectTimedOut => Localized.Format(
            "That device did not answer. Its firewall may be blocking Allalin: on that device, "
            + "allow Allalin on private networks (TCP port {0}), then try again.",
            (port ?? 47827).ToString(CultureInfo.InvariantCulture)),
        DeviceLinkFailure.ClosedByPeer => Localized.Of(
            "That device closed the connection before a secure link was set up. Make sure both "
            + "devices run the same version of Allalin and are on the same private network."),
        DeviceLinkFailure.InvalidEndpoint => Localized.Of(
            "Allalin has no usable network address for that device. Search again, then try again."),
        DeviceLinkFailure.SecureLinkFailed => Localized.Of(
            "Allalin and that device could not set up a secure TLS 1.3 connection. One of the "
            + "two systems may not support TLS 1.3."),
        _ => Localized.Of("Allalin could not reach that device on the local network.")
    };
}
