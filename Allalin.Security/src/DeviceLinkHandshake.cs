/*
 * Builds the link handshake from stateless helpers. These make the fixed-size hello messages, a
 * commitment to the client's code nonce, a SHA-256 transcript over the purpose, both certificates
 * and both hellos, the labelled inputs for the server and client proofs, and the six-digit pairing
 * code. The transcript is the shared input for the proofs and the code. Any change to the hello
 * layouts or labels therefore changes every derived value on both devices.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Allalin.Security;

/// <summary>Versioned handshake messages, transcript and pairing code derivation.</summary>
internal static class DeviceLinkHandshake
{
    /// <summary>
    /// Client and server must agree on this byte, which both hello layouts carry.
    /// </summary>
    internal const byte ProtocolVersion = 1;
    internal const int NonceBytes = 32;
    /// <summary>
    /// The client hello is 67 bytes: the version, a constant 1, the purpose, a 32-byte client
    /// nonce, then a 32-byte commitment.
    /// </summary>
    internal const int ClientHelloBytes = 1 + 1 + 1 + 2 * NonceBytes;
    /// <summary>
    /// The signed server body is 66 bytes: a constant 2, the version, the server nonce, then the
    /// server code nonce. The full server hello adds 64 bytes after it.
    /// </summary>
    internal const int ServerHelloBodyBytes = 1 + 1 + 2 * NonceBytes;
    internal const int ServerHelloBytes = ServerHelloBodyBytes + 64;
    /// <summary>
    /// The client proof is 97 bytes: one byte, then 64 bytes, then a 32-byte nonce.
    /// </summary>
    internal const int ClientProofBytes = 1 + 64 + NonceBytes;

    /// <summary>
    /// Each label is distinct, so a hash or signature made for one purpose never matches the input
    /// for another.
    /// </summary>
    private static ReadOnlySpan<byte> TranscriptLabel => "Allalin device link transcript v1\0"u8;
    private static ReadOnlySpan<byte> ServerProofLabel => "Allalin device link server proof v1\0"u8;
    private static ReadOnlySpan<byte> ClientProofLabel => "Allalin device link client proof v1\0"u8;
    private static ReadOnlySpan<byte> CommitmentLabel => "Allalin pairing commitment v1\0"u8;
    private static ReadOnlySpan<byte> CodeLabel => "Allalin pairing code v1\0"u8;

    public static byte[] NewNonce() => RandomNumberGenerator.GetBytes(NonceBytes);

    /// <summary>
    /// Binds this claim to its code nonce without disclosing the nonce, so a recorded
    /// transcript does not grant brute-force work against the code.
    /// </summary>
    public static byte[] Commit(ReadOnlySpan<byte> codeNonce)
        => SHA256.HashData(DevicePublicIdentity.Labelled(CommitmentLabel, codeNonce));

    /// <summary>
    /// Assumes each span is 32 bytes. A shorter span leaves zeros at the end of its field, and a
    /// longer one makes CopyTo throw.
    /// </summary>
    public static byte[] ClientHello(DeviceLinkPurpose purpose, ReadOnlySpan<byte> clientNonce, ReadOnlySpan<byte> commitment)
    {
        var result = new byte[ClientHelloBytes];
        result[0] = ProtocolVersion;
        result[1] = 1;
        result[2] = (byte)purpose;
        clientNonce.CopyTo(result.AsSpan(3, NonceBytes));
        // The commitment fits the 32-byte slot because Commit returns a SHA-256 digest.
        commitment.CopyTo(result.AsSpan(35, NonceBytes));
        return result;
    }

    /// <summary>The signed part of the server hello.</summary>
    public static byte[] ServerHelloBody(ReadOnlySpan<byte> serverNonce, ReadOnlySpan<byte> codeNonce)
    {
        var result = new byte[ServerHelloBodyBytes];
        // The leading 2 and the client hello's second byte of 1 keep the two hello layouts from
        // being read as each other.
        result[0] = 2;
        result[1] = ProtocolVersion;
        serverNonce.CopyTo(result.AsSpan(2, NonceBytes));
        codeNonce.CopyTo(result.AsSpan(34, NonceBytes));
        return result;
    }

    /// <summary>
    /// The offset of 35 matches the layout written by ClientHello.
    /// </summary>
    public static ReadOnlySpan<byte> CommitmentIn(ReadOnlySpan<byte> clientHello) => clientHello.Slice(35, NonceBytes);

    /// <summary>
    /// Offset 34 falls inside the body, so this works on either the body alone or the full server
    /// hello.
    /// </summary>
    public static ReadOnlySpan<byte> CodeNonceInServerHello(ReadOnlySpan<byte> serverHello) => serverHello.Slice(34, NonceBytes);

    public static byte[] Transcript(
        DeviceLinkPurpose purpose,
        ReadOnlySpan<byte> clientCertificate,
        ReadOnlySpan<byte> serverCertificate,
        ReadOnlySpan<byte> clientHello,
        ReadOnlySpan<byte> serverHelloBody)
    {
        // The purpose is one byte and each certificate is reduced to a 32-byte digest, so those
        // parts have fixed lengths. Only the hellos, which vary in length, get a 4-byte big-endian
        // length prefix, so no two different inputs produce the same byte stream.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> length = stackalloc byte[4];
        hash.AppendData(TranscriptLabel);
        hash.AppendData([(byte)purpose]);
        hash.AppendData(SHA256.HashData(clientCertificate));
        hash.AppendData(SHA256.HashData(serverCertificate));
        BinaryPrimitives.WriteInt32BigEndian(length, clientHello.Length);
        hash.AppendData(length);
        hash.AppendData(clientHello);
        BinaryPrimitives.WriteInt32BigEndian(length, serverHelloBody.Length);
        hash.AppendData(length);
        hash.AppendData(serverHelloBody);
        return hash.GetHashAndReset();
    }

    /// <summary>
    /// The server signs the transcript under its own label.
    /// </summary>
    public static byte[] ServerProof(ReadOnlySpan<byte> transcript)
        => DevicePublicIdentity.Labelled(ServerProofLabel, transcript);

    public static byte[] ClientProof(ReadOnlySpan<byte> transcript, ReadOnlySpan<byte> serverSignature, ReadOnlySpan<byte> codeNonce)
    {
        // The client proof covers the server's signature and the client code nonce. That nonce
        // appears only as a commitment in the client hello, so it enters the proof after the
        // server has signed.
        var input = new byte[transcript.Length + serverSignature.Length + codeNonce.Length];
        var cursor = 0;
        transcript.CopyTo(input.AsSpan(cursor, transcript.Length)); cursor += transcript.Length;
        serverSignature.CopyTo(input.AsSpan(cursor, serverSignature.Length)); cursor += serverSignature.Length;
        codeNonce.CopyTo(input.AsSpan(cursor, codeNonce.Length)); cursor += codeNonce.Length;
        return DevicePublicIdentity.Labelled(ClientProofLabel, input);
    }

    /// <summary>
    /// The pairing code: SHA-256 over the labelled transcript and both code nonces,
    /// truncated big-endian modulo 10^6 and rendered as two zero-padded groups of three.
    /// </summary>
    public static string VerificationCode(ReadOnlySpan<byte> transcript, ReadOnlySpan<byte> clientCodeNonce, ReadOnlySpan<byte> serverCodeNonce)
    {
        // The transcript and the two code nonces are concatenated in a fixed order, so swapping
        // the nonces gives a different code.
        var input = new byte[transcript.Length + clientCodeNonce.Length + serverCodeNonce.Length];
        var cursor = 0;
        transcript.CopyTo(input.AsSpan(cursor, transcript.Length)); cursor += transcript.Length;
        clientCodeNonce.CopyTo(input.AsSpan(cursor, clientCodeNonce.Length)); cursor += clientCodeNonce.Length;
        serverCodeNonce.CopyTo(input.AsSpan(cursor, serverCodeNonce.Length)); cursor += serverCodeNonce.Length;
        // Only the first four digest bytes are used, read as a big-endian uint and reduced modulo
        // 1,000,000. For example, if they give 1,000,042, the value is 42.
        var value = BinaryPrimitives.ReadUInt32BigEndian(SHA256.HashData(
            DevicePublicIdentity.Labelled(CodeLabel, input))) % 1_000_000;
        // D6 pads 42 to 000042, and the split gives "000 042". The invariant culture keeps the
        // digits ASCII.
        var text = value.ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
        return text[..3] + " " + text[3..];
    }
}
