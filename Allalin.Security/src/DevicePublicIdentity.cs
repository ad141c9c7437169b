/*
 * Builds, serializes, parses and verifies a device's public identity: a body of magic bytes,
 * format version, device ID, key version, creation time and two public keys, then an endorsement
 * flag, an optional previous signing key with its endorsement, and a trailing self-signature. Sign
 * creates an identity from live keys, while Export and TryImport convert it to and from prefixed
 * Base64URL text, with Read checking every field. Both construction paths end in
 * HasValidSignatures. Any instance that leaves Sign or TryImport therefore carries a verified
 * self-signature and, for key versions above 1, a verified endorsement from the previous signing
 * key.
 */
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Security.Cryptography;

namespace Allalin.Security;

/// <summary>
/// A self-signed public identity for this same-user device. Its exported form is public; device private
/// keys are never represented by this type.
/// </summary>
public sealed class DevicePublicIdentity
{
    /// <summary>
    /// The prefix used when presenting the public identity in a textual form.
    /// </summary>
    public const string ExportPrefix = "allalin-device-v1:";

    /// <summary>
    /// Placeholder text that callers can show when the exact identity is unavailable or intentionally hidden.
    /// </summary>
    public const string RedactedText = "Device identity (redacted)";

    /// <summary>
    /// Length that every signing, agreement and previous signing key must have; IsNistP256PublicKey
    /// rejects any other length.
    /// </summary>
    internal const int PublicKeyBytes = 91;
    /// <summary>
    /// Size of one P1363 fixed-field signature, used for the self-signature, the endorsement and
    /// the length check in VerifySignature.
    /// </summary>
    internal const int SignatureBytes = 64;

    private const byte FormatVersion = 1;
    /// <summary>
    /// 4 magic + 1 version + 16 device ID + 4 key version + 8 milliseconds + two 91-byte keys = 215
    /// bytes, so the endorsement flag sits at index 215.
    /// </summary>
    private const int BodyBytes = 4
        + sizeof(byte)
        + 16
        + 4
        + 8
        + PublicKeyBytes
        + PublicKeyBytes;
    /// <summary>
    /// Used both as the number of hash bytes kept for the fingerprint and as the width of the
    /// device ID field in Read.
    /// </summary>
    private const int FingerprintBytes = 16;
    /// <summary>
    /// Caps exported text before decoding. The largest valid form, 435 bytes, encodes to 580
    /// Base64URL characters plus the 18-character prefix.
    /// </summary>
    private const int MaxExportLength = 1_024;

    /// <summary>
    /// The public getters return clones of these arrays, so callers of GetSigningPublicKey or
    /// GetAgreementPublicKey cannot alter the keys that the signatures were checked against.
    /// </summary>
    private readonly byte[] _signingPublicKey;
    private readonly byte[] _agreementPublicKey;
    private readonly byte[]? _previousSigningPublicKey;
    /// <summary>
    /// Null together with _previousSigningPublicKey for key version 1; both are present for later
    /// versions.
    /// </summary>
    private readonly byte[]? _endorsement;
    private readonly byte[] _selfSignature;

    private static ReadOnlySpan<byte> Magic => "SXDI"u8;
    /// <summary>
    /// IsNistP256PublicKey requires every accepted key to begin with these bytes.
    /// </summary>
    private static ReadOnlySpan<byte> NistP256PublicKeyPrefix => new byte[]
    {
        0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2a, 0x86,
        0x48, 0xce, 0x3d, 0x02, 0x01, 0x06, 0x08, 0x2a,
        0x86, 0x48, 0xce, 0x3d, 0x03, 0x01, 0x07, 0x03,
        0x42, 0x00, 0x04
    };

    /// <summary>
    /// Each signature purpose prepends its own label through Labelled, so a signature made for one
    /// purpose does not verify under another.
    /// </summary>
    internal static ReadOnlySpan<byte> SelfSignatureLabel => "Allalin device identity v1\0"u8;
    internal static ReadOnlySpan<byte> EndorsementLabel => "Allalin device key rotation v1\0"u8;
    internal static ReadOnlySpan<byte> MessageLabel => "Allalin device message v1\0"u8;

    private DevicePublicIdentity(
        Guid deviceId,
        int keyVersion,
        DateTimeOffset keyCreatedAt,
        byte[] signingPublicKey,
        byte[] agreementPublicKey,
        byte[]? previousSigningPublicKey,
        byte[]? endorsement,
        byte[] selfSignature)
    {
        DeviceId = deviceId;
        KeyVersion = keyVersion;
        KeyCreatedAt = keyCreatedAt;
        _signingPublicKey = signingPublicKey;
        _agreementPublicKey = agreementPublicKey;
        _previousSigningPublicKey = previousSigningPublicKey;
        _endorsement = endorsement;
        _selfSignature = selfSignature;
        // Computed once from the signing key only; the agreement key does not affect the
        // fingerprint.
        Fingerprint = DescribeFingerprint(signingPublicKey);
    }

    /// <summary>
    /// Identifies this user-visible paired device across key rotation.
    /// </summary>
    public Guid DeviceId { get; }

    /// <summary>
    /// Starts at 1. Greater versions must be endorsed by the immediately previous signing key.
    /// </summary>
    public int KeyVersion { get; }

    /// <summary>
    /// When this key set was created, stored with millisecond precision.
    /// </summary>
    public DateTimeOffset KeyCreatedAt { get; }

    /// <summary>
    /// A compact grouping intended for display. It is derived and must not replace full key-based validation.
    /// </summary>
    public string Fingerprint { get; }

    /// <summary>
    /// Whether this is a rotation endorsed by the immediately previous signing key.
    /// </summary>
    public bool IsEndorsedByPreviousKey => _endorsement != null;

    /// <summary>
    /// Copies the NIST P-256 signing public key in SubjectPublicKeyInfo format.
    /// </summary>
    public byte[] GetSigningPublicKey() => (byte[])_signingPublicKey.Clone();

    /// <summary>
    /// Copies the NIST P-256 key-agreement public key in SubjectPublicKeyInfo format.
    /// </summary>
    public byte[] GetAgreementPublicKey() => (byte[])_agreementPublicKey.Clone();

    /// <summary>
    /// Compares the device ID, key version and both public keys. A differing signing key with the same device identity
    /// is a key replacement and must not be mistaken for the already trusted key set.
    /// </summary>
    public bool HasSameKeysAs(DevicePublicIdentity other)
    {
        ArgumentNullException.ThrowIfNull(other);

        // Creation time, the previous key and the signatures are not compared.
        return DeviceId == other.DeviceId
            && KeyVersion == other.KeyVersion
            && _signingPublicKey.AsSpan().SequenceEqual(other._signingPublicKey)
            && _agreementPublicKey.AsSpan().SequenceEqual(other._agreementPublicKey);
    }

    /// <summary>
    /// Checks that this version is a direct successor of the supplied trusted identity.
    /// </summary>
    public bool IsRotationOf(DevicePublicIdentity previous)
    {
        ArgumentNullException.ThrowIfNull(previous);

        // Only the embedded previous key is compared here. The endorsement over the new keys was
        // already verified by HasValidSignatures when this instance was created.
        return _previousSigningPublicKey != null
            && DeviceId == previous.DeviceId
            && KeyVersion == previous.KeyVersion + 1
            && _previousSigningPublicKey.AsSpan().SequenceEqual(previous._signingPublicKey);
    }

    /// <summary>
    /// Verifies a fixed-size IEEE P1363 signature over the data prefixed with the device message label.
    /// </summary>
    public bool VerifySignature(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        // Other lengths are rejected before a key is imported, since they could never match.
        if (signature.Length != SignatureBytes)
        {
            return false;
        }

        using var verifier = ImportSigningKey(_signingPublicKey);
        // The MessageLabel prefix means a self-signature or endorsement cannot pass as a signed
        // message.
        return verifier.VerifyData(
            Labelled(MessageLabel, data),
            signature,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    /// <summary>
    /// Exports a type-prefixed, fixed-layout Base64URL form. The persisted private keys are not involved.
    /// </summary>
    public string Export()
    {
        int endorsementLength = _endorsement == null
            ? 0
            : PublicKeyBytes + SignatureBytes;
        // Without an endorsement this is 215 + 1 + 64 = 280 bytes; with one it is 215 + 1 + 91 +
        // 64 + 64 = 435.
        int length = BodyBytes + sizeof(byte) + endorsementLength + SignatureBytes;
        byte[] bytes = new byte[length];
        WriteSigned(bytes);
        // WriteSigned fills everything before the last 64 bytes, and the self-signature takes
        // those, matching the layout Read expects.
        _selfSignature.CopyTo(bytes.AsSpan(length - SignatureBytes));
        return ExportPrefix + Base64Url.EncodeToString(bytes);
    }

    /// <summary>
    /// Imports and validates a public identity. Returns false for malformed data; the reason is intentionally not expanded.
    /// </summary>
    public static bool TryImport(string? exported, out DevicePublicIdentity? identity)
    {
        identity = null;

        // Length and prefix are checked before decoding, so oversized input costs no Base64 work.
        if (exported is null || exported.Length > MaxExportLength
            || !exported.StartsWith(ExportPrefix, StringComparison.Ordinal)) return false;

        byte[] bytes;
        try
        {
            bytes = Base64Url.DecodeFromChars(exported.AsSpan(ExportPrefix.Length));
        }
        catch (FormatException)
        {
            return false;
        }

        try
        {
            // Read returns null on structural or signature failure. A failing key import throws
            // CryptographicException instead, which ends here in the same false result.
            identity = Read(bytes);
        }
        catch (CryptographicException)
        {
            identity = null;
        }

        return identity != null;
    }

    /// <summary>
    /// Returns the redacted placeholder text; use <see cref="Export"/> for the public identity.
    /// </summary>
    public override string ToString() => RedactedText;

    /// <summary>
    /// The previous signing key signs the new body only, not the flag or the self-signature, under
    /// EndorsementLabel. Sign then receives this signature together with the previous public key.
    /// </summary>
    internal static byte[] Endorse(
        ECDsa previousSigning,
        Guid deviceId,
        int keyVersion,
        DateTimeOffset keyCreatedAt,
        ECDsa signing,
        ECDiffieHellman agreement) =>
        previousSigning.SignData(
            Labelled(
                EndorsementLabel,
                WriteBody(deviceId, keyVersion, keyCreatedAt, signing.ExportSubjectPublicKeyInfo(), agreement.ExportSubjectPublicKeyInfo())),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    internal static DevicePublicIdentity Sign(
        Guid deviceId,
        int keyVersion,
        DateTimeOffset keyCreatedAt,
        ECDsa signing,
        ECDiffieHellman agreement,
        byte[]? previousSigningPublicKey,
        byte[]? endorsement)
    {
        byte[] signingPublicKey = signing.ExportSubjectPublicKeyInfo();
        byte[] agreementPublicKey = agreement.ExportSubjectPublicKeyInfo();

        // Applies the field rules Read enforces. The endorsement and the previous key must be both
        // present or both absent, and present exactly when keyVersion exceeds 1.
        if (deviceId == Guid.Empty
            || keyVersion < 1
            || keyCreatedAt.ToUnixTimeMilliseconds() < 0
            || (endorsement == null) != (previousSigningPublicKey == null)
            || (endorsement != null) != (keyVersion > 1)
            || (endorsement != null && endorsement.Length != SignatureBytes)
            || (previousSigningPublicKey != null && !IsNistP256PublicKey(previousSigningPublicKey))
            || !IsNistP256PublicKey(signingPublicKey)
            || !IsNistP256PublicKey(agreementPublicKey))
        {
            throw new CryptographicException("These are not the parts of a device identity Allalin makes.");
        }

        // This instance exists only to produce SignedBytes, which never includes the
        // self-signature, so its empty signature is never read.
        var provisional = new DevicePublicIdentity(
            deviceId,
            keyVersion,
            keyCreatedAt,
            signingPublicKey,
            agreementPublicKey,
            previousSigningPublicKey,
            endorsement,
            Array.Empty<byte>());

        var selfSignature = signing.SignData(
            Labelled(SelfSignatureLabel, provisional.SignedBytes()),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        var identity = new DevicePublicIdentity(
            deviceId,
            keyVersion,
            keyCreatedAt,
            signingPublicKey,
            agreementPublicKey,
            previousSigningPublicKey,
            endorsement,
            selfSignature);

        // Checks the fresh self-signature and, for rotations, that the supplied endorsement really
        // signs these new keys under the previous key.
        if (!identity.HasValidSignatures()) throw new CryptographicException("The endorsement from the previous device key does not match these keys.");

        return identity;
    }

    internal static bool IsNistP256PublicKey(ReadOnlySpan<byte> subjectPublicKeyInfo) =>
        subjectPublicKeyInfo.Length == PublicKeyBytes
        && subjectPublicKeyInfo.StartsWith(NistP256PublicKeyPrefix);

    /// <summary>
    /// Example: a 4-byte label and 10 data bytes give a 14-byte array, label first.
    /// </summary>
    internal static byte[] Labelled(ReadOnlySpan<byte> label, ReadOnlySpan<byte> data)
    {
        byte[] result = new byte[label.Length + data.Length];
        label.CopyTo(result);
        data.CopyTo(result.AsSpan(label.Length));
        return result;
    }

    internal byte[]? PreviousSigningPublicKey => _previousSigningPublicKey;
    internal byte[]? Endorsement => _endorsement;

    private static DevicePublicIdentity? Read(byte[] bytes)
    {
        // 280 bytes is the smallest valid input, and checking it first keeps every fixed-offset
        // read below in bounds.
        if (bytes.Length < BodyBytes + sizeof(byte) + SignatureBytes
            || !bytes.AsSpan().StartsWith(Magic)
            || bytes[Magic.Length] != FormatVersion)
        {
            return null;
        }

        int offset = Magic.Length + 1;
        // Read big-endian, as WriteBody writes the ID, so export and import round-trip.
        var deviceId = new Guid(bytes.AsSpan(offset, FingerprintBytes), bigEndian: true);
        offset += FingerprintBytes;

        int keyVersion = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(offset));
        offset += 4;

        long created = BinaryPrimitives.ReadInt64BigEndian(bytes.AsSpan(offset));
        offset += sizeof(long);

        byte[] signingPublicKey = bytes.AsSpan(offset, PublicKeyBytes).ToArray();
        offset += PublicKeyBytes;

        byte[] agreementPublicKey = bytes.AsSpan(offset, PublicKeyBytes).ToArray();
        offset += PublicKeyBytes;

        byte endorsementFlag = bytes[offset++];
        // Only 0 and 1 are valid flag values, and the check below rejects anything greater.
        bool hasEndorsement = endorsementFlag == 1;

        // The upper bound on created stops FromUnixTimeMilliseconds from throwing
        // ArgumentOutOfRangeException, which TryImport does not catch.
        if (deviceId == Guid.Empty
            || keyVersion < 1
            || endorsementFlag > 1
            || hasEndorsement != (keyVersion > 1)
            || created < 0
            || created > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds()
            || !IsNistP256PublicKey(signingPublicKey)
            || !IsNistP256PublicKey(agreementPublicKey))
        {
            return null;
        }

        byte[]? previousSigningPublicKey = null;
        byte[]? endorsement = null;

        if (hasEndorsement)
        {
            // The endorsed form must be exactly 435 bytes and the unendorsed form exactly 280, so
            // trailing data is refused.
            if (bytes.Length != BodyBytes + sizeof(byte) + PublicKeyBytes + SignatureBytes + SignatureBytes)
            {
                return null;
            }

            previousSigningPublicKey = bytes.AsSpan(offset, PublicKeyBytes).ToArray();
            offset += PublicKeyBytes;
            endorsement = bytes.AsSpan(offset, SignatureBytes).ToArray();
            offset += SignatureBytes;

            if (!IsNistP256PublicKey(previousSigningPublicKey))
            {
                return null;
            }
        }
        else if (bytes.Length != BodyBytes + sizeof(byte) + SignatureBytes)
        {
            return null;
        }

        // In either form, offset now points at the final 64 bytes.
        byte[] selfSignature = bytes.AsSpan(offset, SignatureBytes).ToArray();
        var identity = new DevicePublicIdentity(
            deviceId,
            keyVersion,
            DateTimeOffset.FromUnixTimeMilliseconds(created),
            signingPublicKey,
            agreementPublicKey,
            previousSigningPublicKey,
            endorsement,
            selfSignature);

        // Signatures are checked last, only after every structural rule has passed.
        return identity.HasValidSignatures() ? identity : null;
    }

    private bool HasValidSignatures()
    {
        using (var agreement = ImportAgreementKey(_agreementPublicKey))
        {
            // Import is enough to validate the agreement type; the identity never retains secret parameters.
        }

        // The self-signature also covers the flag, the previous key and the endorsement, so
        // stripping or swapping the rotation data invalidates it.
        using var verifier = ImportSigningKey(_signingPublicKey);

        if (!verifier.VerifyData(
                Labelled(SelfSignatureLabel, SignedBytes()),
                _selfSignature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
        {
            return false;
        }

        // Version-1 identities have neither field, so the self-signature alone is enough.
        if (_previousSigningPublicKey is null || _endorsement is null) return true;

        using var previous = ImportSigningKey(_previousSigningPublicKey);
        // The endorsement is checked against a body rebuilt from this identity's own fields, the
        // same bytes Endorse signed.
        return previous.VerifyData(
            Labelled(EndorsementLabel, WriteBody(DeviceId, KeyVersion, KeyCreatedAt, _signingPublicKey, _agreementPublicKey)),
            _endorsement,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    internal static ECDsa ImportSigningKey(byte[] subjectPublicKeyInfo)
    {
        // On a failed import the half-built key is disposed before the exception propagates, so no
        // native key handle is left behind.
        var key = ECDsa.Create();
        try
        {
            key.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out _);
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    internal static ECDiffieHellman ImportAgreementKey(byte[] subjectPublicKeyInfo)
    {
        var key = ECDiffieHellman.Create();
        try
        {
            key.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out _);
            return key;
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Same layout as Export without the trailing self-signature: 216 bytes, or 371 with an
    /// endorsement.
    /// </summary>
    private byte[] SignedBytes()
    {
        int endorsementLength = _endorsement == null
            ? 0
            : PublicKeyBytes + SignatureBytes;
        var result = new byte[BodyBytes + sizeof(byte) + endorsementLength];
        WriteSigned(result);
        return result;
    }

    private void WriteSigned(Span<byte> destination)
    {
        WriteBody(DeviceId, KeyVersion, KeyCreatedAt, _signingPublicKey, _agreementPublicKey)
            .CopyTo(destination);
        // The flag byte at index 215 is what Read uses to choose between the 280- and 435-byte
        // layouts.
        destination[BodyBytes] = (byte)(IsEndorsedByPreviousKey ? 1 : 0);

        if (_previousSigningPublicKey != null && _endorsement != null)
        {
            _previousSigningPublicKey.CopyTo(destination[(BodyBytes + sizeof(byte))..]);
            _endorsement.CopyTo(destination[(BodyBytes + sizeof(byte) + PublicKeyBytes)..]);
        }
    }

    private static byte[] WriteBody(
        Guid deviceId,
        int keyVersion,
        DateTimeOffset keyCreatedAt,
        byte[] signingPublicKey,
        byte[] agreementPublicKey)
    {
        var result = new byte[BodyBytes];

        var destination = result.AsSpan();
        Magic.CopyTo(destination);
        destination[Magic.Length] = FormatVersion;
        int offset = Magic.Length + 1;
        // The result is ignored because the slice is always exactly 16 bytes, which a Guid fills.
        deviceId.TryWriteBytes(destination.Slice(offset, FingerprintBytes), bigEndian: true, out _);
        offset += FingerprintBytes;

        BinaryPrimitives.WriteInt32BigEndian(destination.Slice(offset), keyVersion);
        offset += 4;

        // Only whole milliseconds since the Unix epoch are stored, so any sub-millisecond part of
        // keyCreatedAt is not covered by signatures.
        BinaryPrimitives.WriteInt64BigEndian(destination.Slice(offset), keyCreatedAt.ToUnixTimeMilliseconds());
        offset += sizeof(long);

        // A key longer than 91 bytes would make CopyTo throw; Sign and Read check key lengths
        // first.
        signingPublicKey.CopyTo(destination.Slice(offset));
        offset += PublicKeyBytes;
        agreementPublicKey.CopyTo(destination.Slice(offset));

        return result;
    }

    private static string DescribeFingerprint(byte[] signingPublicKey)
    {
        // 16 of the 32 SHA-256 bytes become 32 hex characters, grouped by four into 8
        // space-separated groups such as "1A2B 3C4D …".
        string hex = Convert.ToHexString(SHA256.HashData(signingPublicKey).AsSpan(0, FingerprintBytes));
        return string.Join(' ', hex.Chunk(4).Select(group => new string(group)));
    }
}
