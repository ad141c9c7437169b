namespace Allalin.UI;

/// <summary>
///     User-visible actions shortcuts can be assigned to.
/// </summary>
public enum ShortcutCommand
{
    /// <summary>
    /// Zero is no command, so an unbound shortcut triggers nothing.
    /// </summary>
    Unknown = 0,
    Open,
    Download,
    Rename,
    Delete,
    Copy,
    Cut,
    Paste,
    SelectAll,
    Search,
    Refresh,
    GoUp,
    CopyPath,
    Properties,
    CloseTab,
    NewTab,
    CloseAllTabs,
    ReopenClosedTab,
    AddConnection,
    OpenSettings,
    NextTab,
    PreviousTab,
    NewFolder,
}
