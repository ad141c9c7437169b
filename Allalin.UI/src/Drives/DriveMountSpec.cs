using System.Text;
using System.Globalization;
using System.Text.Json;
using Allalin.Core;
using Allalin.Providers;

namespace Allalin.UI.Drives;

/// <summary>
/// Everything Allalin can work out at the moment a user asks for a drive: where it will appear,
/// which remote it needs, and which credentials have to be hidden from any output that is shown to
/// the user.
///
/// This class does not touch rclone or Dokan. It decides, and having decided, it is testable—which
/// is the point. The parts that can go wrong while turning it into a mounted volume are the parts
/// that cannot be tested without an operating system around them.
/// </summary>
public sealed class DriveMountSpec
{
    /// <summary>The longest label kept, in characters.</summary>
    public const int MostLabelCharacters = 60;

    // The S3 configuration (S3-family drives only), the settings rclone's remote is built from,
    // and every value that has to be scrubbed from anything rclone prints.
    private readonly S3ProviderConfig? _s3;
    /// <summary>
    /// Ordinal keys, as rclone's option names are case-sensitive; the constructor takes these
    /// collections as given and keeps no copy.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _remoteSettings;
    /// <summary>
    /// Ordered longest first by every builder, so a secret inside another is never scrubbed before
    /// the longer one is.
    /// </summary>
    private readonly IReadOnlyList<string> _secrets;

    private DriveMountSpec(
        Guid connectionId,
        ProviderType providerType,
        string label,
        string mountPoint,
        string remotePath,
        S3ProviderConfig? s3,
        IReadOnlyDictionary<string, string> remoteSettings,
        IReadOnlyList<string> secrets)
    {
        // The constructor only stores values; every check and cleaning step happens in Create
        // before it is called.
        ConnectionId = connectionId;
        ProviderType = providerType;
        Label = label;
        MountPoint = mountPoint;
        RemotePath = remotePath;
        _s3 = s3;
        _remoteSettings = remoteSettings;
        _secrets = secrets;
    }

    public Guid ConnectionId { get; }

    public ProviderType ProviderType { get; }

    /// <summary>
    /// The name given to the drive, cleaned by <see cref="SafeLabel"/>.
    /// </summary>
    public string Label { get; }

    /// <summary>
    /// The directory the drive is mounted at, beneath the mount root.
    /// </summary>
    public string MountPoint { get; }

    /// <summary>The remote and the path inside it, in rclone's <c>remote:path</c> shape.</summary>
    public string RemotePath { get; }

    /// <summary>
    /// The S3 configuration a drive can be made from. Every S3-family provider carries one today,
    /// so this is what the backend is built from.
    /// </summary>
    /// <exception cref="InvalidOperationException">the Connection's provider has no S3 configuration.</exception>
    public S3ProviderConfig S3 =>
        _s3 ?? throw new InvalidOperationException(
            $"A {ProviderType} drive has no S3 configuration.");

    /// <summary>
    /// False for S3 drives, true for every other provider.
    /// </summary>
    public bool KeepsRcloneConfigInMemory =>
        ProviderType != ProviderType.AmazonS3;

    /// <summary>
    /// Why an SFTP drive is refused when there is no list of trusted host keys.
    /// </summary>
    public static string NoKnownHostsText =>
        "An SFTP drive cannot be mounted without Allalin's list of trusted host keys, because rclone " +
        "would otherwise accept any server.";

    /// <summary>
    /// Refused with the one thing a user can do about it: trust the server's key first.
    /// </summary>
    public static string NoTrustedHostKeyText(string host, int port) =>
        $"Allalin does not trust a host key for {SshHostKey.PatternFor(host, port)} yet. Open the connection " +
        "once and trust the server's key, then mount it as a drive.";

    /// <summary>
    /// Builds the mount specification for a Connection.
    /// </summary>
    /// <param name="credentials">The Connection whose files are to be shown.</param>
    /// <param name="label">What to call the drive. A drive does not have the name its Connection has.</param>
    /// <param name="mountRoot">The directory mount points are created beneath.</param>
    /// <param name="remoteHints">Extra remote settings some providers need, such as which OneDrive drive.</param>
    /// <param name="knownHostsFile">
    /// Required for SFTP, and refused without it: rclone skips host key verification entirely when
    /// this is left unset, which would turn trusting a server into a no-op.
    /// </param>
    /// <exception cref="ArgumentException">
    /// The Connection is not one of the providers that can be mounted, or does not carry the
    /// configuration its provider needs. Which providers can be mounted is a decision this class
    /// does not make—<see cref="Connection.CanMountAsDrive"/> already has one.
    /// </exception>
    public static DriveMountSpec Create(
        ProviderCredentials credentials,
        string label,
        string mountRoot,
        IReadOnlyDictionary<string, string>? remoteHints = null,
        string? knownHostsFile = null)
    {
        // mountRoot must hold more than whitespace, or the mount point would land relative to the
        // working directory.
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentException.ThrowIfNullOrWhiteSpace(mountRoot);

        // Which providers are mountable is decided by Connection; anything it refuses never
        // reaches the switch below.
        if (!Connection.CanMountAsDrive(credentials.ProviderType))
        {
            throw new ArgumentException(
                $"A {credentials.ProviderType} Connection cannot be mounted as a drive.",
                nameof(credentials));
        }

        // Cleaned once and reused, so Label and the mount point's name always agree.
        var safeLabel = SafeLabel(label);
        // MountPointFor cleans the label again; SafeLabel gives the same result on a value it
        // already cleaned, so the name does not change.
        var mountPoint = MountPointFor(mountRoot, safeLabel, credentials.ConnectionId);

        // Every provider a Connection can be mounted as contributes its two parts here.
        S3ProviderConfig? s3 = null;
        // Azure, GCS, SFTP/SSH and the OAuth drives return from inside the switch; only the S3
        // family falls through to the code after it.
        switch (credentials.ProviderType)
        {
            case ProviderType.AzureBlob:
            case ProviderType.GoogleCloudStorage:
            case ProviderType.Sftp:
            case ProviderType.Ssh:
            {
                // Ssh takes the SFTP route too, through the default arm.
                var (remoteSettings, secrets, remotePath) = credentials.ProviderType switch
                {
                    ProviderType.AzureBlob => AzureRemote(credentials),
                    ProviderType.GoogleCloudStorage => GcsRemote(credentials),
                    _ => SftpRemote(credentials, knownHostsFile),
                };
                return new DriveMountSpec(
                    connectionId: credentials.ConnectionId,
                    providerType: credentials.ProviderType,
                    label: safeLabel,
                    mountPoint: mountPoint,
                    remotePath: remotePath,
                    s3: null,
                    remoteSettings: remoteSettings,
                    secrets: secrets);
            }

            // These remote paths are the trimmed root path alone, with no bucket in front: an
            // empty root mounts the whole drive.
            case ProviderType.GoogleDrive:
            case ProviderType.Dropbox:
            case ProviderType.OneDrive:
            {
                var (remoteSettings, secrets) = OAuthRemote(credentials, remoteHints);
                return new DriveMountSpec(
                    connectionId: credentials.ConnectionId,
                    providerType: credentials.ProviderType,
                    label: safeLabel,
                    mountPoint: mountPoint,
                    remotePath: credentials.RootPath.Trim().Trim('/'),
                    s3: null,
                    remoteSettings: remoteSettings,
                    secrets: secrets);
            }

            default:
                // Every other mountable provider is taken to be S3-compatible; FromCredentials
                // decides whether the Connection's values are enough.
                s3 = S3ProviderConfig.FromCredentials(credentials);
                break;
        }

        var remoteSettings2 = S3Remote(s3);

        // Recorded as AmazonS3 whatever the S3-family provider was, so KeepsRcloneConfigInMemory
        // is false for all of them.
        return new DriveMountSpec(
            connectionId: credentials.ConnectionId,
            providerType: ProviderType.AmazonS3,
            label: safeLabel,
            mountPoint: mountPoint,
            remotePath: RemotePathFor(credentials, s3),
            s3: s3,
            remoteSettings: remoteSettings2,
            secrets: new[] { s3.SecretKey, s3.AccessKey });
    }

    /// <summary>
    /// OAuth providers keep their tokens with the Connection's credentials. They are handed to
    /// rclone in the remote's settings and listed for scrubbing from its output.
    /// </summary>
    private static (IReadOnlyDictionary<string, string> Settings, IReadOnlyList<string> Secrets) OAuthRemote(
        ProviderCredentials credentials,
        IReadOnlyDictionary<string, string>? remoteHints)
    {
        var oauth = OAuthDriveConfig.FromCredentials(credentials, credentials.ProviderType);
        var accessToken = OptionalSecret(credentials, "AccessToken");
        var refreshToken = OptionalSecret(credentials, "RefreshToken");
        var clientSecret = OptionalSecret(credentials, "ClientSecret");
        // Without an access token the expiry is set in the past, so rclone refreshes at once
        // instead of using an empty token.
        var expiry = accessToken is null
            ? ExpiredLongAgo
            : OAuthTokenSet.ParseExpiry(OptionalSecret(credentials, "AccessTokenExpiresAt")) ?? ExpiredLongAgo;

        // Built in this order because the token JSON holds both tokens and is scrubbed as a whole
        // below.
        var settings = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["type"] = RcloneBackendFor(credentials.ProviderType),
            ["client_id"] = oauth.ClientId,
            ["token"] = RcloneToken(accessToken, refreshToken, expiry),
        };

        if (credentials.ProviderType == ProviderType.GoogleDrive)
        {
            settings["scope"] = "drive";
        }

        if (credentials.ProviderType == ProviderType.OneDrive)
        {
            // A OneDrive account can reach several drives, so a mount without drive_id is refused
            // rather than guessed.
            if (remoteHints is null
                || !remoteHints.TryGetValue("drive_id", out var driveId)
                || string.IsNullOrWhiteSpace(driveId))
            {
                throw new ArgumentException(
                    "A OneDrive drive cannot be mounted without knowing which drive it is.",
                    nameof(remoteHints));
            }

            settings["drive_id"] = driveId;
            // A missing or blank drive_type falls back to personal.
            settings["drive_type"] = remoteHints.TryGetValue("drive_type", out var driveType)
                                     && !string.IsNullOrWhiteSpace(driveType)
                ? driveType
                : "personal";
        }

        if (clientSecret is not null)
        {
            settings["client_secret"] = clientSecret;
        }

        // The token JSON contains the raw tokens, so longest first makes the JSON get hidden whole
        // before its parts.
        var secrets = new[] { accessToken, refreshToken, clientSecret, settings["token"] }
            .OfType<string>()
            .Where(value => value.Length > 0)
            .OrderByDescending(value => value.Length)
            .ToArray();

        return (settings, secrets);
    }

    /// <summary>
    /// rclone backend names for the supported OAuth drive Connections.
    /// </summary>
    internal static string RcloneBackendFor(ProviderType providerType) => providerType switch
    {
        ProviderType.Dropbox => "dropbox",
        ProviderType.GoogleDrive => "drive",
        ProviderType.OneDrive => "onedrive",
        _ => throw new ArgumentOutOfRangeException(nameof(providerType), providerType, "Not a cloud drive rclone can mount."),
    };

    /// <summary>
    /// Built with Utf8JsonWriter so tokens are escaped as JSON strings; a missing access token is
    /// written as an empty string, not left out.
    /// </summary>
    internal static string RcloneToken(string? accessToken, string? refreshToken, DateTimeOffset expiresAt)
    {
        using var stream = new MemoryStream();
        using var json = new Utf8JsonWriter(stream);
        json.WriteStartObject();
        json.WriteString("access_token", accessToken ?? string.Empty);
        json.WriteString("token_type", "bearer");
        if (refreshToken is not null)
        {
            json.WriteString("refresh_token", refreshToken);
        }

        // Whole seconds in UTC with a literal Z, e.g. 2000-01-01T00:00:00Z for ExpiredLongAgo;
        // fractions are dropped.
        json.WriteString("expiry", expiresAt.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'", CultureInfo.InvariantCulture));
        json.WriteEndObject();
        // Flush before reading the stream, or the writer's buffered bytes would be missing.
        json.Flush();
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    internal static readonly DateTimeOffset ExpiredLongAgo = new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// An empty stored value counts as absent, so it is never written to a setting or put on the
    /// scrub list.
    /// </summary>
    private static string? OptionalSecret(ProviderCredentials credentials, string key) =>
        credentials.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value) ? value : null;

    internal IReadOnlyDictionary<string, string> RcloneRemoteSettings() => _remoteSettings;

    internal IReadOnlyList<string> SecretsToScrub() => _secrets;

    /// <summary>
    /// The first 8 hex digits of the id keep two drives with the same label apart, e.g. "Photos
    /// (3f2a9c01)".
    /// </summary>
    public static string MountPointFor(string mountRoot, string label, Guid connectionId) =>
        Path.Combine(mountRoot, $"{SafeLabel(label)} ({connectionId.ToString("N")[..8]})");

    /// <summary>
    /// A drive can be pointed below the bucket, because some things live beneath it and most do
    /// not.
    ///
    /// Without a <c>Bucket</c> value the root path is the whole remote path, or the configured
    /// bucket when it is empty. With one, the root path is a directory inside that bucket.
    /// </summary>
    internal static string RemotePathFor(ProviderCredentials credentials, S3ProviderConfig s3)
    {
        // Slashes are trimmed on both ends, so "/a/b/" becomes "a/b" and "/" becomes empty.
        var path = credentials.RootPath.Trim().Trim('/');

        if (!credentials.TryGetValue("Bucket", out var named)
            || string.IsNullOrWhiteSpace(named))
        {
            // With no Bucket value a non-empty root path stands alone as the whole remote path,
            // bucket included.
            return path.Length == 0 ? s3.Bucket : path;
        }

        // An empty path means the whole bucket.
        return path.Length == 0 ? s3.Bucket : $"{s3.Bucket}/{path}";
    }

    /// <summary>
    /// A label is typed by the user but ends up as a directory name on three filesystems that
    /// disagree about what is legal.
    ///
    /// Path separators, control characters and the characters Windows refuses are replaced with a
    /// dash rather than rejected: the user already has the name on screen, and a dialog that refuses
    /// a name is a refusal without a reason. Surrounding dots and spaces—which Windows quietly
    /// strips—are trimmed, the result is cut to <see cref="MostLabelCharacters"/>, and it is never
    /// empty.
    /// </summary>
    public static string SafeLabel(string label)
    {
        var builder = new StringBuilder();
        foreach (var character in label ?? string.Empty)
        {
            // Each replacement keeps the character count, so the length cut below works on the
            // user's own count.
            builder.Append(char.IsControl(character) || "/\\:*?\"<>|".Contains(character)
                ? '-'
                : character);
        }

        // Trimmed again after the dots go, so " .name. " reduces to "name".
        var cleaned = builder
            .ToString()
            .Trim()
            .Trim('.')
            .Trim();

        if (cleaned.Length > MostLabelCharacters)
        {
            // Cut at 60 characters, then trailing spaces trimmed; a trailing dot left by the cut
            // stays.
            cleaned = cleaned[..MostLabelCharacters].TrimEnd();
        }

        // A label that cleans to nothing or only dashes, such as "///", gets a fixed default name.
        return cleaned.Length == 0 || cleaned.All(character => character == '-')
            ? "S3 drive"
            : cleaned;
    }

    private static Dictionary<string, string> S3Remote(S3ProviderConfig s3)
    {
        var settings = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["type"] = "s3",

            // How rclone picks supported S3 quirks. 'AWS' needs no endpoint at all; the rest are
            // handed the endpoint Allalin resolved rather than asked to guess it.
            ["provider"] = s3.ServiceUrl is null ? "AWS" : "Other",

            ["env_auth"] = "false",
            ["access_key_id"] = s3.AccessKey,
            ["secret_access_key"] = s3.SecretKey,
            ["region"] = s3.Region,

            ["force_path_style"] = s3.ForcePathStyle ? "true" : "false"
        };

        // Only where there is one. rclone's default for the option is already the right host for
        // the 'AWS' provider.
        if (s3.ServiceUrl is not null)
        {
            settings["endpoint"] = s3.ServiceUrl;
        }

        return settings;
    }

    /// <summary>
    /// Reads the provider configuration rather than the Connection's fields for the same reason the
    /// S3 one does: authenticating an Azure remote takes more than the account name, and the rule
    /// for what changes with the authentication method belongs in one place.
    /// </summary>
    private static (IReadOnlyDictionary<string, string> Settings, IReadOnlyList<string> Secrets, string RemotePath) AzureRemote(ProviderCredentials credentials)
    {
        var azure = AzureBlobProviderConfig.FromCredentials(credentials);
        var settings = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["type"] = "azureblob",
        };

        // A connection string is the whole address and the whole secret as one value, so it is
        // taken apart here and each part handed to rclone on its own.
        var secrets = new List<string>();

        // A connection string is scrubbed whole, whichever parts of it are used.
        if (azure.UsesConnectionString)
        {
            var parts = ParseConnectionString(azure.ConnectionString);
            secrets.Add(azure.ConnectionString);

            // The local emulator: its account, key and endpoint are fixed and public.
            if (parts.TryGetValue("UseDevelopmentStorage", out var development)
                && string.Equals(development, "true", StringComparison.OrdinalIgnoreCase))
            {
                settings["account"] = "devstoreaccount1";
                // This is the emulator's fixed key as used in the branch above, not an account
                // secret, so it is not added to the scrub list.
                settings["key"] = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
                settings["endpoint"] = "http://127.0.0.1:10000/devstoreaccount1";
            }
            else
            {
                parts.TryGetValue("AccountName", out var account);
                // The endpoint is worked out before the branches because a SAS URL cannot be built
                // without it.
                var endpoint = BlobEndpointOf(parts, account);

                // The signature itself is the secret; the URL built from it is kept as well, so
                // that both forms are scrubbed.
                if (parts.TryGetValue("SharedAccessSignature", out var signature)
                    && !string.IsNullOrWhiteSpace(signature))
                {
                    if (endpoint is null)
                    {
                        throw new ArgumentException(
                            "This Azure connection string has a shared access signature but no blob endpoint, "
                            + "so its drive cannot be mounted.");
                    }

                    var url = endpoint.TrimEnd('/') + "/?" + signature.TrimStart('?');
                    settings["sas_url"] = url;
                    secrets.Add(signature);
                    secrets.Add(url);
                }
                else if (!string.IsNullOrWhiteSpace(account)
                    && parts.TryGetValue("AccountKey", out var accountKey)
                    && !string.IsNullOrWhiteSpace(accountKey))
                {
                    settings["account"] = account;
                    settings["key"] = accountKey;
                    secrets.Add(accountKey);

                    // A public-cloud endpoint is left out because rclone would pick it anyway.
                    if (endpoint is not null && !IsPublicAzureEndpoint(endpoint, account))
                    {
                        settings["endpoint"] = endpoint;
                    }
                }
                else
                {
                    throw new ArgumentException(
                        "This Azure connection string names no account key or shared access signature, "
                        + "so its drive cannot be mounted.");
                }
            }
        }
        else
        {
            settings["account"] = azure.AccountName;
            settings["key"] = azure.AccountKey;
            secrets.Add(azure.AccountKey);

            // rclone defaults the endpoint to the public Azure address when it is left unset, so an
            // account outside that cloud has to send its own or its drive mounts the wrong place.
            if (azure.IsCustomEndpoint)
            {
                // Trailing slash trimmed to match the endpoint shape used on the connection-string
                // path.
                settings["endpoint"] = azure.CreateBlobServiceUri().ToString().TrimEnd('/');
            }
        }

        // Longest also removes duplicates, e.g. a signature that equals the whole URL.
        return (settings, Longest(secrets), BucketPath(azure.ContainerName, credentials.RootPath));
    }

    /// <summary>
    /// The GCS route: an embedded key is handed to rclone's <c>service_account_credentials</c>
    /// option, a key file to <c>service_account_file</c>.
    /// </summary>
    private static (IReadOnlyDictionary<string, string> Settings, IReadOnlyList<string> Secrets, string RemotePath) GcsRemote(ProviderCredentials credentials)
    {
        var gcs = GcsProviderConfig.FromCredentials(credentials);
        var settings = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["type"] = "google cloud storage",

            // A service account, never ADC: this must behave the same on every machine.
            ["env_auth"] = "false",

            // Leaving rclone's object ACL operations enabled makes uploads to uniform-access
            // buckets fail, so object access follows the bucket's IAM grant.
            ["bucket_policy_only"] = "true",
        };
        var secrets = new List<string>();

        if (gcs.UsesEmbeddedCredentials)
        {
            settings["service_account_credentials"] = gcs.CredentialsJson;
            secrets.Add(gcs.CredentialsJson);

            // The private key inside the JSON is scrubbed on its own as well, in both the forms
            // it may be printed in.
            secrets.AddRange(PrivateKeyOf(gcs.CredentialsJson));
        }
        else
        {
            // The key file path is not a secret in itself and is not scrubbed; the file's contents
            // never pass through here.
            settings["service_account_file"] = gcs.ServiceAccountKeyPath;
        }

        return (settings, Longest(secrets), BucketPath(gcs.BucketName, credentials.RootPath));
    }

    /// <summary>
    /// The host-key algorithms rclone is allowed to accept for this server: the algorithm of every
    /// key Allalin already trusts for it.
    ///
    /// Allowing anything further would defeat the point of having trusted the host. An RSA key is
    /// covered by all three RSA names, because OpenSSH writes the one it published as
    /// <c>ssh-rsa</c> while offering the hardened ones.
    ///
    /// A server with no trusted key at all is refused here rather than given a list rclone reads
    /// as "any".
    /// </summary>
    internal static string TrustedHostKeyAlgorithms(string knownHostsFile, string host, int port)
    {
        // Only keys matching this host and port count; a key trusted for another port of the same
        // host is ignored.
        var allowed = new KnownHostsFile(knownHostsFile)
            .List()
            .Where(key => key.IsFor(host, port))
            .SelectMany(key => key.Algorithm == "ssh-rsa"
                // Hardest first, because rclone's order is preference.
                ? new[] { "rsa-sha2-512", "rsa-sha2-256", "ssh-rsa" }
                : new[] { key.Algorithm })
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // An empty list is refused because rclone would read it as no restriction.
        if (allowed.Count == 0)
        {
            throw new ArgumentException(NoTrustedHostKeyText(host, port), nameof(knownHostsFile));
        }

        // A space separated list, which is what rclone expects of host_key_algorithms.
        return string.Join(' ', allowed);
    }

    /// <summary>
    /// The SFTP remote, with host and port in settings of their own. An SSH Connection is turned
    /// into its SFTP form first.
    /// </summary>
    private static (IReadOnlyDictionary<string, string> Settings, IReadOnlyList<string> Secrets, string RemotePath) SftpRemote(ProviderCredentials credentials, string? knownHostsFile)
    {
        // Checked first, before any provider configuration is read.
        if (string.IsNullOrWhiteSpace(knownHostsFile))
        {
            throw new ArgumentException(
                NoKnownHostsText,
                nameof(knownHostsFile));
        }

        // The raw credentials still supply RootPath below; only the config is read from the SFTP
        // form.
        var configCredentials = credentials.ProviderType == ProviderType.Ssh
            ? SshProvider.ToSftpCredentials(credentials)
            : credentials;
        var sftp = SftpProviderConfig.FromCredentials(configCredentials);
        var settings = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["type"] = "sftp",
            ["host"] = sftp.Host,
            ["port"] = sftp.Port.ToString(CultureInfo.InvariantCulture),
            ["user"] = sftp.Username,

            // This is what turns "remember it" into "check it". Without it rclone accepts whatever
            // key the server presents, and host_key_algorithms has nothing to restrict.
            ["known_hosts_file"] = knownHostsFile,
            ["host_key_algorithms"] = TrustedHostKeyAlgorithms(
                knownHostsFile,
                sftp.Host,
                sftp.Port),

            // Never: the first executes the remote's login shell inside the mount, and the second
            // would let the machine's own keys through after a refused password.
            ["shell_type"] = "none",
            ["key_use_agent"] = "false",

            // Without this rclone prompts on the terminal whenever the server asks for a second
            // factor, and a drive has no terminal to answer on.
            ["ask_password"] = "false",
        };
        var secrets = new List<string>();

        if (sftp.Password is { } password)
        {
            // rclone expects pass in obscured form; the obscured text is reversible, so both forms
            // are scrubbed.
            var obscured = RcloneObscure.Obscure(password);
            settings["pass"] = obscured;
            secrets.Add(password);
            secrets.Add(obscured);
        }

        if (sftp.PrivateKeyPath is { } privateKeyPath)
        {
            settings["key_file"] = privateKeyPath;

            // An empty passphrase is left out, so rclone treats the key as unencrypted.
            if (sftp.PrivateKeyPassphrase is { Length: > 0 } passphrase)
            {
                var obscured = RcloneObscure.Obscure(passphrase);
                settings["key_file_pass"] = obscured;
                secrets.Add(passphrase);
                secrets.Add(obscured);
            }
        }

        return (settings, Longest(secrets), SftpRemotePath(credentials.RootPath));
    }

    /// <summary>
    /// The root path with backslashes turned into slashes and empty segments dropped. A path with a
    /// leading slash stays absolute; any other is relative to the directory the server logs the
    /// account into.
    /// </summary>
    internal static string SftpRemotePath(string rootPath)
    {
        // Backslashes become slashes first, so "\\home\\me" becomes "/home/me" and stays absolute.
        var normalised = (rootPath ?? string.Empty).Replace('\\', '/').Trim();
        var parts = normalised.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var relative = string.Join('/', parts);
        // The leading slash is checked on the trimmed text, so " /x" is absolute but "x/" gives
        // "x".
        return normalised.StartsWith('/') ? "/" + relative : relative;
    }

    /// <summary>
    /// A container and everything under <c>RootPath</c>. Built in one place because the leading
    /// slash of a Windows-typed root has to be taken off before it lands in a remote path.
    /// </summary>
    internal static string BucketPath(string bucket, string rootPath)
    {
        // Same trimming as RemotePathFor, so "/docs/" under bucket "b" becomes "b/docs".
        var path = (rootPath ?? string.Empty).Trim().Trim('/');

        return path.Length == 0 ? bucket : $"{bucket}/{path}";
    }

    /// <summary>
    /// Azure's own <c>Key=Value;Key=Value</c> form, with keys compared case-insensitively.
    /// </summary>
    internal static Dictionary<string, string> ParseConnectionString(string connectionString)
    {
        var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // A segment with no '=' or nothing before it is dropped; if a key repeats, the last one
        // wins.
        foreach (var segment in connectionString.Split(
                     ';',
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // base64 padding puts '=' characters inside the value, so only the first one is the
            // separator.
            var separator = segment.IndexOf('=');
            if (separator > 0)
            {
                parts[segment[..separator].Trim()] = segment[(separator + 1)..].Trim();
            }
        }

        return parts;
    }

    /// <summary>
    /// The explicit blob endpoint, where there is one.
    ///
    /// Otherwise it is built from the account's name, the configured protocol (https by default)
    /// and the configured endpoint suffix (Azure's public cloud by default). Without an account
    /// name there is no endpoint.
    /// </summary>
    private static string? BlobEndpointOf(IReadOnlyDictionary<string, string> parts, string? account)
    {
        if (parts.TryGetValue("BlobEndpoint", out var endpoint) && !string.IsNullOrWhiteSpace(endpoint))
        {
            return endpoint.TrimEnd('/');
        }

        if (string.IsNullOrWhiteSpace(account))
        {
            return null;
        }

        // Optional parts that are blank fall back to the defaults, as if they were absent.
        var protocol = parts.TryGetValue("DefaultEndpointsProtocol", out var configured) && !string.IsNullOrWhiteSpace(configured)
            ? configured
            : "https";
        var suffix = parts.TryGetValue("EndpointSuffix", out var configuredSuffix) && !string.IsNullOrWhiteSpace(configuredSuffix)
            ? configuredSuffix
            : "core.windows.net";

        return $"{protocol}://{account}.blob.{suffix}";
    }

    /// <summary>True where rclone would pick this endpoint itself, so it is not handed it.</summary>
    private static bool IsPublicAzureEndpoint(string endpoint, string account) =>
        string.Equals(
            endpoint.TrimEnd('/'),
            $"https://{account}.blob.core.windows.net",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The service account's private key, only when the value is an object that names one; a
    /// malformed file yields nothing.
    ///
    /// Two forms: the key as it is, and the same text with every line break written as <c>\n</c>.
    /// </summary>
    private static IEnumerable<string> PrivateKeyOf(string json)
    {
        // The key is captured inside the try because a yield cannot sit in a try block that has a
        // catch.
        string? key = null;
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("private_key", out var element)
                && element.ValueKind == JsonValueKind.String)
            {
                key = element.GetString();
            }
        }
        catch (JsonException)
        {
            // Malformed JSON gives no extra secrets; the whole JSON is still scrubbed by the
            // caller.
            yield break;
        }

        if (!string.IsNullOrEmpty(key))
        {
            yield return key;
            // The escaped form matches the key as it appears inside the raw JSON text.
            yield return key.Replace("\n", "\\n", StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Longest first, so a secret that happens to contain another secret as a substring is hidden
    /// whole.
    /// </summary>
    private static IReadOnlyList<string> Longest(IEnumerable<string> secrets) =>
        secrets
            .Where(value => value.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(value => value.Length)
            .ToArray();

    /// <summary>
    /// The redacted form of everything this object holds, so the secrets are never written into a
    /// trace message.
    /// </summary>
    public override string ToString() =>
        $"DriveMountSpec {{ ConnectionId = {ConnectionId}, " +
        $"Provider = {ProviderType}, Label = {Label}, " +
        $"MountPoint = {MountPoint}, RemotePath = {RemotePath}, " +
        $"Endpoint = {((_s3 is not null) ? _s3.ServiceUrl ?? "Amazon S3" : ProviderType.ToString())}, " +
        $"Credentials = [redacted] }}";
}
