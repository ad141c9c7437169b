using System.IO;
using System.Text.Json;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.Storage.V1;
using Allalin.Core;

namespace Allalin.Providers;

/// <summary>
/// Validated connection settings for Google Cloud Storage, and the boundary between Allalin's string
/// credential bag and Google's typed credential object.
/// </summary>
/// <remarks>
/// <para>
/// A credential object is read from its source only when it is first asked for, not at construction.
/// </para>
/// <para>
/// The key file's existence is checked when it is actually read, because a file that does not exist
/// <i>yet</i> at config construction time is the ordinary first-run state and must not be rejected then.
/// </para>
/// </remarks>
/// <seealso cref="GcsErrorMapping"/>
public sealed partial class GcsProviderConfig
{
    /// <summary>
    /// The credential bag key holding the path to the service account key file.
    /// </summary>
    public const string ServiceAccountKeyPathKey = "ServiceAccountKeyPath";

    /// <summary>
    /// The credential bag key for the key file's <i>contents</i>, for a secret held in an environment
    /// variable or a secrets store where no file path is available.
    /// </summary>
    /// <remarks>
    /// Accepts the whole key file rather than the individual <c>private_key</c> fields: one pasted value
    /// is one thing to copy into a secret.
    /// </remarks>
    public const string CredentialsJsonKey = "CredentialsJson";

    /// <summary>
    /// The credential bag key for the bucket name.
    /// </summary>
    /// <remarks>
    /// A credential key even though it is a location: on this provider the connection root path is an
    /// object prefix <i>inside</i> that bucket and never names it.
    /// </remarks>
    public const string BucketNameKey = "Bucket";

    /// <summary>
    /// The optional credential bag key naming the project the service account acts from.
    /// </summary>
    public const string ProjectIdKey = "ProjectId";

    /// <summary>
    /// The <c>"type"</c> value a service account key has.
    /// </summary>
    public static readonly string ServiceAccountCredentialType = "service_account";

    /// <summary>
    /// Filled on first use by SharedGoogleCredential under _credentialSync and never cleared; a
    /// failed load leaves it null so the next call tries again.
    /// </summary>
    private GoogleCredential? _sharedCredential;

    private GcsProviderConfig(
        string bucketName,
        string? serviceAccountKeyPath,
        string? credentialsJson,
        string? projectId,
        string? clientEmail)
    {
        BucketName = bucketName;
        ServiceAccountKeyPath = serviceAccountKeyPath;
        CredentialsJson = credentialsJson;
        ProjectId = projectId;
        ClientEmail = clientEmail;
    }

    /// <summary>
    /// Stops a shared credential being read into by two concurrent callers at once.
    /// </summary>
    private readonly System.Threading.Lock _credentialSync = new();

    /// <summary>
    /// The bucket every operation is confined to.
    /// </summary>
    public string BucketName
    {
        get;
    }

    /// <summary>
    /// The fully qualified path of the service account key file, or <see langword="null"/> when the
    /// key came as contents.
    /// </summary>
    public string? ServiceAccountKeyPath
    {
        get;
    }

    /// <summary>
    /// The service account key file's contents, or <see langword="null"/> when the key came as a path.
    /// </summary>
    public string? CredentialsJson
    {
        get;
    }

    /// <summary>
    /// The project the service account acts from, or <see langword="null"/> when neither the
    /// credentials nor the caller supplied one.
    /// </summary>
    public string? ProjectId
    {
        get;
    }

    /// <summary>
    /// The service account's email address, or <see langword="null"/> when the key came as a path or
    /// carried none.
    /// </summary>
    public string? ClientEmail
    {
        get;
    }

    /// <summary>
    /// <see langword="True"/> when the credentials are the key's contents rather than a path to them.
    /// </summary>
    public bool UsesEmbeddedCredentials => CredentialsJson is not null;

    /// <summary>
    /// <see langword="True"/> when the credentials are a path to a key file.
    /// </summary>
    public bool UsesKeyFile => ServiceAccountKeyPath is not null;

    /// <summary>
    /// Validates and builds a <see cref="GcsProviderConfig"/>.
    /// </summary>
    /// <param name="bucketName">The bucket every operation is confined to.</param>
    /// <param name="serviceAccountKeyPath">
    /// The fully qualified path of the service account key JSON file. This or
    /// <paramref name="credentialsJson"/> must be supplied, but not both.
    /// </param>
    /// <param name="credentialsJson">
    /// The service account key file's <i>contents</i>, for a secret held in an environment variable or
    /// a secrets store where no path is available. Mutually exclusive with
    /// <paramref name="serviceAccountKeyPath"/>: a key that authenticates one way is not quietly
    /// second-guessed by a leftover value.
    /// </param>
    /// <param name="projectId">The project the service account acts from, or <see langword="null"/>
    /// when neither the credentials nor the caller supplies one.</param>
    /// <returns>The validated config.</returns>
    /// <exception cref="ArgumentException">
    /// Neither credential source was supplied, both were, or the bucket name or key path has a form
    /// that could never identify anything.
    /// </exception>
    public static GcsProviderConfig Create(
        string bucketName,
        string? serviceAccountKeyPath = null,
        string? credentialsJson = null,
        string? projectId = null)
    {
        // Normalization comes before the exclusivity checks, so a blank or whitespace value counts
        // as not supplied rather than as a second source.
        var normalizedBucket = NormalizeBucketName(bucketName);
        var normalizedKeyPath = NormalizeKeyPath(serviceAccountKeyPath);
        // The JSON is kept untrimmed, unlike the other values, so the exact contents reach the
        // credential parser.
        var normalizedJson = string.IsNullOrWhiteSpace(credentialsJson) ? null : credentialsJson;
        var normalizedProject = NullIfBlank(projectId);

        if (normalizedKeyPath is null && normalizedJson is null)
        {
            throw new ArgumentException(
                $"A Google Cloud Storage connection needs either the path to a service account key " +
                $"file or the credentials JSON itself. Supply '{ServiceAccountKeyPathKey}' or '{CredentialsJsonKey}'.",
                nameof(serviceAccountKeyPath));
        }

        if (normalizedKeyPath is not null && normalizedJson is not null)
        {
            throw new ArgumentException(
                $"A Google Cloud Storage connection authenticates one way or the other, but both " +
                $"'{ServiceAccountKeyPathKey}' and '{CredentialsJsonKey}' were supplied and they may " +
                $"name different service accounts. Supply one of them and clear the other.",
                nameof(credentialsJson));
        }

        // Embedded credentials bind their own project and account; reading them here is what lets the UI
        // show which account a connection signs in as without constructing a client. A path is only a
        // pointer, so there is nothing to read until it is opened.
        string? clientEmail = null;
        // Only embedded JSON is parsed at construction; a key path is left unread so a file that
        // does not exist yet is accepted.
        if (normalizedJson is not null)
        {
            var (email, embeddedProject) = ReadCredentialsJson(normalizedJson);
            clientEmail = email;
            // An explicit project id wins; the key's own project_id only fills the gap when the
            // caller gave none.
            normalizedProject ??= embeddedProject;
        }

        return new GcsProviderConfig(
            normalizedBucket, normalizedKeyPath, normalizedJson, normalizedProject, clientEmail);
    }

    /// <summary>
    /// Builds a <see cref="GcsProviderConfig"/> from the provider-neutral credentials a Connection
    /// carries.
    /// </summary>
    /// <param name="credentials">
    /// The credentials, whose <see cref="ProviderCredentials.ProviderType"/> must be
    /// <see cref="ProviderType.GoogleCloudStorage"/> and whose string properties must carry
    /// <see cref="BucketNameKey"/> plus one of <see cref="ServiceAccountKeyPathKey"/> or
    /// <see cref="CredentialsJsonKey"/>.
    /// </param>
    /// <returns>The validated config.</returns>
    /// <exception cref="ArgumentException">
    /// The type is wrong, a required key is missing or blank, or both credential sources were supplied
    /// — propagated from <see cref="Create(string, string?, string?, string?)"/>.
    /// </exception>
    public static GcsProviderConfig FromCredentials(ProviderCredentials credentials)
    {
        ArgumentNullException.ThrowIfNull(credentials);

        if (credentials.ProviderType != ProviderType.GoogleCloudStorage)
        {
            throw new ArgumentException(
                $"Expected {nameof(ProviderType)}.{ProviderType.GoogleCloudStorage} " +
                $"credentials but got {credentials.ProviderType}.",
                nameof(credentials));
        }

        // Missing keys leave these null, and Create then decides which combination is acceptable.
        credentials.TryGetValue(ServiceAccountKeyPathKey, out var serviceAccountKeyPath);
        credentials.TryGetValue(CredentialsJsonKey, out var credentialsJson);
        credentials.TryGetValue(ProjectIdKey, out var projectId);
        // The bucket is resolved first, so a missing bucket is reported before any credential
        // problem.
        return Create(ResolveBucketName(credentials), serviceAccountKeyPath, credentialsJson, projectId);
    }

    /// <summary>
    /// Loads the configured service account credential.
    /// </summary>
    /// <returns>A fresh <see cref="GoogleCredential"/>, read from the file or parsed from the embedded
    /// JSON.</returns>
    /// <remarks>
    /// Reads the key file off disk at the moment of the call, and accepts only a service account key.
    /// </remarks>
    /// <exception cref="CredentialFileException">There is no file at the configured path, or it could
    /// not be read. Carries the path.</exception>
    /// <exception cref="ArgumentException">The file or the embedded JSON is not a service account key —
    /// the wrong type, or damaged.</exception>
    public GoogleCredential CreateGoogleCredential()
    {
        if (UsesEmbeddedCredentials)
        {
            try
            {
                // Restricts the parse to the service_account type, so other credential kinds in
                // the JSON are refused rather than accepted.
                return CredentialFactory.FromJson(CredentialsJson, ServiceAccountCredentialType);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // The message names the credential, not the contents: they are a secret.
                throw new ArgumentException(
                    $"Credential '{CredentialsJsonKey}' is not a service account key Google's own " +
                    $"client library can read ({exception.GetType().Name}). Paste the whole contents " +
                    $"of a service account key file.");
            }
        }

        // Checked at call time rather than in Create, since the file may appear after the config
        // is built.
        if (!File.Exists(ServiceAccountKeyPath))
        {
            throw new CredentialFileException(
                $"No service account key file at '{ServiceAccountKeyPath}'. Correct " +
                $"'{ServiceAccountKeyPathKey}', or paste the key file's contents into " +
                $"'{CredentialsJsonKey}' instead.",
                ServiceAccountKeyPath!);
        }

        try
        {
            // UsesEmbeddedCredentials was false, and Create guarantees exactly one source, so the
            // path is non-null here.
            return CredentialFactory.FromFile(ServiceAccountKeyPath, ServiceAccountCredentialType);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new CredentialFileException(
                $"The key file at '{ServiceAccountKeyPath}' could not be read " +
                $"({exception.GetType().Name}). Check that '{ServiceAccountKeyPathKey}' names a file " +
                $"this account may read.",
                ServiceAccountKeyPath!);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            throw new ArgumentException(
                $"The file at '{ServiceAccountKeyPath}' is not a service account key Google's own " +
                $"client library can read ({exception.GetType().Name}).");
        }
    }

    /// <summary>
    /// Returns one credential shared by every call, reading it off its source at most once.
    /// </summary>
    /// <returns>The shared credential.</returns>
    /// <exception cref="CredentialFileException">There is no file at the configured path.</exception>
    public GoogleCredential SharedGoogleCredential()
    {
        // The lock makes the null check and the load one step, so two first callers cannot both
        // read the key; a load that throws is retried on the next call.
        using var scope = _credentialSync.EnterScope();
        return _sharedCredential ??= CreateGoogleCredential();
    }

    /// <summary>
    /// Creates a <see cref="StorageClient"/> authenticated with the configured service account.
    /// </summary>
    /// <returns>The client, which the caller disposes.</returns>
    /// <exception cref="CredentialFileException">There is no file at the configured path.</exception>
    public StorageClient CreateClient() =>
        StorageClient.Create(SharedGoogleCredential());

    /// <inheritdoc />
    public override string ToString() =>
        $"{nameof(GcsProviderConfig)} {{ {nameof(BucketName)} = {BucketName}, " +
        $"{nameof(ProjectId)} = {ProjectId ?? "(none)"}, " +
        $"{nameof(ClientEmail)} = {ClientEmail ?? "(unread)"}, " +
        $"{nameof(ServiceAccountKeyPath)} = {ServiceAccountKeyPath ?? "(none)"}, " +
        $"{nameof(UsesEmbeddedCredentials)} = {UsesEmbeddedCredentials}, " +
        $"{nameof(CredentialsJson)} = [redacted] }}";

    /// <summary>
    /// Parses a service account key file's contents, proving they are one before they are used.
    /// </summary>
    /// <remarks>
    /// The email is read here rather than left to the credential factory because the UI shows it, and a
    /// connection should be able to be described without building its client.
    /// </remarks>
    private static (string? ClientEmail, string? ProjectId) ReadCredentialsJson(string json)
    {
        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(json);
            // Cloned because the document is disposed on leaving the using block and the root
            // element must outlive it.
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            throw new ArgumentException(
                $"Credential '{CredentialsJsonKey}' is not valid JSON. Paste the whole contents of a " +
                $"service account key file, braces included.",
                nameof(json));
        }

        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException(
                $"Credential '{CredentialsJsonKey}' is JSON but not a credentials object. Paste the " +
                $"whole contents of a service account key file.",
                nameof(json));
        }

        var type = ReadString(root, "type");
        if (!string.Equals(type, ServiceAccountCredentialType, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                $"Credential '{CredentialsJsonKey}' is of type '{type ?? "(none)"}', and Allalin " +
                $"authenticates to Google Cloud Storage with a service account key, whose type is " +
                $"'{ServiceAccountCredentialType}'.",
                nameof(json));
        }

        // Checked here because a key without private_key would otherwise only fail later, when a
        // client first tries to sign.
        if (ReadString(root, "private_key") is null)
        {
            throw new ArgumentException(
                $"Credential '{CredentialsJsonKey}' carries no private key, so it cannot sign " +
                $"anything. Paste the whole contents of a service account key file rather than part " +
                $"of one.",
                nameof(json));
        }

        return (ReadString(root, "client_email"), ReadString(root, "project_id"));
    }

    /// <summary>
    /// Reads a string property, treating a missing or non-string value as absent.
    /// </summary>
    private static string? ReadString(JsonElement root, string propertyName)
    {
        // A property that is present but blank is treated the same as a missing one, so callers
        // only test for null.
        if (!root.TryGetProperty(propertyName, out var element) ||
            element.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(element.GetString()))
        {
            return null;
        }

        return element.GetString()!.Trim();
    }

    /// <summary>
    /// Validates a bucket name without being stricter than Google, refusing only what could never be a
    /// bucket name at all.
    /// </summary>
    private static string NormalizeBucketName(string? bucketName)
    {
        if (string.IsNullOrWhiteSpace(bucketName))
        {
            throw new ArgumentException("A Google Cloud Storage bucket name is required.", nameof(bucketName));
        }

        var normalized = bucketName.Trim();

        // A slash would mean an object prefix was pasted along with the bucket; other naming rules
        // are left for the service to enforce.
        if (normalized.Contains('/', StringComparison.Ordinal) ||
            normalized.Contains('\\', StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "A Google Cloud Storage bucket name must not contain '/' or '\\'; got '" + normalized + "'. " +
                "Pass the bucket only — an object prefix is not part of this config.",
                nameof(bucketName));
        }

        return normalized;
    }

    /// <summary>
    /// Normalizes the optional service account key path, rejecting a <i>relative</i> path.
    /// </summary>
    /// <remarks>
    /// Relative paths are rejected, not resolved: an accepted relative path would resolve differently
    /// depending on the working directory the host happened to launch in. The detector is
    /// <see cref="DescribeKeyPathProblem"/>.
    /// </remarks>
    private static string? NormalizeKeyPath(string? serviceAccountKeyPath)
    {
        if (string.IsNullOrWhiteSpace(serviceAccountKeyPath))
        {
            return null;
        }

        var problem = DescribeKeyPathProblem(serviceAccountKeyPath);
        if (problem is not null)
        {
            throw new ArgumentException(
                $"Credential '{nameof(ServiceAccountKeyPath)}': {problem}",
                nameof(serviceAccountKeyPath));
        }

        // Trimmed only after validation, and DescribeKeyPathProblem trims too, so both judge the
        // same string.
        return serviceAccountKeyPath.Trim();
    }

    /// <summary>
    /// Describes why a string is not a usable key file path, or <see langword="null"/> when it is one.
    /// </summary>
    /// <remarks>
    /// A pure function: it accepts what <see cref="NormalizeKeyPath"/> accepts and no more, so a caller
    /// can say what is wrong instead of letting that exception escape.
    /// </remarks>
    public static string? DescribeKeyPathProblem(string? serviceAccountKeyPath)
    {
        // Blank is not a problem here because NormalizeKeyPath treats blank as absent before
        // calling this.
        if (string.IsNullOrWhiteSpace(serviceAccountKeyPath))
        {
            return null;
        }

        var trimmed = serviceAccountKeyPath.Trim();

        // A leading brace or a line break points to pasted key contents in the wrong field.
        if (trimmed.StartsWith('{') || trimmed.Contains('\n') || trimmed.Contains('\r'))
        {
            return "This is the path to a key file, but what was supplied looks like the key file's " +
                   "contents. Put credentials JSON in 'CredentialsJson' instead.";
        }

        // Caught before the full-path test so the message can say that '~' is not expanded; for
        // example "~/keys/a.json" fails both tests, but this message is the more useful one.
        if (trimmed == "~" || trimmed.StartsWith("~/", StringComparison.Ordinal) ||
            trimmed.StartsWith("~\\", StringComparison.Ordinal))
        {
            return $"The service account key file must be a full path rather than one starting with '~'; got " +
                   $"'{trimmed}'. Allalin does not expand '~', so write the home directory out in full, such as " +
                   $"'{Path.Combine(HomeDirectoryExample, "keys", "service-account.json")}'.";
        }

        // Full qualification follows the running OS, so a drive-less "\keys\a.json" is refused on
        // Windows.
        if (!Path.IsPathFullyQualified(trimmed))
        {
            return $"The service account key file must be a full path on this computer; got '{trimmed}'. Write " +
                   $"it out in full, such as '{Path.Combine(HomeDirectoryExample, "keys", "service-account.json")}'.";
        }

        return null;
    }

    /// <summary>
    /// Used only to build example text in messages; it falls back to a made-up home path when the
    /// profile folder is unavailable.
    /// </summary>
    private static string HomeDirectoryExample =>
        Environment.GetFolderPath(
            Environment.SpecialFolder.UserProfile,
            Environment.SpecialFolderOption.DoNotVerify) is var home && !string.IsNullOrWhiteSpace(home)
                ? home
                : Path.Combine("home", "you");

    /// <summary>
    /// Resolves the bucket name from the <see cref="BucketNameKey"/> credential.
    /// </summary>
    /// <remarks>
    /// There is no parse of a combined "<c>bucket</c>/<c>key</c>" string: for this provider the bucket
    /// is never part of the location.
    /// </remarks>
    private static string ResolveBucketName(ProviderCredentials credentials)
    {
        // A blank value is treated the same as a missing one, so the error below covers both.
        if (credentials.TryGetValue(BucketNameKey, out var bucket) && !string.IsNullOrWhiteSpace(bucket))
        {
            return bucket;
        }

        throw new ArgumentException(
            "No Google Cloud Storage bucket: credential 'Bucket' was not supplied. Unlike the S3 module, " +
            "the Connection's root path is an object prefix and never names the bucket.",
            nameof(credentials));
    }

    /// <summary>
    /// Normalizes an optional string, treating blank as absent.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
