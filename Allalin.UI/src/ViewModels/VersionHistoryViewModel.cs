namespace Allalin.UI.ViewModels;

using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Allalin.Core;
using Allalin.UI.Localization;

/// <summary>
/// Presents one item's version history.
/// </summary>
/// <remarks>
/// The history is not loaded with the Storage area because it is a second request against the provider,
/// and on a remote one a round-trip each. It is loaded here, by <see cref="LoadCommand"/>.
/// </remarks>
public sealed partial class VersionHistoryViewModel : ViewModelBase
{
    private readonly VersionHistory _history;
    private readonly ActiveConnection _connection;
    private readonly Func<VersionRestoreRequest, CancellationToken, Task<bool>> _confirmRestore;

    public VersionHistoryViewModel(
        VersionHistory history,
        ActiveConnection connection,
        string path,
        string name,
        Func<VersionRestoreRequest, CancellationToken, Task<bool>> confirmRestore)
    {
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(confirmRestore);

        _history = history;
        _connection = connection;
        _confirmRestore = confirmRestore;
        Path = path;
        Name = name;

        // A connection whose provider has no versions is refused once here; the notice explains
        // why, and both commands stay disabled for the window's life because IsSupported never
        // changes afterwards.
        var refusal = VersionHistory.RefusalFor(connection);
        if (refusal is not null)
        {
            IsSupported = false;
            NoticeMessage = refusal;
        }
        else
        {
            IsSupported = true;
        }

        // Every later Localized lookup depends on this registration; Close must undo it, or the
        // window keeps being redrawn after it is gone.
        RedrawWhenTheLanguageChanges();
    }

    /// <summary>
    /// Gets the item whose history this is.
    /// </summary>
    public string Path { get; }

    /// <summary>
    /// Gets the item's name, for the words the dialog speaks.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the provider's versions of the item.
    /// </summary>
    public ObservableCollection<VersionHistoryRow> Versions { get; } = [];

    /// <summary>
    /// Gets whether this connection's provider has a concept of versions.
    /// </summary>
    public bool IsSupported { get; }

    /// <summary>
    /// Gets the window's heading.
    /// </summary>
    public string Heading => Localized.Format("Versions of \"{0}\"", Name);

    public static string ListName => Localized.Of("Versions");

    public static string ModifiedHeader => Localized.Of("Modified");

    public static string SizeHeader => Localized.Of("Size");

    public static string VersionIdHeader => Localized.Of("Version ID");

    public static string RestoreLabel => Localized.Of("Restore this version");

    public static string CloseLabel => Localized.Of("Close");

    public static string LoadingText => Localized.Of("Reading the version history...");

    public static string RestoringText => Localized.Of("Restoring the version...");

    public static string NotKeptText => Localized.Of(
        "Versioning is not fully turned on for this storage, "
        + "so restoring an earlier version replaces the current content without keeping it.");

    public static string KeepingUnknownText => Localized.Of(
        "Allalin could not tell whether versioning is turned on for this storage, "
        + "so restoring an earlier version may replace the current content without keeping it.");

    /// <summary>
    /// The count is passed in as a number so the translated sentence keeps a placeholder rather
    /// than a fixed figure.
    /// </summary>
    public static string TruncatedText => Localized.Format(
        "Only the newest {0} versions are shown.",
        500);

    /// <summary>
    /// Changing the selection re-evaluates Restore, which refuses the row already marked current.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RestoreCommand))]
    public partial VersionHistoryRow? SelectedVersion { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVersions))]
    public partial int VersionCount { get; private set; }

    /// <summary>
    /// While busy, both Load and Restore are disabled, so a load and a restore never overlap.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RestoreCommand))]
    [NotifyCanExecuteChangedFor(nameof(LoadCommand))]
    public partial bool IsBusy { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFailure))]
    public partial string? FailureMessage { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotice))]
    public partial string? NoticeMessage { get; private set; }

    [ObservableProperty]
    public partial string? StatusMessage { get; private set; }

    /// <summary>
    /// Gets whether the list has anything in it.
    /// </summary>
    public bool HasVersions => VersionCount > 0;

    /// <summary>
    /// Gets whether a failure message is shown.
    /// </summary>
    public bool HasFailure => FailureMessage is not null;

    /// <summary>
    /// Gets whether a line is shown above the list (why restoring does not keep the current copy, or that it could not be determined).
    /// </summary>
    public bool HasNotice => NoticeMessage is not null;

    /// <summary>
    /// Gets whether the provider's own version management keeps the current copy when a version is restored.
    /// </summary>
    public bool PreservesCurrent { get; private set; }

    /// <summary>
    /// Gets whether a version was restored while this window was open, so the Storage area behind it can be refreshed.
    /// </summary>
    /// <remarks>The restored version becomes a new current copy, and the Storage area would otherwise keep showing the old one.</remarks>
    public bool HasRestored { get; private set; }

    /// <summary>
    /// Gets the reason the provider refused the last request, if it did.
    /// </summary>
    public ErrorReason? FailureReason { get; private set; }

    private bool CanLoad => IsSupported && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanLoad))]
    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        // Checked again because a command can be invoked directly, without the view consulting
        // CanExecute.
        if (!CanLoad)
        {
            return;
        }

        IsBusy = true;
        StatusMessage = LoadingText;
        try
        {
            await ReadAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            StatusMessage = null;
            IsBusy = false;
        }
    }

    private bool CanRestore => IsSupported && !IsBusy && ((SelectedVersion is { IsCurrent: false }));

    [RelayCommand(CanExecute = nameof(CanRestore))]
    private async Task RestoreAsync(CancellationToken cancellationToken)
    {
        // The selection is copied to a local so that ReadAsync, which clears SelectedVersion,
        // cannot change the version this restore acts on.
        if (!CanRestore || SelectedVersion is not { } chosen)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The dialog receives PreservesCurrent so it can warn when the current copy will not
            // be kept. Declining ends the restore with nothing changed, and the finally block
            // still clears the busy flag.
            var confirmed = await _confirmRestore(
                new VersionRestoreRequest(Name, Path, chosen.Version.LastModifiedAt, PreservesCurrent),
                cancellationToken);
            if (!confirmed)
            {
                return;
            }

            // An earlier failure is cleared only after confirmation, so cancelling the dialog
            // leaves the previous message in place.
            FailureMessage = null;
            FailureReason = null;
            StatusMessage = RestoringText;

            var result = await _history.RestoreAsync(_connection, Path, chosen.VersionId, cancellationToken);
            if (result.IsFailure)
            {
                FailureReason = result.Reason;
                FailureMessage = result.ErrorMessage;
                StatusMessage = null;
                return;
            }

            // This is set before the reload, so the Storage area still refreshes if the reload
            // fails or is cancelled, because the restore itself has already happened.
            HasRestored = true;
            await ReadAsync(cancellationToken);
            // Set after ReadAsync, which does not touch StatusMessage, so this success line stays
            // visible once the list is reloaded.
            StatusMessage = Localized.Format(
                "The version from {0} is now the current version.",
                chosen.ModifiedText);
        }
        catch (OperationCanceledException)
        {
            StatusMessage = null;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Reads the history.
    /// </summary>
    /// <remarks>A provider without versions for the item says so as a notice; one that failed says why as an error. Either way the selection is dropped.</remarks>
    private async Task ReadAsync(CancellationToken cancellationToken)
    {
        FailureMessage = null;
        FailureReason = null;

        var result = await _history.ListAsync(_connection, Path, cancellationToken);

        // The selection and the list are cleared only after the request returns, so the old rows
        // stay visible while it is in flight.
        SelectedVersion = null;
        Versions.Clear();
        if (result.IsUnavailable)
        {
            // Unavailable is reported as a notice rather than a failure; the list stays empty and
            // HasFailure stays false.
            PreservesCurrent = false;
            NoticeMessage = result.ErrorMessage;
        }
        else if (!result.IsSuccess)
        {
            PreservesCurrent = false;
            NoticeMessage = null;
            FailureReason = result.Reason;
            FailureMessage = result.ErrorMessage;
        }
        else
        {
            PreservesCurrent = result.PreservesCurrentOnRestore;
            foreach (var version in result.Versions)
            {
                Versions.Add(new VersionHistoryRow(version));
            }

            // Only VersioningState.Enabled suppresses the warning; any state other than Unknown or Enabled
            // is treated as "not kept".
            var versioning = result.Versioning switch
            {
                VersioningState.Unknown => KeepingUnknownText,
                VersioningState.Enabled => null,
                _ => NotKeptText,
            };

            // Truncation and versioning can both apply; for example, a truncated list with unknown
            // versioning shows the truncation sentence, then a space, then KeepingUnknownText.
            NoticeMessage = result.IsTruncated
                ? versioning is null ? TruncatedText : TruncatedText + " " + versioning
                : versioning;
        }

        // Kept in a property of its own because the ObservableCollection does not raise
        // HasVersions; it must be updated after every change to Versions.
        VersionCount = Versions.Count;
    }

    /// <summary>
    /// Stops the window following the language, when it is closed.
    /// </summary>
    public void Close() => StopRedrawingWhenTheLanguageChanges();
}
