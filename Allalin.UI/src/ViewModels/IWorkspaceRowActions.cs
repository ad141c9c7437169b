/*
 * Declares what a workspace row's buttons call, with rename split into a synchronous start and an
 * asynchronous commit.
 */
using System.Threading.Tasks;

namespace Allalin.UI.ViewModels;

/// <summary>What a workspace row's buttons do.</summary>
public interface IWorkspaceRowActions
{
    void BeginRename(WorkspaceRowViewModel row);
    Task RenameAsync(WorkspaceRowViewModel row);
    Task DeleteAsync(WorkspaceRowViewModel row);
    Task MoveAsync(WorkspaceRowViewModel row, int offset);
}
