/*
 * Describes, for each provider, the settings form used to create a connection: which keys it
 * fills, their labels and help text, defaults, allowed ranges and choices, and which fields depend
 * on an auth-method choice. Reading Forms, FormFor, TryFormFor or DisplayNameFor goes through
 * AllForms, which builds nine forms once and keeps them, under a lock, alongside the UI language
 * they were built in. Every label passes through Localized when a form is built, so a language
 * switch is picked up only by the next read of AllForms. The public key and value constants are
 * the strings the auth-method choices store and the dependent fields refer to.
 */
using System.Linq;
using Allalin.Core;
using Allalin.Providers;
using Allalin.UI.Localization;

namespace Allalin.UI;

public static class ConnectionFieldCatalog
{
    /// <summary>
    /// Built with nameof, so each string is exactly the config property or enum member name:
    /// AuthMethod, KeyFile and CredentialsJson. Renaming the member renames the stored key or value
    /// with it.
    /// </summary>
    public const string GoogleAuthMethodKey = nameof(GcsProviderConfig.AuthMethod);
    public const string GoogleKeyFileAuthValue = nameof(GcsAuthMethod.KeyFile);
    /// <summary>
    /// Besides being a choice value, this same string is the key of the pasted-JSON secret field in
    /// the Google Cloud Storage form.
    /// </summary>
    public const string GoogleCredentialsJsonAuthValue = nameof(GcsAuthMethod.CredentialsJson);

    public const string SftpAuthMethodKey = nameof(SftpProviderConfig.AuthMethod);
    public const string SftpPasswordAuthValue = nameof(SftpAuthMethod.Password);
    public const string SftpPrivateKeyAuthValue = nameof(SftpAuthMethod.PrivateKey);

    /// <summary>
    /// SSH reuses the SFTP key and values rather than declaring its own, so a stored AuthMethod of
    /// Password or PrivateKey reads the same under either provider.
    /// </summary>
    public const string SshAuthMethodKey = SftpAuthMethodKey;
    public const string SshPasswordAuthValue = SftpPasswordAuthValue;
    public const string SshPrivateKeyAuthValue = SftpPrivateKeyAuthValue;

    /// <summary>
    /// One lock covers both cache fields, so a reader never pairs a form array with the language of
    /// a different build.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>
    /// Until the first read, _forms is null and _formsLanguage holds its default; the null check in
    /// AllForms, not the language, forces the first build.
    /// </summary>
    private static Language _formsLanguage;
    private static ConnectionProviderForm[] _forms;

    /// <summary>
    /// Each read passes through AllForms, so it can return a fresh array after a language change; a
    /// list kept by a caller from an earlier read keeps the old text.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<ConnectionProviderForm> Forms => AllForms;

    /// <summary>
    /// Every form, built once and reused. A form's text is fixed when it is built, so the cached set is built again when
    /// the app's language changes, and not before.
    /// </summary>
    private static ConnectionProviderForm[] AllForms
    {
        get
        {
            // Read before taking the lock; the comparison against the cached language happens
            // inside it.
            var language = Localized.Current;

            lock (Sync)
            {
                // For example, the first read builds the array, a read in the same language
                // returns that same array, and a read after a switch builds nine new forms.
                if (_forms is null || _formsLanguage != language)
                {
                    // The order here is the order Forms reports. TryFormFor takes the first form
                    // whose type matches, and each provider type appears once.
                    _forms =
                    [
                        S3CompatibleForm(),
                        AzureBlobForm(),
                        GoogleCloudStorageForm(),
                        SftpForm(),
                        FtpForm(),
                        SshForm(),
                        GoogleDriveForm(),
                        DropboxForm(),
                        OneDriveForm()
                    ];
                    // Set only after the new array is in place; if a builder throws, both fields
                    // keep their old values and the next read tries again.
                    _formsLanguage = language;
                }

                return _forms;
            }
        }
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException for a provider type no form here declares; use TryFormFor
    /// or DisplayNameFor where that case must not fail.
    /// </summary>
    public static ConnectionProviderForm FormFor(ProviderType providerType) =>
        TryFormFor(providerType) ?? throw new System.ArgumentOutOfRangeException(nameof(providerType), providerType, "No connection form has been written for that provider.");

    /// <summary>
    /// A linear search over the cached forms that yields null when no form matches.
    /// </summary>
    public static ConnectionProviderForm TryFormFor(ProviderType providerType) =>
        AllForms.FirstOrDefault(form => form.ProviderType == providerType);

    /// <summary>
    /// Fails soft where <see cref="FormFor"/> does not, falling back to the provider's own name.
    /// </summary>
    public static string DisplayNameFor(ProviderType providerType) =>
        TryFormFor(providerType)?.DisplayName ?? providerType.ToString();

    /// <summary>
    /// The access key ID is a plain Text field rather than a Secret, so the form shows it openly;
    /// ConnectionExportFormat still withholds it by its fixed key list. Bucket rejects '/' because
    /// a prefix belongs in the root path field instead.
    /// </summary>
    private static ConnectionProviderForm S3CompatibleForm()
    {
        // The Automatic choice has an empty value, which ConnectionFieldChoice.OmitsTheKey reports
        // as true, so choosing it removes ForcePathStyle from the settings rather than storing
        // true or false.
        var fields = new[]
        {
            ConnectionFieldDefinition.Text(
                nameof(S3ProviderConfig.AccessKey), Localized.Of("Access key ID"), isRequired: true),
            ConnectionFieldDefinition.Secret(
                nameof(S3ProviderConfig.SecretKey), Localized.Of("Secret access key"), isRequired: true),
            ConnectionFieldDefinition.Text(
                nameof(S3ProviderConfig.Bucket), Localized.Of("Bucket"), isRequired: true,
                helperText: Localized.Of("The bucket name on its own. A folder inside it goes in the folder path below."),
                rejectedCharacters: "/"),
            ConnectionFieldDefinition.Text(
                nameof(S3ProviderConfig.Region), Localized.Of("Region"),
                defaultValue: "us-east-1",
                helperText: Localized.Of("Backends with no regions of their own still need one to sign requests with.")),
            ConnectionFieldDefinition.Text(
                nameof(S3ProviderConfig.ServiceUrl), Localized.Of("Endpoint URL"),
                helperText: Localized.Of("Leave empty for Amazon S3. For MinIO, Wasabi, B2 or Spaces, give that service's endpoint.")),
            ConnectionFieldDefinition.Choice(
                nameof(S3ProviderConfig.ForcePathStyle), Localized.Of("Addressing style"),
                new[]
                {
                    new ConnectionFieldChoice(string.Empty, Localized.Of("Automatic")),
                    new ConnectionFieldChoice("true", Localized.Of("Path style")),
                    new ConnectionFieldChoice("false", Localized.Of("Virtual-hosted style"))
                },
                defaultValue: string.Empty,
                helperText: Localized.Of("Automatic uses path style whenever an endpoint URL is given, which is what most S3-compatible services expect.")),
            ConnectionFieldDefinition.RootPath(
                Localized.Of("Folder path"),
                Localized.Of("Leave empty to open the whole bucket, or give a prefix such as photos/2026."))
        };

        // Display names are literal product names and are not localized; only descriptions and
        // labels go through Localized.
        return new ConnectionProviderForm(ProviderType.AmazonS3, "S3-compatible", Localized.Of("Amazon S3, Wasabi, Backblaze B2, MinIO or DigitalOcean Spaces."), fields);
    }

    /// <summary>
    /// The container key comes from AzureBlobProviderConfig.ContainerNameKey rather than nameof,
    /// and the container field rejects both '/' and '\'.
    /// </summary>
    private static ConnectionProviderForm AzureBlobForm()
    {
        var fields = new[]
        {
            ConnectionFieldDefinition.Text(
                nameof(AzureBlobProviderConfig.AccountName), Localized.Of("Storage account name"), isRequired: true),
            ConnectionFieldDefinition.Secret(
                nameof(AzureBlobProviderConfig.AccountKey), Localized.Of("Account key"), isRequired: true),
            ConnectionFieldDefinition.Text(
                AzureBlobProviderConfig.ContainerNameKey, Localized.Of("Container"), isRequired: true,
                rejectedCharacters: "/\\"),
            ConnectionFieldDefinition.Text(
                nameof(AzureBlobProviderConfig.ServiceUrl), Localized.Of("Blob service URL"),
                helperText: Localized.Format("Leave empty for the public Azure endpoint. For Azurite give {0}, or a sovereign cloud's own URL.", "http://127.0.0.1:10000")),
            ConnectionFieldDefinition.RootPath(
                Localized.Of("Folder path"),
                Localized.Of("Leave empty to open the whole container, or give a blob prefix."))
        };

        return new ConnectionProviderForm(ProviderType.AzureBlob, "Azure Blob", Localized.Of("A container in an Azure Storage account."), fields);
    }

    /// <summary>
    /// The choice defaults to KeyFile. The key-path Text field is tied to the KeyFile value and the
    /// pasted-JSON Secret to CredentialsJson, both by the AuthMethod key, so each auth method has
    /// its own required field.
    /// </summary>
    private static ConnectionProviderForm GoogleCloudStorageForm()
    {
        // Arguments after the label are positional here, so their order must follow the
        // ConnectionFieldDefinition overload; DescribeKeyPathProblem is passed as the key path's
        // validator.
        var fields = new[]
        {
            ConnectionFieldDefinition.Text(
                GcsProviderConfig.BucketNameKey, Localized.Of("Bucket"), isRequired: true,
                rejectedCharacters: "/\\"),
            ConnectionFieldDefinition.Choice(
                GoogleAuthMethodKey, Localized.Of("Authenticate with"),
                new[]
                {
                    new ConnectionFieldChoice(GoogleKeyFileAuthValue, Localized.Of("A key file on this computer")),
                    new ConnectionFieldChoice(GoogleCredentialsJsonAuthValue, Localized.Of("The key's JSON, pasted"))
                },
                defaultValue: GoogleKeyFileAuthValue),
            ConnectionFieldDefinition.Text(
                nameof(GcsProviderConfig.ServiceAccountKeyPath), Localized.Of("Service account key file"), true, string.Empty,
                Localized.Of("The full path to the JSON key file this connection authenticates with."), string.Empty,
                GoogleAuthMethodKey, GoogleKeyFileAuthValue, GcsProviderConfig.DescribeKeyPathProblem),
            ConnectionFieldDefinition.Secret(
                GoogleCredentialsJsonAuthValue, Localized.Of("Service account key JSON"), true,
                Localized.Of("The whole contents of the JSON key file, braces included. Allalin keeps it in the credential vault rather than reading a file each time."),
                GoogleAuthMethodKey, GoogleCredentialsJsonAuthValue),
            ConnectionFieldDefinition.Text(
                nameof(GcsProviderConfig.ProjectId), Localized.Of("Project ID"),
                helperText: Localized.Of("Only needed when the key does not name a project.")),
            ConnectionFieldDefinition.RootPath(
                Localized.Of("Folder path"),
                Localized.Of("Leave empty to open the whole bucket, or give an object prefix."))
        };

        return new ConnectionProviderForm(ProviderType.GoogleCloudStorage, "Google Cloud Storage", Localized.Of("A bucket reached with a service account key."), fields);
    }

    /// <summary>
    /// The port is bounded to 1 through ushort.MaxValue, which is 65535, with 22 as its default.
    /// The host takes SftpProviderConfig.DescribeHostProblem as its validator.
    /// </summary>
    private static ConnectionProviderForm SftpForm()
    {
        // Password is tied to the Password auth value, while the key file path and passphrase are
        // tied to PrivateKey. PrivateKeyPath is a Text field, so export keeps it out only through
        // the withheld-key list and the "key" word match.
        var fields = new[]
        {
            ConnectionFieldDefinition.Text(
                nameof(SftpProviderConfig.Host), Localized.Of("Host"), true, string.Empty,
                Localized.Of("The host name or address of the server."), string.Empty,
                null, null, SftpProviderConfig.DescribeHostProblem),
            ConnectionFieldDefinition.Integer(
                nameof(SftpProviderConfig.Port), Localized.Of("Port"),
                22, minimum: 1, maximum: ushort.MaxValue),
            ConnectionFieldDefinition.Text(
                nameof(SftpProviderConfig.Username), Localized.Of("Username"), isRequired: true),
            ConnectionFieldDefinition.Choice(
                SftpAuthMethodKey, Localized.Of("Authenticate with"),
                new[]
                {
                    new ConnectionFieldChoice(SftpPasswordAuthValue, Localized.Of("Password")),
                    new ConnectionFieldChoice(SftpPrivateKeyAuthValue, Localized.Of("Private key"))
                },
                defaultValue: SftpPasswordAuthValue),
            ConnectionFieldDefinition.Secret(
                nameof(SftpProviderConfig.Password), Localized.Of("Password"), true, null,
                SftpAuthMethodKey, SftpPasswordAuthValue),
            ConnectionFieldDefinition.Text(
                nameof(SftpProviderConfig.PrivateKeyPath), Localized.Of("Private key file"), true, string.Empty,
                Localized.Of("The full path to the private key on this computer."), string.Empty,
                SftpAuthMethodKey, SftpPrivateKeyAuthValue, SftpProviderConfig.DescribePrivateKeyPathProblem, true),
            ConnectionFieldDefinition.Secret(
                nameof(SftpProviderConfig.PrivateKeyPassphrase), Localized.Of("Private key passphrase"), false,
                Localized.Of("Only needed if the private key itself is encrypted."),
                SftpAuthMethodKey, SftpPrivateKeyAuthValue),
            ConnectionFieldDefinition.RootPath(
                Localized.Of("Remote directory"),
                Localized.Of("Leave empty to start in the account's own home directory."))
        };

        return new ConnectionProviderForm(ProviderType.Sftp, "SFTP", Localized.Of("A server reached over SSH, with a password or a private key."), fields);
    }

    /// <summary>
    /// FTP declares no auth-method choice: username and password are both optional, and an empty
    /// username means anonymous sign-in as the helper text states.
    /// </summary>
    private static ConnectionProviderForm FtpForm()
    {
        // The port defaults to 21. The helper text formats 21 and 990 in as arguments, so the
        // numbers stay out of the translated string.
        var fields = new[]
        {
            ConnectionFieldDefinition.Text(
                nameof(FtpProviderConfig.Host), Localized.Of("Host"), isRequired: true,
                helperText: Localized.Of("The host name or address of the server, without a port.")),
            ConnectionFieldDefinition.Integer(
                nameof(FtpProviderConfig.Port), Localized.Of("Port"),
                21, minimum: 1, maximum: ushort.MaxValue,
                helperText: Localized.Format("{0} for plain FTP and explicit TLS; implicit TLS usually listens on {1}.", 21, 990)),
            ConnectionFieldDefinition.Text(
                nameof(FtpProviderConfig.Username), Localized.Of("Username"), isRequired: false,
                helperText: Localized.Of("Leave empty to sign in anonymously.")),
            ConnectionFieldDefinition.Secret(
                nameof(FtpProviderConfig.Password), Localized.Of("Password"), isRequired: false),
            ConnectionFieldDefinition.Choice(
                nameof(FtpProviderConfig.EncryptionMode), Localized.Of("Encryption"),
                new[]
                {
                    new ConnectionFieldChoice(nameof(FtpEncryption.Explicit), Localized.Of("FTPS (explicit TLS)")),
                    new ConnectionFieldChoice(nameof(FtpEncryption.Implicit), Localized.Of("FTPS (implicit TLS)")),
                    new ConnectionFieldChoice(nameof(FtpEncryption.None), Localized.Of("Plain FTP (no encryption)"))
                },
                defaultValue: nameof(FtpEncryption.Explicit),
                helperText: Localized.Of("Plain FTP sends the password and every byte in the clear.")),
            ConnectionFieldDefinition.RootPath(
                Localized.Of("Remote directory"),
                Localized.Of("Leave empty to start in the account's own home directory."))
        };

        return new ConnectionProviderForm(ProviderType.Ftp, "FTP/FTPS", Localized.Of("A classic FTP server, plain or secured with TLS."), fields);
    }

    /// <summary>
    /// Matches the SFTP form apart from asking for the username first, a different host label, and
    /// its description. Username, Host and Port are named from SshProviderConfig; the credential
    /// fields use SftpProviderConfig names.
    /// </summary>
    private static ConnectionProviderForm SshForm()
    {
        var fields = new[]
        {
            ConnectionFieldDefinition.Text(
                nameof(SshProviderConfig.Username), Localized.Of("Username"),
                isRequired: true),
            ConnectionFieldDefinition.Text(
                nameof(SshProviderConfig.Host), Localized.Of("IP address or host"), true, string.Empty,
                Localized.Of("The IP address or host name of the server, without a port."), string.Empty,
                null, null, SftpProviderConfig.DescribeHostProblem),
            ConnectionFieldDefinition.Integer(
                nameof(SshProviderConfig.Port), Localized.Of("Port"),
                22, minimum: 1, maximum: ushort.MaxValue),
            ConnectionFieldDefinition.Choice(
                SshAuthMethodKey, Localized.Of("Authenticate with"),
                new[]
                {
                    new ConnectionFieldChoice(SshPasswordAuthValue, Localized.Of("Password")),
                    new ConnectionFieldChoice(SshPrivateKeyAuthValue, Localized.Of("Private key"))
                },
                defaultValue: SshPasswordAuthValue),
            ConnectionFieldDefinition.Secret(
                nameof(SftpProviderConfig.Password), Localized.Of("Password"), true, null,
                SshAuthMethodKey, SshPasswordAuthValue),
            ConnectionFieldDefinition.Text(
                nameof(SftpProviderConfig.PrivateKeyPath), Localized.Of("Private key file"), true, string.Empty,
                Localized.Of("The full path to the private key on this computer."), string.Empty,
                SshAuthMethodKey, SshPrivateKeyAuthValue, SftpProviderConfig.DescribePrivateKeyPathProblem, true),
            ConnectionFieldDefinition.Secret(
                nameof(SftpProviderConfig.PrivateKeyPassphrase), Localized.Of("Private key passphrase"), false,
                Localized.Of("Only needed if the private key itself is encrypted."),
                SshAuthMethodKey, SshPrivateKeyAuthValue),
            ConnectionFieldDefinition.RootPath(
                Localized.Of("Remote directory"),
                Localized.Of("Leave empty to start in the account's own home directory."))
        };

        // The provider type is Ssh, not Sftp, so FormFor tells the two forms apart even though
        // they share keys and the auth-method values.
        return new ConnectionProviderForm(ProviderType.Ssh, "SSH", Localized.Of("A server reached over SSH: signs in first, then opens a session and the server's files."), fields);
    }

    /// <summary>
    /// Google Drive, Dropbox and OneDrive share OAuthForm and differ only in provider type, display
    /// name and description.
    /// </summary>
    private static ConnectionProviderForm GoogleDriveForm() =>
        OAuthForm(ProviderType.GoogleDrive, "Google Drive", Localized.Of("Your Google Drive, signed in through your browser."));

    private static ConnectionProviderForm DropboxForm() =>
        OAuthForm(ProviderType.Dropbox, "Dropbox", Localized.Of("Your Dropbox, signed in through your browser."));

    private static ConnectionProviderForm OneDriveForm() =>
        OAuthForm(ProviderType.OneDrive, "OneDrive", Localized.Of("Your OneDrive, signed in through your browser with a Microsoft account."));

    /// <summary>
    /// Passes an empty field array and sets signsInThroughBrowser, the only forms here built that
    /// way.
    /// </summary>
    private static ConnectionProviderForm OAuthForm(ProviderType providerType, string displayName, string description) =>
        // Its settings come from signing in through the browser rather than being entered here, so the form has no fields.
        new(providerType, displayName, description, System.Array.Empty<ConnectionFieldDefinition>(), signsInThroughBrowser: true);
}
