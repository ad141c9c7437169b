using System;
using System.Globalization;
using Allalin.Core;
using Allalin.Data;

namespace Allalin.UI.ViewModels;

/// <summary>
/// One displayed row of the activity log. Every rendered field has its
/// own plain property so a row is bound by path.
/// </summary>
public sealed class ActivityEntryViewModel : ViewModelBase
{
    public ActivityEntryViewModel(ActivityLogEntry entry, ProviderType? providerType = null)
    {
        ArgumentNullException.ThrowIfNull(entry);

        Entry = entry;
        ProviderType = providerType;
    }

    /// <summary>The wrapped domain entry.</summary>
    public ActivityLogEntry Entry { get; }

    /// <summary>
    /// Provider type of the row's connection, for the provider logo, or
    /// null when there is none.
    /// </summary>
    public ProviderType? ProviderType { get; }

    public ActivityKind Kind => Entry.Kind;

    /// <summary>Local wall-clock time.</summary>
    public string TimeText => Entry.OccurredAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>Exact timestamp for the accessible name and tooltip.</summary>
    public string ExactTime => Entry.OccurredAt.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture);

    public string KindText => ActivityText.KindOf(Entry.Kind);

    public string OutcomeText => ActivityText.OutcomeOf(Entry.Outcome);

    /// <summary>
    /// A missing connection or subject becomes an empty string, so bindings never see null and the
    /// Has flags below can test Length.
    /// </summary>
    public string ConnectionText => Entry.ConnectionLabel ?? string.Empty;

    public string SubjectText => Entry.Subject ?? string.Empty;

    public string MessageText => Entry.Message;

    /// <summary>
    /// An empty label counts the same as a missing one, so no empty connection field is shown.
    /// </summary>
    public bool HasConnection => ConnectionText.Length > 0;

    public bool HasSubject => SubjectText.Length > 0;

    public bool IsSuccess => Entry.Outcome == ActivityOutcome.Success;

    public bool IsFailure => Entry.Outcome == ActivityOutcome.Failure;

    public bool IsWarning => Entry.Outcome == ActivityOutcome.Warning;

    public bool IsCancelled => Entry.Outcome == ActivityOutcome.Cancelled;

    // The next five colour the badge by the row's own kind rather than by
    // its outcome.
    public bool IsErrorKind => Entry.Kind is ActivityKind.AuthenticationFailure
        or ActivityKind.TransferError;

    /// <summary>
    /// These flags give the badge its colour from the kind alone, so a row with a Success outcome
    /// can still carry a warning or error badge.
    /// </summary>
    public bool IsWarningKind => Entry.Kind is ActivityKind.SyncConflict or ActivityKind.Deletion;

    public bool IsSuccessKind => Entry.Kind is ActivityKind.Upload or ActivityKind.Download;

    public bool IsInformationKind => Entry.Kind is ActivityKind.ConnectionChange or ActivityKind.FolderCreation;

    /// <summary>Only a Copy.</summary>
    public bool IsAccentKind => Entry.Kind == ActivityKind.Copy;

    /// <summary>Announced as one unit, so a screen reader never meets an unnamed glyph.</summary>
    public string AccessibleName =>
        AccessibleNames.Join(KindText, OutcomeText, TimeText, ConnectionText, SubjectText, MessageText);
}
