using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;
using Allalin.Providers;
using Allalin.Security;
using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>
/// Opens a connection with the provider of its kind and the credentials the vault keeps for it.
/// </summary>
/// <remarks>
/// An SFTP or SSH server whose host key is not trusted yet is put to the user through
/// <see cref="SshHostKeyTrust"/>, and connected to again with a fresh provider once they trust it. Tokens a
/// browser sign-in renews while the provider is used go back into the vault.
/// </remarks>
public sealed class VaultConnectionProviderFactory : ConnectionProviderFactory
{
    private readonly ICredentialStore _credentials;
    private readonly ILogger<VaultConnectionProviderFactory> _logger;
    private readonly Func<ProviderType, ICloudProvider?>? _createProvider;
    private readonly SshHostKeyTrust? _hostKeyTrust;
    private readonly ActivityLog? _activityLog;

    /// <summary>What to say when the vault holds nothing for a connection.</summary>
    public static string NoCredentialsMessage => Localized.Of(
        "Allalin has no stored credentials for this connection, so there is nothing to sign in with. This happens when the credential vault has been cleared since the connection was added. Remove the connection and add it again.");

    /// <summary>What to say when the stored credentials do not make a usable configuration.</summary>
    public static string UnusableCredentialsMessage => Localized.Of(
        "The stored credentials for this connection cannot be used to sign in. Edit the connection to correct its details, or remove it and add it again; the reason is in the log.");

    public VaultConnectionProviderFactory(
        ICredentialStore credentials,
        ILogger<VaultConnectionProviderFactory> logger,
        SshHostKeyTrust? hostKeyTrust = null,
        ActivityLog? activityLog = null)
        : this(credentials, logger, createProvider: null, hostKeyTrust, activityLog)
    {
    }

    /// <param name="createProvider">Makes the provider for a kind; null, or a null answer, makes Allalin's own.</param>
    public VaultConnectionProviderFactory(
        ICredentialStore credentials,
        ILogger<VaultConnectionProviderFactory> logger,
        Func<ProviderType, ICloudProvider?>? createProvider,
        SshHostKeyTrust? hostKeyTrust,
        ActivityLog? activityLog)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(logger);
        _credentials = credentials;
        _logger = logger;
        _createProvider = createProvider;
        _hostKeyTrust = hostKeyTrust;
        _activityLog = activityLog;
    }

    /// <inheritdoc />
    /// <exception cref="ProviderUnavailableException">The connection could not be opened; nothing is left open.</exception>
    public override async Task<ConnectionProvider> ConnectAsync(ActiveConnection connection, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);

        IReadOnlyDictionary<string, string> values;
        try
        {
            values = await _credentials.GetAsync(connection.ConnectionId, cancellationToken).ConfigureAwait(false)
                ?? throw new ProviderUnavailableException(NoCredentialsMessage);
        }
        catch (CredentialVaultUnavailableException exception)
        {
            // The vault's own message says why, such as being locked, and where to put it right.
            throw new ProviderUnavailableException(exception.Message, exception);
        }

        var credentials = ProviderCredentials.Create(connection.ConnectionId, connection.ProviderType, connection.RootPath, values);

        try
        {
            return _hostKeyTrust is null
                ? await OpenAsync(credentials, cancellationToken).ConfigureAwait(false)
                : await _hostKeyTrust.ConnectAsync(token => OpenAsync(credentials, token), cancellationToken).ConfigureAwait(false);
        }
        catch (ProviderException exception)
        {
            _logger.LogWarning(exception, "Connection {ConnectionId} could not be opened", connection.ConnectionId);
            if (exception.Reason is ErrorReason.AuthFailure or ErrorReason.PermissionDenied)
            {
                _activityLog?.Record(ActivityKind.AuthenticationFailure, ActivityOutcome.Failure, exception.Message,
                    connectionId: connection.ConnectionId, connectionLabel: connection.Label);
            }

            throw new ProviderUnavailableException(
                ProviderFailureText.Compose(ProviderFailureText.HeadlineFor(exception.Reason), exception.Message), exception);
        }
        catch (ArgumentException exception)
        {
            // The stored values do not make a configuration of this kind.
            _logger.LogWarning(exception, "The stored credentials of connection {ConnectionId} do not make a {ProviderType} configuration", connection.ConnectionId, connection.ProviderType);
            throw new ProviderUnavailableException(UnusableCredentialsMessage, exception);
        }
    }

    /// <summary>One attempt, with a provider of its own, so a retry never reuses a half-opened session.</summary>
    private async Task<ConnectionProvider> OpenAsync(ProviderCredentials credentials, CancellationToken cancellationToken)
    {
        var provider = _createProvider?.Invoke(credentials.ProviderType)
            ?? CreateProvider(credentials.ProviderType, (ISshHostKeyVerifier?)_hostKeyTrust?.HostKeys ?? NoTrustedHostKeys.Instance);
        try
        {
            if (provider is ICredentialRefreshingProvider refreshing)
            {
                refreshing.PersistRefreshedCredentialsWith((renewed, token) => KeepRenewedAsync(credentials.ConnectionId, renewed, token));
            }

            var session = await provider.ConnectAsync(credentials, cancellationToken).ConfigureAwait(false);
            return new ConnectionProvider(provider, session);
        }
        catch
        {
            await provider.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Allalin's own provider for a kind; an SFTP or SSH one checks host keys against <paramref name="hostKeys"/>.</summary>
    internal static ICloudProvider CreateProvider(ProviderType providerType, ISshHostKeyVerifier hostKeys)
    {
        return providerType switch
        {
            ProviderType.AmazonS3 => new S3Provider(config => config.CreateClient()),
            ProviderType.AzureBlob => new AzureBlobProvider(config => config.CreateContainerClient()),
            ProviderType.GoogleCloudStorage => new GcsProvider(),
            ProviderType.Sftp => new SftpProvider(hostKeys),
            ProviderType.Ftp => new FtpProvider(),
            ProviderType.Ssh => new SshProvider(hostKeys),
            ProviderType.GoogleDrive => new GoogleDriveProvider(),
            ProviderType.Dropbox => new DropboxProvider(),
            ProviderType.OneDrive => new OneDriveProvider(),
            _ => throw new ProviderUnavailableException(Localized.Format("Allalin cannot open a {0} connection.", providerType)),
        };
    }

    /// <summary>Puts renewed tokens into the vault beside everything else the connection keeps there.</summary>
    private async Task KeepRenewedAsync(Guid connectionId, IReadOnlyDictionary<string, string> renewed, CancellationToken cancellationToken)
    {
        var stored = await _credentials.GetAsync(connectionId, cancellationToken).ConfigureAwait(false);
        var merged = stored is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(stored, StringComparer.Ordinal);
        foreach (var (key, value) in renewed)
        {
            merged[key] = value;
        }

        await _credentials.SaveAsync(connectionId, merged, cancellationToken).ConfigureAwait(false);
    }
}
