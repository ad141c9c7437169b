namespace Allalin.UI.ViewModels;

/// <summary>
/// The actions the Connections view offers on a connection row: editing, removing, syncing,
/// opening or signing back into a connection, opening a terminal, and sharing.
///
/// Signing back into a connection whose tokens expired is also here rather than opening it,
/// because it is something the user does without choosing to connect anywhere. It stays on this
/// contract rather than becoming a seam of its own: a connection can only ever save new credentials
/// back to itself (<see cref="IConnectionEditing.SignInAgainAsync"/> takes an id and nothing else).
/// </summary>
public interface IConnectionNodeActions
{
    /// <summary>
    /// The four members without a body have no default, so every host and test double must supply
    /// them, unlike the members below that fall back to a no-op.
    /// </summary>
    Task EditAsync(ConnectionNodeViewModel node);
    Task RemoveAsync(ConnectionNodeViewModel node);
    Task SyncAsync(ConnectionNodeViewModel node);
    /// <summary>
    /// Opening is separate from signing back in: a connection whose access expired is renewed
    /// through ChangeCredentialsAsync, without connecting anywhere.
    /// </summary>
    Task OpenAsync(ConnectionNodeViewModel node);

    /// <summary>
    /// Signs back into a connection whose granted access has expired. Defaults to a no-op so
    /// hosts and test doubles that only ever open connections do not have to pretend they can
    /// re-authenticate one.
    /// </summary>
    Task ChangeCredentialsAsync(ConnectionNodeViewModel node) => Task.CompletedTask;

    /// <summary>
    /// Opens a terminal for the connection's server. Defaults to a no-op so hosts and test
    /// doubles that only ever open connections do not have to pretend they can launch a terminal.
    /// </summary>
    Task OpenTerminalAsync(ConnectionNodeViewModel node) => Task.CompletedTask;

    /// <summary>
    /// Shares access to a connection. Defaults to a no-op so hosts and test doubles do not have
    /// to pretend they can share.
    /// </summary>
    Task ShareAsync(ConnectionNodeViewModel node) => Task.CompletedTask;

    /// <summary>
    /// Shows who can reach a connection and lets the owner stop someone. Defaults to a no-op so
    /// hosts and test doubles do not have to pretend they manage permissions.
    /// </summary>
    Task ManageSharingAsync(ConnectionNodeViewModel node) => Task.CompletedTask;
}
