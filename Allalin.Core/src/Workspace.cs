/*
 * Holds a workspace's identity, sort position and sharing setting, and owns its connections.
 * Create is the only way to build one; it gives a version 7 Guid and a trimmed name. AddConnection
 * stamps each connection with this workspace's Id, and callers read the list only through a
 * read-only view.
 */
using System.Collections.ObjectModel;

namespace Allalin.Core;

/// <summary>
/// A named collection of Connections plus workspace-level defaults.
/// </summary>
public sealed class Workspace
{
    private readonly List<Connection> _connections = [];
    private readonly ReadOnlyCollection<Connection> _connectionsView;

    private Workspace()
    {
        // The view wraps the same list, so adds and removes show through without copying.
        _connectionsView = _connections.AsReadOnly();
    }

    public static Workspace Create(string name)
    {
        return new Workspace
        {
            Id = Guid.CreateVersion7(),
            Name = NormalizeName(name),
        };
    }

    public Guid Id { get; private set; }

    public string Name { get; private set; }

    public int SortOrder { get; private set; }

    public bool SharesNewConnections { get; private set; }

    public IReadOnlyList<Connection> Connections => _connectionsView;

    public void Rename(string name) => Name = NormalizeName(name);

    public void ShareNewConnections(bool enabled) => SharesNewConnections = enabled;

    public void MoveTo(int sortOrder)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(sortOrder);
        SortOrder = sortOrder;
    }

    public void AddConnection(Connection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // Guid.Empty counts as unassigned, and a connection already stamped with this Id falls
        // through to the duplicate check.
        if (connection.WorkspaceId != Guid.Empty && connection.WorkspaceId != Id)
        {
            throw new InvalidOperationException(
                $"Connection {connection.Id} already belongs to Workspace {connection.WorkspaceId}.");
        }

        // A duplicate id is ignored, so adding twice leaves one entry and does not reassign.
        if (_connections.Any(existing => existing.Id == connection.Id))
        {
            return;
        }

        connection.AssignToWorkspace(Id);
        _connections.Add(connection);
    }

    public bool RemoveConnection(Guid connectionId)
    {
        // Returns true only if at least one entry with that id was removed.
        return _connections.RemoveAll(existing => existing.Id == connectionId) > 0;
    }

    private static string NormalizeName(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return name.Trim();
    }
}
