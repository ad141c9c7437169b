/*
 * Turns a DeviceLinkFailure into a fixed, user-facing message that is passed to the base
 * exception. The failure value is kept for callers to branch on. The message is fixed at
 * construction, so Attempts, which only this assembly can set through init, never changes the
 * text.
 */
namespace Allalin.Security;

/// <summary>
/// A device link failure, carrying a message that can be shown to the user.
/// </summary>
public sealed class DeviceLinkException : Exception
{
    /// <summary>
    /// The message comes only from the failure value. The inner exception, if any, is kept for
    /// diagnosis and does not change the text.
    /// </summary>
    public DeviceLinkException(DeviceLinkFailure failure, Exception? innerException = null)
        : base(MessageFor(failure), innerException)
    {
        Failure = failure;
    }

    public DeviceLinkFailure Failure { get; }

    /// <summary>
    /// Defaults to an empty list, so readers never see null when the thrower sets nothing.
    /// </summary>
    public IReadOnlyList<DeviceLinkAttempt> Attempts { get; internal init; } = [];

    /// <summary>
    /// Any value without its own arm, including a number cast to the enum that has no named member,
    /// gets the generic local-network message.
    /// </summary>
    public static string MessageFor(DeviceLinkFailure failure) => failure switch
    {
        DeviceLinkFailure.VerificationFailed =>
            "The other device could not prove it is the Allalin device it claims to be, so Allalin closed the connection.",
        DeviceLinkFailure.NotTrusted =>
            "The other device does not trust this one. Pair the two devices again.",
        DeviceLinkFailure.PeerBusy =>
            "The other device is busy with another pairing request. Try again in a moment.",
        DeviceLinkFailure.IncompatibleVersion =>
            "The other device runs a version of Allalin that cannot pair with this one.",
        DeviceLinkFailure.TimedOut =>
            "The other device took too long to answer.",
        DeviceLinkFailure.SameDevice =>
            "That is this device.",
        DeviceLinkFailure.Unavailable =>
            "The other device is not accepting connections right now.",
        DeviceLinkFailure.ConnectionRefused =>
            "The other device is on the network, but Allalin is not accepting connections there.",
        DeviceLinkFailure.ConnectTimedOut =>
            "The other device did not answer. Its firewall may be blocking Allalin.",
        DeviceLinkFailure.ClosedByPeer =>
            "The other device closed the connection before a secure link was set up.",
        DeviceLinkFailure.InvalidEndpoint =>
            "Allalin has no usable network address for the other device.",
        DeviceLinkFailure.SecureLinkFailed =>
            "Allalin and the other device could not set up a secure TLS 1.3 connection.",
        _ =>
            "Allalin could not reach the other device on the local network.",
    };
}
