using Allalin.Core;

namespace Allalin.Data;

/// <summary>
/// Display order for workspaces: the user's manual order, then name, then id
/// so the sequence is total and stable across reads.
/// </summary>
public static class WorkspaceOrdering
{
    public static IOrderedQueryable<Workspace> InDisplayOrder(this IQueryable<Workspace> workspaces)
    {
        ArgumentNullException.ThrowIfNull(workspaces);

        // Id breaks ties between equal SortOrder and Name, so paging and repeated reads return the
        // same sequence.
        return workspaces
            .OrderBy(workspace => workspace.SortOrder)
            .ThenBy(workspace => workspace.Name)
            .ThenBy(workspace => workspace.Id);
    }
}
