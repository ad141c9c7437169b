using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;

namespace Allalin.UI;

/// <summary>
/// Opens connections through another factory, except a local connection. That one is opened as
/// a <see cref="LocalFileSystemProvider"/>, rooted at the folder on this computer that
/// <see cref="LocalBrowsing.BrowsingRootFor"/> names for it.
/// </summary>
public sealed class LocalConnectionProviderFactory : ConnectionProviderFactory
{
    /// <summary>Where a ticket's folder travels in <see cref="ProviderCredentials"/>'s bag.</summary>
    internal const string LocalFolderKey = "LocalFolder";

    private readonly ConnectionProviderFactory _remote;
    private readonly ConnectionRepository _connections;
    private readonly ILogger<LocalConnectionProviderFactory> _logger;

    /// <summary>What to say when this computer's folder cannot be worked out.</summary>
    public static string NoLocalFolderMessage =>
        Allalin.UI.Localization.Localized.Of(
            "Allalin could not work out which folder on this computer to show beside this connection.");

    /// <summary>What to say when the connection has gone between listing and opening.</summary>
    public static string ConnectionGoneMessage =>
        Allalin.UI.Localization.Localized.Of(
            "This connection is no longer on this computer, so its local folder is not known.");

    /// <summary>
    /// Creates a factory that opens connections that are not local with <paramref name="remote"/>
    /// and gets a local connection's folder from <paramref name="connections"/>.
    /// </summary>
    public LocalConnectionProviderFactory(
        ConnectionProviderFactory remote,
        ConnectionRepository connections,
        ILogger<LocalConnectionProviderFactory> logger)
    {
        ArgumentNullException.ThrowIfNull(remote);
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(logger);
        _remote = remote;
        _connections = connections;
        _logger = logger;
    }

    /// <summary>The factory that connections which are not local are opened with.</summary>
    public ConnectionProviderFactory Remote => _remote;

    /// <inheritdoc />
    /// <exception cref="ProviderUnavailableException">
    /// A local connection's folder could not be worked out, or that folder could not be opened.
    /// Nothing is left open when this is thrown.
    /// </exception>
    public override async Task<ConnectionProvider> ConnectAsync(
        ActiveConnection connection, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // Only a local connection is opened here. Every other kind goes to the wrapped factory
        // unchanged, so its own cancellation and failures come through untouched.
        if (!connection.IsLocal)
        {
            return await _remote.ConnectAsync(connection, cancellationToken);
        }

        cancellationToken.ThrowIfCancellationRequested();

        // The folder is worked out before the provider is made, so a connection that has gone, or
        // has no folder, throws while nothing has been opened yet.
        var localRoot = await LocalRootOfAsync(connection, cancellationToken);

        var local = new LocalFileSystemProvider(localRoot);
        // This stays false until a session is handed back. The finally block uses it to dispose
        // the provider on every other way out, cancellation included.
        var opened = false;

        try
        {
            try
            {
                // The secret part is left empty. The local provider is handed its folder through
                // the bag under LocalFolderKey.
                var credentials = ProviderCredentials.Create(
                    connection.ConnectionId,
                    connection.ProviderType,
                    string.Empty,
                    new Dictionary<string, string> { [LocalFolderKey] = localRoot });
                var localSession = await local.ConnectAsync(credentials, cancellationToken);
                _logger.LogDebug(
                    "Opened the local side of connection {ConnectionId} at {LocalFolder}",
                    connection.ConnectionId, localRoot);
                opened = true;
                return new ConnectionProvider(local, localSession);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is passed on as it is, not wrapped as the connection being
                // unavailable.
                throw;
            }
            catch (ProviderException e)
            {
                // Any provider failure becomes ProviderUnavailableException, so callers have one
                // exception type to catch. The reason decides the headline and the original
                // message follows it.
                throw new ProviderUnavailableException(
                    ProviderFailureText.Compose(ProviderFailureText.HeadlineFor(e.Reason), e.Message), e);
            }
        }
        finally
        {
            if (!opened)
            {
                await local.DisposeAsync();
            }
        }
    }

    private async Task<string> LocalRootOfAsync(ActiveConnection connection, CancellationToken cancellationToken)
    {
        // The stored connection is looked up even when the live one already names a folder. A
        // connection removed since listing fails here with ConnectionGoneMessage either way.
        var stored = await _connections.FindConnectionAsync(connection.ConnectionId, cancellationToken);
        if (stored is null)
        {
            throw new ProviderUnavailableException(ConnectionGoneMessage);
        }

        // A folder named on the live connection wins. Only a blank one falls back to the folder
        // worked out from the stored connection.
        var folder = string.IsNullOrWhiteSpace(connection.LocalRootFolder)
            ? LocalBrowsing.BrowsingRootFor(LocalBrowsing.RootFolderFor(stored)).Root
            : connection.LocalRootFolder;

        // The worked-out folder can itself come back blank, and a provider rooted at nothing is
        // refused.
        if (string.IsNullOrWhiteSpace(folder))
        {
            throw new ProviderUnavailableException(NoLocalFolderMessage);
        }

        return folder;
    }
}
