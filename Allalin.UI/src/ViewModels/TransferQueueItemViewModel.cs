using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Allalin.Core;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

/// <summary>
/// One finished-or-running movement in the transfer queue, shaped for the
/// Transfers screen. The screen takes `TransferStatus` snapshots and this type
/// decides which tab one belongs in, how its line reads, and whether its action
/// buttons make sense. The only live input is
/// <see cref="IProgress{TransferProgress}"/>, which the queue pushes into and
/// the row marshals back onto the UI thread.
/// </summary>
public sealed partial class TransferQueueItemViewModel : ViewModelBase, IProgress<TransferProgress>, IDisposable
{
    // Empty rather than "—" or "?": this is a spoken accessible-name fragment
    // and screen readers announce a dash or question mark out loud.
    public const string NoSpeedText = "";
    public const string NoEstimateText = "";
    public const string UnknownTotalText = "?";

    // A localizable shared constant, so it must be a property rather than a
    // const: a const string field would bake the untranslated English source
    // into every assembly that compiles against it.
    public static string EstimateSuffix => Localized.Of(" left");

    public static string DetailSeparator => Localized.Of(" · ");

    public static string StoppedAfterSuffix => Localized.Of(" moved before it stopped");

    private readonly IUiDispatcher _dispatcher;
    private readonly ITransferQueueRowActions? _actions;
    private readonly TimeProvider _timeProvider;
    private IDisposable? _subscription;
    private int _disposed;

    // How often the queue has started this transfer's progress over, as last
    // seen on a status snapshot. A snapshot carrying a higher stamp resets the
    // row's byte accounting; `ApplyProgress` drops any report reporting fewer
    // bytes than the row already shows.
    private int _progressRestarts;

    public TransferQueueItemViewModel(
        TransferStatus status,
        IUiDispatcher dispatcher,
        ITransferQueueRowActions? actions = null,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(dispatcher);

        _dispatcher = dispatcher;
        _actions = actions;
        _timeProvider = timeProvider ?? TimeProvider.System;

        // Identity and identifying metadata are immutable: the queue always
        // delivers a summary of the same transfer through one long-lived row.
        TransferId = status.TransferId;
        ConnectionId = status.ConnectionId;
        Operation = status.Operation;
        SourcePath = status.SourcePath;
        DestPath = status.DestPath;

        // The first snapshot goes through the same Apply path as later ones, so the initial
        // display follows the same rules.
        Apply(status);
    }

    /// <summary>The integrity check result the queue reported for this transfer.</summary>
    public TransferVerification Verification { get; private set; } = TransferVerification.NotChecked;

    public Guid TransferId { get; }

    public Guid ConnectionId { get; }

    public TransferOperation Operation { get; }

    // --- identifying metadata (never cleared by status updates) -------------

    public string SourcePath { get; }

    public string DestPath { get; }

    /// <summary>
    /// The single name a person recognizes this movement by: the destination's
    /// final segment for an upload, the source's otherwise. This takes the final
    /// segment as the path itself gives it (<see cref="LastSegmentOf"/>), so a
    /// folder path ending in a separator still yields the folder's own name.
    /// </summary>
    public string DisplayName => LastSegmentOf(
        Operation is TransferOperation.Upload ? DestPath : SourcePath);

    /// <summary>
    /// Both ends of the movement, with a one-way arrow — a copy reads
    /// "X → Y". A second line under <see cref="DisplayName"/> whose full
    /// extent it reveals.
    /// </summary>
    public string DisplayRoute => SourcePath + " → " + DestPath;

    /// <summary>
    /// What an assistive-technology user hears for this row:
    /// <c>"NAME, STATUS"</c>, plus the reason when it has failed.
    /// </summary>
    public string AccessibleName =>
        AccessibleNames.Join(DisplayName, StatusText, FailureMessage);

    // --- progress ------------------------------------------------------------

    /// <summary>
    /// Both display forms of the waiting-to-retry state, so the row's status
    /// reads as a retry rather than as the bare runtime state.
    /// </summary>
    public static string RetryingStatusText => Localized.Of("Retrying");

    public static string OfflineStatusText => Localized.Of("Offline");

    /// <summary>
    /// The quieter retry line for a wait on the network: an ordinary line under
    /// the row, not a problem the person is being asked to fix.
    /// </summary>
    public static string WaitingForNetworkText => Localized.Of("Waiting for network");

    public static string RetryingNowText => Localized.Of("Retrying now");

    internal static string RetryingInTextFor(TimeSpan remaining) =>
        Localized.Format("Retrying in {0}", FormatDuration(remaining));

    public TransferRetryWait? RetryWait { get; private set; }

    /// <summary>
    /// Time left until the pending retry — recomputed by the queue's shared
    /// countdown ticker (see <see cref="RefreshRetryCountdown"/>), never by a
    /// per-row timer of its own. Whole seconds only.
    /// </summary>
    public TimeSpan? RetryCountdown { get; private set; }

    /// <summary>
    /// Only an Active row counts as waiting, so a wait carried on a queued or paused snapshot shows
    /// nothing.
    /// </summary>
    public bool IsWaitingToRetry => RetryWait is not null &&
        RuntimeState == TransferRuntimeState.Active;

    /// <summary>Whether the pending retry counts down to a moment, so the queue's countdown has to tick.</summary>
    public bool NeedsRetryCountdown => IsWaitingToRetry && RetryWait!.RetryAt is not null;

    /// <summary>Whether the pending retry is waiting on the network.</summary>
    public bool IsWaitingForNetwork => IsWaitingToRetry && RetryWait!.WaitingForNetwork;

    public string? RetryWaitText
    {
        get
        {
            if (!IsWaitingToRetry)
            {
                return null;
            }

            if (RetryWait!.WaitingForNetwork)
            {
                return WaitingForNetworkText;
            }

            // A missing countdown or one at zero both read as "Retrying now", so the line never
            // shows "Retrying in 0s".
            if (RetryCountdown is not { } remaining || remaining <= TimeSpan.Zero)
            {
                return RetryingNowText;
            }

            return RetryingInTextFor(remaining);
        }
    }

    public bool HasRetryWaitText => RetryWaitText is not null;

    /// <summary>
    /// Recomputes <see cref="RetryCountdown"/> against the clock and reports
    /// whether anything changed. The queue owns ONE countdown ticker for every
    /// waiting row instead of one timer per row: a row whose value is unchanged
    /// raises no notification at all.
    /// </summary>
    public bool RefreshRetryCountdown()
    {
        // Volatile read because the shared ticker may call this while Dispose runs on another
        // thread.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return false;
        }

        var countdown = CountdownFor(RetryWait);
        // Nullable TimeSpan equality is by value, so an unchanged whole-second countdown raises no
        // notification, which keeps the shared ticker cheap.
        if (countdown == RetryCountdown)
        {
            return false;
        }

        RetryCountdown = countdown;
        OnPropertyChanged(nameof(RetryCountdown));
        OnPropertyChanged(nameof(RetryWaitText));
        return true;
    }

    public string RetryActionName => AccessibleNames.Action(AccessibleNames.RetryVerb, DisplayName);

    public string PauseActionName => AccessibleNames.Action(AccessibleNames.PauseVerb, DisplayName);

    public string ResumeActionName => AccessibleNames.Action(AccessibleNames.ResumeVerb, DisplayName);

    // "Cancel {name}" rather than a bare "Cancel": every other row in this list
    // reads "Pause …" / "Retry …", so the action is named after its row too.
    public string CancelActionName => AccessibleNames.Action(AccessibleNames.CancelVerb, DisplayName);

    public string DismissActionName => AccessibleNames.Action(AccessibleNames.DismissVerb, DisplayName);

    /// <summary>Bytes moved so far. Unknown-to-known is normal while a listing populates.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayTransferred))]
    [NotifyPropertyChangedFor(nameof(DisplayProgressDetail))]
    [NotifyPropertyChangedFor(nameof(ResumeNotice))]
    [NotifyPropertyChangedFor(nameof(HasResumeNotice))]
    public partial long BytesTransferred { get; private set; }

    /// <summary>Expected bytes, when the storage reports them.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayTransferred))]
    [NotifyPropertyChangedFor(nameof(DisplayProgressDetail))]
    [NotifyPropertyChangedFor(nameof(IsIndeterminate))]
    public partial long? TotalBytes { get; private set; }

    /// <summary>Current speed from the runtime's sliding window. Null until measurable.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplaySpeed))]
    [NotifyPropertyChangedFor(nameof(DisplayProgressDetail))]
    public partial double? BytesPerSecond { get; private set; }

    /// <summary>Percent complete where bytes are measurable. Null for folders and unknown totals.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayPercentComplete))]
    [NotifyPropertyChangedFor(nameof(DisplayProgressDetail))]
    public partial double? PercentComplete { get; private set; }

    /// <summary>Honest remaining-time estimate, or null (rendered as nothing).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayEstimatedTimeRemaining))]
    [NotifyPropertyChangedFor(nameof(DisplayProgressDetail))]
    public partial TimeSpan? EstimatedTimeRemaining { get; private set; }

    // --- lifecycle -----------------------------------------------------------

    /// <summary>Last known runtime lifecycle state — drives the tab and button sets.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Tab))]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(IsQueued))]
    [NotifyPropertyChangedFor(nameof(IsActive))]
    [NotifyPropertyChangedFor(nameof(IsCompleted))]
    [NotifyPropertyChangedFor(nameof(IsFailed))]
    [NotifyPropertyChangedFor(nameof(IsFaulted))]
    [NotifyPropertyChangedFor(nameof(IsFinished))]
    [NotifyPropertyChangedFor(nameof(CanCancel))]
    [NotifyPropertyChangedFor(nameof(CanRetry))]
    [NotifyPropertyChangedFor(nameof(CanPause))]
    [NotifyPropertyChangedFor(nameof(CanResume))]
    [NotifyPropertyChangedFor(nameof(IsPaused))]
    [NotifyPropertyChangedFor(nameof(ShowsProgressBar))]
    [NotifyPropertyChangedFor(nameof(IsIndeterminate))]
    [NotifyPropertyChangedFor(nameof(DisplayProgressDetail))]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    [NotifyCanExecuteChangedFor(nameof(RetryCommand))]
    [NotifyCanExecuteChangedFor(nameof(DismissCommand))]
    [NotifyCanExecuteChangedFor(nameof(PauseCommand))]
    [NotifyCanExecuteChangedFor(nameof(ResumeCommand))]
    [NotifyPropertyChangedFor(nameof(AccessibleName))]
    public partial TransferRuntimeState RuntimeState { get; private set; }

    /// <summary>The display string of the last failure, when there was one.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFailureMessage))]
    [NotifyPropertyChangedFor(nameof(AccessibleName))]
    public partial string? FailureMessage { get; private set; }

    /// <summary>
    /// Wall-clock time the queue will next try this failed transfer on its own,
    /// or null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RetryNotice))]
    [NotifyPropertyChangedFor(nameof(HasRetryNotice))]
    public partial DateTimeOffset? NextAttemptAt { get; private set; }

    /// <summary>
    /// When the last attempt on this transfer ENDED, wall-clock, or null while
    /// it is still running. Surfaced as <see cref="FinishedNotice"/> so a person
    /// reading a FAILED row can tell the last attempt from an old one.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FinishedNotice))]
    [NotifyPropertyChangedFor(nameof(HasFinishedNotice))]
    public partial DateTimeOffset? FinishedAt { get; private set; }

    /// <summary>
    /// When the last attempt ended, for the failed row — null otherwise, so
    /// every row but a failed one reads exactly as before. Not a live clock:
    /// it formats the attempt's own wall-clock stamp.
    /// </summary>
    public string? FinishedNotice
    {
        get
        {
            // Gated on the Failed tab, which holds faulted, cancelled and conflicted rows alike.
            if (!IsFailed || FinishedAt is not { } at)
            {
                return null;
            }

            return FinishedNoticeFor(at);
        }
    }

    public bool HasFinishedNotice => FinishedNotice is not null;

    internal static string FinishedNoticeFor(DateTimeOffset at) =>
        Localized.Format("Last attempt ended {0}.",
            at.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));

    /// <summary>
    /// Integrity statement for finished rows when the transport supplied
    /// checksum evidence. Running rows show none.
    /// </summary>
    public string? VerificationNotice
    {
        get
        {
            if (!IsFinished)
            {
                return null;
            }

            return VerificationNoticeFor(Verification);
        }
    }

    public bool HasVerificationNotice => VerificationNotice is not null;

    internal static string? VerificationNoticeFor(TransferVerification verification)
    {
        return verification.Outcome switch
        {
            ChecksumVerificationOutcome.Verified when verification.Algorithm is { } algorithm =>
                Localized.Format("Checked: the stored copy matches this computer's ({0}).", ContentChecksum.NameOf(algorithm)),
            ChecksumVerificationOutcome.Unavailable =>
                Localized.Of("Not checked: the storage reports no checksum Allalin can trust for this file."),
            ChecksumVerificationOutcome.SourceChanged =>
                Localized.Of("Not checked: the file on this computer changed while it was being sent."),
            _ => null,
        };
    }

    /// <summary>
    /// Notice the row can show while failed with a scheduled retry, e.g.
    /// "Allalin will try this again on its own at 14:05.". Null otherwise.
    /// </summary>
    public string? RetryNotice
    {
        get
        {
            // Uses Faulted rather than the Failed tab, so cancelled or conflicted rows never
            // promise an automatic retry.
            if (!IsFaulted || NextAttemptAt is not { } due)
            {
                return null;
            }

            return RetryNoticeFor(due);
        }
    }

    public bool HasRetryNotice => RetryNotice is not null;

    /// <summary>
    /// Whether the retry will pick up where the transfer last stopped, or start
    /// again from byte zero. Null while nothing is known — no statement rather
    /// than a bare "not resumable".
    /// </summary>
    public static string RetryContinuesText => Localized.Of("Retrying picks up from where this stopped, so what already moved is not sent again.");

    public static string RetryStartsOverText => Localized.Of("This storage cannot continue a transfer part way through, so retrying starts again from the beginning.");

    public bool? RetryContinuesWhereItStopped { get; private set; }

    /// <summary>
    /// The failed row's resume line — present only once data has moved. Null
    /// before any byte has moved (nothing to resume yet).
    /// </summary>
    public string? ResumeNotice
    {
        get
        {
            // No resume line until at least one byte has moved, and none while the storage has not
            // said whether it can resume.
            if (!IsFaulted || BytesTransferred <= 0 || RetryContinuesWhereItStopped is not { } resumes)
            {
                return null;
            }

            return resumes ? RetryContinuesText : RetryStartsOverText;
        }
    }

    public bool HasResumeNotice => ResumeNotice is not null;

    internal static string RetryNoticeFor(DateTimeOffset due) =>
        Localized.Format("Allalin will try this again on its own at {0}.",
            due.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture));

    /// <summary>
    /// The Transfers screen's tab for this row. <c>Active</c> and <c>Paused</c>
    /// both belong to the Active tab.
    /// </summary>
    public TransferQueueTab Tab => TabFor(RuntimeState);

    /// <summary>
    /// The waiting-to-retry text wins over the bare state only while Active; a paused or finished
    /// row reads its own state.
    /// </summary>
    public string StatusText => IsWaitingToRetry
        ? (RetryWait!.WaitingForNetwork ? OfflineStatusText : RetryingStatusText)
        : StatusTextFor(RuntimeState);

    /// <summary>
    /// Primary tab membership. Mutually exclusive and exhaustive over the
    /// runtime states, so a row's tab is always well-defined by
    /// <c>TabFor(RuntimeState)</c>.
    /// </summary>
    public bool IsQueued => Tab == TransferQueueTab.Queued;

    public bool IsActive => Tab == TransferQueueTab.Active;

    public bool IsCompleted => Tab == TransferQueueTab.Completed;

    public bool IsFailed => Tab == TransferQueueTab.Failed;

    public bool IsFaulted => RuntimeState == TransferRuntimeState.Failed;

    /// <summary>True for the terminal states (Completed, Failed, Cancelled, Conflicted).</summary>
    public bool IsFinished => RuntimeState is TransferRuntimeState.Completed
        or TransferRuntimeState.Failed
        or TransferRuntimeState.Cancelled
        or TransferRuntimeState.Conflicted;

    /// <summary>
    /// Every unfinished runtime state offers the Cancel button — for a running
    /// transfer it stops it, for a queued one it removes it. Disabled only once
    /// finished.
    /// </summary>
    public bool CanCancel => !IsFinished;

    /// <summary>True while the queue parked the transfer on operator request.</summary>
    public bool IsPaused => RuntimeState == TransferRuntimeState.Paused;

    /// <summary>A queued or active transfer can be parked, keeping its resume state.</summary>
    public bool CanPause => RuntimeState is TransferRuntimeState.Queued or TransferRuntimeState.Active;

    /// <summary>A paused transfer can be resumed from where it stopped.</summary>
    public bool CanResume => IsPaused;

    /// <summary>Any failed transfer can be put back in the queue.</summary>
    public bool CanRetry => IsFailed;

    public bool HasFailureMessage => !string.IsNullOrWhiteSpace(FailureMessage);

    /// <summary>True once <see cref="SubscribeTo"/> has been called (and not disposed).</summary>
    public bool IsWatching => _subscription is not null;

    /// <summary>
    /// Which side of a copy this row is: 1 = the download from the source,
    /// 2 = the upload to the destination, null for a single-step operation.
    /// </summary>
    public int? CopyStep { get; private set; }

    /// <summary>
    /// The step line shown under a copy pair's status — null for rows that
    /// are not steps.
    /// </summary>
    public string? StepText => StepTextFor(CopyStep);

    public static string? StepTextFor(int? step) => step switch
    {
        1 => Localized.Of("Copy, step 1 of 2: downloading to this computer"),
        2 => Localized.Of("Copy, step 2 of 2: uploading to the other connection"),
        _ => null,
    };

    public bool HasStepText => StepText is not null;

    /// <summary>
    /// Tags this row as one half of a copy pair — a DISPLAY concern the
    /// screen's assembly step applies, deliberately separate from
    /// <see cref="Apply(TransferStatus)"/> (which runs on every queue
    /// notification and would erase the tag there).
    /// </summary>
    internal void MarkAsCopyStep(int? step)
    {
        // Skips notifications when the tag is unchanged, since the screen may reapply it on every
        // assembly pass.
        if (CopyStep == step)
        {
            return;
        }

        CopyStep = step;
        OnPropertyChanged(nameof(CopyStep));
        OnPropertyChanged(nameof(StepText));
        OnPropertyChanged(nameof(HasStepText));
    }

    // --- display (all nullable-safe; blank is the honest unknown rendering) --

    /// <summary>
    /// True while the progress bar should be indeterminate: the transfer is
    /// live but its total is unknown — honest unknown, never a blank row.
    /// </summary>
    public bool IsIndeterminate => !IsFinished && TotalBytes is not (not null and > 0);

    /// <summary>The progress bar (and its caption block) is present only on running rows.</summary>
    public bool ShowsProgressBar => !IsFinished;

    /// <summary>"x of y", or "x of ?" when the total is unknown.</summary>
    public string DisplayTransferred => TotalBytes is { } total and > 0
        ? StorageItemViewModel.FormatSize(BytesTransferred) + " of " + StorageItemViewModel.FormatSize(total)
        : StorageItemViewModel.FormatSize(BytesTransferred) + " of " + UnknownTotalText;

    /// <summary>Speed as <c>123 MB/s</c>, or <see cref="NoSpeedText"/> until the window has a usable sample.</summary>
    public string DisplaySpeed => BytesPerSecond is { } rate and > 0
        ? StorageItemViewModel.FormatSize((long)rate) + "/s"
        : NoSpeedText;

    /// <summary>Percent as <c>100%</c>, or <see cref="UnknownTotalText"/>.</summary>
    public string DisplayPercentComplete => PercentComplete is { } percent
        ? percent.ToString("0") + "%"
        : UnknownTotalText;

    /// <summary>ETA as <c>2m 35s</c>, or <see cref="NoEstimateText"/> until the rate window is trustworthy.</summary>
    public string DisplayEstimatedTimeRemaining => EstimatedTimeRemaining is { } remaining
        ? FormatDuration(remaining)
        : NoEstimateText;

    /// <summary>
    /// The progress caption, one readable line — "100% · 4.0 GB of 4.0 GB ·
    /// 68 MB/s · 1h 02m left" while moving, the bare byte count once completed,
    /// and "4.0 GB moved before it stopped" when it ended otherwise with an
    /// unknown total. Unknown speed and estimate drop out rather than standing
    /// in as a placeholder.
    /// </summary>
    public string DisplayProgressDetail => string.Join(
        DetailSeparator,
        ProgressDetails());

    /// <summary>
    /// Attaches the live <see cref="IProgress{TransferProgress}"/> reporter for
    /// this row's own transfer (from <see cref="ITransferProgressSource.Observe"/>)
    /// and keeps it until the row is disposed. Throws if already watching.
    /// </summary>
    public void SubscribeTo(ITransferProgressSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        ObjectDisposedException.ThrowIf(_disposed != 0, this);

        // A second subscription would leak the first, since only one handle is kept for Dispose.
        if (_subscription is not null)
        {
            throw new InvalidOperationException(
                $"Transfer {TransferId} is already being watched; dispose this row before subscribing again.");
        }

        _subscription = source.Observe(TransferId, this);
    }

    // --- IProgress<TransferProgress> / status bridge -------------------------

    /// <summary>
    /// Live progress reports may arrive off the UI thread; applying one posts a
    /// small marshalling delegate, and reports for a disposed row are dropped.
    /// </summary>
    public void Report(TransferProgress value)
    {
        // Checked again inside the posted delegate below, since the row may be disposed between
        // posting and running.
        if (_disposed != 0)
        {
            return;
        }

        if (_dispatcher.IsOnUiThread)
        {
            Apply(value);
            return;
        }

        _dispatcher.Post(() =>
        {
            // A report queued before Dispose is still dropped if it runs afterwards, keeping the
            // frozen values frozen.
            if (_disposed == 0)
            {
                Apply(value);
            }
        });
    }

    /// <summary>
    /// Applies a runtime summary for this row's transfer, marshalling to the UI thread.
    /// </summary>
    public void Update(TransferStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        if (_disposed != 0)
        {
            return;
        }

        // One row shows one transfer for its lifetime; a foreign status is refused instead of
        // silently overwriting identity-bound display.
        if (status.TransferId != TransferId)
        {
            throw new ArgumentException(
                $"Status is for Transfer {status.TransferId}, but this row is Transfer {TransferId}.",
                nameof(status));
        }

        if (_dispatcher.IsOnUiThread)
        {
            Apply(status);
            return;
        }

        _dispatcher.Post(() =>
        {
            // Same disposal recheck as in Report: a posted status must not touch a row disposed in
            // the meantime.
            if (_disposed == 0)
            {
                Apply(status);
            }
        });
    }

    /// <summary>
    /// Detaches the live progress subscription and stops applying further
    /// updates; the last displayed values stay frozen in place.
    /// </summary>
    public void Dispose()
    {
        // Exchange makes Dispose idempotent: only the first call detaches the subscription.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _subscription?.Dispose();
        _subscription = null;
    }

    private IEnumerable<string> ProgressDetails()
    {
        if (IsCompleted)
        {
            yield return StorageItemViewModel.FormatSize(BytesTransferred);
            yield break;
        }

        // An ended row with no usable total cannot show a percentage, so it states only the bytes
        // that moved.
        if (IsFinished && TotalBytes is not (not null and > 0))
        {
            yield return StorageItemViewModel.FormatSize(BytesTransferred) + StoppedAfterSuffix;
            yield break;
        }

        yield return DisplayPercentComplete;
        yield return DisplayTransferred;

        // Empty speed and estimate texts drop out of the line instead of leaving a doubled
        // separator.
        if (DisplaySpeed.Length > 0)
        {
            yield return DisplaySpeed;
        }

        if (DisplayEstimatedTimeRemaining.Length > 0)
        {
            yield return DisplayEstimatedTimeRemaining + EstimateSuffix;
        }
    }

    // --- button commands ------------------------------------------------------

    [RelayCommand(CanExecute = nameof(CanPause))]
    private Task PauseAsync() => _actions?.PauseAsync(this) ?? Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanResume))]
    private Task ResumeAsync() => _actions?.ResumeAsync(this) ?? Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private Task CancelAsync() => _actions?.CancelAsync(this) ?? Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(CanRetry))]
    private Task RetryAsync() => _actions?.RetryAsync(this) ?? Task.CompletedTask;

    /// <summary>
    /// Dismiss is offered for every finished state, the complement of Cancel.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsFinished))]
    private Task DismissAsync() => _actions?.DismissAsync(this) ?? Task.CompletedTask;

    // --- state machine application --------------------------------------------

    private void Apply(TransferStatus status)
    {
        // Compute both reset conditions before RuntimeState is overwritten: IsFinished here still
        // reads the previous state, which is what "reopened" needs.
        var reopened = IsFinished && !status.IsFinished;
        var statusRestartedProgress = status.ProgressRestarts > _progressRestarts;
        // Take the higher stamp, so a late snapshot carrying an older restart count never lowers
        // it and cannot trigger a second reset later.
        _progressRestarts = Math.Max(_progressRestarts, status.ProgressRestarts);

        RuntimeState = status.RuntimeState;
        // A finished snapshot never keeps a retry wait, so a terminal row cannot show a countdown
        // or read as "Retrying".
        ApplyRetryWait(status.IsFinished ? null : status.RetryWait);
        FailureMessage = status.ErrorMessage;
        NextAttemptAt = status.NextAttemptAt;
        FinishedAt = status.FinishedAt;
        // FinishedNotice depends on IsFailed as well as FinishedAt; raising it here covers a state
        // change that leaves FinishedAt unchanged.
        OnPropertyChanged(nameof(FinishedNotice));
        OnPropertyChanged(nameof(HasFinishedNotice));
        RetryContinuesWhereItStopped = status.RetryContinuesWhereItStopped;
        // A null verification is stored as NotChecked, so VerificationNoticeFor never sees null.
        Verification = status.Verification ?? TransferVerification.NotChecked;
        OnPropertyChanged(nameof(Verification));
        OnPropertyChanged(nameof(VerificationNotice));
        OnPropertyChanged(nameof(HasVerificationNotice));
        OnPropertyChanged(nameof(RetryNotice));
        OnPropertyChanged(nameof(HasRetryNotice));
        OnPropertyChanged(nameof(RetryContinuesWhereItStopped));
        OnPropertyChanged(nameof(ResumeNotice));
        OnPropertyChanged(nameof(HasResumeNotice));

        // A finished transfer that runs again, or one whose progress the queue
        // restarted, starts its byte accounting over rather than keeping the
        // numbers of the run that is over.
        if (reopened || statusRestartedProgress)
        {
            // Zero must land before ApplyProgress runs, or the monotone guard there would drop the
            // new run's smaller byte count as stale.
            BytesTransferred = 0;
            TotalBytes = null;
            BytesPerSecond = null;
            PercentComplete = null;
            EstimatedTimeRemaining = null;
        }

        // Runs for every snapshot, including finished ones, so a terminal status can still deliver
        // its final byte counts before Settle normalizes them.
        ApplyProgress(status.Progress);

        if (IsFinished)
        {
            // Settle comes last so it overrides whatever speed and estimate the final snapshot
            // carried.
            Settle();
        }
    }

    private void ApplyRetryWait(TransferRetryWait? wait)
    {
        RetryWait = wait;
        RetryCountdown = CountdownFor(wait);
        OnPropertyChanged(nameof(RetryWait));
        OnPropertyChanged(nameof(RetryCountdown));
        OnPropertyChanged(nameof(IsWaitingToRetry));
        OnPropertyChanged(nameof(IsWaitingForNetwork));
        OnPropertyChanged(nameof(NeedsRetryCountdown));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(RetryWaitText));
        OnPropertyChanged(nameof(HasRetryWaitText));
        OnPropertyChanged(nameof(AccessibleName));
    }

    private TimeSpan? CountdownFor(TransferRetryWait? wait)
    {
        if (wait?.RetryAt is not { } retryAt)
        {
            return null;
        }

        // Measured against the injected TimeProvider, so the countdown follows whatever clock was
        // given to the row.
        var remaining = retryAt - _timeProvider.GetUtcNow();
        // Round up to whole seconds: 2.1s left reads as 3s, never as 2s, and a past due time
        // clamps to zero, which RetryWaitText reads as "Retrying now".
        return remaining <= TimeSpan.Zero
            ? TimeSpan.Zero
            : TimeSpan.FromSeconds(Math.Ceiling(remaining.TotalSeconds));
    }

    private void Apply(TransferProgress progress)
    {
        // Live reports for a finished row are dropped, so a late report from the run that ended
        // cannot reopen speed or estimate after Settle cleared them.
        if (IsFinished)
        {
            return;
        }

        ApplyProgress(progress);
    }

    /// <summary>
    /// Normalizes a terminal row's derived fields once its byte counters have
    /// settled: a finished row no longer advertises a speed or estimate, and a
    /// Completed row normalizes to 100% of its own size — an imprecise copy can
    /// land just under the advertised total.
    /// </summary>
    private void Settle()
    {
        BytesPerSecond = null;
        EstimatedTimeRemaining = null;

        // Only Completed rows are forced to 100%; a cancelled or failed row keeps the bytes it
        // really moved.
        if (!IsCompleted)
        {
            return;
        }

        // Take the larger of the two: an imprecise copy can stop a few bytes short of the
        // advertised total, or run past it. With 4,000 moved of 4,096 expected, both become 4,096
        // at 100%.
        var settled = Math.Max(BytesTransferred, TotalBytes ?? 0);
        BytesTransferred = settled;
        TotalBytes = settled;
        PercentComplete = 100;
    }

    private void ApplyProgress(TransferProgress progress)
    {
        // Byte counters are monotone within one run. A report reporting FEWER
        // bytes than the row holds describes an earlier moment and must never
        // roll the counters back.
        if (progress.BytesTransferred < BytesTransferred)
        {
            return;
        }

        BytesTransferred = progress.BytesTransferred;
        TotalBytes = progress.TotalBytes;
        BytesPerSecond = progress.BytesPerSecond;
        PercentComplete = progress.PercentComplete;
        EstimatedTimeRemaining = progress.EstimatedTimeRemaining;
    }

    // --- status text and tab membership (pure) --------------------------------

    internal static TransferQueueTab TabFor(TransferRuntimeState state) => state switch
    {
        TransferRuntimeState.Queued => TransferQueueTab.Queued,
        TransferRuntimeState.Active or TransferRuntimeState.Paused => TransferQueueTab.Active,
        TransferRuntimeState.Completed => TransferQueueTab.Completed,
        _ => TransferQueueTab.Failed,
    };

    /// <summary>
    /// Falls back to the enum name for a state not listed here, so an added state still shows
    /// something.
    /// </summary>
    internal static string StatusTextFor(TransferRuntimeState state) => state switch
    {
        TransferRuntimeState.Queued => Localized.Of("Queued"),
        TransferRuntimeState.Active => Localized.Of("Active"),
        TransferRuntimeState.Paused => Localized.Of("Paused"),
        TransferRuntimeState.Completed => Localized.Of("Completed"),
        TransferRuntimeState.Failed => Localized.Of("Failed"),
        TransferRuntimeState.Cancelled => Localized.Of("Cancelled"),
        TransferRuntimeState.Conflicted => Localized.Of("Conflicted"),
        _ => state.ToString()
    };

    /// <summary>Human-friendly duration for the detail line: <c>2m 35s</c>, <c>1h 02m</c>, <c>45s</c>.</summary>
    internal static string FormatDuration(TimeSpan duration)
    {
        // Negative durations render as the empty estimate text rather than a minus sign.
        if (duration < TimeSpan.Zero)
        {
            return NoEstimateText;
        }

        if (duration.TotalHours >= 1.0)
        {
            // Hours are not capped at 24: 26h 5m reads "26h 05m", not days.
            return $"{(int)duration.TotalHours}h {duration.Minutes:00}m";
        }

        if (duration.TotalMinutes >= 1.0)
        {
            return $"{duration.Minutes}m {duration.Seconds:00}s";
        }

        // Rounded up with a floor of 1, so 0.2s reads "1s" and a zero duration never reads "0s".
        return $"{Math.Max(1, (int)Math.Ceiling(duration.TotalSeconds))}s";
    }

    /// <summary>
    /// The final segment of a path — rightmost after its directory separators,
    /// ignoring trailing '/' so a folder path still yields the folder's name.
    /// </summary>
    internal static string LastSegmentOf(string path)
    {
        // The test that picks the separator ignores trailing slashes, so a
        // directory path ending in "/" still yields its own name.
        var trimmed = path.TrimEnd('/');
        // Only '/' is trimmed; a path of nothing but forward slashes, or an empty one, comes back
        // unchanged.
        if (trimmed.Length == 0)
        {
            // A bare "/" is a path with no final segment at all — the same
            // case the empty string already hit, so answer it.
            return path;
        }

        // Either separator splits, so Windows-style local paths and '/'-style remote paths both
        // yield their last segment.
        var separator = trimmed.LastIndexOfAny(['/', '\\']);
        return separator >= 0 ? trimmed[(separator + 1)..] : trimmed;
    }
}
