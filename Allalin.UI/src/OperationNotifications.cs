using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.UI.Localization;

namespace Allalin.UI;

/// <summary>
/// Turns transfer and synchronisation activity into system notifications worth reading.
/// <para>
/// Manual transfers and "Sync now" finishes always announce; an automatic sweep announces
/// only as something grouped, because it comes back several times a day.
/// </para>
/// <para>
/// Each transfer is announced at most once per runtime state and retry flag, and the
/// successful leg of a staged move is not announced twice (see <see cref="RequestFor"/>).
/// </para>
/// </summary>
public sealed class OperationNotifications : IDisposable
{
    /// <summary>Group keys, for tests and for anyone wiring a display that already groups.</summary>
    public const string TransfersSucceededGroup = "transfers.succeeded";

    /// <summary>The group key for transfers that failed.</summary>
    public const string TransfersFailedGroup = "transfers.failed";

    /// <summary>The group key for transfers that are waiting to be retried.</summary>
    public const string TransfersRetryingGroup = "transfers.retrying";

    /// <summary>The group key for items waiting for someone to choose a resolution.</summary>
    public const string TransfersConflictedGroup = "transfers.conflicted";

    /// <summary>The group key shared by every automatic sync sweep.</summary>
    public const string AutomaticSyncGroup = "sync.automatic";

    /// <summary>
    /// Past this many remembered transfers the whole map is cleared rather than trimmed, so a
    /// transfer forgotten that way may announce its current finished state a second time.
    /// </summary>
    private const int MostTransfersRemembered = 2048;

    /// <summary>What the failures notification's action button says.</summary>
    public static string ShowFailedLabel => Localized.Of("Show in Transfer Queue");

    /// <summary>The title a finished manual sync announces with.</summary>
    public static string SyncFinishedTitle => Localized.Of("Sync finished");

    /// <summary>The title an outcome that asks something of the person announces with.</summary>
    public static string SyncNeedsYouTitle => Localized.Of("Sync needs your decision");

    /// <summary>The title a sync that was held because it is offline reports with.</summary>
    public static string SyncHeldTitle => Localized.Of("Sync is waiting for a network");

    /// <summary>The title a refused sync reports with.</summary>
    public static string SyncNotRunTitle => Localized.Of("Sync did not run");

    /// <summary>A sync that could not run for a reason of its own.</summary>
    public static string SyncFailedTitle => Localized.Of("Sync failed");

    /// <summary>The title of a finished automatic sweep.</summary>
    public static string AutomaticSyncTitle => Localized.Of("Automatic sync");

    /// <summary>The title of a sweep in which at least one connection failed.</summary>
    public static string AutomaticSyncFailedTitle => Localized.Of("Automatic sync could not finish");

    /// <summary>Shown once a chosen resolution has actually been carried out.</summary>
    public static string ConflictResolvedTitle => Localized.Of("Conflict resolved");

    /// <summary>A chosen resolution that was refused or failed, neither copy changed.</summary>
    public static string ConflictNotResolvedTitle => Localized.Of("Conflict not resolved");

    private readonly SystemNotifications _notifications;
    private readonly TransferQueueController _transfers;
    private readonly SyncScheduler? _scheduler;
    private readonly SyncGestures? _gestures;
    private readonly ConflictResolutions? _conflicts;
    private readonly Func<TransferStatus, bool> _isStagedLeg;
    private readonly ILogger<OperationNotifications> _logger;
    /// <summary>
    /// Guards _announced and _disposed in OnTransferChanged. Show and the other handlers run
    /// outside it.
    /// </summary>
    private readonly object _sync = new();

    // The last announced state and retry flag per transfer. Bounded by clearing rather
    // than by age.
    private readonly Dictionary<Guid, (TransferRuntimeState State, bool Retrying)> _announced = new();
    private bool _disposed;

    /// <summary>
    /// Raised when the person chooses to open the Transfer Queue at its Failed tab, from a
    /// notification's action button.
    /// </summary>
    public event EventHandler? ShowFailedTransfersRequested;

    /// <param name="notifications">The notifications service that shows the requests.</param>
    /// <param name="transfers">The queue whose transitions drive this.</param>
    /// <param name="logger">Where notification failures are logged.</param>
    /// <param name="scheduler">Scheduled sync sweeps. Optional.</param>
    /// <param name="gestures">"Sync now" and the startup sync. Optional.</param>
    /// <param name="conflicts">Conflict resolutions. Optional.</param>
    /// <param name="isStagedLeg">
    /// A predicate answering whether a status is a leg of a staged move. It defaults to
    /// "never".
    /// </param>
    public OperationNotifications(
        SystemNotifications notifications,
        TransferQueueController transfers,
        ILogger<OperationNotifications> logger,
        SyncScheduler? scheduler = null,
        SyncGestures? gestures = null,
        ConflictResolutions? conflicts = null,
        Func<TransferStatus, bool>? isStagedLeg = null)
    {
        ArgumentNullException.ThrowIfNull(notifications);
        ArgumentNullException.ThrowIfNull(transfers);
        ArgumentNullException.ThrowIfNull(logger);
        _notifications = notifications;
        _transfers = transfers;
        _logger = logger;
        _scheduler = scheduler;
        _gestures = gestures;
        _conflicts = conflicts;
        // With no predicate nothing counts as staged, so every download success is announced and
        // no failure is worded as a copy.
        _isStagedLeg = isStagedLeg ?? (_ => false);

        // The queue is subscribed unconditionally; Dispose undoes it, and the optional sources are
        // unhooked only when they were given.
        _transfers.TransferChanged += OnTransferChanged;

        if (_scheduler is not null)
        {
            _scheduler.SweepCompleted += OnSweepCompleted;
        }

        if (_gestures is not null)
        {
            _gestures.SyncCompleted += OnSyncNowCompleted;
        }

        if (_conflicts is not null)
        {
            _conflicts.ConflictResolved += OnConflictResolved;
            _conflicts.ResolutionNotApplied += OnResolutionNotApplied;
        }
    }

    /// <summary>
    /// The name a transfer is announced under: the last segment of its destination path for
    /// uploads and local deletes, of its source path otherwise.
    /// <para>
    /// This reads the text and never calls into <c>System.IO.Path</c>. A trailing separator
    /// is ignored; a name is never announced as an empty string unless the path was one
    /// outright.
    /// </para>
    /// </summary>
    public static string NameOf(TransferStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        TransferOperation operation = status.Operation;
        // For uploads and local deletes the name comes from the destination; for everything else,
        // including moves and copies, it comes from the source. For example, an upload from
        // "C:\a\b.txt" to "/docs/b.txt" announces "b.txt" from "/docs/b.txt".
        bool awayFromHere = operation is TransferOperation.Upload or TransferOperation.DeleteLocal;
        return LastSegmentOf(awayFromHere ? status.DestPath : status.SourcePath);
    }

    /// <summary>
    /// What a transfer's state change is announced as, if anything.
    /// </summary>
    public NotificationRequest? RequestFor(TransferStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        string name = NameOf(status);
        bool staged = _isStagedLeg(status);

        // The order of the arms matters. A guarded arm must come before the unguarded arm for the
        // same state, or the guarded case would never be reached.
        return status.RuntimeState switch
        {
            // The download leg of a staged move is not announced; its upload leg already was.
            TransferRuntimeState.Completed when staged && status.Operation is TransferOperation.Download => null,
            TransferRuntimeState.Completed => Succeeded(status.Operation, staged, name),

            // A failed transfer that will be retried on its own says when the retry falls due.
            TransferRuntimeState.Failed when status.IsWaitingToBeRetried
                => Retrying(name, status.NextAttemptAt!.Value),

            TransferRuntimeState.Failed
                => Failed(status.Operation, staged, name, status.ErrorMessage),

            // Until somebody says which copy to keep this transfer cannot move.
            TransferRuntimeState.Conflicted => Conflicted(name),

            _ => null,
        };
    }

    /// <summary>
    /// What "Sync now" is announced as: the quiet completion, or the outcome that needs
    /// somebody.
    /// </summary>
    /// <remarks>
    /// Public and free of any notification service, so what is announced - including when
    /// nothing is - is checkable without standing up the rest of it.
    /// </remarks>
    public static NotificationRequest? RequestForSyncNow(SyncRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        // A run with no message still produces readable text, so every arm below has a message to
        // show.
        string message = run.Message ?? SyncRuns.UnexpectedFailureText;
        return run.Outcome switch
        {
            // A sync that worked still needs a word when it left conflicts behind.
            SyncOutcome.Completed when run.ConflictsPutToSomebody > 0
                => NotificationRequest.Warning(SyncNeedsYouTitle, message),
            SyncOutcome.Completed
                => NotificationRequest.Success(SyncFinishedTitle, message),

            SyncOutcome.HeldBecauseOffline
                => NotificationRequest.Warning(SyncHeldTitle, message),
            SyncOutcome.Refused when message == SyncGestures.NoFolderChosenText
                // A gesture pressed with nothing selected is never a notification.
                => null,
            SyncOutcome.Refused
                => NotificationRequest.Warning(SyncNotRunTitle, message),
            SyncOutcome.Failed
                => NotificationRequest.Error(SyncFailedTitle, message),
            _ => null,
        };
    }

    /// <summary>
    /// What a finished automatic sync sweep is announced as: nothing when it did nothing,
    /// otherwise a single grouped notification.
    /// </summary>
    public static NotificationRequest? RequestForSweep(SyncSweepCompletedEventArgs sweep)
    {
        ArgumentNullException.ThrowIfNull(sweep);

        // A failed connection is announced before anything else the sweep did.
        int failures = sweep.Runs.Count(run => run.Outcome == SyncOutcome.Failed);
        if (failures > 0)
        {
            string text = failures == 1
                ? Localized.Of("Allalin could not sync 1 connection this time. It will try again on the next sweep.")
                : Localized.Format("Allalin could not sync {0} connections this time. It will try again on the next sweep.", failures);
            return NotificationRequest.Warning(AutomaticSyncFailedTitle, text).GroupedAs(AutomaticSyncGroup,
                _ => NotificationSummary.Of(AutomaticSyncFailedTitle,
                    Localized.Of("Some connections could not be synced. Allalin will try again on the next sweep.")));
        }

        // A sweep that queued nothing and put no conflict to anyone stays silent, because sweeps
        // recur through the day.
        if (sweep.TransfersQueued == 0 && sweep.ConflictsPutToSomebody == 0)
        {
            return null;
        }

        // The queued count is a sentence fragment. For example, a sweep that queued 3 transfers
        // with 2 conflicts reads "3 transfers were queued, and 2 items need you to decide about
        // them."
        string moving = sweep.TransfersQueued switch
        {
            0 => Localized.Of("Nothing needed moving"),
            1 => Localized.Of("1 transfer was queued"),
            { } queued => Localized.Format("{0} transfers were queued", queued),
        };
        // The conflicts fragment starts with its own comma, so no conflicts means nothing is
        // appended and the sentence ends right after the moving part.
        string deciding = sweep.ConflictsPutToSomebody switch
        {
            0 => string.Empty,
            1 => Localized.Of(", and 1 item needs you to decide about it"),
            { } decided => Localized.Format(", and {0} items need you to decide about them", decided),
        };

        // Conflicts waiting for somebody make the notification a warning.
        NotificationRequest request = sweep.ConflictsPutToSomebody > 0
            ? NotificationRequest.Warning(AutomaticSyncTitle, moving + deciding + ".")
            : NotificationRequest.Information(AutomaticSyncTitle, moving + deciding + ".");

        // The summary ignores the group count and repeats the latest sweep's own text, so a
        // grouped display shows only the most recent sweep.
        return request.GroupedAs(AutomaticSyncGroup,
            _ => NotificationSummary.Of(AutomaticSyncTitle, moving + deciding + "."));
    }

    /// <summary>
    /// What a chosen resolution is confirmed as, once
    /// <see cref="ConflictResolutions.ConflictResolved"/> says it has been carried out.
    /// </summary>
    public static NotificationRequest RequestForResolved(ConflictResolvedEventArgs resolved)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        string name = LastSegmentOf(resolved.Path);
        // An unknown choice still confirms with a neutral sentence rather than showing nothing.
        string message = resolved.Choice switch
        {
            ConflictResolutionChoice.KeepLocal => Localized.Format("This computer's copy of \"{0}\" was kept.", name),
            ConflictResolutionChoice.KeepRemote => Localized.Format("The remote copy of \"{0}\" was kept.", name),
            ConflictResolutionChoice.KeepBoth => Localized.Format("Both copies of \"{0}\" were kept.", name),
            _ => Localized.Format("\"{0}\" was settled.", name),
        };
        return NotificationRequest.Success(ConflictResolvedTitle, message);
    }

    /// <summary>
    /// What a chosen resolution that was not carried out is announced as. It stays until
    /// dismissed.
    /// </summary>
    public static NotificationRequest RequestForNotApplied(ConflictResolutionNotAppliedEventArgs notApplied)
    {
        ArgumentNullException.ThrowIfNull(notApplied);
        string name = LastSegmentOf(notApplied.Path);
        // A result with no message falls back to saying neither copy changed, which matches what
        // this event reports.
        string reason = notApplied.Result.Message ?? Localized.Of("Neither copy was changed.");
        return NotificationRequest
            .Error(ConflictNotResolvedTitle, Localized.Format("\"{0}\": {1}", name, reason))
            .UntilDismissed();
    }

    /// <summary>
    /// Stops listening to the transfer queue, the scheduler, the sync gestures and the
    /// conflict resolutions.
    /// </summary>
    public void Dispose()
    {
        // Dispose can be called more than once. The second call returns before unsubscribing
        // again.
        if (_disposed)
        {
            return;
        }

        // The flag is set without taking the lock, so a transfer event already inside the lock may
        // still finish. It is caught later by Show's own check.
        _disposed = true;
        _transfers.TransferChanged -= OnTransferChanged;

        if (_scheduler is not null)
        {
            _scheduler.SweepCompleted -= OnSweepCompleted;
        }

        if (_gestures is not null)
        {
            _gestures.SyncCompleted -= OnSyncNowCompleted;
        }

        if (_conflicts is not null)
        {
            _conflicts.ConflictResolved -= OnConflictResolved;
            _conflicts.ResolutionNotApplied -= OnResolutionNotApplied;
        }
    }

    private void OnTransferChanged(object? sender, TransferEventArgs args)
    {
        TransferStatus status = args.Status;

        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            // A node that is back in flight may announce its next finished state again;
            // forgetting here is what allows that.
            if (!status.IsFinished)
            {
                // Removing the entry also keeps the map small while transfers are running, not
                // only when they finish.
                _announced.Remove(status.TransferId);
                return;
            }

            // The pair, not the state alone: the same state and retry flag announce once,
            // while a change of either announces again.
            (TransferRuntimeState State, bool Retrying) state = (status.RuntimeState, status.IsWaitingToBeRetried);
            if (_announced.TryGetValue(status.TransferId, out var announced) && announced == state)
            {
                return;
            }

            // Clearing happens only before a new entry is added, so the count never goes above the
            // limit by more than this one entry.
            if (_announced.Count >= MostTransfersRemembered)
            {
                _announced.Clear();
            }

            // The state is recorded before the request is built. A request that turns out to be
            // null, such as a staged download leg, still counts as announced.
            _announced[status.TransferId] = state;
        }

        // Showing happens outside the lock, so a slow or re-entrant notifications service cannot
        // hold up other transfer events.
        Show(RequestFor(status));
    }

    private void OnSweepCompleted(object? sender, SyncSweepCompletedEventArgs sweep)
    {
        Show(RequestForSweep(sweep));
    }

    private void OnSyncNowCompleted(object? sender, SyncRun run)
    {
        Show(RequestForSyncNow(run));
    }

    private void OnConflictResolved(object? sender, ConflictResolvedEventArgs resolved)
    {
        Show(RequestForResolved(resolved));
    }

    private void OnResolutionNotApplied(object? sender, ConflictResolutionNotAppliedEventArgs notApplied)
    {
        Show(RequestForNotApplied(notApplied));
    }

    private void Show(NotificationRequest? request)
    {
        // Events already in flight when Dispose runs are dropped here.
        if (request is null || _disposed)
        {
            return;
        }

        // A notifications failure is logged and swallowed, so it never lands in whatever
        // raised the event.
        try
        {
            _notifications.Show(request);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The notification \"{Title}\" could not be shown", request.Title);
        }
    }

    private static NotificationRequest Succeeded(TransferOperation operation, bool staged, string name)
    {
        // The announcement names the thing that moved.
        var (title, message) = operation switch
        {
            TransferOperation.Upload when staged
                => (Localized.Of("Copy complete"), Localized.Format("\"{0}\" was copied to the other connection.", name)),
            TransferOperation.Upload
                => (Localized.Of("Upload complete"), Localized.Format("\"{0}\" was uploaded.", name)),
            TransferOperation.Download
                => (Localized.Of("Download complete"), Localized.Format("\"{0}\" was downloaded.", name)),
            TransferOperation.Move => (Localized.Of("Move complete"), Localized.Format("\"{0}\" was moved.", name)),
            TransferOperation.Copy => (Localized.Of("Copy complete"), Localized.Format("\"{0}\" was copied.", name)),
            TransferOperation.DeleteRemote
                => (Localized.Of("Deleted"), Localized.Format("\"{0}\" was deleted from the remote storage.", name)),
            TransferOperation.DeleteLocal
                => (Localized.Of("Deleted"), Localized.Format("\"{0}\" was deleted from this computer.", name)),

            // Finished is true of any operation.
            _ => (Localized.Of("Transfer complete"), Localized.Format("\"{0}\" finished.", name)),
        };
        return NotificationRequest.Success(title, message)
            .GroupedAs(TransfersSucceededGroup,
                count => NotificationSummary.Of(Localized.Of("Transfers complete"), Localized.Format("{0} transfers finished.", count)));
    }

    private NotificationRequest Failed(TransferOperation operation, bool staged, string name, string? errorMessage)
    {
        string failed;
        // Any staged leg that fails is worded as a copy, whichever direction it was travelling,
        // which matches the wording used for a staged upload's success.
        if (staged)
        {
            failed = Localized.Format("\"{0}\" could not be copied.", name);
        }
        else switch (operation)
        {
            case TransferOperation.Upload:
                failed = Localized.Format("\"{0}\" could not be uploaded.", name);
                break;
            case TransferOperation.Download:
                failed = Localized.Format("\"{0}\" could not be downloaded.", name);
                break;
            case TransferOperation.Move:
                failed = Localized.Format("\"{0}\" could not be moved.", name);
                break;
            case TransferOperation.Copy:
                failed = Localized.Format("\"{0}\" could not be copied.", name);
                break;
            case TransferOperation.DeleteRemote or TransferOperation.DeleteLocal:
                failed = Localized.Format("\"{0}\" could not be deleted.", name);
                break;
            default:
                failed = Localized.Format("\"{0}\" could not be transferred.", name);
                break;
        }

        string title = staged ? Localized.Of("Copy failed") : operation switch
        {
            TransferOperation.Upload => Localized.Of("Upload failed"),
            TransferOperation.Download => Localized.Of("Download failed"),
            TransferOperation.Move => Localized.Of("Move failed"),
            TransferOperation.Copy => Localized.Of("Copy failed"),
            TransferOperation.DeleteRemote or TransferOperation.DeleteLocal => Localized.Of("Delete failed"),
            _ => Localized.Of("Transfer failed"),
        };

        // The error text is trimmed and added after a space; a blank or whitespace-only error adds
        // nothing.
        string text = failed + (string.IsNullOrWhiteSpace(errorMessage) ? string.Empty : " " + errorMessage.Trim());
        return NotificationRequest.Error(title, text)
            .UntilDismissed()  // an error that sends somebody to act stays until they have
            .WithAction(ShowFailedLabel, RequestShowFailed)
            .GroupedAs(TransfersFailedGroup,
                count => NotificationSummary.Of(
                    Localized.Of("Transfers failed"),
                    Localized.Format("{0} transfers could not finish. Open the Transfer Queue to retry or dismiss them.", count)));
    }

    private static NotificationRequest Retrying(string name, DateTimeOffset nextAttemptAt)
    {
        // Local time with the current culture's short time pattern.
        string when = nextAttemptAt.ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture);
        return NotificationRequest
            .Warning(Localized.Of("Transfer will be retried"), Localized.Format("\"{0}\" did not finish. Allalin will try again on its own at {1}.", name, when))
            .GroupedAs(TransfersRetryingGroup,
                count => NotificationSummary.Of(Localized.Of("Transfers will be retried"), Localized.Format("{0} transfers did not finish. Allalin will try them again on its own.", count)));
    }

    private static NotificationRequest Conflicted(string name)
    {
        return NotificationRequest
            .Warning(Localized.Of("Needs your decision"), Localized.Format("\"{0}\" changed in both places and is waiting for you to choose which copy to keep.", name))
            // Grouped, so many conflicting items do not announce one notification each.
            .GroupedAs(TransfersConflictedGroup,
                count => NotificationSummary.Of(
                    Localized.Of("Needs your decision"),
                    Localized.Format("{0} items changed in both places and are waiting for you to choose which copy to keep.", count)));
    }

    private void RequestShowFailed()
    {
        try
        {
            // The handlers run from a notification's action button, so any exception they throw is
            // logged here instead of escaping into the notifications service.
            ShowFailedTransfersRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The Transfer Queue could not be opened at its Failed tab");
        }
    }

    /// <summary>
    /// The last segment of either kind of path, ignoring a trailing separator. A path of
    /// separators only is returned unchanged.
    /// </summary>
    private static string LastSegmentOf(string path)
    {
        // The whole path is trimmed before the trailing separators are stripped. For example, "
        // /a/b/ " becomes "/a/b" and the leaf is "b".
        string trimmed = path.Trim().TrimEnd('/', '\\');
        int slash = trimmed.LastIndexOfAny(new[] { '/', '\\' });
        string leaf = slash >= 0 ? trimmed[(slash + 1)..] : trimmed;
        // When the leaf is empty, as for "/" or "", the untrimmed input is returned, so the result
        // is never empty unless the input was.
        return leaf.Length > 0 ? leaf : path;
    }
}
