namespace Allalin.UI.ViewModels;

/// <summary>
/// The actions the Connections view offers on a workspace row: editing it, removing it and
/// sharing it.
///
/// <see cref="ShareWorkspaceAsync"/> defaults to a no-op so hosts and test doubles that predate
/// sharing do not have to pretend they can share.
/// </summary>
public interface IWorkspaceNodeActions
{
    /// <summary>
    /// Editing and removing have no default and must be implemented; only sharing falls back to a
    /// completed task.
    /// </summary>
    Task EditWorkspaceAsync(WorkspaceNodeViewModel node);
    Task RemoveWorkspaceAsync(WorkspaceNodeViewModel node);
    /// <summary>
    /// A host that leaves this out offers a share action that completes at once and does nothing.
    /// </summary>
    Task ShareWorkspaceAsync(WorkspaceNodeViewModel node) => Task.CompletedTask;
}
