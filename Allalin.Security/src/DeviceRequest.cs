namespace Allalin.Security;

/// <summary>
/// A paired-device request after its tunnel, sender attribution, body authentication, and replay nonce have been checked.
/// </summary>
public sealed class DeviceRequest
{
    /// <summary>
    /// Only code in this library creates requests, so values reach handlers only after checking.
    /// </summary>
    internal DeviceRequest(TrustedDevice peer, Guid requestId, string operation, ReadOnlyMemory<byte> body)
    {
        // The peer is held as given; Operation and Body are the signed values, so callers need not
        // check them again.
        Peer = peer;
        RequestId = requestId;
        Operation = operation;
        Body = body;
    }

    /// <summary>
    /// The exact paired device whose key envelope and request signature authenticated this request.
    /// </summary>
    public TrustedDevice Peer { get; }

    /// <summary>
    /// A unique request ID. Replayed requests from the peer are rejected before this object is delivered.
    /// </summary>
    public Guid RequestId { get; }

    /// <summary>
    /// The operation name, already bound into the request signature.
    /// </summary>
    public string Operation { get; }

    /// <summary>
    /// The authenticated request body.
    /// </summary>
    public ReadOnlyMemory<byte> Body { get; }

    /// <inheritdoc />
    public override string ToString() => DevicePublicIdentity.RedactedText;
}

/// <summary>
/// Reports that one authenticated request was accepted by Allalin but refused by its application handler.
/// No handler-supplied message or internal detail is sent to the peer.
/// </summary>
public sealed class DeviceRequestRejectedException : Exception
{
    /// <summary>
    /// Creates the deliberately generic public description for a refused request.
    /// </summary>
    public DeviceRequestRejectedException() : base("The request was refused.")
    {
    }
}
