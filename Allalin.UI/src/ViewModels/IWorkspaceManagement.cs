/*
 * Declares the asynchronous workspace operations. Listing returns summaries, while create, rename,
 * reorder and delete each return a WorkspaceChangeResult for the caller to inspect.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Allalin.Data;

namespace Allalin.UI.ViewModels;

/// <summary>Lists, creates, renames, reorders and deletes workspaces.</summary>
public interface IWorkspaceManagement
{
    Task<IReadOnlyList<WorkspaceSummary>> ListAsync(CancellationToken cancellationToken = default);
    Task<WorkspaceChangeResult> CreateAsync(string name, CancellationToken cancellationToken = default);
    /// <summary>
    /// Rename and delete name the workspace by its id, not by its current name.
    /// </summary>
    Task<WorkspaceChangeResult> RenameAsync(Guid workspaceId, string name, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes every workspace id in its new order.
    /// </summary>
    Task<WorkspaceChangeResult> ReorderAsync(IReadOnlyList<Guid> orderedWorkspaceIds, CancellationToken cancellationToken = default);
    Task<WorkspaceChangeResult> DeleteAsync(Guid workspaceId, CancellationToken cancellationToken = default);
}
