using Allalin.Core;
using Microsoft.Extensions.Logging;
using Allalin.UI.Localization;
using Allalin.Data;

namespace Allalin.UI.ViewModels;

/// <summary>
/// Lists the folder an <see cref="ActiveConnection"/> is standing in and
/// moves to its subfolders, through the provider's own browsing contract.
/// </summary>
public partial class FileListViewModel : ViewModelBase, IStorageItemActions, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Names the queued verb for a stopped or failed edit, as people say
    /// what was asked for, which is not always -ed.
    /// </summary>
    internal static string QueuedFolderEditFailedText(
        string verb,
        int failed,
        int total,
        string folder,
        string? first,
        string? message)
    {
        var summary = verb switch
        {
            "deleted" => Localized.Format("{0} of {1} files in \"{2}\" could not be deleted.", failed, total, folder),
            "renamed" => Localized.Format("{0} of {1} files in \"{2}\" could not be renamed.", failed, total, folder),
            "copied" => Localized.Format("{0} of {1} files in \"{2}\" could not be copied.", failed, total, folder),
            var _ => Localized.Format("{0} of {1} files in \"{2}\" could not be moved.", failed, total, folder)
        };

        var detail = message is null
            ? Localized.Format("\"{0}\" was the first.", first)
            : Localized.Format("\"{0}\" was the first: {1}", first, message);
        return summary + " " + detail;
    }

    internal static string QueuedEditStoppedText(string verb, int done, int total, string name)
    {
        if (total <= 1)
        {
            return verb switch
            {
                "deleted" => Localized.Format("Deleting \"{0}\" was stopped before it finished.", name),
                "renamed" => Localized.Format("Renaming \"{0}\" was stopped before it finished.", name),
                "copied" => Localized.Format("Copying \"{0}\" was stopped before it finished.", name),
                var _ => Localized.Format("Moving \"{0}\" was stopped before it finished.", name)
            };
        }

        return verb switch
        {
            "deleted" => Localized.Format("Deleting \"{0}\" was stopped: {1} of {2} files were deleted.", name, done, total),
            "renamed" => Localized.Format("Renaming \"{0}\" was stopped: {1} of {2} files were renamed.", name, done, total),
            "copied" => Localized.Format("Copying \"{0}\" was stopped: {1} of {2} files were copied.", name, done, total),
            var _ => Localized.Format("Moving \"{0}\" was stopped: {1} of {2} files were moved.", name, done, total)
        };
    }

    /// <summary>
    /// Tells what a stopped or failed queued edit leaves after the file it
    /// names.
    /// </summary>
    internal static string QueuedEditAlsoStoppedText(int stopped)
    {
        return Localized.Format("{0} more were stopped before they finished.", stopped);
    }

    private static QueuedEditState StateOf(TransferStatus status)
    {
        return status.RuntimeState switch
        {
            TransferRuntimeState.Completed => QueuedEditState.Succeeded,
            TransferRuntimeState.Failed when status.NextAttemptAt is not null => QueuedEditState.RetryScheduled,
            // A failure with no retry scheduled behind it counts as failed.
            TransferRuntimeState.Failed => QueuedEditState.Failed,
            TransferRuntimeState.Cancelled => QueuedEditState.Cancelled,
            var _ => QueuedEditState.Pending
        };
    }

    private static bool IsSettled(QueuedEditState state) =>
        state is QueuedEditState.Succeeded or QueuedEditState.Failed or QueuedEditState.Cancelled;

    /// <summary>
    /// Folds what the service just reported for one of the edit's parts into
    /// the edit, and finishes the edit when that was the last of them.
    /// Returns whether the report belonged to an edit.
    /// </summary>
    private bool UpdateQueuedEdit(TransferStatus status)
    {
        QueuedEdit edit;
        // Starts false so a report that would unsettle a settled part is checked against the
        // service only once; the second pass always breaks out of the loop.
        var rechecked = false;
        while (true)
        {
            lock (_watchLock)
            {
                if (!_queuedEdits.TryGetValue(status.TransferId, out edit)
                    || !edit.Parts.TryGetValue(status.TransferId, out var settledPart))
                {
                    return false;
                }

                // A report that would take a settled part back to unsettled is
                // checked once against what the service holds now.
                if (rechecked || !IsSettled(settledPart.State) || IsSettled(StateOf(status)))
                {
                    break;
                }
            }

            rechecked = true;
            // Only a finished status from the service replaces the report. If the transfer is
            // still running or already forgotten, the original report is applied as it came.
            var current = _transfers?.GetStatuses()
                .FirstOrDefault(item => item.TransferId == status.TransferId);
            if (current is not null && current.IsFinished)
            {
                status = current;
            }
        }

        lock (_watchLock)
        {
            // The part is looked up again under the lock, because the first lookup's lock was
            // released while the service was asked.
            if (!edit.Parts.TryGetValue(status.TransferId, out var part))
            {
                return false;
            }

            var state = StateOf(status);
            // Stopping a retry leaves nothing scheduled behind the state
            // the service is left in.
            if (edit.StopRequested && state == QueuedEditState.RetryScheduled)
            {
                state = QueuedEditState.Cancelled;
            }

            part.State = state;
            part.Message = state == QueuedEditState.Failed ? status.ErrorMessage : null;
            // A part that goes back to unsettled reopens a finished edit, so FinishEditIfDone can
            // finish it again once every part has settled.
            if (edit.Finished && !IsSettled(state))
            {
                edit.Finished = false;
            }
        }

        ScheduleEditProgress(edit);
        FinishEditIfDone(edit);
        return true;
    }

    /// <summary>
    /// Asks the service to stop what an edit has queued. A part waiting
    /// out a retry delay does not receive the request until the service
    /// tries it again, which may be minutes away, so its status is
    /// forgotten and it is recorded as stopped here instead.
    /// </summary>
    private void StopQueuedEdit(QueuedEdit edit)
    {
        List<(Guid Id, QueuedEditState State)> parts;
        lock (_watchLock)
        {
            if (edit.StopRequested || edit.Finished)
            {
                return;
            }

            edit.StopRequested = true;
            parts = edit.Parts.Where(part => !IsSettled(part.Value.State))
                .Select(part => (part.Key, part.Value.State))
                .ToList();
        }

        // Cancelled before the per-part requests, so a follow-up waiting on the token stops even
        // when every part has already settled.
        edit.Stopping.Cancel();
        foreach (var (id, state) in parts)
        {
            StopPart(edit, id, state);
        }

        // Progress and the finish check run once after the whole loop rather than after each part.
        ScheduleEditProgress(edit);
        FinishEditIfDone(edit);
    }

    private void StopPart(QueuedEdit edit, Guid id, QueuedEditState state)
    {
        if (state == QueuedEditState.RetryScheduled)
        {
            // The service is not asked to cancel a waiting retry. Its status is dropped, and
            // the part is marked stopped here so the edit can finish without waiting for the
            // next attempt.
            _transfers!.Forget(id);
            MarkStopped(edit, id);
            return;
        }

        // Cancel returning false means the service did not take the request. What happens next
        // depends on whether the transfer is finished or gone.
        if (!_transfers!.Cancel(id))
        {
            // Already settled, or forgotten since its state was read.
            var status = _transfers.GetStatuses().FirstOrDefault(item => item.TransferId == id);
            if (status?.IsFinished == true)
            {
                UpdateQueuedEdit(status);
            }
            else if (status is null)
            {
                // With no status left at all, no report will ever come for this part, so it is
                // settled here.
                MarkStopped(edit, id);
            }
        }
    }

    private void MarkStopped(QueuedEdit edit, Guid id)
    {
        lock (_watchLock)
        {
            if (edit.Parts.TryGetValue(id, out var part) && !IsSettled(part.State))
            {
                part.State = QueuedEditState.Cancelled;
            }
        }
    }

    private void ScheduleEditProgress(QueuedEdit edit)
    {
        if (edit.Progress is null)
        {
            return;
        }

        lock (_watchLock)
        {
            // At most one progress update is posted at a time. Reports that arrive before it runs
            // are folded into it, because it reads the counts when it runs, not when it was
            // posted.
            if (edit.ProgressPosted)
            {
                return;
            }

            edit.ProgressPosted = true;
        }

        OnUiThread(() =>
        {
            QueuedEditCounts counts;
            lock (_watchLock)
            {
                // Cleared before the counts are read, so a report that lands after the read posts
                // a fresh update.
                edit.ProgressPosted = false;
                counts = edit.Counts();
            }

            edit.Progress.Update(counts, edit.StopRequested);
        });
    }

    private void FinishEditIfDone(QueuedEdit edit)
    {
        lock (_watchLock)
        {
            // Nothing finishes while parts are still being queued, or once the edit has finished,
            // or while any part is unsettled.
            if (!edit.AllQueued || edit.Finished || edit.Parts.Values.Any(part => !IsSettled(part.State)))
            {
                return;
            }

            edit.Finished = true;
            if (edit.Parts.Values.All(part => part.State == QueuedEditState.Succeeded))
            {
                // Only an edit whose parts all succeeded leaves the watch table here. An edit with
                // failures or stops keeps its ids mapped.
                foreach (var id in edit.Parts.Keys)
                {
                    _queuedEdits.Remove(id);
                }

                // The follow-up is skipped when files could not be queued, or when the folder
                // holds more than was counted, because in both cases the folder still has content.
                if (edit.AfterAllSucceeded is not null && !edit.Incomplete && !edit.KeepRow)
                {
                    // The follow-ups run one after the other, oldest first.
                    lock (_followUpLock)
                    {
                        // Each follow-up awaits the chain built so far, so they run in the order
                        // their edits finished. The early return leaves the eviction and display
                        // to the follow-up itself.
                        _editFollowUps = FollowUpAfterAsync(_editFollowUps, edit);
                        return;
                    }
                }
            }
        }

        EvictAndShowEditFinished(edit);
    }

    /// <summary>
    /// The follow-ups of finished edits that have not finished yet, as one
    /// chain.
    /// </summary>
    internal Task EditFollowUpsInFlight
    {
        get
        {
            lock (_followUpLock)
            {
                return _editFollowUps;
            }
        }
    }

    private async Task FollowUpAfterAsync(Task previous, QueuedEdit edit)
    {
        try
        {
            // A fault earlier in the chain is swallowed here so it does not stop this edit's
            // follow-up from running.
            await previous;
        }
        catch (Exception)
        {
            // Only this edit's own follow-up decides what this edit reports.
        }

        try
        {
            // A non-null result is a failure text. Null means the follow-up went through.
            edit.FollowUpFailure = await edit.AfterAllSucceeded!(edit.Stopping.Token);
        }
        catch (OperationCanceledException) when (edit.Stopping.IsCancellationRequested)
        {
            // Stopping the edit canceled the wait, so the person who asked
            // is told the folder was not removed.
            edit.FollowUpFailure = FolderNotRemovedText(edit.Row.Name, null, edit.Verb);
        }
        catch (Exception error)
        {
            _logger.LogWarning(error, "File list could not finish {Path} of connection {ConnectionId}",
                edit.Row.Path, edit.Connection.ConnectionId);
            edit.FollowUpFailure = FolderNotRemovedText(edit.Row.Name, null, edit.Verb);
        }

        EvictAndShowEditFinished(edit);
    }

    private void EvictAndShowEditFinished(QueuedEdit edit)
    {
        // The folders the edit changed are dropped from the cache before the
        // outcome is shown.
        foreach (var folder in edit.FoldersToEvict.Where(folder => folder is not null).Distinct(StringComparer.Ordinal))
        {
            // This is not awaited, so the outcome may be shown before the cache drop completes.
            DropCachedFolderAsync(edit.Connection.ConnectionId, folder!);
        }

        OnUiThread(() => ShowEditFinished(edit));
    }

    private void ShowEditFinished(QueuedEdit edit)
    {
        QueuedEditCounts counts;
        (string Name, string? Message)? firstFailure;
        lock (_watchLock)
        {
            // A report that reopened the edit after this was posted cancels the display. A later
            // finish posts it again.
            if (!edit.Finished)
            {
                return;
            }

            counts = edit.Counts();
            // The first failure in the order the edit queued them.
            firstFailure = edit.Parts.Values.Where(part => part.State == QueuedEditState.Failed)
                .OrderBy(part => part.Order)
                .Select(part => ((string Name, string? Message)?)(part.Name, part.Message))
                .FirstOrDefault();
        }

        if (edit.Progress is not null)
        {
            edit.Progress.Update(counts, edit.StopRequested);
            // The progress row gets one last update before it is removed, so its final counts
            // match the summary.
            QueuedEdits.Remove(edit.Progress);
        }

        RecordEditSummary(edit, counts);
        if (edit.FollowUpFailure is { } unfinished)
        {
            // A follow-up that failed is recorded on its own.
            _activity?.Record(
                edit.Verb == "deleted" ? ActivityKind.Deletion : ActivityKind.Move,
                ActivityOutcome.Failure,
                unfinished,
                edit.Connection.ConnectionId,
                edit.Connection.Label,
                edit.Row.Path);
        }

        // What this window showed about its own action is its own to withdraw.
        if (edit.ShownFailure is not null && ActionFailureMessage == edit.ShownFailure)
        {
            ActionFailureMessage = null;
        }

        edit.ShownFailure = null;

        // The activity log and progress are always updated. The pane's message and rows change
        // only while it still shows the edit's connection.
        if (IsTornDown || Connection is not { } current || current.ConnectionId != edit.Connection.ConnectionId)
        {
            return;
        }

        // An edit that stopped with nothing cancelled still counts as stopped when files were left
        // unqueued after the stop request.
        var stopped = counts.Cancelled > 0 || (edit.StopRequested && edit.Incomplete);
        if (counts.Failed > 0)
        {
            // If no part failed by name, the failure is attributed to the edited row itself with
            // no message.
            var (name, failedMessage) = firstFailure ?? (edit.Row.Name, null);
            // A single planned file shows its own error text, or the generic action failure text
            // when there is none. It gets no count summary.
            var message = edit.Planned == 1
                ? (failedMessage ?? ActionFailureText)
                : QueuedFolderEditFailedText(edit.Verb, counts.Failed, counts.Total, edit.Row.Name, name, failedMessage);
            if (counts.Cancelled > 0)
            {
                message += " " + QueuedEditAlsoStoppedText(counts.Cancelled);
            }

            // Stored on the edit as well, so a later finish of the same edit withdraws only the
            // text it showed itself.
            ActionFailureMessage = edit.ShownFailure = message;
        }
        // The edit's own files all went through, but what had to follow them
        // did not.
        else if (edit.FollowUpFailure is { } followUpFailure)
        {
            ActionFailureMessage = edit.ShownFailure = followUpFailure;
        }
        else if (stopped)
        {
            ActionFailureMessage = edit.ShownFailure =
                QueuedEditStoppedText(edit.Verb, counts.Succeeded, edit.Planned, edit.Row.Name);
        }
        else if (edit.Verb == "copied" && !edit.Incomplete)
        {
            ShowCopyFinished(edit, counts);
        }
        else if (!edit.KeepRow && !edit.Incomplete && string.Equals(ShownFolder(), edit.Folder, StringComparison.Ordinal))
        {
            var index = Items.IndexOf(edit.Row);
            if (index < 0)
            {
                // A row that has already gone is brought back only if its new path lands directly
                // in this folder, as with a rename.
                if (edit.NewPath is { } landedMissing && LandsDirectlyIn(landedMissing, edit.Folder))
                {
                    ShowRow(LandedItemOf(edit, landedMissing));
                }
            }
            else if (edit.NewPath is { } landed && LandsDirectlyIn(landed, edit.Folder))
            {
                // Replaced in place to keep the row's position.
                Items[index] = new StorageItemViewModel(LandedItemOf(edit, landed), this);
            }
            else
            {
                // The path moved out of this folder or was deleted, so the row is removed.
                Items.Remove(edit.Row);
            }

            ClosePropertiesIfShowing(edit.Row.Path);
        }
    }

    /// <summary>
    /// A landed folder gets no size and no time, since the row's figures described its old
    /// contents.
    /// </summary>
    private static StorageItem LandedItemOf(QueuedEdit edit, string newPath) => new(
        newPath,
        LastSegmentOf(newPath),
        edit.Row.Kind,
        edit.Row.IsFolder ? null : edit.Row.SizeInBytes,
        edit.Row.IsFolder ? null : edit.Row.LastModifiedAt);

    private void RecordEditSummary(QueuedEdit edit, QueuedEditCounts counts)
    {
        // A single file's outcome belongs to its own transfer. Only a folder,
        // whose progress is this edit's own, is recorded here.
        if (edit.Planned <= 1 || !edit.Row.IsFolder)
        {
            return;
        }

        var kind = edit.Verb switch
        {
            "deleted" => ActivityKind.Deletion,
            "copied" => ActivityKind.Copy,
            _ => ActivityKind.Move
        };
        var action = edit.Verb switch
        {
            "deleted" => "Deleting",
            "renamed" => "Renaming",
            "copied" => "Copying",
            _ => "Moving"
        };
        var destination = edit.NewPath is null ? string.Empty : $" to {edit.NewPath}";
        // The arms are tried in order: failures first, then stops, then unqueued files, then an
        // uncounted surplus, then full success.
        var (outcome, message) = counts switch
        {
            { Failed: > 0 } c =>
                (ActivityOutcome.Failure,
                    $"{action} the folder{destination} finished with {c.Failed} of {c.Total} files not done" +
                    (c.Cancelled > 0 ? $" and {c.Cancelled} stopped." : ".")),
            // A stopped edit records as such: someone asked for it, so a warning
            // it stopped would make the activity log look broken when it did
            // exactly what was asked.
            { Cancelled: > 0 } =>
                (ActivityOutcome.Cancelled,
                    $"{action} the folder{destination} was stopped after {FilesText(counts.Succeeded)} of {edit.Planned}."),
            // Some files could not be queued, so the summary must not promise
            // that every file is there.
            var _ when edit.Incomplete =>
                (ActivityOutcome.Failure,
                    $"{action} the folder{destination} stopped after {FilesText(counts.Succeeded)} of {edit.Planned}, because the rest could not be queued."),
            // The folder holds more than the scan counted, so some files were
            // left untouched.
            var _ when edit.KeepRow =>
                (ActivityOutcome.Warning,
                    $"{action} the folder{destination} finished {FilesText(counts.Succeeded)}, but it holds more than Allalin counted, so some are untouched."),
            _ =>
                (ActivityOutcome.Success,
                    $"{action} the folder{destination} finished: {FilesText(counts.Succeeded)}.")
        };

        _activity?.Record(kind, outcome, message, edit.Connection.ConnectionId, edit.Connection.Label, edit.Row.Path);
    }

    internal int QueuedEditCount
    {
        get
        {
            lock (_watchLock)
            {
                return _queuedEdits.Count;
            }
        }
    }

    private void OnLocalDownloadFinished(TransferStatus status)
    {
        bool landed;
        lock (_watchLock)
        {
            // Only downloads this pane is watching count, and each is removed once, so a repeated
            // report is ignored.
            if (!_watchedTransfers.Remove(status.TransferId))
            {
                return;
            }

            // Success accumulates across the batch. The pane re-lists only when the last watched
            // download ends and at least one download succeeded.
            _localDownloadLanded |= status.RuntimeState == TransferRuntimeState.Completed;
            landed = _localDownloadLanded && _watchedTransfers.Count == 0;
            if (landed)
            {
                // Reset so the next batch starts from nothing.
                _localDownloadLanded = false;
            }
        }

        if (landed)
        {
            // Re-listed rather than adding the rows, so the pane reports the
            // same timestamps and folder summaries as any other open. Checked
            // again on the UI thread because this handler runs wherever the
            // last download happened to.
            OnUiThread(() =>
            {
                if (!IsTornDown && IsLocalPane)
                {
                    StartBrowse(Connection!, CurrentPath, true);
                }
            });
        }
    }

    private void OnUiThread(Action action)
    {
        // The file list runs after transfer events that originate on a service
        // thread. Hop to the Avalonia UI thread before changing bound state.
        if (_dispatcher is null || _dispatcher.IsOnUiThread)
        {
            action();
            return;
        }

        _dispatcher.Post(action);
    }

    internal Task RowUpdatesInFlight => _readBacks;

    /// <summary>
    /// The folder the pane is showing, without surrounding slashes; the
    /// connection's root when no path is set.
    /// </summary>
    private string ShownFolder()
    {
        // For example, "/a/b/ " becomes "a/b". With no path and no root, the result is empty.
        return (CurrentPath ?? Connection?.RootPath ?? string.Empty).Trim().Trim('/');
    }

    /// <summary>
    /// The removal read-backs that are still being worked through, as one
    /// chain.
    /// </summary>
    internal Task RemovalsInFlight
    {
        get
        {
            lock (_removalLock)
            {
                return _removals;
            }
        }
    }

    /// <summary>
    /// Reads back what an action actually removed, queued after the removals
    /// already in flight.
    /// </summary>
    private void AnnounceRemoved(Guid connectionId, string path, Guid? announcementId = null)
    {
        lock (_removalLock)
        {
            // Each read-back starts now, but the chain completes only after the earlier ones, in
            // announcement order.
            _removals = Serialized(_removals, ReadBackRemovalAsync(connectionId, path, announcementId));
        }
    }

    /// <summary>
    /// Has the listing cache forget what was removed; the cache then tells every pane showing it
    /// through <see cref="CachedListingService.ItemsRemoved"/>.
    /// </summary>
    private Task ReadBackRemovalAsync(Guid connectionId, string path, Guid? announcementId) =>
        _listings.ForgetRemovedAsync(connectionId, path, announcementId, _actionCancellation.Token);

    private void OnRemoteItemRemoved(object? sender, RemoteItemRemovedEventArgs args)
    {
        lock (_removalLock)
        {
            // Removals from any thread are batched, and one UI post drains them all.
            _pendingRemovedRows.Add((args.ConnectionId, args.Path));
            if (_removedRowsPosted)
            {
                return;
            }

            // Set under the lock, so only the first removal since the last drain posts the drain.
            _removedRowsPosted = true;
        }

        OnUiThread(DropPendingRemovedRows);
    }

    private void DropPendingRemovedRows()
    {
        List<(Guid ConnectionId, string Path)> removed;
        lock (_removalLock)
        {
            removed = _pendingRemovedRows.ToList();
            _pendingRemovedRows.Clear();
            // Cleared together with the snapshot, so a removal added after this point posts a new
            // drain.
            _removedRowsPosted = false;
        }

        foreach (var (connectionId, path) in removed)
        {
            DropRemovedRow(connectionId, path);
        }
    }

    private void DropRemovedRow(Guid connectionId, string path)
    {
        if (IsTornDown || Connection is not { } current
            || current.ConnectionId != connectionId || IsLocalPane)
        {
            return;
        }

        var normalized = path.Trim().Trim('/');
        var folder = ShownFolder();
        // A path that trims to empty names the root and is not treated as a row.
        if (normalized.Length == 0)
        {
            return;
        }

        if (LandsDirectlyIn(normalized, folder))
        {
            // Remembered as removed so a listing arriving later does not put the row back, and no
            // longer counted as added by this pane.
            _removedPaths.Add(normalized);
            _adoptedPaths.Remove(normalized);
            lock (_folderDetailLock)
            {
                _folderDetails.Remove(normalized);
            }

            if (RowAt(normalized) is { } gone)
            {
                Items.Remove(gone);
                ClosePropertiesIfShowing(normalized);
                _logger.LogDebug("File list dropped {Path} of connection {ConnectionId}, which is gone from the remote end",
                    normalized, connectionId);
            }

            return;
        }

        // A folder of the shown one that held the removed path no longer
        // holds what its details say.
        if (ChildOnTheWayTo(normalized, folder) is not { } child)
        {
            return;
        }

        if (RowAt(child) is not { IsFolder: true } childRow)
        {
            return;
        }

        lock (_folderDetailLock)
        {
            _folderDetails.Remove(child);
        }

        // Only a row that is already showing details is read back. Otherwise the details are
        // computed fresh when they are next needed.
        if (childRow.HasFolderDetails)
        {
            ScheduleReadBack(current, child, isFolder: true);
        }
    }

    private void ShowLanded(Guid connectionId, string destinationPath, StorageItem? file, bool readBack = false)
    {
        if (IsTornDown || Connection is not { } current
            || current.ConnectionId != connectionId)
        {
            return;
        }

        var normalized = destinationPath.Trim().Trim('/');
        var folder = ShownFolder();
        if (normalized.Length == 0)
        {
            return;
        }

        if (LandsDirectlyIn(normalized, folder))
        {
            if (file is null)
            {
                return;
            }

            // The row takes the normalized path, so later lookups by path match it.
            ShowRow(file with { Path = normalized });
            if (readBack)
            {
                // Read back a moment later, so the row shows what the service
                // stored.
                ScheduleReadBack(current, normalized, isFolder: false);
            }

            return;
        }

        if (ChildOnTheWayTo(normalized, folder) is not { } child)
        {
            // Somewhere this folder does not contain: nothing here changed.
            return;
        }

        // The entry landed below one of this folder's folders, whose details
        // no longer hold. A row on screen reads them back; a folder not shown
        // yet gets a row of its own.
        if (RowAt(child) is not { } childRow)
        {
            // A folder that did not exist here before is added as a bare folder row with no
            // details.
            ShowRow(Allalin.Core.StorageItem.CreateFolder(child, LastSegmentOf(child)));
            return;
        }

        if (childRow.IsFolder)
        {
            lock (_folderDetailLock)
            {
                _folderDetails.Remove(child);
            }

            if (childRow.HasFolderDetails)
            {
                ScheduleReadBack(current, child, isFolder: true);
            }
        }
    }

    /// <summary>
    /// Puts one landed entry's row into the pane the entry arrived in.
    /// </summary>
    private void ShowRow(StorageItem item)
    {
        var existing = RowAt(item.Path);
        if (existing is not null)
        {
            // The landed entry's time is kept unless it has none.
            if (existing.Kind == item.Kind)
            {
                // Same kind, so the row is refreshed in place. A different kind needs a new row,
                // and any open properties for the path are closed.
                existing.Refresh(item with { LastModifiedAt = item.LastModifiedAt ?? existing.LastModifiedAt });
            }
            else
            {
                Items[Items.IndexOf(existing)] = new StorageItemViewModel(item, this);
                ClosePropertiesIfShowing(item.Path);
            }

            return;
        }

        // Marked as added by this pane so the folder's next listing updates this row rather than
        // adding a duplicate.
        _adoptedPaths.Add(item.Path);
        _removedPaths.Remove(item.Path);
        Items.Insert(SortedIndexFor(item), new StorageItemViewModel(item, this));
    }

    /// <summary>
    /// Where a row belongs among the shown ones, matching the order the
    /// provider's own listing uses: folders first, then files, each group
    /// sorted by name ordinally.
    /// </summary>
    internal int SortedIndexFor(StorageItem item)
    {
        var insertIndex = -1;
        var firstFile = -1;
        var firstOfKind = -1;
        var lastOfKind = -1;
        string? previousName = null;
        var ordered = true;
        var firstAfter = -1;
        for (var index = 0; index < Items.Count; index++)
        {
            var shown = Items[index];
            if (firstFile < 0 && !shown.IsFolder)
            {
                firstFile = index;
            }

            if (shown.Kind != item.Kind)
            {
                // Rows of the other kind are skipped.
                continue;
            }

            firstOfKind = firstOfKind < 0 ? index : firstOfKind;
            lastOfKind = index;
            // Only rows of the same kind are checked for order. Other kinds do not affect it.
            if (previousName is not null
                && string.CompareOrdinal(previousName, shown.Name) > 0)
            {
                ordered = false;
            }

            previousName = shown.Name;
            // Strict greater-than places a new row after any existing rows with the same name.
            if (firstAfter < 0 && string.CompareOrdinal(shown.Name, item.Name) > 0)
            {
                firstAfter = index;
            }
        }

        // Rows out of order give no place to go by, so the row goes at the
        // end.
        if (!ordered)
        {
            return Items.Count;
        }

        if (firstAfter >= 0)
        {
            return firstAfter;
        }

        if (lastOfKind >= 0)
        {
            return lastOfKind + 1;
        }

        // The first folder goes in front of the files. The first file, or the first row of any
        // other kind, goes at the end.
        return item.Kind is StorageItemKind.Folder && firstFile >= 0
            ? firstFile
            : Items.Count;
    }

    /// <summary>
    /// Lets the listing's row for a path this pane added itself update it
    /// instead of adding a second row for the same thing.
    /// </summary>
    private bool TakeAdoptedRow(StorageItem listed)
    {
        // The path stops being adopted even when its row has since disappeared, so the listing
        // then adds the row normally.
        if (!_adoptedPaths.Remove(listed.Path))
        {
            return false;
        }

        if (RowAt(listed.Path) is not { } existing)
        {
            return false;
        }

        existing.Refresh(listed);
        return true;
    }

    /// <summary>
    /// Drops everything an action has put ahead of what the folder's own
    /// listing says, for when that listing is abandoned instead of applied.
    /// </summary>
    private void ForgetAdoptedRows()
    {
        _adoptedPaths.Clear();
        _removedPaths.Clear();
        _pendingReadBacks.Clear();
        _pendingFolderLooks.Clear();
        _readBackConnection = null;
    }

    /// <summary>
    /// Asks the service about a path one of this pane's actions left behind
    /// or saw land.
    /// </summary>
    private void ScheduleReadBack(ActiveConnection connection, string path, bool isFolder)
    {
        // Paths queued for another connection are dropped, since they cannot be asked about
        // through this one.
        if (_readBackConnection is not null && _readBackConnection != connection)
        {
            _pendingReadBacks.Clear();
            _pendingFolderLooks.Clear();
        }

        _readBackConnection = connection;
        (isFolder ? _pendingFolderLooks : _pendingReadBacks).Add(path);
        // A loop that is already running picks up the new path on its next pass.
        if (_readingBack)
        {
            return;
        }

        _readingBack = true;
        _readBacks = ReadBackAsync();
    }

    private async Task ReadBackAsync()
    {
        try
        {
            while (true)
            {
                if (ReadBackDelay > TimeSpan.Zero)
                {
                    // The delay also gathers paths that arrive close together into one batch.
                    await Task.Delay(ReadBackDelay, _actionCancellation.Token);
                }

                // The loop ends once the connection has changed, the page is torn down, or nothing
                // is left to read back. Whatever is still queued then stays until the next
                // schedule.
                if (IsTornDown || _readBackConnection is not { } current
                    || current != Connection || (_pendingReadBacks.Count == 0 && _pendingFolderLooks.Count == 0))
                {
                    return;
                }

                // Copied and cleared before the await, so paths added during the batch go into the
                // next pass.
                var paths = _pendingReadBacks.ToArray();
                var folders = _pendingFolderLooks.ToArray();
                _pendingReadBacks.Clear();
                _pendingFolderLooks.Clear();

                await RefreshUploadedRowsAsync(current, paths, folders);
            }
        }
        catch (OperationCanceledException)
        {
            // The page was torn down while a read-back was waiting.
            return;
        }
        catch (Exception error)
        {
            _logger.LogDebug(error, "File list could not read back what an upload stored");
        }
        finally
        {
            // Always cleared, so the next ScheduleReadBack starts a new loop even after a failure.
            _readingBack = false;
        }
    }
}
