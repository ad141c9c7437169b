using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Allalin.Security;

/// <summary>
/// Settings for pairing with, and connecting to, the current user's other devices.
/// </summary>
public sealed class DevicePairingOptions
{
    /// <summary>
    /// The port used when neither this endpoint nor a discovery record chooses another port.
    /// </summary>
    public const int DefaultPort = 47827;

    /// <summary>
    /// The user-visible name this device presents while exchanging identities.
    /// </summary>
    public required string DeviceName { get; init; }

    /// <summary>
    /// The port this endpoint listens on.
    /// </summary>
    public int Port { get; init; } = DefaultPort;

    /// <summary>
    /// The maximum time allowed for each outgoing connection attempt.
    /// </summary>
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The maximum time a connection may spend before pairing can proceed.
    /// </summary>
    public TimeSpan HandshakeTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The longest the recipient of an incoming request waits for confirmation.
    /// </summary>
    public TimeSpan ApprovalTimeout { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Required authorization for an inbound connection from this IP address.
    /// The callback typically permits only the current user's discovered devices.
    /// The address is an authorization input and must not be included in logs or UI.
    /// </summary>
    public required Func<IPAddress, bool> AcceptConnectionsFrom { get; init; }

    /// <summary>
    /// The local address this endpoint may listen on. Discovery must supply suitable same-user
    /// candidates for the connection; this class does not search the network.
    /// </summary>
    public IPAddress? ListenAddress { get; init; }

    /// <summary>
    /// The maximum number of inbound connections being prepared or awaiting a decision.
    /// </summary>
    public int MaximumConnections { get; init; } = 32;

    /// <summary>
    /// The maximum number of inbound pairing requests accepted from one address per minute.
    /// </summary>
    public int MaximumPairingRequestsPerMinute { get; init; } = 6;

    /// <summary>
    /// Defaults to a plain socket connect; the asynchronous call is the only step between the
    /// socket and the endpoint, so each outgoing attempt is bounded by the token its caller
    /// supplies.
    /// </summary>
    internal Func<Socket, IPEndPoint, CancellationToken, ValueTask> ConnectSocket { get; init; } =
        static (socket, endpoint, cancellationToken) =>
            socket.ConnectAsync(endpoint, cancellationToken);
}

/// <summary>
/// The material needed for an interactive pairing request without exposing any secret credential.
/// </summary>
public sealed class DevicePairingRequest
{
    /// <summary>
    /// Only code in this library creates requests, so the peer's name, fingerprint and code reach
    /// callers unchanged from what pairing derived.
    /// </summary>
    internal DevicePairingRequest(
        DevicePairingDirection direction,
        string peerName,
        string peerFingerprint,
        string verificationCode,
        bool replacesTrustedKeys)
    {
        Direction = direction;
        PeerName = peerName;
        PeerFingerprint = peerFingerprint;
        VerificationCode = verificationCode;
        // When true, the caller must ask for its own confirmation before replacing the already
        // trusted key set.
        ReplacesTrustedKeys = replacesTrustedKeys;
    }

    /// <summary>
    /// Whether this endpoint connected to the peer or received the connection.
    /// Callers should use explicit, distinct copy for the two directions.
    /// </summary>
    public DevicePairingDirection Direction { get; }

    /// <summary>
    /// The peer's current user-visible name. This process never trusts it without the verification code.
    /// </summary>
    public string PeerName { get; }

    /// <summary>
    /// A safe-to-display fingerprint derived from the peer's current signing key.
    /// </summary>
    public string PeerFingerprint { get; }

    /// <summary>
    /// A short human-verifiable code derived from both key self-signatures and both pairing-flow values.
    /// </summary>
    public string VerificationCode { get; }

    /// <summary>
    /// True when the peer proved control of a new key set for an already trusted device.
    /// The caller must never apply that replacement without its own explicit confirmation.
    /// </summary>
    public bool ReplacesTrustedKeys { get; }

    /// <inheritdoc />
    public override string ToString() => DevicePublicIdentity.RedactedText;
}

/// <summary>
/// The result of one pairing attempt. The verification code belongs in an authentic request, not here.
/// </summary>
public sealed class DevicePairingResult
{
    /// <summary>
    /// Outcome is required; device, failure and attempts default to absent, so callers that record
    /// no attempts still get an empty list.
    /// </summary>
    internal DevicePairingResult(
        DevicePairingOutcome outcome,
        TrustedDevice? device = null,
        DeviceLinkFailure? failure = null,
        IReadOnlyList<DeviceLinkAttempt>? attempts = null)
    {
        // A missing attempt list becomes an empty array, so Attempts is never null and inbound
        // pairing reports zero attempts.
        Attempts = attempts ?? Array.Empty<DeviceLinkAttempt>();
        Outcome = outcome;
        Device = device;
        Failure = failure;
    }

    /// <summary>
    /// How this pairing attempt ended.
    /// </summary>
    public DevicePairingOutcome Outcome { get; }

    /// <summary>
    /// The approved device's current identity. This is present only for <see cref="DevicePairingOutcome.Trusted"/>.
    /// </summary>
    public TrustedDevice? Device { get; }

    /// <summary>
    /// The coarse reason no trust was created, when failure is known. For inbound pairing this is never sent to the peer.
    /// </summary>
    public DeviceLinkFailure? Failure { get; }

    /// <summary>
    /// The ordered outgoing attempts recorded during this operation. Inbound pairing leaves this empty.
    /// </summary>
    public IReadOnlyList<DeviceLinkAttempt> Attempts { get; }

    /// <inheritdoc />
    public override string ToString() => Outcome.ToString();
}
