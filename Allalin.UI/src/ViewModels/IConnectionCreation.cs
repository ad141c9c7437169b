namespace Allalin.UI.ViewModels;

/// <summary>
/// Creates a new connection from the details the user entered.
/// </summary>
public interface IConnectionCreation
{
    /// <summary>Creates the connection and reports how that went.</summary>
    Task<ConnectionCreationResult> CreateAsync(NewConnectionDetails details, CancellationToken cancellationToken = default);

    /// <summary>
    /// Why a new connection may not be added to the workspace, or <see langword="null"/> when it may.
    /// Defaults to allowing it.
    /// </summary>
    Task<string?> RefusalForNewConnectionAsync(Guid? workspaceId, CancellationToken cancellationToken = default)
        => Task.FromResult<string?>(null);
}
