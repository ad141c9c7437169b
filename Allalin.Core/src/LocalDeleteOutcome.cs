namespace Allalin.Core;

/// <summary>What deleting a local file for a Transfer did.</summary>
public enum LocalDeleteOutcome
{
    Deleted,

    /// <summary>There was no file to delete.</summary>
    AlreadyGone,

    /// <summary>The file was written after the deletion was decided, so it was left alone.</summary>
    KeptBecauseItChanged,
}
