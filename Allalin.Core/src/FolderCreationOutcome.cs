namespace Allalin.Core;

/// <summary>How a folder-creation request ended. <c>Unknown</c> and unrecognised values are failures.</summary>
public enum FolderCreationOutcome
{
    /// <summary>
    /// AlreadyExists is kept separate from Created. Unknown is the zero default.
    /// </summary>
    Unknown,
    Created,
    AlreadyExists,
    Failed,
}
