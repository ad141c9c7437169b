/*
 * Defines the byte layouts of the handshake frames and of the application records sent after them.
 * An Open body carries a version range, a nonce and a public key. An Accept body carries the
 * chosen version, a nonce, a key, a session id and the granted concurrency and idle limits. A
 * Refused frame carries a failure reason. Transcript hashes both identities with the Open frame
 * and the Accept body, so it can only be computed once both exist. DeriveKeys then feeds an ECDH
 * agreement and that hash through HKDF. Encode and TryDecode convert DeviceSessionMessage values
 * to and from record plaintext, and TryDecode enforces the field ranges.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Allalin.Security;

/// <summary>
/// The fixed byte layout of the mutual handshake and the encoding of its two sealed
/// payloads.
/// </summary>
internal static class DeviceSessionProtocol
{
    /// <summary>The oldest version number this build will negotiate.</summary>
    internal const byte MinimumVersion = 1;

    /// <summary>The version number this build prefers.</summary>
    internal const byte CurrentVersion = 1;

    /// <summary>
    /// Fixed field widths. The offsets below are sums of these, so changing one shifts every later
    /// field for both peers.
    /// </summary>
    internal const int NonceBytes = 32;
    internal const int SessionIdBytes = 16;
    internal const int RequestIdBytes = 16;
    internal const int KeyBytes = 32;
    internal const int TagBytes = 16;

    /// <summary>A sealed record's own plaintext length, ahead of its ciphertext.</summary>
    internal const int SealedHeaderBytes = 10;

    /// <summary>The longest operation name a request may carry.</summary>
    internal const int MaximumOperationLength = 64;

    /// <summary>
    /// Kind byte, 16-byte id, 4-byte big-endian timeout and a 1-byte operation length make 22
    /// bytes; the operation name and then the body follow.
    /// </summary>
    internal const int RequestHeaderBytes = 1 + RequestIdBytes + sizeof(uint) + 1;
    /// <summary>
    /// Kind byte, id and status byte make 18 bytes; the body follows.
    /// </summary>
    internal const int ResponseHeaderBytes = 1 + RequestIdBytes + 1;
    /// <summary>
    /// Kind byte and id make 17 bytes, with nothing after them.
    /// </summary>
    internal const int CancelBytes = 1 + RequestIdBytes;
    /// <summary>
    /// Kind byte and an 8-byte big-endian ping id make 9 bytes.
    /// </summary>
    internal const int PingBytes = 1 + sizeof(ulong);
    /// <summary>
    /// Kind byte and reason byte.
    /// </summary>
    internal const int CloseBytes = 2;

    /// <summary>
    /// TryDecode checks request timeouts against this value, 600000 ms, and not against
    /// DeviceSessionOptions.MaximumRequestTimeout.
    /// </summary>
    internal static readonly TimeSpan MaximumRequestTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// TryDecode rejects a Request or Response with more body bytes than this after its header.
    /// </summary>
    internal const int MaximumBodyBytes = 1048464;

    /// <summary>
    /// Kind byte, minimum and maximum version, and the nonce come first, so the public key starts
    /// at offset 35.
    /// </summary>
    internal const int OpenBodyBytes = sizeof(byte) + 2 * sizeof(byte) + NonceBytes + DevicePublicIdentity.PublicKeyBytes;
    /// <summary>
    /// IsWellFormedOpen checks the length of the whole frame but not the contents of the 64 bytes
    /// that follow the body.
    /// </summary>
    internal const int OpenBytes = OpenBodyBytes + 64;

    /// <summary>
    /// Kind byte, version, nonce, then the key from offset 34, the session id, a 2-byte concurrency
    /// field and a 4-byte idle field, both big-endian.
    /// </summary>
    internal const int AcceptBodyBytes = sizeof(byte) + sizeof(byte) + NonceBytes + DevicePublicIdentity.PublicKeyBytes + SessionIdBytes + sizeof(ushort) + sizeof(uint);
    internal const int AcceptBytes = AcceptBodyBytes + 64;

    /// <summary>
    /// A kind byte of 3 and three more bytes. Refused fills them with the reason and two bytes
    /// fixed at 1, and RefusalIn does not read those two.
    /// </summary>
    internal const int RefusedBytes = sizeof(byte) + 3 * sizeof(byte);

    /// <summary>A requester's own concurrency is granted to no more than this many requests at once.</summary>
    internal const int MaximumConcurrentRequests = 1024;

    /// <summary>The range an accepted session's idle timeout must fall in.</summary>
    internal static readonly TimeSpan MinimumIdleTimeout = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// The Accept idle field is a uint of milliseconds. IsWellFormedAccept narrows it to 100
    /// through 3600000.
    /// </summary>
    internal static readonly TimeSpan MaximumIdleTimeout = TimeSpan.FromHours(1);

    /// <summary>
    /// Each label ends in a zero byte and names one purpose. Open signing, Accept signing, the
    /// transcript hash and key derivation therefore never hash the same input.
    /// </summary>
    private static ReadOnlySpan<byte> OpenLabel => "Allalin device session open v1\0"u8;

    private static ReadOnlySpan<byte> AcceptLabel => "Allalin device session accept v1\0"u8;

    private static ReadOnlySpan<byte> TranscriptLabel => "Allalin device session transcript v1\0"u8;

    private static ReadOnlySpan<byte> KeysLabel => "Allalin device session keys v1\0"u8;

    /// <summary>
    /// Returns the highest version both sides allow: the smaller of the two maxima, provided it is
    /// at least the larger of the two minima. With both local constants at 1, a peer offering (1,3)
    /// gives min(3,1)=1 ≥ max(1,1)=1, so 1; a peer offering (2,3) gives 1 &lt; 2, so null.
    /// </summary>
    public static byte? Negotiate(byte peerMinimumVersion, byte peerMaximumVersion)
    {
        // A peer minimum of zero, or a minimum above the maximum, is refused before any
        // comparison.
        if (peerMinimumVersion == 0 || peerMinimumVersion > peerMaximumVersion)
        {
            return null;
        }

        byte negotiated = Math.Min(peerMaximumVersion, CurrentVersion);
        byte floor = Math.Max(peerMinimumVersion, MinimumVersion);
        return negotiated >= floor ? negotiated : null;
    }

    /// <summary>
    /// An operation name starts with a lower-case ASCII letter, ends with a lower-case
    /// letter or digit, and otherwise holds only lower-case letters, digits, '-', '.'
    /// and '_'. It is never padded, trimmed, or case-folded.
    /// </summary>
    public static bool IsValidOperation(string operation)
    {
        // The first and last characters are tested apart from the loop, so "-x" and "x." fail. For
        // example "device.reboot_2" passes, while "Reboot" fails on its capital.
        if (string.IsNullOrEmpty(operation) || operation.Length > MaximumOperationLength ||
            !char.IsAsciiLetterLower(operation[0]) || (!char.IsAsciiLetterLower(operation[^1]) && !char.IsAsciiDigit(operation[^1])))
        {
            return false;
        }

        // Every accepted character is ASCII, so Encode's ASCII conversion gives exactly one byte
        // per character, at most 64.
        foreach (char character in operation)
        {
            if (!char.IsAsciiLetterLower(character) && !char.IsAsciiDigit(character) && character is not '-' and not '.' and not '_')
            {
                return false;
            }
        }

        return true;
    }

    // =========================================================================
    // The handshake's two sealed payloads.
    // =========================================================================

    public static byte[] OpenBody(byte minimumVersion, byte maximumVersion, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> publicKey)
    {
        // Kind byte 1 marks an Open frame. The versions sit at offsets 1 and 2, the nonce at 3 to
        // 34, and the key from 35 to the end. CopyTo throws if the nonce or the key is longer than
        // its slot.
        byte[] body = new byte[OpenBodyBytes];
        body[0] = 1;
        body[1] = minimumVersion;
        body[2] = maximumVersion;
        nonce.CopyTo(body.AsSpan(3, NonceBytes));
        publicKey.CopyTo(body.AsSpan(1 + 2 * sizeof(byte) + NonceBytes));
        return body;
    }

    /// <summary>
    /// The Accept key sits one byte earlier than the Open key because Accept carries one version
    /// byte where Open carries two.
    /// </summary>
    private const int OpenKeyOffset = 1 + 2 * sizeof(byte) + NonceBytes;
    private const int AcceptKeyOffset = 1 + sizeof(byte) + NonceBytes;
    private const int AcceptSessionIdOffset = 1 + sizeof(byte) + NonceBytes + DevicePublicIdentity.PublicKeyBytes;
    private const int AcceptConcurrencyOffset = AcceptSessionIdOffset + SessionIdBytes;
    private const int AcceptIdleOffset = AcceptConcurrencyOffset + sizeof(ushort);

    /// <summary>Whether a received handshake frame is well formed, without trusting the peer it came from.</summary>
    public static bool IsWellFormedOpen(ReadOnlySpan<byte> frame)
    {
        // The length test comes first, so PublicKeyInOpen's Slice cannot run past a short frame.
        // Versions are not checked here; Negotiate does that.
        return frame.Length == OpenBytes &&
            frame[0] == 1 &&
            DevicePublicIdentity.IsNistP256PublicKey(PublicKeyInOpen(frame));
    }

    /// <summary>The public key a well-formed Open frame presents.</summary>
    public static ReadOnlySpan<byte> PublicKeyInOpen(ReadOnlySpan<byte> frame) => frame.Slice(OpenKeyOffset, DevicePublicIdentity.PublicKeyBytes);

    /// <summary>The bytes a device's identity key signs to prove it chose the frame that bears it.</summary>
    public static byte[] OpenSigned(ReadOnlySpan<byte> openBody, Guid clientId, Guid serverId)
    {
        // Both GUIDs are appended in big-endian form after the body and passed with OpenLabel
        // through DevicePublicIdentity.Labelled, so the signed bytes tie the body to this client
        // and server pair.
        return DevicePublicIdentity.Labelled(OpenLabel, [..openBody, ..clientId.ToByteArray(bigEndian: true), ..serverId.ToByteArray(bigEndian: true)]);
    }

    public static byte[] AcceptBody(byte version, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> publicKey, ReadOnlySpan<byte> sessionId, ushort maximumConcurrentRequests, uint idleTimeoutMilliseconds)
    {
        // Kind byte 2 marks an Accept frame. The version sits at offset 1, the nonce at 2 to 33
        // and the key from 34. The two limits are written big-endian, so every host reads the same
        // numbers.
        byte[] body = new byte[AcceptBodyBytes];
        body[0] = 2;
        body[1] = version;
        nonce.CopyTo(body.AsSpan(2, NonceBytes));
        publicKey.CopyTo(body.AsSpan(AcceptKeyOffset));
        sessionId.CopyTo(body.AsSpan(AcceptSessionIdOffset, SessionIdBytes));
        BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(AcceptConcurrencyOffset), maximumConcurrentRequests);
        BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(AcceptIdleOffset), idleTimeoutMilliseconds);
        return body;
    }

    public static bool IsWellFormedAccept(ReadOnlySpan<byte> frame, byte minimumVersion, byte maximumVersion)
    {
        // The length test comes before every fixed-offset read. The version must fall within the
        // caller's own range.
        if (frame.Length != AcceptBytes || frame[0] != 2 || frame[1] < minimumVersion || frame[1] > maximumVersion ||
            !DevicePublicIdentity.IsNistP256PublicKey(PublicKeyInAccept(frame)))
        {
            return false;
        }

        TimeSpan idle = IdleTimeoutIn(frame);
        int concurrency = MaximumConcurrentRequestsIn(frame);
        // For example, an idle field of 50 decodes to 50 ms, which is below the 100 ms floor, so
        // the frame is rejected. A concurrency of 0 or above 1024 is rejected the same way.
        return concurrency >= 1 && concurrency <= MaximumConcurrentRequests && idle >= MinimumIdleTimeout && idle <= MaximumIdleTimeout;
    }

    public static ReadOnlySpan<byte> PublicKeyInAccept(ReadOnlySpan<byte> frame) => frame.Slice(AcceptKeyOffset, DevicePublicIdentity.PublicKeyBytes);

    public static ReadOnlySpan<byte> SessionIdIn(ReadOnlySpan<byte> accept) => accept.Slice(AcceptSessionIdOffset, SessionIdBytes);

    /// <summary>
    /// Widens the ushort to int, so the value lies between 0 and 65535.
    /// </summary>
    public static int MaximumConcurrentRequestsIn(ReadOnlySpan<byte> accept) => BinaryPrimitives.ReadUInt16BigEndian(accept.Slice(AcceptConcurrencyOffset));

    public static TimeSpan IdleTimeoutIn(ReadOnlySpan<byte> accept) => TimeSpan.FromMilliseconds(BinaryPrimitives.ReadUInt32BigEndian(accept.Slice(AcceptIdleOffset)));

    /// <summary>
    /// The transcript both parties sign and both parties key from: a hash over both
    /// identities and both handshake frames.
    /// </summary>
    public static byte[] Transcript(Guid clientId, Guid serverId, ReadOnlySpan<byte> open, ReadOnlySpan<byte> acceptBody)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // A 4-byte length is hashed before each frame. Moving bytes from the end of the Open frame
        // to the start of the Accept body then changes the hash. Both parties must use the same
        // clientId and serverId roles, or their transcripts and keys differ.
        Span<byte> length = stackalloc byte[sizeof(int)];

        hash.AppendData(TranscriptLabel);
        hash.AppendData(clientId.ToByteArray(bigEndian: true));
        hash.AppendData(serverId.ToByteArray(bigEndian: true));
        BinaryPrimitives.WriteInt32BigEndian(length, open.Length);
        hash.AppendData(length);
        hash.AppendData(open);
        BinaryPrimitives.WriteInt32BigEndian(length, acceptBody.Length);
        hash.AppendData(length);
        hash.AppendData(acceptBody);

        // Returns the 32-byte SHA-256 digest.
        return hash.GetHashAndReset();
    }

    /// <summary>
    /// Uses AcceptLabel, so a signature over a transcript cannot be taken for one over an Open
    /// frame.
    /// </summary>
    public static byte[] AcceptSigned(ReadOnlySpan<byte> transcript) => DevicePublicIdentity.Labelled(AcceptLabel, transcript);

    public static byte[] Refused(DeviceSessionFailure reason)
    {
        return [3, (byte)reason, 1, 1];
    }

    public static DeviceSessionFailure RefusalIn(ReadOnlySpan<byte> frame)
    {
        // A wrong length, a wrong kind byte or an unlisted reason all yield ProtocolViolation. The
        // reasons accepted are Shutdown through VersionUnsupported, plus Busy.
        bool recognised = frame.Length == RefusedBytes && frame[0] == 3;
        if (recognised)
        {
            DeviceSessionFailure reason = (DeviceSessionFailure)frame[1];
            recognised = reason is >= DeviceSessionFailure.Shutdown and <= DeviceSessionFailure.VersionUnsupported or DeviceSessionFailure.Busy;
        }

        return recognised ? (DeviceSessionFailure)frame[1] : DeviceSessionFailure.ProtocolViolation;
    }

    // =========================================================================
    // Key derivation.
    // =========================================================================

    public static (byte[] WriterKey, byte[] ReaderKey) DeriveKeys(ECDiffieHellman own, ReadOnlySpan<byte> peerPublicKey, ReadOnlySpan<byte> transcript)
    {
        using ECDiffieHellman peer = DevicePublicIdentity.ImportAgreementKey(peerPublicKey.ToArray());
        // The raw ECDH secret goes to HKDF as input key material, with the transcript as salt and
        // KeysLabel as info. The 64 bytes that result are split into two 32-byte keys.
        byte[] shared = own.DeriveRawSecretAgreement(peer.PublicKey);
        byte[] material = new byte[2 * KeyBytes];
        try
        {
            HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, material, transcript, KeysLabel);
            // Range slices of an array are copies, so the returned keys survive the zeroing below.
            // Both peers derive the same pair; which half each side writes with is left to the
            // caller.
            return (material[..KeyBytes], material[KeyBytes..]);
        }
        finally
        {
            // Runs in finally, so the shared secret and the unsplit material are wiped even if
            // HKDF throws.
            CryptographicOperations.ZeroMemory(shared);
            CryptographicOperations.ZeroMemory(material);
        }
    }

    // =========================================================================
    // The sealed record's body.
    // =========================================================================

    public static byte[] Encode(in DeviceSessionMessage message)
    {
        // Builds the plaintext record body without validating its fields. An undefined Kind
        // throws.
        switch (message.Kind)
        {
            case DeviceSessionMessageKind.Request:
                // For example, operation "ping" with a 3-byte body gives 22+4+3 = 29 bytes: the
                // operation at offsets 22 to 25 and the body at 26 to 28.
                byte[] operation = Encoding.ASCII.GetBytes(message.Operation);
                byte[] request = new byte[RequestHeaderBytes + operation.Length + message.Body.Length];
                request[0] = (byte)message.Kind;
                WriteRequestId(request, message.RequestId);
                BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(1 + RequestIdBytes), message.TimeoutMilliseconds);
                // Offset 21 is 1+16+4, the last header byte, and holds the operation length.
                request[1 + RequestIdBytes + sizeof(uint)] = (byte)operation.Length;
                operation.CopyTo(request.AsSpan(RequestHeaderBytes));
                message.Body.Span.CopyTo(request.AsSpan(RequestHeaderBytes + operation.Length));
                return request;

            case DeviceSessionMessageKind.Response:
                byte[] response = new byte[ResponseHeaderBytes + message.Body.Length];
                response[0] = (byte)message.Kind;
                WriteRequestId(response, message.RequestId);
                response[1 + RequestIdBytes] = (byte)message.Status;
                message.Body.Span.CopyTo(response.AsSpan(ResponseHeaderBytes));
                return response;

            case DeviceSessionMessageKind.Cancel:
                byte[] cancel = new byte[CancelBytes];
                cancel[0] = (byte)message.Kind;
                WriteRequestId(cancel, message.RequestId);
                return cancel;

            case DeviceSessionMessageKind.Ping:
            case DeviceSessionMessageKind.Pong:
                // Ping and Pong share one 9-byte layout; only the kind byte differs.
                byte[] beat = new byte[PingBytes];
                beat[0] = (byte)message.Kind;
                BinaryPrimitives.WriteUInt64BigEndian(beat.AsSpan(1), message.PingId);
                return beat;

            case DeviceSessionMessageKind.Close:
                return [(byte)message.Kind, (byte)message.CloseReason];

            default:
                throw new ArgumentOutOfRangeException(nameof(message));
        }
    }

    /// <summary>Decode a sealed, authenticated body. A body that is malformed is rejected whole.</summary>
    public static bool TryDecode(ReadOnlyMemory<byte> plaintext, out DeviceSessionMessage message)
    {
        // Every false return leaves message at default, except a Ping or Pong whose id is 0, which
        // has already been assigned.
        message = default;
        ReadOnlySpan<byte> span = plaintext.Span;
        if (span.IsEmpty)
        {
            return false;
        }

        // Byte 0 selects the layout, and an unknown kind falls to default and is rejected.
        switch ((DeviceSessionMessageKind)span[0])
        {
            case DeviceSessionMessageKind.Request:
                if (span.Length < RequestHeaderBytes)
                {
                    return false;
                }

                Guid requestId = ReadRequestId(span);
                uint timeout = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(1 + RequestIdBytes));
                int operationLength = span[1 + RequestIdBytes + sizeof(uint)];
                // The || order matters: the frame is known to hold header plus operation before
                // the body length is subtracted. For example, 29 bytes with a length byte of 4
                // leaves 29−22−4 = 3 body bytes.
                if (requestId == Guid.Empty || timeout == 0 || timeout > MaximumRequestTimeout.TotalMilliseconds ||
                    operationLength > MaximumOperationLength || operationLength == 0 ||
                    span.Length < RequestHeaderBytes + operationLength ||
                    span.Length - RequestHeaderBytes - operationLength > MaximumBodyBytes)
                {
                    return false;
                }

                // Encoding.ASCII turns bytes above 0x7F into '?', which IsValidOperation then
                // rejects.
                string operation = Encoding.ASCII.GetString(span.Slice(RequestHeaderBytes, operationLength));
                if (!IsValidOperation(operation))
                {
                    return false;
                }

                // The body is a slice of plaintext and shares its memory.
                message = DeviceSessionMessage.Request(requestId, operation, timeout, plaintext[(RequestHeaderBytes + operationLength)..]);
                return true;

            case DeviceSessionMessageKind.Response:
                if (span.Length < ResponseHeaderBytes)
                {
                    return false;
                }

                Guid responseId = ReadRequestId(span);
                DeviceResponseStatus status = (DeviceResponseStatus)span[1 + RequestIdBytes];
                // Only Ok (status 0) may carry a body; any other status must be exactly the header.
                if (responseId == Guid.Empty || !Enum.IsDefined(status) ||
                    (status != DeviceResponseStatus.Ok && span.Length != ResponseHeaderBytes) ||
                    span.Length - ResponseHeaderBytes > MaximumBodyBytes)
                {
                    return false;
                }

                // For a status other than Ok this slice is empty, because the length was checked
                // above.
                message = DeviceSessionMessage.Response(responseId, status, plaintext[ResponseHeaderBytes..]);
                return true;

            case DeviceSessionMessageKind.Cancel:
                // The frame must be exactly 17 bytes with a non-empty id.
                if (span.Length != CancelBytes || ReadRequestId(span) == Guid.Empty)
                {
                    return false;
                }

                message = DeviceSessionMessage.Cancel(ReadRequestId(span));
                return true;

            case DeviceSessionMessageKind.Ping:
            case DeviceSessionMessageKind.Pong:
                if (span.Length != PingBytes)
                {
                    return false;
                }

                ulong pingId = BinaryPrimitives.ReadUInt64BigEndian(span[1..]);
                message = (DeviceSessionMessageKind)span[0] == DeviceSessionMessageKind.Ping ? DeviceSessionMessage.Ping(pingId) : DeviceSessionMessage.Pong(pingId);
                // The message is already set before the zero-id check, so callers must test the
                // return value before using it.
                return pingId != 0;

            case DeviceSessionMessageKind.Close:
                // The frame must be exactly 2 bytes, and its reason byte must name a defined
                // member.
                if (span.Length != CloseBytes || !Enum.IsDefined((DeviceSessionCloseReason)span[1]))
                {
                    return false;
                }

                message = DeviceSessionMessage.Close((DeviceSessionCloseReason)span[1]);
                return true;

            default:
                return false;
        }
    }

    private static void WriteRequestId(Span<byte> encoded, Guid requestId)
    {
        // The return value is ignored: the destination is always a 16-byte slice after the kind
        // byte, because callers size their buffers from the header constants.
        requestId.TryWriteBytes(encoded.Slice(1, RequestIdBytes), bigEndian: true, out _);
    }

    /// <summary>
    /// Slice throws on anything shorter than 17 bytes, so every caller tests the length first.
    /// </summary>
    private static Guid ReadRequestId(ReadOnlySpan<byte> encoded) => new(encoded.Slice(1, RequestIdBytes), bigEndian: true);
}
