namespace Allalin.UI;

/// <summary>
/// Shows the native prompts and notices around Workspaces: the management
/// window and the deletion confirmation. Resolves <see langword="true"/>
/// when something changed, <see langword="false"/> when the user dismissed it.
/// </summary>
public abstract class WorkspacePrompts
{
    /// <summary>Shows the Workspace manager: list, rename, new, delete.</summary>
    public abstract Task<bool> ManageWorkspacesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks to confirm deleting a Workspace, naming the Workspace and saying
    /// that the connections in it - and only those - go with it, and that no
    /// remote data is removed. <paramref name="connectionCount"/> is how many
    /// connections the Workspace holds.
    /// </summary>
    public abstract Task<bool> ConfirmDeleteAsync(
        string workspaceName,
        int connectionCount,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Fired when a prompt changed which Workspaces exist or which is current,
    /// so that every window's switcher presentation can re-read the store.
    /// </summary>
    public event EventHandler? WorkspacesChanged;

    /// <summary>
    /// Opens the editor for one Workspace. By default this shows the
    /// Workspace manager.
    /// </summary>
    /// <param name="workspaceId">The Workspace to edit.</param>
    /// <param name="cancellationToken">Cancels the wait for the window to close.</param>
    public virtual Task<bool> EditWorkspaceAsync(
        Guid workspaceId,
        CancellationToken cancellationToken = default) =>
        ManageWorkspacesAsync(cancellationToken);

    /// <summary>
    /// Opens the Workspace sharing window. Resolves <see langword="true"/> when
    /// a grant or revocation changed state, <see langword="false"/> otherwise.
    /// </summary>
    /// <param name="workspaceId">The Workspace to share.</param>
    /// <param name="workspaceName">The Workspace's name, for the window's subtitle.</param>
    /// <param name="cancellationToken">Cancels the wait for the window to close.</param>
    public virtual Task<bool> ShareWorkspaceAsync(
        Guid workspaceId,
        string workspaceName,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(false);

    /// <summary>
    /// Raises <see cref="WorkspacesChanged"/>. For prompts that mutate the
    /// Workspace set from outside one of the windows.
    /// </summary>
    internal void NotifyWorkspacesChanged() => WorkspacesChanged?.Invoke(this, EventArgs.Empty);
}
