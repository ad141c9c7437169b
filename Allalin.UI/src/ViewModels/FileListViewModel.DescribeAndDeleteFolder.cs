/*
 * Two folder operations of the file list: describing what a folder holds, and deleting a folder
 * file by file. Describing caches details per path, lets only one request per path run at a time
 * through an in-flight set, limits concurrent walks with a semaphore of slots, and drops results
 * once the cancellation source has been replaced. Deleting reads the folder, checks for pending
 * conflict decisions, asks for confirmation, then either queues the deletions or runs them
 * directly, and finally records the outcome and evicts cached folder data.
 */
using System.Collections.Concurrent;
using Allalin.Core;
using Allalin.Data;
using Allalin.Providers;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Allalin.UI.ViewModels;

public partial class FileListViewModel : ViewModelBase, IStorageItemActions, IDisposable, IAsyncDisposable
{
    private async Task DescribeFolderAsync(StorageItemViewModel item)
    {
        // The connection is read once, so the walk and the log message use the same connection
        // even if the property changes meanwhile.
        ActiveConnection connection = Connection;
        if (connection == null || IsTornDown)
        {
            return;
        }

        string path = item.Path;
        CancellationTokenSource generation;
        CancellationToken token;
        lock (_folderDetailLock)
        {
            // The source current at the start is kept as this call's generation; comparing it
            // later shows whether the source was replaced while the walk ran.
            generation = _folderDetailCancellation;
            if (_folderDetails.TryGetValue(path, out FolderDetails remembered))
            {
                item.Describe(remembered);
                return;
            }

            // Add returns false when the same path is already being described, so a duplicate
            // request returns without work.
            if (!_folderDetailsInFlight.Add(path))
            {
                return;
            }

            token = _folderDetailCancellation.Token;
        }

        try
        {
            try
            {
                // A cancelled wait throws before the inner try, so no slot is released that was
                // never taken; the outer finally still clears the in-flight entry.
                await _folderDetailSlots.WaitAsync(token);
                try
                {
                    // The row may have left the list while waiting for a slot, and then no remote
                    // walk is made.
                    if (IsTornDown || !Items.Contains(item))
                    {
                        return;
                    }

                    await using ConnectionProvider provider = await _providerFactory.ConnectAsync(connection, token);
                    RemoteFolderContents contents = await RemoteFolderWalk.ReadAsync(provider.Provider, path, FolderDetailBudget, token);
                    lock (_folderDetailLock)
                    {
                        // A replaced generation or a cancelled token means the result is stale, so
                        // it is not remembered or shown.
                        if (generation != _folderDetailCancellation || token.IsCancellationRequested)
                        {
                            return;
                        }
                    }

                    RememberFolderDetails(path, contents.ToDetails(), item);
                }
                finally
                {
                    _folderDetailSlots.Release();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                // Failures are only logged at debug level, and the row stays undescribed.
                _logger.LogDebug(exception, "File list could not work out what {Path} of connection {ConnectionId} holds", path, connection.ConnectionId);
            }
        }
        finally
        {
            lock (_folderDetailLock)
            {
                // When the generation has changed, this call leaves the in-flight set untouched.
                if (generation == _folderDetailCancellation)
                {
                    _folderDetailsInFlight.Remove(path);
                }
            }
        }
    }

    private async Task DeleteFolderAsync(StorageItemViewModel item, ActionScope scope)
    {
        await using ConnectionProvider provider = await _providerFactory.ConnectAsync(scope.Connection, scope.Token);
        bool realFolders = HasRealFolders(provider.Provider);
        RemoteFolderContents? contents = await ReadFolderAsync(provider, item, scope, !realFolders, true);
        // A null result means no contents were read, and the delete stops here.
        if (contents == null)
        {
            return;
        }

        if (HoldsSomethingAwaitingAConflictDecision(scope, contents, out string what))
        {
            ActionFailureMessage = AwaitingConflictDecisionText(what);
            return;
        }

        // The prompt is given the file count and whether the read stopped at the item limit.
        bool confirmed = await _prompts.ConfirmFolderDeleteAsync(item.Name, item.Path, contents.Files.Count, contents.StoppedAtTheItemLimit, scope.Token);
        if (!confirmed)
        {
            _logger.LogDebug("File list delete of folder {Path} was declined at the confirmation", item.Path);
            return;
        }

        if (contents.IsEmpty)
        {
            await DeleteEmptyFolderAsync(provider, item, scope);
            return;
        }

        if (UseTransferQueue)
        {
            // Captured for the completion callback, which runs after the queued deletions.
            ActiveConnection movedConnection = scope.Connection;
            await QueueEditsAsync(
                scope,
                item,
                [.. contents.Files.Select(file => (TransferOperation.DeleteRemote, file.Path, file.Path))],
                "deleted",
                null,
                contents.StoppedAtTheItemLimit,
                [contents.FolderPath, .. contents.Folders, ParentOf(item.Path)],
                realFolders ? ((CancellationToken token) => RemoveEmptiedFolderAsync(movedConnection, item.Path, item.Name, token, "deleted")) : AnnounceRemovedAfter(movedConnection.ConnectionId, item.Path));
            return;
        }

        // Direct deletion goes one file at a time and stops at the first failed result; deleted
        // counts only successes.
        int deleted = 0;
        string? failure = null;
        try
        {
            foreach (RemoteFile file in contents.Files)
            {
                scope.Token.ThrowIfCancellationRequested();
                // The shown position counts from one, so the third of ten files reads "3 of 10".
                ActionStatusMessage = $"Deleting {item.Name}... ({deleted + 1} of {contents.Files.Count})";
                Allalin.Core.Result result = await provider.Provider.DeleteAsync(file.Path, scope.Token);
                if (result.IsFailure)
                {
                    failure = $"Deleting the folder stopped after {FilesText(deleted)} of {contents.Files.Count}, " + $"because {LastSegmentOf(file.Path)} could not be deleted{ActivityDetail(result.ErrorMessage)}";
                    _logger.LogWarning("File list could not delete {Path} of connection {ConnectionId}: {ErrorMessage}", file.Path, scope.Connection.ConnectionId, result.ErrorMessage);
                    ActionFailureMessage = FolderActionFailureText("deleted", LastSegmentOf(file.Path), deleted, result.ErrorMessage);
                    break;
                }

                deleted++;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is recorded with the count reached so far and then rethrown to the
            // caller.
            RecordActivity(ActivityKind.Deletion, ActivityOutcome.Cancelled, $"Deleting the folder was stopped after {FilesText(deleted)} of {contents.Files.Count}.", scope, item.Path);
            throw;
        }
        catch (Exception exception)
        {
            RecordActivity(ActivityKind.Deletion, ActivityOutcome.Failure, $"Deleting the folder stopped after {FilesText(deleted)} of {contents.Files.Count}{ActivityDetail(exception)}", scope, item.Path);
            throw;
        }

        bool cleanupFailed = false;
        // The folder itself is removed only with real folders, no earlier failure, a complete
        // listing and every file deleted.
        if (((failure == null) & realFolders) && !contents.StoppedAtTheItemLimit && deleted == contents.Files.Count)
        {
            failure = await RemoveEmptiedFolderAsync(provider.Provider, item.Path, item.Name, scope.Token, "deleted");
            if (failure == null)
            {
                AnnounceRemoved(scope.Connection.ConnectionId, item.Path);
            }
            else
            {
                ActionFailureMessage = failure;
                cleanupFailed = true;
            }
        }

        // Failure takes precedence, then the item-limit warning; e.g. ten of ten files deleted
        // from a listing that stopped at the limit is a warning, not a success.
        if (failure != null)
        {
            RecordActivity(ActivityKind.Deletion, ActivityOutcome.Failure, failure, scope, item.Path);
        }
        else if (contents.StoppedAtTheItemLimit)
        {
            RecordActivity(ActivityKind.Deletion, ActivityOutcome.Warning, $"Deleted {FilesText(deleted)} in the folder{OnThisComputer(scope)}, but it holds more than Allalin counted, so some are still there.", scope, item.Path);
        }
        else
        {
            RecordActivity(ActivityKind.Deletion, ActivityOutcome.Success, $"Deleted the folder and the {FilesText(deleted)} in it{OnThisComputer(scope)}.", scope, item.Path);
        }

        // The row stays when files remain or the folder could not be removed; a failure after four
        // of ten files keeps it.
        if ((deleted == contents.Files.Count && !contents.StoppedAtTheItemLimit) && !cleanupFailed)
        {
            RemoveRow(item, scope);
        }

        // Eviction runs after full success and after a partial failure alike, since some files may
        // already be gone.
        await EvictFolderTreeAsync(scope, contents, ParentOf(item.Path));
        _logger.LogInformation("File list deleted {DeletedCount} of {FileCount} files under {Path} of connection {ConnectionId}", deleted, contents.Files.Count, item.Path, scope.Connection.ConnectionId);
    }
}
