/*
 * Creates and checks the certificate each device presents on a per-connection link. CreateAsync
 * makes a fresh P-256 key and has the DeviceIdentityStore sign the labelled SubjectPublicKeyInfo.
 * It puts the identity and that signature into a private extension of a self-signed certificate.
 * ReadIdentity repeats the check on a presented certificate and turns every failure into null. An
 * instance owns its X509Certificate2 and releases it in Dispose.
 */
using System.Formats.Asn1;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Allalin.Security;

/// <summary>
/// The certificate a Allalin device presents inside the encrypted channel. It binds a
/// fresh connection key to the device's signing identity.
/// </summary>
internal sealed class DeviceLinkCertificate : IDisposable
{
    /// <summary>
    /// The private extension carried by per-connection certificates. It holds the device
    /// identity and its signature over a domain-separated binding of the certificate's key.
    /// </summary>
    internal const string EndorsementOid = "2.25.120451474040122086568870298917148064792";
    /// <summary>
    /// CreateAsync signs with this label and ReadIdentity verifies with it, so changing it makes
    /// every certificate signed under the other label fail verification.
    /// </summary>
    private static ReadOnlySpan<byte> EndorsementLabel => "Allalin device TLS key v1\0"u8;

    private DeviceLinkCertificate(X509Certificate2 certificate, DevicePublicIdentity identity)
    {
        Certificate = certificate;
        Identity = identity;
        // The DER encoding is read once here and kept in a separate array property.
        RawData = certificate.RawData;
    }

    public X509Certificate2 Certificate { get; }

    public DevicePublicIdentity Identity { get; }

    public byte[] RawData { get; }

    public static async Task<DeviceLinkCertificate> CreateAsync(
        DeviceIdentityStore identities,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // Each call makes a new key, so each connection has its own key. The using disposes this
        // ECDsa object when the method ends, after the certificate has been made from it.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = key.ExportSubjectPublicKeyInfo();
        // The signed input is built from the exported SubjectPublicKeyInfo. ReadIdentity
        // re-exports the same structure from the presented certificate, so both sides must encode
        // the key identically.
        var label = DevicePublicIdentity.Labelled(EndorsementLabel, publicKey);
        var (identity, signature) = await identities
            .SignAsIdentityAsync(label, cancellationToken)
            .ConfigureAwait(false);
        // The extension value is a DER SEQUENCE holding a UTF8String identity followed by an OCTET
        // STRING signature. ReadIdentity reads the two fields in this order.
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            writer.WriteCharacterString(UniversalTagNumber.UTF8String, identity.Export());
            writer.WriteOctetString(signature);
        }

        var request = new CertificateRequest(
            "CN=Allalin device",
            key,
            HashAlgorithmName.SHA256);
        // A non-critical extension lets X.509 implementations that do not know this OID still
        // accept the certificate.
        request.CertificateExtensions.Add(new X509Extension(EndorsementOid, writer.Encode(), critical: false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature,
            critical: true));
        // The validity window runs from one day before now to one day after, a two-day span
        // centred on the creation time.
        var untrusted = request.CreateSelfSigned(now.AddDays(-1), now.AddDays(1));
        if (!OperatingSystem.IsWindows())
        {
            return new DeviceLinkCertificate(untrusted, identity);
        }

        // On Windows the certificate is reloaded through PKCS#12 so SslStream can use its
        // private key; the ephemeral original is disposed.
        using var reloaded = untrusted;
        // The PFX export uses no password. The reloaded certificate belongs to the returned
        // instance, and the using above disposes the original.
        return new DeviceLinkCertificate(X509CertificateLoader.LoadPkcs12(
            untrusted.Export(X509ContentType.Pfx),
            password: null,
            keyStorageFlags: X509KeyStorageFlags.DefaultKeySet), identity);
    }

    /// <summary>
    /// Parses a presented certificate into the device it names. Any malformation is an
    /// unverified channel, never an error to diagnose.
    /// </summary>
    public static DevicePublicIdentity? ReadIdentity(
        System.Security.Cryptography.X509Certificates.X509Certificate? presented,
        out byte[]? rawData)
    {
        // The out value stays null on every path except a verified endorsement.
        rawData = null;
        if (presented is null)
        {
            return null;
        }

        try
        {
            // The certificate is rebuilt from its raw bytes into an object this method owns and
            // disposes, independent of the caller's instance.
            using var certificate = X509CertificateLoader.LoadCertificate(presented.GetRawCertData());
            var subjectPublicKeyInfo = certificate.PublicKey.ExportSubjectPublicKeyInfo();
            // Keys that are not P-256 are rejected before any extension bytes are parsed.
            if (!DevicePublicIdentity.IsNistP256PublicKey(subjectPublicKeyInfo))
            {
                return null;
            }

            var extension = certificate.Extensions[EndorsementOid];
            if (extension is null)
            {
                return null;
            }

            var outer = new AsnReader(extension.RawData, AsnEncodingRules.DER);
            var sequence = outer.ReadSequence();
            var exported = sequence.ReadCharacterString(UniversalTagNumber.UTF8String);
            var signature = sequence.ReadOctetString();
            // Trailing bytes inside the sequence or after it raise AsnContentException, which the
            // catch below maps to null.
            sequence.ThrowIfNotEmpty();
            outer.ThrowIfNotEmpty();
            // The signature is checked against this certificate's own key, so an endorsement
            // copied onto a certificate with a different key fails.
            if (!DevicePublicIdentity.TryImport(exported, out var identity)
                || !identity.VerifySignature(
                    DevicePublicIdentity.Labelled(EndorsementLabel, subjectPublicKeyInfo),
                    signature))
            {
                return null;
            }

            rawData = certificate.RawData;
            return identity;
        }
        catch (Exception exception) when (
            exception is CryptographicException or AsnContentException or ArgumentException)
        {
            // Only these three exception types become null; any other exception reaches the
            // caller.
            return null;
        }
    }

    public void Dispose()
    {
        Certificate.Dispose();
    }

    /// <summary>
    /// The string form leaves out the identity.
    /// </summary>
    public override string ToString() => "Device identity (redacted)";
}
