namespace Allalin.UI;

/// <summary>
/// Lets a caller ask for a new connection to be added.
/// </summary>
public abstract class AddConnectionPrompts
{
    /// <summary>
    /// Asks for a new connection to be added, and resolves to the new connection's id.
    /// </summary>
    public abstract Task<Guid?> AddConnectionAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Like <see cref="AddConnectionAsync"/>, but lands the new connection in
    /// <paramref name="workspaceId"/>.
    /// </summary>
    public virtual Task<Guid?> AddConnectionToAsync(Guid workspaceId, CancellationToken cancellationToken = default) =>
        AddConnectionAsync(cancellationToken);

    /// <summary>
    /// With a workspace, lands there; with none, behaves as <see cref="AddConnectionAsync"/> does.
    /// </summary>
    public Task<Guid?> AddConnectionForAsync(Guid? workspaceId, CancellationToken cancellationToken = default) =>
        workspaceId is { } id ? AddConnectionToAsync(id, cancellationToken) : AddConnectionAsync(cancellationToken);
}
