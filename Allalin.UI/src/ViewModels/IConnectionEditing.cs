namespace Allalin.UI.ViewModels;

/// <summary>
/// Reads back, changes and forgets a saved connection. This is the saved-connection
/// counterpart of <see cref="IConnectionCreation"/>: the service locator and machine
/// locator lists offer "Create", where this one offers "Edit", "Remove" and -- for a connection
/// with expired credentials -- "Sign in again".
/// </summary>
/// <remarks>
/// It returns view models rather than the Core's DTOs or entities for the same reason
/// <see cref="IConnectionCreation"/> does: the mapping exists once rather than once per client
/// project.
///
/// Opening a connection is deliberately not on this contract: it already exists as a seam of
/// its own, because the places a connection can open each need more than "open this id" and
/// would have had to widen this seam to unrelated methods.
/// </remarks>
public interface IConnectionEditing
{
    /// <summary>Returns the connection's current saved state, or <see langword="null"/> if it is gone.</summary>
    Task<EditableConnection?> LoadAsync(Guid connectionId, CancellationToken cancellationToken = default);

    /// <summary>Saves the changes.</summary>
    Task<ConnectionChangeResult> SaveAsync(Guid connectionId, ConnectionEdits edits, CancellationToken cancellationToken = default);

    /// <summary>Forgets the connection. Its local files are left where the user put them.</summary>
    Task<ConnectionChangeResult> RemoveAsync(Guid connectionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Whether <see cref="SignInAgainAsync"/> would do anything for a connection of this kind,
    /// so that offering the command costs nothing and the host raises no dialog. Defaults to
    /// <see langword="false"/>.
    /// </summary>
    bool CanSignInAgain(Allalin.Core.ProviderType providerType) => false;

    /// <summary>
    /// Signs back into a connection whose credentials have expired. Defaults to a failure saying
    /// that this cannot be done.
    /// </summary>
    Task<ConnectionChangeResult> SignInAgainAsync(Guid connectionId, CancellationToken cancellationToken = default)
        => Task.FromResult(ConnectionChangeResult.Failure(StoredConnectionEditing.CannotSignInAgainText));
}
