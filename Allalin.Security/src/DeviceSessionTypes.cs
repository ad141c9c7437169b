namespace Allalin.Security;

/// <summary>
/// Why a device session ended or a request on it failed. A handshake refusal carries one of these
/// as a single byte, so the values must not be renumbered.
/// </summary>
public enum DeviceSessionFailure : byte
{
    /// <summary>The connection to the device was lost.</summary>
    ConnectionLost = 0,

    /// <summary>The session was closed.</summary>
    Closed = 1,

    /// <summary>The device took too long to answer, or let the session fall idle.</summary>
    TimedOut = 2,

    /// <summary>The device sent something the protocol does not allow.</summary>
    ProtocolViolation = 3,

    /// <summary>The device could not prove it is the device asked for.</summary>
    VerificationFailed = 4,

    /// <summary>The device does not offer the operation asked for.</summary>
    UnknownOperation = 5,

    /// <summary>The device refused the request.</summary>
    Rejected = 6,

    /// <summary>The device failed while handling the request.</summary>
    RemoteFailure = 7,

    /// <summary>The device has too many requests or sessions open.</summary>
    Busy = 8,

    /// <summary>The device is shutting its sessions down.</summary>
    Shutdown = 9,

    /// <summary>The device no longer trusts this one.</summary>
    NotTrusted = 10,

    /// <summary>The two devices share no protocol version.</summary>
    IncompatibleVersion = 11,

    /// <summary>The device named a protocol version this build does not speak.</summary>
    VersionUnsupported = 12,
}

/// <summary>The kind of one message inside a device session.</summary>
internal enum DeviceSessionMessageKind : byte
{
    Request = 1,
    Response = 2,
    Cancel = 3,
    Ping = 4,
    Pong = 5,
    Close = 6,
}

/// <summary>How the device that handled a request answered it. Only <see cref="Ok"/> carries a body.</summary>
internal enum DeviceResponseStatus : byte
{
    Ok = 0,
    UnknownOperation = 1,
    Rejected = 2,
    Busy = 3,
    TimedOut = 4,
    Cancelled = 5,
    Failed = 6,
}

/// <summary>Why one side closed a session, told to the other in its close message.</summary>
internal enum DeviceSessionCloseReason : byte
{
    Normal = 0,
    Idle = 1,
    NotTrusted = 2,
    ProtocolViolation = 3,
}

/// <summary>
/// Carries whole messages to and from one trusted device, as a device channel does.
/// </summary>
internal interface IDeviceMessageTransport : IDisposable
{
    /// <summary>The trusted device at the other end.</summary>
    TrustedDevice Peer { get; }

    /// <summary>Whether the transport was closed because the device stopped being trusted.</summary>
    bool TrustRevoked { get; }

    Task SendAsync(ReadOnlyMemory<byte> message, CancellationToken cancellationToken = default);

    /// <summary>The next message, or <see langword="null"/> when the other end closed.</summary>
    Task<byte[]?> ReceiveAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Answers one operation a paired device asked for. Throwing
/// <see cref="DeviceRequestRejectedException"/> refuses it.
/// </summary>
public delegate Task<ReadOnlyMemory<byte>> DeviceRequestHandler(DeviceRequest request, CancellationToken cancellationToken);

/// <summary>Decides whether a paired device may have a request carried out, before its handler runs.</summary>
public interface IDeviceRequestAuthorizer
{
    ValueTask<bool> AuthorizeAsync(DeviceRequest request, CancellationToken cancellationToken);
}
