namespace Allalin.Security;

/// <summary>
/// The exception a <see cref="DeviceSession"/> raises. <see cref="RequestMayHaveBeenDelivered"/>
/// tells a caller whether the other device may already have acted on the request. A
/// non-idempotent request should therefore be retried only when it cannot have been delivered.
/// </summary>
public sealed class DeviceSessionException : Exception
{
    public DeviceSessionException(
        DeviceSessionFailure failure,
        bool requestMayHaveBeenDelivered = false,
        Exception? innerException = null
    )
        : base(MessageFor(failure), innerException)
    {
        Failure = failure;
        RequestMayHaveBeenDelivered = requestMayHaveBeenDelivered;
    }

    /// <summary>
    /// The failure is also mapped to the message text when the exception is built.
    /// </summary>
    public DeviceSessionFailure Failure { get; }
    public bool RequestMayHaveBeenDelivered { get; }

    /// <summary>What to tell a person; has no device identity in it.</summary>
    public static string MessageFor(DeviceSessionFailure failure) =>
        failure switch
        {
            DeviceSessionFailure.TimedOut => "The other device took too long to answer.",
            DeviceSessionFailure.NotTrusted =>
                "The other device does not trust this one. Pair the two devices again.",
            DeviceSessionFailure.IncompatibleVersion =>
                "The other device runs a version of Allalin that cannot talk to this one.",
            DeviceSessionFailure.VerificationFailed =>
                "The other device could not prove it is the Allalin device it claims to be, so Allalin closed the connection.",
            DeviceSessionFailure.ProtocolViolation =>
                "The other device sent a message Allalin does not accept, so Allalin closed the connection.",
            DeviceSessionFailure.Busy => "The other device is busy. Try again in a moment.",
            DeviceSessionFailure.UnknownOperation =>
                "The other device does not support this request. Update Allalin on both devices.",
            DeviceSessionFailure.Rejected => "The other device refused this request.",
            DeviceSessionFailure.RemoteFailure =>
                "The other device could not complete this request.",
            DeviceSessionFailure.Closed =>
                "The connection to the other device was closed.",
            _ => "The connection to the other device was lost.",
        };
}
