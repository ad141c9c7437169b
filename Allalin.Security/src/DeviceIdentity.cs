using System.Globalization;
using System.Security.Cryptography;

namespace Allalin.Security;

/// <summary>
/// This device's own cryptographic identity: the private keys behind its public half.
/// </summary>
/// <remarks>
/// <para>
/// Two keys, to keep two jobs apart. The P-256 key pair signs: every protocol message the device
/// produces is signed with it, and a pinned public key per device is how another device tells
/// this one apart. A second P-256 key pair agrees keys, and only ever agrees them: its half is
/// published only inside a <see cref="DevicePublicIdentity"/>, which <see cref="Sign"/> covers,
/// so a peer never accepts an agreement half it did not see signed. Turning that shared secret
/// into a working key is isolated by HKDF's labelled expansion.
/// </para>
/// <para>
/// The public identity re-signs with every rotation, which is what turns the signature check
/// into continuity: a peer that verified the previous version accepts the next one only with a
/// fresh proof from the key it pinned. Which keys belong to a device is not something the
/// cryptography decides, though: a device must accept a new fingerprint it pinned nothing for
/// only once a person has confirmed the two ends match, and nothing here skips that.
/// </para>
/// <para>
/// Private material leaves this type only through <see cref="ToVaultValues"/>, which exports it as
/// PKCS#8 for the credential vault to keep encrypted.
/// </para>
/// </remarks>
internal sealed class DeviceIdentity : IDisposable
{
    internal const string FormatVersionName = "DeviceIdentityFormat";
    internal const string DeviceIdName = "DeviceId";
    internal const string KeyVersionName = "KeyVersion";
    internal const string KeyCreatedAtName = "KeyCreatedAt";
    internal const string SigningKeyName = "SigningKey";
    internal const string AgreementKeyName = "AgreementKey";
    internal const string PreviousSigningKeyName = "PreviousSigningPublicKey";
    internal const string EndorsementName = "Endorsement";

    private const string CurrentFormatVersion = "1";
    private const int SharedKeyBytes = 32;

    private readonly ECDsa _signing;
    private readonly ECDiffieHellman _agreement;

    /// <summary>
    /// The trailing zero byte ends the label, so no context appended after it can make one
    /// label-and-context pair read as another.
    /// </summary>
    private static ReadOnlySpan<byte> AgreementLabel => "Allalin device key agreement v1\0"u8;

    private DeviceIdentity(ECDsa signing, ECDiffieHellman agreement, DevicePublicIdentity publicIdentity)
    {
        _signing = signing;
        _agreement = agreement;
        Public = publicIdentity;
    }

    public DevicePublicIdentity Public { get; }

    /// <summary>A device's first identity: a new device id, version 1, and fresh keys.</summary>
    public static DeviceIdentity CreateNew(DateTimeOffset now)
    {
        return Create(Guid.NewGuid(), 1, now, previousSigning: null);
    }

    /// <summary>
    /// A new identity for the same device: the same device id, the next version, new keys on both
    /// halves, and a signature chaining onto this one's signing key.
    /// </summary>
    /// <remarks>
    /// What rotation produces is this device's next identity only. It is not evidence the version
    /// being replaced has been superseded, and it must not make the old version unusable on its
    /// own: a device can fail after rotating and before it has reached any peer, and a device
    /// that discarded its key then would have nothing left a peer could verify the new one
    /// against. Whether to stop offering an old version is a separate decision a caller makes
    /// explicitly.
    /// </remarks>
    public DeviceIdentity Rotate(DateTimeOffset now)
    {
        // Checked arithmetic makes a rotation past int.MaxValue throw instead of wrapping the
        // version to a negative number.
        return Create(Public.DeviceId, checked(Public.KeyVersion + 1), now, previousSigning: _signing);
    }

    public byte[] Sign(ReadOnlySpan<byte> data)
    {
        return _signing.SignData(
            DevicePublicIdentity.Labelled(DevicePublicIdentity.MessageLabel, data),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    /// <summary>The symmetric key shared with another device, for <paramref name="context"/>.</summary>
    /// <remarks>
    /// What <paramref name="context"/> must carry is whatever distinguishes one use of the key from
    /// another: a conversation's identifier with each direction's purpose, say. The two agreement
    /// halves sort themselves out inside, so both ends get the same key without either needing to
    /// know which of them it was.
    /// </remarks>
    public byte[] DeriveSharedKey(DevicePublicIdentity peer, ReadOnlySpan<byte> context)
    {
        ArgumentNullException.ThrowIfNull(peer);
        // Agreeing with one's own id would pair a device's key with itself, so it is refused
        // outright rather than yielding a key nobody else shares.
        if (peer.DeviceId == Public.DeviceId)
        {
            throw new ArgumentException("A device does not agree a shared key with itself.", nameof(peer));
        }

        var ownHalf = Public.GetAgreementPublicKey();
        var peerHalf = peer.GetAgreementPublicKey();
        byte[] secret;
        using (var theirs = DevicePublicIdentity.ImportAgreementKey(peerHalf))
        {
            secret = _agreement.DeriveKeyFromHash(theirs.PublicKey, HashAlgorithmName.SHA256);
        }

        try
        {
            // Ordering the two public halves bytewise gives both ends the same salt: A then B
            // whichever side computes it.
            var lower = ownHalf.AsSpan().SequenceCompareTo(peerHalf) < 0 ? ownHalf : peerHalf;
            var higher = ReferenceEquals(lower, ownHalf) ? peerHalf : ownHalf;
            var material = new byte[lower.Length + higher.Length];
            lower.CopyTo(material, 0);
            higher.CopyTo(material, lower.Length);
            // The salt binds the derived key to this exact pair of agreement keys, so rotating
            // either half yields a different key even for the same context.
            var salt = SHA256.HashData(material);
            return HKDF.DeriveKey(
                HashAlgorithmName.SHA256, secret, SharedKeyBytes, salt,
                DevicePublicIdentity.Labelled(AgreementLabel, context));
        }
        finally
        {
            // The agreed secret is the key the shared key is derived from: it has no business
            // alive in managed memory any longer than the derivation itself takes.
            CryptographicOperations.ZeroMemory(secret);
        }
    }

    /// <summary>The private keys as separate PKCS#8 values, ready for the credential vault.</summary>
    /// <remarks>
    /// Each export is held in a managed array only while the dictionary is built and is zeroed once
    /// it has been copied out, to keep the time the raw exports spend in memory as short as it can be.
    /// </remarks>
    public Dictionary<string, string?> ToVaultValues()
    {
        var signing = _signing.ExportPkcs8PrivateKey();
        var agreement = _agreement.ExportPkcs8PrivateKey();
        try
        {
            var values = new Dictionary<string, string?>(StringComparer.Ordinal)
            {
                [FormatVersionName] = CurrentFormatVersion,
                [DeviceIdName] = Public.DeviceId.ToString("D", CultureInfo.InvariantCulture),
                [KeyVersionName] = Public.KeyVersion.ToString(CultureInfo.InvariantCulture),
                [KeyCreatedAtName] = Public.KeyCreatedAt.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
                [SigningKeyName] = Convert.ToBase64String(signing),
                [AgreementKeyName] = Convert.ToBase64String(agreement),
            };
            // The previous key and endorsement are stored only as a pair; a first identity has
            // neither, and a half pair is never written.
            if (Public.PreviousSigningPublicKey is { } previous && Public.Endorsement is { } endorsement)
            {
                values[PreviousSigningKeyName] = Convert.ToBase64String(previous);
                values[EndorsementName] = Convert.ToBase64String(endorsement);
            }

            return values;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(signing);
            CryptographicOperations.ZeroMemory(agreement);
        }
    }

    /// <summary>Reads an identity back out of the credential vault's values for it.</summary>
    public static DeviceIdentity FromVaultValues(IReadOnlyDictionary<string, string?> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Any missing, malformed or unrecognised-format field makes the whole entry count as
        // damaged; a format other than "1" is not guessed at.
        if (!values.TryGetValue(FormatVersionName, out var formatVersion) || formatVersion != CurrentFormatVersion
            || !values.TryGetValue(DeviceIdName, out var deviceIdText)
            || !Guid.TryParseExact(deviceIdText, "D", out var deviceId)
            || !values.TryGetValue(KeyVersionName, out var keyVersionText)
            // NumberStyles.None refuses a sign and surrounding whitespace, neither of which the
            // ToString it reads back from ever writes
            || !int.TryParse(keyVersionText, NumberStyles.None, CultureInfo.InvariantCulture, out var keyVersion)
            || !values.TryGetValue(KeyCreatedAtName, out var createdAtText)
            // The parse is held to a value FromUnixTimeMilliseconds accepts, so a tampered value
            // becomes a damaged identity rather than an exception thrown outside anything expected here
            || !long.TryParse(createdAtText, NumberStyles.None, CultureInfo.InvariantCulture, out var createdAtMilliseconds)
            || createdAtMilliseconds > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds()
            || !values.TryGetValue(SigningKeyName, out var signingBase64)
            || !values.TryGetValue(AgreementKeyName, out var agreementBase64))
        {
            // Deliberately says nothing about what the stored value contained: none of it has
            // been shown to be safe to echo.
            throw new DeviceIdentityException(DeviceIdentityException.DamagedMessage);
        }

        // The two optional fields are read separately, so one present without the other is passed
        // on as it stands to the signing step.
        values.TryGetValue(PreviousSigningKeyName, out var previousSigningText);
        values.TryGetValue(EndorsementName, out var endorsementText);
        var signing = ECDsa.Create();
        var agreement = ECDiffieHellman.Create();
        byte[]? signingKey = null;
        byte[]? agreementKey = null;
        try
        {
            signingKey = Convert.FromBase64String(signingBase64);
            agreementKey = Convert.FromBase64String(agreementBase64);
            signing.ImportPkcs8PrivateKey(signingKey, out var signingRead);
            agreement.ImportPkcs8PrivateKey(agreementKey, out var agreementRead);
            // Trailing bytes after a valid PKCS#8 key are treated as damage rather than ignored,
            // so the stored value must be exactly one key.
            if (signingRead != signingKey.Length || agreementRead != agreementKey.Length)
            {
                throw new DeviceIdentityException(DeviceIdentityException.DamagedMessage);
            }

            // The public identity is rebuilt and re-signed from the stored private keys rather
            // than stored itself, so it always matches the keys actually loaded.
            var publicIdentity = DevicePublicIdentity.Sign(
                deviceId, keyVersion, DateTimeOffset.FromUnixTimeMilliseconds(createdAtMilliseconds),
                signing, agreement,
                previousSigningText is null ? null : Convert.FromBase64String(previousSigningText),
                endorsementText is null ? null : Convert.FromBase64String(endorsementText));
            return new DeviceIdentity(signing, agreement, publicIdentity);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            signing.Dispose();
            agreement.Dispose();
            throw new DeviceIdentityException(DeviceIdentityException.DamagedMessage, ex);
        }
        catch
        {
            signing.Dispose();
            agreement.Dispose();
            throw;
        }
        finally
        {
            // The PKCS#8 imports copy what they keep into the key objects above; the decoded bytes
            // held here are private key material, so they are zeroed on every path.
            if (signingKey is not null)
            {
                CryptographicOperations.ZeroMemory(signingKey);
            }

            if (agreementKey is not null)
            {
                CryptographicOperations.ZeroMemory(agreementKey);
            }
        }
    }

    public void Dispose()
    {
        _signing.Dispose();
        _agreement.Dispose();
    }

    public override string ToString() => "Device identity (redacted)";

    private static DeviceIdentity Create(
        Guid deviceId, int keyVersion, DateTimeOffset now, ECDsa? previousSigning)
    {
        // Rounding to whole milliseconds makes the creation time match what the vault stores, so a
        // reloaded identity signs the same timestamp.
        var createdAt = DateTimeOffset.FromUnixTimeMilliseconds(now.ToUnixTimeMilliseconds());
        var signing = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var agreement = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        try
        {
            // The endorsement is the old signing key vouching for the new keys; a first identity
            // has no previous key and so no endorsement.
            var endorsement = previousSigning is null
                ? null
                : DevicePublicIdentity.Endorse(previousSigning, deviceId, keyVersion, createdAt, signing, agreement);
            var publicIdentity = DevicePublicIdentity.Sign(
                deviceId, keyVersion, createdAt, signing, agreement,
                previousSigning?.ExportSubjectPublicKeyInfo(), endorsement);
            return new DeviceIdentity(signing, agreement, publicIdentity);
        }
        catch
        {
            signing.Dispose();
            agreement.Dispose();
            throw;
        }
    }
}
