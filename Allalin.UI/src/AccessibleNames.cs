using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>
/// Assistive-technology names for the things the app draws: breadcrumb
/// segments, file-row summaries, connection choices, save labels. The
/// composition lives here rather than as view string
/// concatenations, so the separators and qualifier wording are consistent
/// app-wide.
/// </summary>
public static class AccessibleNames
{
    /// <summary>The separator between the independent facts in an automation name.</summary>
    public static string Separator => Localized.Of(", ");

    /// <summary>"file" — the kind word in row accessible names.</summary>
    public static string FileKind => Localized.Of("file");

    /// <summary>"folder" — the kind word in row accessible names.</summary>
    public static string FolderKind => Localized.Of("folder");

    /// <summary>The exact prefix a file row puts before its displayed timestamp.</summary>
    public static string ModifiedPrefix => Localized.Of("modified ");

    /// <summary>The exact prefix a folder row puts before its lower-bound size.</summary>
    public static string AtLeastPrefix => Localized.Of("at least ");

    /// <summary>The marker Allalin appends when a pane is the shortcut target.</summary>
    public static string ActiveMarker => Localized.Of("active");

    /// <summary>The marker for the current folder.</summary>
    public static string CurrentFolderMarker => Localized.Of("current folder");

    /// <summary>"workspace" — the kind word in connection-choice names.</summary>
    public static string WorkspaceKind => Localized.Of("workspace");

    /// <summary>" connection" — the inline suffix that completes "Connect to {name}".</summary>
    public static string ConnectionSuffix => Localized.Of(" connection");

    /// <summary>"Download" — the verb Allalin shares with every surface that means it.</summary>
    public static string DownloadVerb => Localized.Of("Download");

    /// <summary>"Upload files into" — the verb Allalin shares with every surface that means it.</summary>
    public static string UploadIntoVerb => Localized.Of("Upload files into");

    /// <summary>"Rename" — the verb Allalin shares with every surface that means it.</summary>
    public static string RenameVerb => Localized.Of("Rename");

    /// <summary>"Move" — the verb Allalin shares with every surface that means it.</summary>
    public static string MoveVerb => Localized.Of("Move");

    /// <summary>"Delete" — the verb Allalin shares with every surface that means it.</summary>
    public static string DeleteVerb => Localized.Of("Delete");

    /// <summary>"Move up" — the verb Allalin shares with every surface that means it.</summary>
    public static string MoveUpVerb => Localized.Of("Move up");

    /// <summary>"Move down" — the verb Allalin shares with every surface that means it.</summary>
    public static string MoveDownVerb => Localized.Of("Move down");

    /// <summary>"Retry" — the verb Allalin shares with every surface that means it.</summary>
    public static string RetryVerb => Localized.Of("Retry");

    /// <summary>"Pause" — the verb Allalin shares with every surface that means it.</summary>
    public static string PauseVerb => Localized.Of("Pause");

    /// <summary>"Resume" — the verb Allalin shares with every surface that means it.</summary>
    public static string ResumeVerb => Localized.Of("Resume");

    /// <summary>"Cancel" — the verb Allalin shares with every surface that means it.</summary>
    public static string CancelVerb => Localized.Of("Cancel");

    /// <summary>"Dismiss" — the verb Allalin shares with every surface that means it.</summary>
    public static string DismissVerb => Localized.Of("Dismiss");

    /// <summary>"Edit" — the verb Allalin shares with every surface that means it.</summary>
    public static string EditVerb => Localized.Of("Edit");

    /// <summary>"Remove" — the verb Allalin shares with every surface that means it.</summary>
    public static string RemoveVerb => Localized.Of("Remove");

    /// <summary>"New name for " — the inline prefix that completes "New name for {name}".</summary>
    public static string NewNameFor => Localized.Of("New name for ");

    /// <summary>" preview" — the inline suffix that completes "{name} preview".</summary>
    public static string PreviewSuffix => Localized.Of(" preview");

    /// <summary>"Expand the Transfer Queue" — the toggle panel's expanded action.</summary>
    public static string ExpandTransferQueue => Localized.Of("Expand the Transfer Queue");

    /// <summary>"Collapse the Transfer Queue" — the toggle panel's collapsed action.</summary>
    public static string CollapseTransferQueue => Localized.Of("Collapse the Transfer Queue");

    /// <summary>"First browsing pane" — the first pane of a split browser.</summary>
    public static string FirstPane => Localized.Of("First browsing pane");

    /// <summary>"Second browsing pane" — the second pane of a split browser.</summary>
    public static string SecondPane => Localized.Of("Second browsing pane");

    /// <summary>"Browsing pane" — the folder's one pane when it is not a split.</summary>
    public static string BrowsingPane => Localized.Of("Browsing pane");

    /// <summary>
    /// Join name parts with the localized automation-name separator and trim each. Separate facts use this
    /// helper; longer human-language phrases use .NET format placeholders rather than word concatenation.
    /// </summary>
    public static string Join(params string[] parts)
    {
        // Join is a params method, so a call with no arguments passes an empty array and returns
        // an empty string, while an explicit null array throws. Blank parts are dropped before
        // joining, so a missing fact never leaves a doubled separator; Join("a", " ", "b ") gives
        // "a, b" with the English separator.
        ArgumentNullException.ThrowIfNull(parts);
        // The separator is read once per call through the localized property, so every part in one
        // name shares the same separator even if the locale changes between calls.
        return string.Join(Separator, parts.Where(part => !string.IsNullOrWhiteSpace(part)).Select(part => part.Trim()));
    }

    /// <summary>
    /// "{Verb} {subject}" — one composition for every action name in the app (Download, Upload files
    /// into, Rename, Delete, Move, Move to, New folder). A missing subject degrades to the bare verb.
    /// </summary>
    public static string Action(string verb, string subject)
    {
        // An empty verb would leave the name starting with a space or reading as the subject
        // alone, so the verb is the one required part.
        ArgumentException.ThrowIfNullOrWhiteSpace(verb, nameof(verb));
        // A null subject is a caller error and throws, whereas an empty or whitespace subject is
        // accepted and yields just the verb, e.g. Action("Delete", "") gives "Delete".
        ArgumentNullException.ThrowIfNull(subject);
        // Only the subject is trimmed; the verb comes from the shared verb properties and is used
        // as given, so Action("Rename", " notes.txt ") gives "Rename notes.txt".
        return string.IsNullOrWhiteSpace(subject) ? verb : verb + " " + subject.Trim();
    }

    /// <summary>
    /// The portable descriptor for a file row's timestamp. Returns null when not displaying.
    /// </summary>
    public static string? Modified(string? displayedTimestamp)
        => string.IsNullOrWhiteSpace(displayedTimestamp) ? null : ModifiedPrefix + displayedTimestamp.Trim();

    /// <summary>
    /// The portable descriptor for a folder row's size. Returns null when not displaying; a lower bound
    /// is prefixed "at least ".
    /// </summary>
    public static string? AtLeast(string? size, bool isFloor)
        => string.IsNullOrWhiteSpace(size) ? null : isFloor ? AtLeastPrefix + size.Trim() : size.Trim();

    /// <summary>
    /// The identity segment for a browsing pane's regions: "Browsing pane" for the folder's one pane,
    /// "First browsing pane" / "Second browsing pane" for a two-pane folder, and the active marker joined
    /// to the pane the global shortcuts act on.
    /// </summary>
    public static string Pane(bool isSplit, bool isPrimary, bool isActive)
    {
        // A single pane never carries the active marker, since there is no second pane for the
        // shortcuts to act on, so isPrimary and isActive are ignored here.
        if (!isSplit) return BrowsingPane;
        // With the English strings, a split primary pane that is active reads "First browsing
        // pane, active"; the same pane when inactive reads "First browsing pane".
        string pane = isPrimary ? FirstPane : SecondPane;
        return isActive ? Join(pane, ActiveMarker) : pane;
    }
}
