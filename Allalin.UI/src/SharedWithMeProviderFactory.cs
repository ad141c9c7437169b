using Allalin.Core;
using Allalin.Data;

namespace Allalin.UI;

/// <summary>
/// Opens a Connection another device shares with this one — named by its reference's id, as the
/// "Shared with me" list opens it — through the owner's device; every other connection through the
/// factory it wraps.
/// </summary>
public sealed class SharedWithMeProviderFactory : ConnectionProviderFactory
{
    private readonly ConnectionProviderFactory _inner;
    private readonly SharedConnectionReferenceRepository _references;
    private readonly PairedDeviceLocator _owners;

    public SharedWithMeProviderFactory(
        ConnectionProviderFactory inner,
        SharedConnectionReferenceRepository references,
        PairedDeviceLocator owners)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(references);
        ArgumentNullException.ThrowIfNull(owners);
        _inner = inner;
        _references = references;
        _owners = owners;
    }

    /// <summary>A Connection shared with this device as a tab or a transfer opens it: the whole of the owner's Connection.</summary>
    public static ActiveConnection ActiveConnectionFor(SharedConnectionReference reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        return new ActiveConnection(reference.Id, reference.ProviderType, SharedConnectionPath.Root, reference.Name);
    }

    /// <inheritdoc />
    /// <exception cref="ProviderUnavailableException">The device that shares the Connection cannot be reached now.</exception>
    public override async Task<ConnectionProvider> ConnectAsync(ActiveConnection connection, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        var reference = connection.IsLocal
            ? null
            : await _references.FindAsync(connection.ConnectionId, cancellationToken).ConfigureAwait(false);
        if (reference is null)
        {
            return await _inner.ConnectAsync(connection, cancellationToken).ConfigureAwait(false);
        }

        // Whatever state the reference is in here, the owner's device decides what it may still do.
        var client = await _owners.ClientForOwnerAsync(reference.OwnerDeviceId, cancellationToken).ConfigureAwait(false)
            ?? throw new ProviderUnavailableException(SharingText.OwnerUnavailableFor(DevicePairingText.NameOrUnnamed(reference.OwnerName)));
        return new ConnectionProvider(
            new SharedConnectionClientProvider(client, reference.RemoteConnectionId, reference.Permissions),
            ProviderSession.Create(reference.Id, reference.ProviderType));
    }
}
