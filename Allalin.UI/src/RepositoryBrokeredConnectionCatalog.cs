/*
 * Looks up saved connections by id and describes each for the broker. Each description carries a
 * display label and no sharing permissions.
 */
using Allalin.Core;
using Allalin.Data;

namespace Allalin.UI;

/// <summary>Describes saved connections, read from the connection repository, for the broker.</summary>
public sealed class RepositoryBrokeredConnectionCatalog : IBrokeredConnectionCatalog
{
    private readonly ConnectionRepository _connections;

    public RepositoryBrokeredConnectionCatalog(ConnectionRepository connections)
    {
        ArgumentNullException.ThrowIfNull(connections);
        _connections = connections;
    }

    public async Task<IReadOnlyList<BrokeredConnection>> DescribeAsync(
        IReadOnlyCollection<Guid> connectionIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connectionIds);
        // Ids that match no saved connection are skipped without error, and a repeated id yields
        // one entry. The result follows the repository's order, not the order of the request.
        HashSet<Guid> wanted = [.. connectionIds];
        var connections = await _connections.ListConnectionsAsync(cancellationToken).ConfigureAwait(false);
        return connections
            .Where(connection => wanted.Contains(connection.Id))
            .Select(connection => new BrokeredConnection(
                connection.Id,
                ConnectionName.LabelFor(connection.Name, connection.ProviderType, connection.RootPath),
                connection.ProviderType,
                SharingPermissions.None))
            .ToList();
    }
}
