using Allalin.Core;
using Allalin.Data;

namespace Allalin.UI;

/// <summary>
/// Lends the broker a connected provider for one of this device's saved Connections, out of the
/// same pool the panes use, so serving a paired device does not open a Connection anew each time.
/// </summary>
public sealed class BrokeredConnectionProviderSource : ITransferProviderSource
{
    private readonly ConnectionRepository _connections;
    private readonly ConnectionProviderFactory _providers;
    private readonly CredentialReadiness _credentials;

    public BrokeredConnectionProviderSource(
        ConnectionRepository connections,
        ConnectionProviderFactory providers,
        CredentialReadiness? credentials = null)
    {
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(providers);
        _connections = connections;
        _providers = providers;
        _credentials = credentials ?? CredentialReadiness.AlwaysReady;
    }

    /// <summary>
    /// A provider connected to the saved Connection. A locked vault is not waited out: a paired
    /// device is told at once that the Connection cannot be opened now.
    /// </summary>
    public async ValueTask<ITransferProviderLease> LeaseAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        if (!_credentials.IsReady)
            throw new InvalidOperationException("The credentials of this device's Connections are locked.");

        var connection = await _connections.FindConnectionAsync(connectionId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("That Connection is no longer on this device.");
        var connected = await _providers.ConnectAsync(
            new ActiveConnection(connection.Id, connection.ProviderType, connection.RootPath, ConnectionName.LabelFor(connection)),
            cancellationToken).ConfigureAwait(false);
        return new Lease(connected);
    }

    /// <summary>Hands the provider back to its pool, or has the pool drop it after a failure that spoils it.</summary>
    private sealed class Lease(ConnectionProvider connected) : ITransferProviderLease
    {
        public ICloudProvider Provider => connected.Provider;

        public void ReportFailure(ErrorReason? reason)
        {
            if (reason is ErrorReason.NetworkFailure or ErrorReason.AuthFailure)
                connected.Discard();
        }

        public ValueTask DisposeAsync() => connected.DisposeAsync();
    }
}
