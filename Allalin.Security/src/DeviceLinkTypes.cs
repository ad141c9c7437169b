namespace Allalin.Security;

/// <summary>
/// Why a link to another device could not be made or used. A peer's refusal carries one of these
/// as a single byte, so the values must not be renumbered.
/// </summary>
public enum DeviceLinkFailure : byte
{
    /// <summary>The device could not be reached on the local network.</summary>
    Unreachable = 0,

    /// <summary>No usable address was given for the device.</summary>
    InvalidEndpoint = 1,

    /// <summary>The address answered, but nothing accepted the connection there.</summary>
    ConnectionRefused = 2,

    /// <summary>The address did not answer in time.</summary>
    ConnectTimedOut = 3,

    /// <summary>The device closed the connection before a secure link was set up.</summary>
    ClosedByPeer = 4,

    /// <summary>No TLS 1.3 connection could be set up.</summary>
    SecureLinkFailed = 5,

    /// <summary>The device could not prove the identity it presented.</summary>
    VerificationFailed = 6,

    /// <summary>The device does not trust this one.</summary>
    NotTrusted = 7,

    /// <summary>The device is busy with another pairing.</summary>
    PeerBusy = 8,

    /// <summary>The device speaks another version of the link protocol.</summary>
    IncompatibleVersion = 9,

    /// <summary>The address reached this device itself.</summary>
    SameDevice = 10,

    /// <summary>The device took too long to answer.</summary>
    TimedOut = 11,

    /// <summary>The device is not accepting connections right now.</summary>
    Unavailable = 12,

    /// <summary>The device trusts this one but takes no sessions now.</summary>
    SessionsUnavailable = 13,
}

/// <summary>The first byte of every frame on a device link, naming what the frame is.</summary>
internal enum DeviceLinkMessage : byte
{
    ClientHello = 1,
    ServerHello = 2,
    ClientReply = 3,
    Accepted = 4,
    Refused = 5,
    ClientConfirm = 6,
    ServerConfirm = 7,
    PairVerdict = 8,
    VerificationConfirmation = 9,
    Established = 10,
    ProtocolMessage = 11,
}

/// <summary>What a link is opened for: pairing two devices, or a session between paired ones.</summary>
internal enum DeviceLinkPurpose : byte
{
    Pair = 1,
    Session = 2,
}

/// <summary>Whether this device asked to pair or was asked.</summary>
public enum DevicePairingDirection
{
    /// <summary>This device connected to the other one and asked to pair.</summary>
    Outgoing = 1,

    /// <summary>The other device connected here and asked to pair.</summary>
    Incoming = 2,
}

/// <summary>How a pairing attempt ended.</summary>
public enum DevicePairingOutcome
{
    /// <summary>Both people approved and each device now trusts the other.</summary>
    Trusted = 1,

    /// <summary>The person on this device did not approve.</summary>
    DeclinedHere = 2,

    /// <summary>The person on the other device did not approve.</summary>
    DeclinedByPeer = 3,

    /// <summary>The link failed before both had answered; see the result's failure.</summary>
    Failed = 4,
}

/// <summary>Asks the person on this device whether to pair, after comparing the code on both screens.</summary>
public interface IDevicePairingApprover
{
    /// <summary>True when the person approves; a cancelled or failed question counts as no.</summary>
    Task<bool> ApproveAsync(DevicePairingRequest request, CancellationToken cancellationToken);
}
