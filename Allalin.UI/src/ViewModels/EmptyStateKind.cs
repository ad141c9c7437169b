namespace Allalin.UI.ViewModels;

/// <summary>What kind of empty state the content browser is showing. Not a heading — that's the view's to choose.</summary>
public enum EmptyStateKind
{
    /// <summary>The user already has content; there's just no active workspace or selection to show it for.</summary>
    None = 0,

    /// <summary>No workspace exists yet: a brand-new user, or one who's deleted their last one.</summary>
    NoWorkspaces,

    /// <summary>A workspace is open but nothing inside it is selected or connected yet.</summary>
    NoConnections,

    /// <summary>A connected folder that holds nothing.</summary>
    EmptyFolder,
}
