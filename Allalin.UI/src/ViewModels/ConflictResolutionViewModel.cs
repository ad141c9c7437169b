using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.Data;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// The panel where one conflicted item is laid out side by side - what the copy on this
/// computer says about it, what the copy on the remote storage says about it, and whatever
/// preview could be made of each - with the three ways out.
///
/// - Allalin does not choose for you. There is no default choice, and closing the panel with
///   <see cref="DecideLaterText"/> makes none either.
/// - Nothing here moves a file; the panel only records which choice was made.
/// - A copy that has been deleted cannot be chosen, and the screen says so.
///
/// The previews are the part that is allowed to be missing. When one cannot be made, that
/// side says why and the choices stay reachable.
/// </summary>
public sealed partial class ConflictResolutionViewModel : ViewModelBase
{
    /// <summary>
    /// The separator between the exact time and the exact size in <see cref="ExactBaseline"/>.
    /// </summary>
    internal const string DetailSeparator = " · ";

    private readonly ConflictDetails _conflict;
    private readonly ConflictPreviewSource _previews;
    private readonly ILogger<ConflictResolutionViewModel> _logger;
    private readonly TimeProvider _clock;
    private bool _previewsAsked;

    /// <summary>The dialog's title.</summary>
    public static string Title => Localized.Of("Resolve conflict");

    /// <summary>The headline where both sides changed since the last sync.</summary>
    public static string BothSidesMovedHeadline => Localized.Of("This item changed both on this computer and on the remote storage since Allalin last synced it. Nothing has been overwritten - choose which copy to keep.");

    /// <summary>The headline where the item was never synced and the copies differ.</summary>
    public static string DivergedHeadline => Localized.Of("Allalin has never synced this item and the two copies are different, so it cannot tell which one you meant to keep. Nothing has been overwritten - choose which copy to keep.");

    /// <summary>The headline where neither side could be read.</summary>
    public static string UndecidableHeadline => Localized.Of("Allalin could not tell what happened to this item on either side, so it will not guess. Nothing has been overwritten - choose which copy to keep.");

    /// <summary>The headline where the item was deleted on one side only.</summary>
    public static string DeletedOnOneSideHeadline => Localized.Of("This item was deleted on one side, and this connection's sync rules do not carry that deletion to the other side. Nothing has been deleted there - keep the copy that is left, or delete it yourself.");

    /// <summary>The label of the first choice.</summary>
    public static string KeepLocalLabel => Localized.Of("Keep local");

    /// <summary>What the first choice does.</summary>
    public static string KeepLocalConsequence => Localized.Of("Uploads the copy on this computer and replaces the one on the remote storage.");

    /// <summary>The label of the second choice.</summary>
    public static string KeepRemoteLabel => Localized.Of("Keep remote");

    /// <summary>What the second choice does.</summary>
    public static string KeepRemoteConsequence => Localized.Of("Downloads the copy from the remote storage and replaces the one on this computer.");

    /// <summary>The label of the third choice.</summary>
    public static string KeepBothLabel => Localized.Of("Keep both");

    /// <summary>The label of the way out that takes nothing.</summary>
    public static string DecideLaterLabel => Localized.Of("Decide later");

    /// <summary>What the panel says where there is no baseline.</summary>
    public static string NeverSyncedText => Localized.Of("Allalin has no earlier version of this item to compare the two copies against.");

    /// <summary>What the panel says while the previews are being looked for.</summary>
    public static string LoadingPreviewsText => Localized.Of("Looking for a preview of each copy.");

    /// <summary>What a side says when its preview could not be built.</summary>
    public static string PreviewFailedText => Localized.Of("Allalin could not put a preview together.");

    /// <summary>What a side says when there is no copy to preview.</summary>
    public static string NothingToPreviewText => Localized.Of("There is no copy here to preview.");

    /// <summary>What the panel says when a copy no longer exists to be chosen.</summary>
    public static string DeletedSideNotice => Localized.Of("A copy that has been deleted cannot be chosen here, because Allalin does not pass a deletion on to the other side yet. Delete the remaining copy yourself if that is what you meant.");

    /// <summary>Prepares the panel for one confirmed conflict.</summary>
    /// <param name="conflict">The finding, with both copies' observed state and, where there is
    /// one, what both sides recorded at the last successful sync.</param>
    /// <param name="previews">Where the two preview images come from.</param>
    /// <param name="logger">Where a preview that failed to build is recorded, so the screen
    /// does not have to explain it to anybody.</param>
    /// <param name="clock">Where the relative times are measured from. Defaults to the system
    /// clock.</param>
    public ConflictResolutionViewModel(
        ConflictDetails conflict,
        ConflictPreviewSource previews,
        ILogger<ConflictResolutionViewModel> logger,
        TimeProvider? clock = null)
    {
        // Only the clock may be null here. The three arguments checked below must be supplied.
        ArgumentNullException.ThrowIfNull(conflict);
        ArgumentNullException.ThrowIfNull(previews);
        ArgumentNullException.ThrowIfNull(logger);

        _conflict = conflict;
        _previews = previews;
        _logger = logger;
        // A test can pass a fixed TimeProvider so the relative times stay the same from one run to
        // the next. The same clock is handed to both sides and to the baseline summary, so all
        // three are measured from one "now".
        _clock = clock ?? TimeProvider.System;

        var finding = conflict.Finding;

        // Both sides have to be built before MarkTheNewerCopy runs, because that method reads
        // Exists and ModifiedAt from each of them.
        Local = ConflictSideViewModel.Local(finding.LocalState, finding.Local, _clock);
        Remote = ConflictSideViewModel.Remote(finding.RemoteState, finding.Remote, _clock);
        MarkTheNewerCopy();
        RedrawWhenTheLanguageChanges();
    }

    /// <summary>What the copy on this computer says about the item.</summary>
    public ConflictSideViewModel Local { get; }

    /// <summary>What the copy on the remote storage says about the item.</summary>
    public ConflictSideViewModel Remote { get; }

    /// <summary>The name of the item both copies share.</summary>
    public string Name => _conflict.Name;

    /// <summary>Where the item lies, from the item root on both sides.</summary>
    public string Path => _conflict.Path;

    /// <summary>The connection the item syncs over, for a panel confirming more than one.</summary>
    public string ConnectionName => _conflict.ConnectionName;

    /// <summary>Why the copies disagree, as the data layer classified it.</summary>
    public ConflictVerdict Verdict => _conflict.Finding.Verdict;

    /// <summary>What this screen says about the conflict, in one sentence.</summary>
    public string Headline => Verdict switch
    {
        // A one-sided deletion is said first, whatever the verdict.
        _ when _conflict.Finding.IsOneSidedDeletion => DeletedOnOneSideHeadline,
        ConflictVerdict.Conflict => BothSidesMovedHeadline,
        ConflictVerdict.DivergedWithoutBaseline => DivergedHeadline,
        _ => UndecidableHeadline
    };

    /// <summary>Whether there is an earlier version of the item to compare the two copies against.</summary>
    public bool HasBaseline => _conflict.Finding.Baseline is not null;

    /// <summary>When, and how large, the item was when Allalin last synced it, or the
    /// reason there is no such record.</summary>
    public string BaselineSummary => DescribeBaseline(_conflict.Finding.Baseline);

    /// <summary>
    /// The exact time of the last sync, with the exact size where the summary rounded it,
    /// or null where there is no baseline - for the tool tip on <see cref="BaselineSummary"/>.
    /// </summary>
    public string ExactBaseline => DescribeBaselineExactly(_conflict.Finding.Baseline);

    /// <summary>The name a locally planted copy is kept under by <see cref="ConflictResolutionChoice.KeepBoth"/>.</summary>
    public string KeepBothCopyName => KeepBothCopyNameFor(Name);

    // Every string the screen puts in front of somebody is a property of its own, as the rest
    // of this application's view models do, so the markup binds the screen's language rather
    // than a snapshot of it.

    /// <summary>The dialog's title.</summary>
    public string TitleText => Title;

    /// <summary>The name of the copy on this computer's panel.</summary>
    public string LocalPanelName => ConflictSideViewModel.LocalLabel;

    /// <summary>The name of the copy on the remote storage's panel.</summary>
    public string RemotePanelName => ConflictSideViewModel.RemoteLabel;

    /// <summary>What the panel says while the previews are being looked for.</summary>
    public string LoadingPreviewsLabel => LoadingPreviewsText;

    /// <summary>The label of the first choice.</summary>
    public string KeepLocalText => KeepLocalLabel;

    /// <summary>What that choice does in plain terms.</summary>
    public string KeepLocalConsequenceText => KeepLocalConsequence;

    /// <summary>The label of the second choice.</summary>
    public string KeepRemoteText => KeepRemoteLabel;

    /// <summary>What that choice does in plain terms.</summary>
    public string KeepRemoteConsequenceText => KeepRemoteConsequence;

    /// <summary>The label of the third choice.</summary>
    public string KeepBothText => KeepBothLabel;

    /// <summary>The label of the way out that takes nothing.</summary>
    public string DecideLaterText => DecideLaterLabel;

    /// <summary>What the screen says when a copy no longer exists to be chosen.</summary>
    public string DeletedSideText => DeletedSideNotice;

    /// <summary>What the third choice does, with the copy's own name filled in.</summary>
    public string KeepBothConsequence =>
        "Downloads the remote copy and renames the one on this computer to \"" + KeepBothCopyName + "\", so neither is lost.";

    /// <summary>Whether the notice about a deleted copy is shown - either side no longer
    /// exists.</summary>
    public bool ShowsDeletedSideNotice => !Local.Exists || !Remote.Exists;

    /// <summary>Whether choosing this copy is something the screen can still do.</summary>
    public bool CanKeepLocal => !IsResolved && Local.Exists;

    /// <summary>Whether choosing this copy is something the screen can still do.</summary>
    public bool CanKeepRemote => !IsResolved && Remote.Exists;

    /// <summary>Whether both copies are there to keep both of.</summary>
    public bool CanKeepBoth => !IsResolved && Local.Exists && Remote.Exists;

    /// <summary>Whether the user has taken any of the three ways out. Every command turns itself
    /// off at this point, so none of them can be taken a second time.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanKeepLocal), nameof(CanKeepRemote), nameof(CanKeepBoth))]
    [NotifyCanExecuteChangedFor(nameof(KeepLocalCommand), nameof(KeepRemoteCommand), nameof(KeepBothCommand))]
    public partial bool IsResolved { get; private set; }

    /// <summary>Which of the three choices the user made, once they have made one.</summary>
    [ObservableProperty]
    public partial ConflictResolutionChoice Choice { get; private set; }

    /// <summary>Whether the previews are still being asked for - so the view can show the
    /// section as loading rather than as empty.</summary>
    [ObservableProperty]
    public partial bool IsLoadingPreviews { get; private set; }

    /// <summary>Raised once, when the user has taken one of the three ways out.</summary>
    public event EventHandler? Resolved;

    /// <summary>Reads both relative timestamps again - they were said relative to whenever the
    /// panel opened, and a conflict the user takes their timeout on should not keep saying
    /// "a few minutes ago" for the rest of it.</summary>
    public void RefreshRelativeTimes()
    {
        // DisplayModifiedAt and BaselineSummary are worked out again each time they are read.
        // Raising their change notifications is enough to make the view read them against the
        // clock's current time.
        Local.RefreshRelativeTime();
        Remote.RefreshRelativeTime();
        OnPropertyChanged(nameof(BaselineSummary));
    }

    /// <summary>
    /// Builds a preview of each copy, one after the other, and shows whichever of them could
    /// be made. A copy that cannot be previewed says so, and choosing it stays possible.
    /// </summary>
    public async Task LoadPreviewsAsync(CancellationToken cancellationToken = default)
    {
        // The flag is set before the first await, so a second call made while the first is still
        // loading returns at once. It is never cleared, which means each panel asks for previews
        // at most once, even when that ask was cancelled.
        if (_previewsAsked)
        {
            return;
        }

        _previewsAsked = true;
        // This is set before any ask begins, so the view shows the section as loading rather than
        // as empty. The finally block clears it on every path out, including the early return
        // after a cancellation.
        IsLoadingPreviews = true;

        try
        {
            // The asks run one after the other, and the remote ask waits until the local preview
            // is shown. ConfigureAwait(true) resumes on the captured context, so ShowPreview
            // raises its change notifications on the thread the view bound them from.
            Local.ShowPreview(await AskFor(
                Local,
                _previews.ForLocalAsync,
                cancellationToken).ConfigureAwait(true));

            // This ask is reached only if the local ask returned. A cancellation or a failure
            // there means the remote provider is never asked.
            Remote.ShowPreview(await AskFor(
                Remote,
                _previews.ForRemoteAsync,
                cancellationToken).ConfigureAwait(true));
        }
        catch (OperationCanceledException)
        {
            // A close the user has decided on mid-ask is not worth being told about.
            return;
        }
        catch (Exception exception)
        {
            // One provider failing its ask must not leave somebody staring at a panel saying
            // nothing over whether they are then allowed to choose anything.
            _logger.LogError(
                exception,
                "Building a preview of the conflicted item on connection {ConnectionId} failed",
                _conflict.ConnectionId);

            // Both sides are overwritten with the failure text, including a local preview that had
            // already been shown before the remote ask failed. This way every side ends with
            // either an image or a reason, and the choices stay reachable.
            Local.ShowPreview(ConflictPreview.None(PreviewFailedText));
            Remote.ShowPreview(ConflictPreview.None(PreviewFailedText));
        }
        finally
        {
            // After a cancellation, a side that was never answered keeps a null Preview. Then
            // neither HasPreviewImage nor ShowsPreviewReason is true for it, and that section
            // draws nothing.
            IsLoadingPreviews = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanKeepLocal))]
    private void KeepLocal() => Resolve(ConflictResolutionChoice.KeepLocal, CanKeepLocal);

    [RelayCommand(CanExecute = nameof(CanKeepRemote))]
    private void KeepRemote() => Resolve(ConflictResolutionChoice.KeepRemote, CanKeepRemote);

    [RelayCommand(CanExecute = nameof(CanKeepBoth))]
    private void KeepBoth() => Resolve(ConflictResolutionChoice.KeepBoth, CanKeepBoth);

    /// <summary>
    /// Each command passes its own Can* value as it stands at the moment of the call. Because
    /// IsResolved is part of every Can* value, once one choice has gone through, all later calls
    /// return here. That is what keeps Resolved to a single raise.
    /// </summary>
    private void Resolve(ConflictResolutionChoice choice, bool allowed)
    {
        // CanExecute stops an ordinary command being run while it is off; this is the second
        // line in on a choice somebody can no longer take at all - a copy that has been deleted
        // has nowhere left to be kept from, and neither has one already chosen between.
        if (!allowed)
        {
            return;
        }

        // Choice is written before IsResolved and before the event. A handler of Resolved, or of
        // the IsResolved change, therefore always reads the choice that was made, never the
        // default value the property held before.
        Choice = choice;
        // Setting this raises change notifications for the three Can* properties and for the three
        // commands' CanExecute, so the buttons turn off before Resolved fires.
        IsResolved = true;
        Resolved?.Invoke(this, EventArgs.Empty);
    }

    private async Task<ConflictPreview> AskFor(
        ConflictSideViewModel side,
        Func<ConflictDetails, CancellationToken, Task<ConflictPreview>> ask,
        CancellationToken cancellationToken)
    {
        // A copy that is not there has nothing to preview, so the provider is not asked.
        return side.Exists
            ? await ask(_conflict, cancellationToken).ConfigureAwait(true)
            : ConflictPreview.None(NothingToPreviewText);
    }

    /// <summary>
    /// Marks whichever of the two copies was changed later, where both exist and both have a
    /// time to go by. Equal or missing times leave both copies unmarked.
    /// </summary>
    private void MarkTheNewerCopy()
    {
        // This runs once, from the constructor, and IsNewer can only ever be set to true. Neither
        // side is marked again or unmarked for as long as the panel lives.
        if (!Local.Exists || !Remote.Exists)
        {
            // There is no newer copy of something somebody cannot see; choosing between them
            // is already choosing between one copy and nothing.
            return;
        }

        var local = Local.ModifiedAt;

        var remote = Remote.ModifiedAt;

        // With either time missing, or with both times equal, neither side is marked.
        // DateTimeOffset compares the instants in time, so two times written with different
        // offsets are compared correctly. For example, a local copy at 10:05 +02:00 against a
        // remote copy at 08:00 +00:00 marks the local copy, because 08:05 UTC is later than 08:00
        // UTC.
        if (local is not { } localTime || remote is not { } remoteTime || localTime == remoteTime)
        {
            return;
        }

        if (localTime > remoteTime)
        {
            Local.MarkAsNewer();
        }
        else
        {
            Remote.MarkAsNewer();
        }
    }

    /// <summary>
    /// With a size, this reads, for example, "Last synced 2 hours ago, when it was 4.1 MB." Where
    /// the baseline has no size, the size clause is dropped and only the time is given.
    /// </summary>
    private string DescribeBaseline(SyncBaseline? baseline)
    {
        if (baseline is null)
        {
            return NeverSyncedText;
        }

        var when = TimestampText.Relative(baseline.RecordedAt, _clock);
        var size = baseline.Size is null
            ? null
            : StorageItemViewModel.FormatSize(baseline.Size);

        return size is null
            ? "Last synced " + when + "."
            : $"Last synced {when}, when it was {size}.";
    }

    /// <summary>
    /// This returns null only where there is no baseline. The exact size is added only where the
    /// summary rounded it, so a size that is already shown exactly is not repeated in the tool tip.
    /// </summary>
    private static string? DescribeBaselineExactly(SyncBaseline? baseline)
    {
        if (baseline is null)
        {
            return null;
        }

        var when = TimestampText.Exact(baseline.RecordedAt);
        return StorageItemViewModel.SizeIsApproximated(baseline.Size)
            ? when + DetailSeparator + StorageItemViewModel.FormatExactSize(baseline.Size)
            : when;
    }

    /// <summary>Available from tests and from <see cref="KeepBothCopyName"/>.</summary>
    internal static string KeepBothCopyNameFor(string name) =>
        LocalCopyName.For(name);
}

/// <summary>
/// One copy of a conflicted item - named, and what is known about it. A preview travels with
/// its own short description rather than a second set of properties to pair with it.
/// </summary>
public sealed partial class ConflictSideViewModel : ViewModelBase
{
    /// <summary>
    /// This clock is used only to turn the modified time into a relative one. The exact time is
    /// worked out without it.
    /// </summary>
    private readonly TimeProvider _clock;

    /// <summary>This copy, for the panel every conflicted item is confirmed on.</summary>
    public static string LocalLabel => Localized.Of("Local");

    /// <inheritdoc cref="LocalLabel"/>
    public static string RemoteLabel => Localized.Of("Remote");

    /// <summary>What this copy is, in a sentence.</summary>
    public static string LocalDescription => Localized.Of("The copy on this computer");

    /// <inheritdoc cref="LocalDescription"/>
    public static string RemoteDescription => Localized.Of("The copy on the remote storage");

    /// <summary>What the panel says where a copy does not exist at all.</summary>
    public static string MissingText => Localized.Of("Not there");

    /// <summary>What the panel says where a size or time is not something Allalin knows.</summary>
    public static string UnknownText => Localized.Of("Unknown");

    /// <summary>The word that marks a copy as the newer one - the colour alone cannot say that
    /// for anybody who is not seeing it.</summary>
    public static string NewerText => Localized.Of("newer");

    /// <summary>The detail inspector's label for how large a copy is.</summary>
    public static string SizeLabel => Localized.Of("Size");

    /// <summary>The detail inspector's label for when a copy was last written.</summary>
    public static string ModifiedLabel => Localized.Of("Modified");

    /// <summary>What the panel says where a copy has been deleted since the last sync.</summary>
    public static string GoneSummary => Localized.Of("This copy has been deleted since the last sync.");

    /// <summary>What the panel says where the copy's content has moved on since the last sync.</summary>
    public static string ChangedSummary => Localized.Of("This copy has changed since the last sync.");

    /// <summary>What the panel says where the copy is what it was last synced as.</summary>
    public static string UnchangedSummary => Localized.Of("This copy is unchanged since the last sync.");

    /// <summary>What the panel says where there is no record to compare against.</summary>
    public static string NoBaselineSummary => Localized.Of("This copy has never been synced, so there is nothing to compare it against.");

    /// <summary>What the panel says where it is unknown whether the copy changed.</summary>
    public static string UnknownSummary => Localized.Of("Allalin could not tell whether this copy has changed.");

    /// <summary>
    /// Names one copy of a conflicted item.
    /// </summary>
    /// <param name="label">The copy's own name on the panel - <see cref="LocalLabel"/> or
    /// <see cref="RemoteLabel"/>, in the same language as the screen itself reads in.</param>
    /// <param name="description">What the copy is, in a sentence
    /// - <see cref="LocalDescription"/> or <see cref="RemoteDescription"/>, again in that
    /// language.</param>
    /// <param name="state">What was observed about the copy on its own side.</param>
    /// <param name="change">What the side did, read against what both sides recorded at the
    /// last successful sync.</param>
    /// <param name="clock">Where the age reads its time from. Defaults to the system clock.</param>
    public ConflictSideViewModel(
        string label,
        string description,
        SyncFileState state,
        SyncSideChange change,
        TimeProvider? clock = null)
    {
        // A blank label or description is rejected, because the label also forms the accessible
        // name of the preview. The change value is an enum, so it is not checked here, and an
        // out-of-range value falls through to UnknownSummary.
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        ArgumentException.ThrowIfNullOrWhiteSpace(description);
        ArgumentNullException.ThrowIfNull(state);

        Label = label;
        Description = description;
        State = state;
        Change = change;
        _clock = clock ?? TimeProvider.System;
        RedrawWhenTheLanguageChanges();
    }

    /// <summary>What the copy on this computer says about the item.</summary>
    public static ConflictSideViewModel Local(
        SyncFileState state,
        SyncSideChange change,
        TimeProvider? clock = null) =>
        new(LocalLabel, LocalDescription, state, change, clock);

    /// <summary>What the copy on the remote storage says about the item.</summary>
    public static ConflictSideViewModel Remote(
        SyncFileState state,
        SyncSideChange change,
        TimeProvider? clock = null) =>
        new(RemoteLabel, RemoteDescription, state, change, clock);

    /// <summary>The copy's name.</summary>
    public string Label { get; }

    /// <summary>What the copy is, in a sentence.</summary>
    public string Description { get; }

    /// <summary>The accessible name the copy's preview carries.</summary>
    public string PreviewName => Label + AccessibleNames.PreviewSuffix;

    /// <summary>What was observed about the copy. Kept alongside the formatted strings so a
    /// view can colour by what the answer is rather than by what it happens to say.</summary>
    public SyncFileState State { get; }

    /// <summary>What the side did to the copy since the last sync.</summary>
    public SyncSideChange Change { get; }

    /// <summary>Whether the copy is there at all.</summary>
    public bool Exists => State.Exists;

    /// <summary>How large the copy is, or null where Allalin cannot say.</summary>
    public long? SizeInBytes => State.Size;

    /// <summary>When the copy was last written, or null where Allalin does not know.</summary>
    public DateTimeOffset? ModifiedAt => State.ModifiedAt;

    /// <summary>How large the copy is, for reading rather than for sorting by.</summary>
    public string DisplaySize => Exists
        ? (State.Size is { } size ? StorageItemViewModel.FormatSize(size) : UnknownText)
        : MissingText;

    /// <summary>The exact byte count the reading rounded from, or null where there was
    /// nothing to round - the copy is missing altogether, or has no size Allalin could say.</summary>
    public string? ExactSize =>
        Exists && StorageItemViewModel.SizeIsApproximated(State.Size)
            ? StorageItemViewModel.FormatExactSize(State.Size)
            : null;

    /// <summary>When the copy was last written, for reading rather than for sorting by.</summary>
    public string DisplayModifiedAt => Exists
        ? (State.ModifiedAt is { } modified
            ? TimestampText.Relative(modified, _clock)
            : UnknownText)
        : MissingText;

    /// <summary>When the copy was last written as an exact timestamp, or null where the copy
    /// is missing altogether or no time was reported for it.</summary>
    public string? ExactModifiedAt =>
        Exists && State.ModifiedAt is { } modified
            ? TimestampText.Exact(modified)
            : null;

    /// <summary>What the side did since the last sync, in a sentence;
    /// <see cref="NoBaselineSummary"/> where there is no record to compare against.</summary>
    public string ChangeSummary => Change switch
    {
        SyncSideChange.Deleted => GoneSummary,
        SyncSideChange.Changed => ChangedSummary,
        SyncSideChange.Unchanged => UnchangedSummary,
        SyncSideChange.NoBaseline => NoBaselineSummary,
        _ => UnknownSummary
    };

    /// <summary>Whether this copy has been changed later than the other one - the panel puts
    /// a word beside the colour, because the colour is the part somebody may not be using.</summary>
    [ObservableProperty]
    public partial bool IsNewer { get; private set; }

    /// <summary>What this copy said when the panel asked it - an image, or the reason there is
    /// not one.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(PreviewImage),
        nameof(PreviewUnavailableReason),
        nameof(HasPreviewImage),
        nameof(ShowsPreviewReason))]
    public partial ConflictPreview? Preview { get; private set; }

    /// <summary>The preview's image, when there is one.</summary>
    public byte[]? PreviewImage => Preview?.ImageBytes;

    /// <summary>What to say where there is nothing to draw.</summary>
    public string? PreviewUnavailableReason => Preview?.UnavailableReason;

    /// <summary>The size label, for the markup to bind.</summary>
    public string SizeText => SizeLabel;

    /// <summary>The modified label, for the markup to bind.</summary>
    public string ModifiedText => ModifiedLabel;

    /// <summary>The word that marks the newer copy, for the markup to bind.</summary>
    public string NewerLabel => NewerText;

    /// <summary>Whether the copy has a preview image to show.</summary>
    public bool HasPreviewImage => Preview?.HasImage ?? false;

    /// <summary>Whether the copy shows a reason in place of a preview image.</summary>
    public bool ShowsPreviewReason => Preview is { HasImage: false };

    /// <summary>
    /// IsNewer is only ever set to true here, so calling this more than once has no further effect.
    /// </summary>
    internal void MarkAsNewer() => IsNewer = true;

    /// <summary>
    /// Only the modified time on this side is relative, so it is the only value on the side that is
    /// raised again.
    /// </summary>
    internal void RefreshRelativeTime() => OnPropertyChanged(nameof(DisplayModifiedAt));

    /// <summary>
    /// A null preview is rejected, so once a side has been answered it keeps either an image or a
    /// reason. Setting Preview also raises change notifications for the four properties that are
    /// read from it.
    /// </summary>
    internal void ShowPreview(ConflictPreview preview)
    {
        ArgumentNullException.ThrowIfNull(preview);
        Preview = preview;
    }
}
