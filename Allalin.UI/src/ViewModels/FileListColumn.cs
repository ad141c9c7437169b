namespace Allalin.UI.ViewModels;

/// <summary>
///     The columns visible in the details view, in display order.
/// </summary>
public enum FileListColumn
{
    /// <summary>
    /// Starts at one; the listed order is the display order.
    /// </summary>
    Name = 1,
    Size,
    Modified,
    Items,
    Type,
}
