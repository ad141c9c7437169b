/*
 * Holds an immutable snapshot of a workspace's id, name and connection ids, built only through
 * For, which rejects an empty workspace or connection Guid and a blank name. Equality compares the
 * id, the name ordinally and membership as a set, so ActiveContext can skip a no-op switch and
 * check whether the active connection still belongs.
 */
namespace Allalin.UI;

/// <summary>A snapshot of the active workspace. Value equality compares the workspace and membership.</summary>
public sealed record ActiveWorkspace
{
    private readonly HashSet<Guid> _connectionIds;

    private ActiveWorkspace(Guid workspaceId, string name, HashSet<Guid> connectionIds)
    {
        WorkspaceId = workspaceId;
        Name = name;
        _connectionIds = connectionIds;
    }

    public static ActiveWorkspace For(Guid workspaceId, string name, IEnumerable<Guid> connectionIds)
    {
        if (workspaceId == Guid.Empty)
            throw new ArgumentException("Workspace id must not be empty.", nameof(workspaceId));
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(connectionIds);
        // ToHashSet collapses duplicates, so input [a, a, b] yields two members and equals a
        // workspace built from [b, a].
        var ids = connectionIds.ToHashSet();
        if (ids.Contains(Guid.Empty)) throw new ArgumentException("Connection ids must not be empty.", nameof(connectionIds));
        return new ActiveWorkspace(workspaceId, name, ids);
    }

    public Guid WorkspaceId { get; }
    public string Name { get; }
    public IReadOnlySet<Guid> ConnectionIds => _connectionIds;
    public bool Contains(Guid connectionId) => _connectionIds.Contains(connectionId);

    /// <summary>True when the workspace has connections (the workspace-closed setting's gate).</summary>
    public bool HasConnections => _connectionIds.Count > 0;

    public bool Equals(ActiveWorkspace? other)
        => other is not null
            && WorkspaceId == other.WorkspaceId
            && string.Equals(Name, other.Name, StringComparison.Ordinal)
            && _connectionIds.SetEquals(other._connectionIds);

    /// <summary>
    /// Only the member count is hashed, so sets equal under SetEquals always hash alike whatever
    /// their order.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(WorkspaceId, Name, _connectionIds.Count);
    public override string ToString() => $"{nameof(ActiveWorkspace)} {{ WorkspaceId = {WorkspaceId}, Name = {Name}, Connections = {_connectionIds.Count} }}";
}
