/*
 * Maps activity log kinds and outcomes to display strings by passing fixed English keys to
 * Localization.Localized.Of. KindOf gives the singular label for a kind and KindsOf the plural
 * label for the same kind, while OutcomeOf labels outcomes. Any enum value not listed falls back
 * to its enum name, which is not localized.
 */
using Allalin.Data;

namespace Allalin.UI;

/// <summary>
/// Localized display text for the activity log's kinds and outcomes.
/// </summary>
public static class ActivityText
{
    /// <summary>
    /// A new ActivityKind needs an arm here and in KindsOf; otherwise it shows its raw enum name.
    /// </summary>
    public static string KindOf(ActivityKind kind) => kind switch
    {
        ActivityKind.Upload => Localization.Localized.Of("Upload"),
        ActivityKind.Download => Localization.Localized.Of("Download"),
        ActivityKind.Deletion => Localization.Localized.Of("Deletion"),
        ActivityKind.Move => Localization.Localized.Of("Move"),
        ActivityKind.SyncConflict => Localization.Localized.Of("Sync conflict"),
        ActivityKind.ConnectionChange => Localization.Localized.Of("Connection change"),
        ActivityKind.AuthenticationFailure => Localization.Localized.Of("Authentication failure"),
        ActivityKind.TransferError => Localization.Localized.Of("Transfer error"),
        ActivityKind.FolderCreation => Localization.Localized.Of("New folder"),
        ActivityKind.Copy => Localization.Localized.Of("Copy"),
        ActivityKind.SnippetRun => Localization.Localized.Of("Snippet run"),
        _ => kind.ToString(),
    };

    /// <summary>
    /// Holds the plural of KindOf's label for each kind, so Copy gives "Copies". FolderCreation
    /// reads "New folders" rather than anything built from its enum name.
    /// </summary>
    public static string KindsOf(ActivityKind kind) => kind switch
    {
        ActivityKind.Upload => Localization.Localized.Of("Uploads"),
        ActivityKind.Download => Localization.Localized.Of("Downloads"),
        ActivityKind.Deletion => Localization.Localized.Of("Deletions"),
        ActivityKind.Move => Localization.Localized.Of("Moves"),
        ActivityKind.SyncConflict => Localization.Localized.Of("Sync conflicts"),
        ActivityKind.ConnectionChange => Localization.Localized.Of("Connection changes"),
        ActivityKind.AuthenticationFailure => Localization.Localized.Of("Authentication failures"),
        ActivityKind.TransferError => Localization.Localized.Of("Transfer errors"),
        ActivityKind.FolderCreation => Localization.Localized.Of("New folders"),
        ActivityKind.Copy => Localization.Localized.Of("Copies"),
        ActivityKind.SnippetRun => Localization.Localized.Of("Snippet runs"),
        _ => kind.ToString(),
    };

    /// <summary>
    /// Outcomes are labelled as results, such as "Succeeded" and "Failed", rather than with their
    /// enum names. An outcome not listed here shows its name.
    /// </summary>
    public static string OutcomeOf(ActivityOutcome outcome) => outcome switch
    {
        ActivityOutcome.Success => Localization.Localized.Of("Succeeded"),
        ActivityOutcome.Failure => Localization.Localized.Of("Failed"),
        ActivityOutcome.Warning => Localization.Localized.Of("Warning"),
        ActivityOutcome.Cancelled => Localization.Localized.Of("Cancelled"),
        _ => outcome.ToString(),
    };
}
