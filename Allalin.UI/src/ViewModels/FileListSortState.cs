namespace Allalin.UI.ViewModels;

/// <summary>Which column the file list is sorted by. <c>None</c> means nothing has ever been clicked — entry order is the remote's, untouched.</summary>
public enum FileListSortColumn
{
    /// <summary>
    /// Zero keeps the remote's own order; setting a column sorts by it.
    /// </summary>
    None = 0,
    Name,
    Size,
    Modified,
    Type,
    Items
}

/// <summary>
///     Which way the file list is sorted — the same column can be either direction.
/// </summary>
public enum FileListSortDirection
{
    /// <summary>
    /// Starts at one, so no direction is ever read from an unset value.
    /// </summary>
    Ascending = 1,
    Descending
}
