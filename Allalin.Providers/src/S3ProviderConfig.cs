using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// The settings an S3 provider needs to reach a bucket: the access key pair, the bucket, the region
/// requests are signed for, and, for an S3-compatible service, its endpoint and addressing style.
/// </summary>
/// <remarks>
/// The Connection's <see cref="Connection.RootPath"/> is a key prefix inside the bucket and is not
/// carried here. Build it with <see cref="FromCredentials"/>.
/// </remarks>
public sealed class S3ProviderConfig
{
    /// <summary>The region used when none is given; services without regions still sign with one.</summary>
    public const string DefaultRegion = "us-east-1";

    private S3ProviderConfig(string accessKey, string secretKey, string bucket, string region, string? serviceUrl, bool forcePathStyle)
    {
        AccessKey = accessKey;
        SecretKey = secretKey;
        Bucket = bucket;
        Region = region;
        ServiceUrl = serviceUrl;
        ForcePathStyle = forcePathStyle;
    }

    /// <summary>The access key ID.</summary>
    public string AccessKey { get; }

    /// <summary>The secret access key. Secret: it never appears in <see cref="ToString"/>.</summary>
    public string SecretKey { get; }

    /// <summary>The bucket every operation is confined to.</summary>
    public string Bucket { get; }

    /// <summary>The region requests are signed for.</summary>
    public string Region { get; }

    /// <summary>The endpoint of an S3-compatible service, or null for Amazon S3 itself.</summary>
    public string? ServiceUrl { get; }

    /// <summary>
    /// Whether the bucket goes in the path rather than in the host name. Unless the Connection says,
    /// path style is used whenever an endpoint is given, as most S3-compatible services expect.
    /// </summary>
    public bool ForcePathStyle { get; }

    /// <summary>Builds a configuration from a Connection's credentials.</summary>
    /// <exception cref="ArgumentException">A required value is missing, or a value is malformed.</exception>
    public static S3ProviderConfig FromCredentials(ProviderCredentials credentials)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        if (credentials.ProviderType is not (ProviderType.AmazonS3 or ProviderType.S3Compatible))
        {
            throw new ArgumentException(
                $"Expected S3 credentials but got {credentials.ProviderType}.", nameof(credentials));
        }

        var accessKey = Required(credentials, nameof(AccessKey));
        var secretKey = Required(credentials, nameof(SecretKey));
        var bucket = Required(credentials, nameof(Bucket));
        if (bucket.Contains('/'))
        {
            throw new ArgumentException(
                $"An S3 bucket name must not contain '/'; got '{bucket}'. A folder inside it is the Connection's folder path.",
                nameof(credentials));
        }

        var region = Optional(credentials, nameof(Region)) ?? DefaultRegion;
        var serviceUrl = Optional(credentials, nameof(ServiceUrl));
        if (serviceUrl is not null
            && (!Uri.TryCreate(serviceUrl, UriKind.Absolute, out var endpoint) || endpoint.Scheme is not ("http" or "https")))
        {
            throw new ArgumentException(
                $"An S3 endpoint URL must be an absolute http or https URL; got '{serviceUrl}'.", nameof(credentials));
        }

        var forcePathStyle = Optional(credentials, nameof(ForcePathStyle)) is { } style
            ? bool.TryParse(style, out var parsed)
                ? parsed
                : throw new ArgumentException(
                    $"Credential '{nameof(ForcePathStyle)}' must be 'true', 'false' or empty; got '{style}'.", nameof(credentials))
            : serviceUrl is not null;

        return new S3ProviderConfig(accessKey, secretKey, bucket, region, serviceUrl, forcePathStyle);
    }

    /// <summary>Builds the SDK client behind this configuration; the caller disposes it.</summary>
    public IAmazonS3 CreateClient()
    {
        var config = new AmazonS3Config { ForcePathStyle = ForcePathStyle, AuthenticationRegion = Region };
        if (ServiceUrl is not null)
        {
            config.ServiceURL = ServiceUrl;
        }
        else
        {
            config.RegionEndpoint = RegionEndpoint.GetBySystemName(Region);
        }

        return new AmazonS3Client(new BasicAWSCredentials(AccessKey, SecretKey), config);
    }

    /// <summary>Diagnostic text, never the secret key.</summary>
    public override string ToString() =>
        $"{nameof(S3ProviderConfig)} {{ {nameof(Bucket)} = {Bucket}, {nameof(Region)} = {Region}, " +
        $"{nameof(ServiceUrl)} = {ServiceUrl ?? "(Amazon S3)"}, {nameof(ForcePathStyle)} = {ForcePathStyle}, " +
        $"{nameof(AccessKey)} = {AccessKey}, {nameof(SecretKey)} = [redacted] }}";

    private static string Required(ProviderCredentials credentials, string key) =>
        Optional(credentials, key)
        ?? throw new ArgumentException($"No S3 {key}: credential '{key}' was not supplied.", nameof(credentials));

    private static string? Optional(ProviderCredentials credentials, string key) =>
        credentials.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
}

public sealed partial class S3Provider
{
    /// <summary>The largest object one CopyObject request copies (5 GiB).</summary>
    internal const long MaximumSingleCopyBytes = 5L * 1024 * 1024 * 1024;

    /// <summary>The version id S3 gives an object written while the bucket did not version.</summary>
    internal const string NullVersionId = "null";

    /// <summary>The connected bucket's settings, once connected.</summary>
    internal S3ProviderConfig? Config { get; private set; }
}
