using System.Globalization;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels;

public partial class FileListViewModel : ViewModelBase, IStorageItemActions, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Starts working out what the folder at a visible row holds, unless the row is not a folder or already knows.
    /// </summary>
    private void DescribeFolderAt(int index)
    {
        if (index < 0 || index >= VisibleItems.Count)
        {
            return;
        }

        StorageItemViewModel item = VisibleItems[index];
        // Rows already described, and rows that are not folders, start no work, so scrolling back
        // over them costs nothing.
        if (!item.IsFolder || item.HasFolderDetails)
        {
            return;
        }

        // The describe is started outside the lock and only its task is recorded under it, so the
        // lock is never held across provider work.
        var work = DescribeFolderAsync(item);
        // Completed tasks are pruned on each add. The list therefore holds at most the describes
        // still running plus the one just added.
        lock (_folderDetailLock)
        {
            // Completed describes are dropped so the list does not keep growing.
            _folderDetailWork.RemoveAll(task => task.IsCompleted);
            _folderDetailWork.Add(work);
        }
    }

    /// <summary>
    /// Resolves once every describe started so far has, success or not. Does
    /// not watch for ones that start afterwards.
    /// </summary>
    internal Task FolderDetailsInFlight
    {
        get
        {
            lock (_folderDetailLock)
            {
                // The task list is copied under the lock so later adds cannot change what is being
                // awaited. With nothing in flight, WhenAll of an empty array is already complete.
                return Task.WhenAll(_folderDetailWork.ToArray());
            }
        }
    }

    private void RememberFolderDetails(string path, FolderDetails? details, StorageItemViewModel? item = null)
    {
        lock (_folderDetailLock)
        {
            // A null result is stored as well, overwriting any earlier entry for the path, so the
            // last describe to finish wins.
            _folderDetails[path] = details!;
        }

        // The row is updated outside the lock. Callers that pass no row only fill the cache.
        item?.Describe(details);
    }

    private void ResetFolderDetails()
    {
        // The old source is cancelled before a fresh one replaces it. Describes from the previous
        // folder then stop, while new ones get a token that is not already cancelled.
        CancelFolderDetails();
        lock (_folderDetailLock)
        {
            _folderDetails.Clear();
            _folderDetailsInFlight.Clear();
            _folderDetailWork.Clear();
            // Cancel is not called on this new source here. Only CancelFolderDetails, at the next
            // reset, cancels it.
            _folderDetailCancellation = new CancellationTokenSource();
        }
    }

    private void CancelFolderDetails()
    {
        CancellationTokenSource cancellation;
        lock (_folderDetailLock)
        {
            // Only the reference is read under the lock. Cancel runs outside it, so callbacks on
            // the token that need the lock cannot deadlock.
            cancellation = _folderDetailCancellation;
        }

        cancellation.Cancel();
    }

    /// <summary>
    /// A follow-up step that announces the folder as removed when it runs, and reports no failure.
    /// </summary>
    private Func<CancellationToken, Task<string?>> AnnounceRemovedAfter(Guid connectionId, string folderPath) =>
        _ =>
        {
            AnnounceRemoved(connectionId, folderPath);
            // A null result means the follow-up step did not fail.
            return Task.FromResult<string?>(null);
        };

    /// <summary>
    /// Whether the provider reports folders of its own.
    /// </summary>
    private static bool HasRealFolders(ICloudProvider provider) =>
        provider.SupportsCapability(CapabilityFlag.Folders);

    /// <summary>
    /// Walks what was dropped from another connection into the files to copy, each with its place under the
    /// destination folder.
    /// </summary>
    private async Task<List<CrossConnectionFile>?> PlanCrossConnectionCopyAsync(ConnectionProvider provider,
        ActiveConnection source, StorageItemDragPayload payload, string folder, ActionScope scope)
    {
        var files = new List<CrossConnectionFile>();
        foreach (DraggedStorageItem dragged in payload.Items)
        {
            // Cancellation is checked for each dragged item, because walking a folder can take a
            // while.
            scope.Token.ThrowIfCancellationRequested();
            if (!dragged.IsFolder)
            {
                files.Add(new CrossConnectionFile(dragged.Path, dragged.Name, Join(folder, dragged.Name)));
                continue;
            }

            ActionStatusMessage = $"Reading {dragged.Name}...";
            RemoteFolderContents contents = await RemoteFolderWalk.ReadAsync(provider.Provider, dragged.Path,
                scope.Token);
            // A walk cut short at the item limit would copy only part of the folder, so the whole
            // drop is refused instead.
            if (contents.StoppedAtTheItemLimit)
            {
                ActionFailureMessage = CrossConnectionFolderTooLargeText(dragged.Name);
                return null;
            }

            string under = Join(folder, dragged.Name);
            foreach (RemoteFile file in contents.Files)
            {
                // One file waiting on a conflict decision stops the whole drop before anything is
                // copied.
                if (_conflicts?.IsAwaitingDecision(source.ConnectionId, file.Path) == true)
                {
                    ActionFailureMessage = AwaitingConflictDecisionText(file.RelativePath);
                    return null;
                }

                // Named after the dragged folder and the file's place in it, and put at that place under the
                // destination.
                files.Add(new CrossConnectionFile(file.Path, $"{dragged.Name}/{file.RelativePath}",
                    Join(under, file.RelativePath)));
            }
        }

        // Every dragged folder was empty, or nothing was dragged. For three items named a, b and
        // c, the message names "a and 2 others".
        if (files.Count == 0)
        {
            ActionFailureMessage = EmptyRemoteFolderText(
                payload.Items.Count == 1 ? payload.Items[0].Name : $"{payload.Items[0].Name} and {payload.Items.Count - 1} others");
            return null;
        }

        return files;
    }

    /// <summary>
    /// Hands every file in a cross-connection drop to the transfer queue.
    /// </summary>
    private async Task QueueCrossConnectionCopiesAsync(ActiveConnection source,
        IReadOnlyList<CrossConnectionFile> files, IReadOnlyList<PendingUpload> uploads, string folder,
        string summary, ActionScope scope)
    {
        var queued = 0;
        // With no transfer queue the batch is null, and the action's own token is used in its
        // place.
        EnqueueBatch? batch = _transfers?.BeginEnqueueBatch(scope.Connection.ConnectionId, scope.Token);
        try
        {
            CancellationToken token = batch?.Token ?? scope.Token;
            try
            {
                for (var index = 0; index < files.Count; index++)
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        // files and uploads are read at the same index, so both lists must have
                        // the same count and order.
                        await _crossConnection.EnqueueAsync(new CrossConnectionCopy(source.ConnectionId,
                            files[index].SourcePath, scope.Connection.ConnectionId, uploads[index].DestinationPath,
                            uploads[index].LocalPath), token);
                        queued++;
                    }
                    catch (TransferQueueUnavailableException exception)
                    {
                        // When the queue cannot be reached or local room cannot be made, the loop
                        // stops. Copies queued before that stay queued.
                        ActionFailureMessage = exception.Message;
                        break;
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                    {
                        _logger.LogWarning(exception,
                            "File list could not make room to stage a copy across connections");
                        ActionFailureMessage = LocalFolderUnwritableText;
                        break;
                    }
                }
            }
            catch (OperationCanceledException) when (batch!.WasStopped && !scope.Token.IsCancellationRequested)
            {
                ReportStoppedQueueing(queued, files.Count, folder, scope);
                return;
            }

            // Nothing was queued, either because the list was empty or because the first enqueue
            // failed and set its own failure message. No notice is shown in that case.
            if (queued == 0)
            {
                return;
            }

            ActionNoticeMessage = $"{summary} Added to the Transfer Queue. Watch its progress in the Transfers drawer.";
            _logger.LogInformation(
                "File list queued {QueuedCount} of {FileCount} copies from connection {SourceConnectionId} into {Path} of connection {ConnectionId}",
                queued, files.Count, source.ConnectionId, folder, scope.Connection.ConnectionId);
        }
        finally
        {
            // The batch is disposed on every path, including the early return after a stop.
            batch?.Dispose();
        }
    }

    /// <summary>
    /// The no-queue half of a cross-connection copy: every source file is staged here, then the staged files are
    /// sent on as an upload batch. The staging folder is removed afterwards.
    /// </summary>
    private async Task SendCrossConnectionCopiesAsync(ConnectionProvider sourceProvider, ConnectionProvider destination,
        IReadOnlyList<CrossConnectionFile> files, IReadOnlyList<PendingUpload> uploads, string staging, string folder,
        string summary, ActionScope scope)
    {
        try
        {
            // The staging folder must exist before any staged file is created inside it.
            Directory.CreateDirectory(staging);
            for (var index = 0; index < files.Count; index++)
            {
                scope.Token.ThrowIfCancellationRequested();
                ActionStatusMessage = files.Count == 1
                    ? $"Copying {files[index].Name}..."
                    : $"Copying {files[index].Name}... ({index + 1} of {files.Count})";

                TransferResult result;
                // The stream is closed before the result is checked, so the staged file is
                // complete, and the later recursive delete is not blocked by an open handle.
                // FileMode.Create overwrites a leftover file with the same name.
                await using (FileStream file = new(uploads[index].LocalPath, FileMode.Create, FileAccess.Write,
                    FileShare.None))
                {
                    result = await sourceProvider.Provider.DownloadAsync(files[index].SourcePath, file,
                        0, null, scope.Token);
                }

                // The first failed read stops the copy, and nothing is uploaded. What was staged
                // so far is removed in the finally block.
                if (result.IsFailure)
                {
                    _logger.LogWarning("File list could not read {Path} to copy it across connections: {ErrorMessage}",
                        files[index].SourcePath, result.ErrorMessage);
                    ActionFailureMessage = FolderActionFailureText("copied", files[index].Name, 0, result.ErrorMessage);
                    return;
                }
            }

            // The upload starts only after every file has been staged.
            await SendAsync(destination, uploads, folder, summary, scope);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "File list could not stage a copy across connections in {Staging}", staging);
            ActionFailureMessage = LocalFolderUnwritableText;
        }
        finally
        {
            // A failed cleanup is only logged, so it never replaces the message for how the copy
            // itself went.
            try
            {
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, recursive: true);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(exception, "The staged copies in {Staging} could not be removed", staging);
            }
        }
    }

    /// <summary>
    /// Everything but the drag itself: ask where the rows are wanted, then fetch them from where they live and
    /// write them out.
    /// </summary>
    private async Task DragOutCoreAsync(IReadOnlyList<StorageItemViewModel> rows, ActionScope scope)
    {
        string name = DragOutName(rows);
        string? localFolder = await _prompts.AskWhereToSaveFolderAsync(name, scope.Token);
        // An empty or whitespace answer from the picker means the user cancelled.
        if (string.IsNullOrWhiteSpace(localFolder))
        {
            _logger.LogDebug("The drag of {Name} out of the file list was cancelled at the folder picker", name);
            return;
        }

        // One row is labelled by its own path. Several rows are labelled by the folder showing, or
        // by the connection root when no folder is showing.
        string path = rows.Count == 1 ? rows[0].Path : CurrentPath ?? scope.Connection.RootPath;
        await DownloadRowsIntoAsync(rows, localFolder, path, rememberDetails: true, UseTransferQueue, scope);
    }

    /// <summary>
    /// Everything but the drag itself: turns each dropped item back into a row and downloads them all into the
    /// given local folder.
    /// </summary>
    private async Task DownloadDroppedCoreAsync(StorageItemDragPayload payload, string localFolder, ActionScope scope)
    {
        StorageItemViewModel[] rows = payload.Items.Select(DetachedRowFor).ToArray();
        string path = rows.Length == 1 ? rows[0].Path : scope.Connection.RootPath;

        IsUploading = true;
        try
        {
            var moved = await DownloadRowsIntoAsync(rows, localFolder, path, rememberDetails: false,
                _transfers != null, scope);
            // With no queue the download ran here, so the listing is refreshed to show it.
            if (moved && _transfers == null)
            {
                await StartBrowse(Connection!, CurrentPath, true);
            }
        }
        finally
        {
            IsUploading = false;
        }
    }

    /// <summary>
    /// Gathers every file the rows stand for, each with the local path it goes to, makes the local folders, and
    /// hands the lot to the queue or downloads it here. Returns whether anything was started.
    /// </summary>
    private async Task<bool> DownloadRowsIntoAsync(IReadOnlyList<StorageItemViewModel> rows, string destination,
        string path, bool rememberDetails, bool useQueue, ActionScope scope)
    {
        string name = DragOutName(rows);
        // The connection is disposed when this method returns, so a direct download must finish
        // before then.
        await using ConnectionProvider provider = await _providerFactory.ConnectAsync(scope.Connection, scope.Token);

        var downloads = new List<(RemoteFile File, string LocalPath)>();
        foreach (StorageItemViewModel row in rows)
        {
            scope.Token.ThrowIfCancellationRequested();
            if (_conflicts?.IsAwaitingDecision(scope.Connection.ConnectionId, row.Path) == true)
            {
                ActionFailureMessage = AwaitingConflictDecisionText(row.Name);
                return false;
            }

            if (!row.IsFolder)
            {
                downloads.Add((new RemoteFile(row.Path, row.Name, row.SizeInBytes, row.LastModifiedAt),
                    LocalPathUnder(destination, row.Name)));
                continue;
            }

            // An empty folder is only an error when it is the only row. Among several rows it
            // simply adds nothing.
            RemoteFolderContents? contents = await ReadFolderAsync(provider, row, scope, rows.Count == 1,
                rememberDetails);
            if (contents == null)
            {
                return false;
            }

            if (HoldsSomethingAwaitingAConflictDecision(scope, contents, out var heldUp))
            {
                ActionFailureMessage = AwaitingConflictDecisionText(heldUp);
                return false;
            }

            string under = LocalPathUnder(destination, row.Name);
            foreach (RemoteFile file in contents.Files)
            {
                downloads.Add((file, LocalPathUnder(under, file.RelativePath)));
            }
        }

        // Every row was an empty folder, so there is nothing to fetch.
        if (downloads.Count == 0)
        {
            ActionFailureMessage = EmptyRemoteFolderText(name);
            return false;
        }

        // Every local folder is made before any transfer starts, so a folder that cannot be
        // written fails the whole action up front.
        if (!TryPrepareLocalFolders(downloads, out var failure))
        {
            ActionFailureMessage = failure;
            return false;
        }

        if (useQueue)
        {
            await QueueFolderDownloadAsync(name, path, downloads, scope);
            return true;
        }

        await SendFolderDownloadAsync(provider, name, path, downloads, scope);
        return true;
    }

    /// <summary>A row for a dragged item that is not bound to any listing, knowing only its path and name.</summary>
    private StorageItemViewModel DetachedRowFor(DraggedStorageItem carried) =>
        new(carried.IsFolder
            ? StorageItem.CreateFolder(carried.Path, carried.Name, null)
            : StorageItem.CreateFile(carried.Path, carried.Name, null, null), this);

    /// <summary>The loaded row at the given path, if there is one.</summary>
    private StorageItemViewModel? RowAt(string path)
    {
        foreach (StorageItemViewModel row in Items)
        {
            // The path match is exact and case-sensitive.
            if (string.Equals(row.Path, path, StringComparison.Ordinal))
            {
                return row;
            }
        }

        return null;
    }

    /// <summary>The folder a drop lands in: the one named, else the one showing, else the connection's root.</summary>
    private string FolderForDrop(string? destinationFolder) =>
        (destinationFolder ?? CurrentPath ?? Connection?.RootPath ?? string.Empty).Trim().Trim('/');

    private static bool AlreadyIn(StorageItemViewModel row, string folder) =>
        string.Equals(ParentOf(row.Path), folder, StringComparison.Ordinal);

    /// <summary>
    /// Deletes a folder that holds no files, once the deletion is confirmed, and records how it went.
    /// </summary>
    private async Task DeleteEmptyFolderAsync(ConnectionProvider provider, StorageItemViewModel item, ActionScope scope)
    {
        // The count of 0 and the false flag describe a folder with no files to the confirmation.
        if (!await _prompts.ConfirmFolderDeleteAsync(item.Name, item.Path, 0, false, scope.Token))
        {
            _logger.LogDebug("File list delete of empty folder {Path} was declined at the confirmation", item.Path);
            return;
        }

        ActionStatusMessage = $"Deleting {item.Name}...";
        string? failure = await RemoveEmptiedFolderAsync(provider.Provider, item.Path, item.Name, scope.Token);
        if (failure != null)
        {
            ActionFailureMessage = failure;
            RecordActivity(ActivityKind.Deletion, ActivityOutcome.Failure, failure, scope, item.Path);
            return;
        }

        // The outcome is recorded before the row is dropped. The parent's cached listing is
        // evicted before the removal is announced, so listeners do not reread the stale listing.
        RecordActivity(ActivityKind.Deletion, ActivityOutcome.Success,
            $"Deleted the empty folder{OnThisComputer(scope)}.", scope, item.Path);
        RemoveRow(item, scope);
        await DropCachedFolderAsync(scope.Connection.ConnectionId, ParentOf(item.Path));
        AnnounceRemoved(scope.Connection.ConnectionId, item.Path);
        _logger.LogInformation("File list deleted the empty folder {Path} of connection {ConnectionId}", item.Path,
            scope.Connection.ConnectionId);
    }

    /// <summary>
    /// Removes a folder whose files are gone, over a connection of its own, and announces it when that worked.
    /// Returns the failure to show, or null.
    /// </summary>
    private async Task<string?> RemoveEmptiedFolderAsync(ActiveConnection connection, string folderPath, string name,
        CancellationToken cancellationToken, string verb = "deleted")
    {
        // This connection is its own and is disposed on return, apart from any connection the
        // caller holds.
        await using ConnectionProvider provider = await _providerFactory.ConnectAsync(connection, cancellationToken);
        string? failure = await RemoveEmptiedFolderAsync(provider.Provider, folderPath, name, cancellationToken, verb);
        if (failure == null)
        {
            AnnounceRemoved(connection.ConnectionId, folderPath);
        }

        return failure;
    }

    /// <summary>
    /// Removes a folder whose files are gone: the deepest folders under it first, the folder itself last. Returns
    /// the failure to show, or null.
    /// </summary>
    internal static async Task<string?> RemoveEmptiedFolderAsync(ICloudProvider provider, string folderPath,
        string name, CancellationToken cancellationToken, string verb = "deleted")
    {
        RemoteFolderContents contents = await RemoteFolderWalk.ReadAsync(provider, folderPath, cancellationToken);
        // A walk cut short at the limit might have missed files, so it is treated the same as one
        // that found files.
        if (contents.Files.Count > 0 || contents.StoppedAtTheItemLimit)
        {
            return FolderStillHoldsFilesText(name, verb);
        }

        // The deepest folders are deleted first, by counting slashes. For example, "a/b/c" (2)
        // goes before "a/b" (1), and the walked folder itself goes last, so no folder is deleted
        // while it still holds a subfolder.
        IEnumerable<string> folders = contents.Folders
            .OrderByDescending(folder => folder.Count(character => character == '/'))
            .Append(contents.FolderPath);
        foreach (string folder in folders)
        {
            var deleted = await provider.DeleteAsync(folder, cancellationToken);
            // The first failed delete stops the rest, and any folders left over remain in place.
            if (deleted.IsFailure)
            {
                return FolderNotRemovedText(name, deleted.ErrorMessage, verb);
            }
        }

        return null;
    }

    internal static string FolderStillHoldsFilesText(string name, string verb = "deleted") =>
        verb == "deleted"
            ? Localized.Format("Every file Allalin found in \"{0}\" was deleted, but the folder still holds files, so it was kept. Refresh to see them.", name)
            : Localized.Format("Every file Allalin found in \"{0}\" was moved, but the folder still holds files, so it was kept. Refresh to see them.", name);

    internal static string FolderNotRemovedText(string name, string? providerMessage, string verb = "deleted")
    {
        bool deleted = verb == "deleted";
        if (string.IsNullOrWhiteSpace(providerMessage))
        {
            return deleted
                ? Localized.Format("The files in \"{0}\" were deleted, but the folder itself could not be removed.", name)
                : Localized.Format("The files in \"{0}\" were moved, but the empty folder they left behind could not be removed.", name);
        }

        return deleted
            ? Localized.Format("The files in \"{0}\" were deleted, but the folder itself could not be removed: {1}", name, providerMessage)
            : Localized.Format("The files in \"{0}\" were moved, but the empty folder they left behind could not be removed: {1}", name, providerMessage);
    }

    /// <summary>
    /// Walks a folder on the provider, remembering what it holds for its row if asked. Returns null, with the
    /// failure set, when the folder is empty and that should be complained about.
    /// </summary>
    private async Task<RemoteFolderContents?> ReadFolderAsync(ConnectionProvider provider, StorageItemViewModel item,
        ActionScope scope, bool complainIfEmpty = true, bool rememberDetails = true)
    {
        ActionStatusMessage = $"Reading {item.Name}...";
        RemoteFolderContents contents = await RemoteFolderWalk.ReadAsync(provider.Provider, item.Path, scope.Token);
        // The details are stored before the empty check, so even an empty folder's row learns what
        // it holds.
        if (rememberDetails)
        {
            RememberFolderDetails(item.Path, contents.ToDetails(), item);
        }

        if (contents.IsEmpty && complainIfEmpty)
        {
            ActionFailureMessage = EmptyRemoteFolderText(item.Name);
            return null;
        }

        return contents;
    }

    private bool HoldsSomethingAwaitingAConflictDecision(ActionScope scope, RemoteFolderContents contents,
        out string heldUp)
    {
        heldUp = string.Empty;
        if (_conflicts == null)
        {
            return false;
        }

        foreach (RemoteFile file in contents.Files)
        {
            if (_conflicts.IsAwaitingDecision(scope.Connection.ConnectionId, file.Path))
            {
                heldUp = file.RelativePath;
                return true;
            }
        }

        return false;
    }

    /// <summary>Drops the cached listings of a walked folder, every folder under it, and any others given.</summary>
    private async Task EvictFolderTreeAsync(ActionScope scope, RemoteFolderContents contents,
        params string[] alsoEvict)
    {
        await EvictCacheAsync(scope, contents.FolderPath);
        await EvictCacheAsync(scope, contents.Folders.ToArray());
        await EvictCacheAsync(scope, alsoEvict);
    }

    /// <summary>Makes every local folder the downloads will be written into.</summary>
    private bool TryPrepareLocalFolders(IReadOnlyList<(RemoteFile File, string LocalPath)> downloads,
        out string failure)
    {
        failure = string.Empty;
        foreach ((RemoteFile _, string localPath) in downloads)
        {
            string? localFolder = Path.GetDirectoryName(localPath);
            // A path with no directory part, such as a root, has no folder to make.
            if (string.IsNullOrEmpty(localFolder))
            {
                continue;
            }

            try
            {
                Directory.CreateDirectory(localFolder);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(exception, "File list could not make the local folder {LocalFolder}", localFolder);
                failure = LocalFolderUnwritableText;
                return false;
            }
        }

        return true;
    }

    /// <summary>Drops a vanished row from the view, if the view is still showing it.</summary>
    private void RemoveRow(StorageItemViewModel item, ActionScope scope)
    {
        if (!StillShowing(scope))
        {
            return;
        }

        // Removing the row also takes it off the visible list, through OnItemsChanged.
        Items.Remove(item);
        ClosePropertiesIfShowing(item.Path);
    }

    /// <summary>Puts a renamed or moved row's own count, size and modified time in it, if it is still showing.</summary>
    private void ReplaceRow(StorageItemViewModel item, StorageItem replacement, ActionScope scope)
    {
        if (!StillShowing(scope))
        {
            return;
        }

        var index = Items.IndexOf(item);
        if (index >= 0)
        {
            // The row is replaced in place, which raises Replace, so it keeps its position in an
            // unsorted view.
            Items[index] = new StorageItemViewModel(replacement, this);
            ClosePropertiesIfShowing(item.Path);
        }
    }

    /// <summary>The notice for a listing that came out of the cache rather than the provider.</summary>
    private static string? NoticeFor(FolderListingHandle handle)
    {
        if (handle.Source != FolderListingSource.Cache)
        {
            return null;
        }

        // Only ever local wall-clock time, so no need to put the offset next to it.
        var cachedAt = handle.CachedAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        return handle.IsRefreshingInBackground
            ? Localized.Format("Showing cached contents from {0}. Refreshing in the background - use Refresh to see the latest.", cachedAt)
            : Localized.Format("Showing cached contents from {0}. Use Refresh to refetch them.", cachedAt);
    }

    /// <summary>
    /// Drops any cached listing the given folders may have left behind.
    /// </summary>
    private async Task EvictCacheAsync(ActionScope scope, params string[] folders)
    {
        foreach (var folder in folders)
        {
            // Folders are evicted one at a time, in the order given.
            await _listings.EvictAsync(scope.Connection.ConnectionId, folder, scope.Token);
        }
    }

    /// <summary>Whether the view is still open on the connection the action was started on.</summary>
    private bool StillShowing(ActionScope scope) => !IsTornDown && Connection == scope.Connection;

    private bool Matches(StorageItemViewModel item) =>
        _filter == null || item.Name.Contains(_filter, StringComparison.OrdinalIgnoreCase);

    internal static string ActivityDetail(string? errorMessage) =>
        string.IsNullOrWhiteSpace(errorMessage) ? "." : $": {errorMessage.Trim()}";

    /// <remarks>
    /// Only what the provider refused is spelled out; anything else - being cancelled, say - carries nothing worth
    /// keeping once the error text goes.
    /// </remarks>
    internal static string ActivityDetail(Exception exception) =>
        exception is ProviderUnavailableException refused ? ActivityDetail(refused.Message) : ".";

    /// <summary>What naming a place "on this computer" would tell the reader, when the place is this computer.</summary>
    private static string OnThisComputer(ActionScope scope) => scope.Connection.IsLocal ? " on this computer" : string.Empty;

    /// <summary>Records one file action in the activity log. No-ops when there is no log.</summary>
    private void RecordActivity(ActivityKind kind, ActivityOutcome outcome, string message, ActionScope scope, string? subject)
    {
        _activity?.Record(kind, outcome, message, scope.Connection.ConnectionId, scope.Connection.Label, subject);
    }

    /// <summary>
    /// For example, 1234 gives "1,234 files" and 1 gives "1 file", whatever the culture.
    /// </summary>
    private static string FilesText(int count) => $"{count.ToString("N0", CultureInfo.InvariantCulture)} {(count == 1 ? "file" : "files")}";

    /// <summary>
    /// Reports an action the provider did not carry out.
    /// Returns whether it succeeded, so the caller can stop.
    /// </summary>
    private bool Succeeded(bool isSuccess, string? errorMessage, string verb, StorageItemViewModel item, ActionScope scope)
    {
        if (isSuccess)
        {
            return true;
        }

        _logger.LogWarning("File list could not {Verb} {Path} of connection {ConnectionId}: {ErrorMessage}", verb,
            item.Path, scope.Connection.ConnectionId, errorMessage);
        // When the provider gives no message, the generic failure text is shown.
        ActionFailureMessage = errorMessage ?? ActionFailureText;
        return false;
    }

    private void OnItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
    {
        var handled = false;
        switch (args.Action)
        {
            // Only single-row adds, removes and replaces are patched in place. Any other change
            // falls through to a full rebuild.
            case System.Collections.Specialized.NotifyCollectionChangedAction.Add
                when args.NewItems?.Count == 1 && args.NewItems[0] is StorageItemViewModel added:
                if (Matches(added))
                {
                    if (Sorting.IsActive)
                    {
                        VisibleItems.Insert(SortedVisibleIndexFor(added), added);
                    }
                    else if (args.NewStartingIndex == Items.Count - 1)
                    {
                        VisibleItems.Add(added);
                    }
                    else
                    {
                        VisibleItems.Insert(VisibleIndexFor(args.NewStartingIndex), added);
                    }
                }

                handled = true;
                break;

            case System.Collections.Specialized.NotifyCollectionChangedAction.Remove
                when args.OldItems?.Count == 1 && args.OldItems[0] is StorageItemViewModel removed:
                VisibleItems.Remove(removed);
                handled = true;
                break;

            case System.Collections.Specialized.NotifyCollectionChangedAction.Replace
                when args.OldItems?.Count == 1 && args.OldItems[0] is StorageItemViewModel oldItem
                    && args.NewItems?.Count == 1 && args.NewItems[0] is StorageItemViewModel newItem:
                VisibleItems.Remove(oldItem);
                if (Matches(newItem))
                {
                    VisibleItems.Insert(Sorting.IsActive
                        ? SortedVisibleIndexFor(newItem)
                        : VisibleIndexFor(args.NewStartingIndex), newItem);
                }

                handled = true;
                break;
        }

        if (!handled)
        {
            // A reset, or a move, or anything else we did not expect.
            RebuildVisibleItems();
            return;
        }

        UpdateFilterState();
    }

    /// <summary>
    /// Puts the visible rows back into the loaded order, filtered down to the current
    /// match.
    /// </summary>
    private void RebuildVisibleItems()
    {
        VisibleItems.Clear();
        IEnumerable<StorageItemViewModel> matching = Items.Where(Matches);
        if (Sorting.IsActive)
        {
            // Order is a stable sort, so rows that compare equal keep their loaded order.
            matching = matching.Order(Comparer<StorageItemViewModel>.Create(Sorting.Compare)).ToList();
        }

        foreach (StorageItemViewModel item in matching)
        {
            VisibleItems.Add(item);
        }

        UpdateFilterState();
    }

    private void OnSortingChanged(object? sender, EventArgs args) => RebuildVisibleItems();

    /// <summary>
    /// Where a new row belongs among those already visible: after everything that
    /// sorts ahead of it, by the current sort.
    /// </summary>
    private int SortedVisibleIndexFor(StorageItemViewModel item)
    {
        var low = 0;
        var high = VisibleItems.Count;
        while (low < high)
        {
            // Writing the midpoint this way avoids overflowing low + high.
            var mid = low + (high - low) / 2;
            // Using <= moves past rows that compare equal. For example, inserting 5 into 3, 5, 5,
            // 7 gives index 3, after both 5s, which matches the stable order of a full rebuild.
            if (Sorting.Compare(VisibleItems[mid], item) <= 0)
            {
                low = mid + 1;
            }
            else
            {
                high = mid;
            }
        }

        return low;
    }

    /// <summary>
    /// Maps an index into the full listing to the corresponding one in the
    /// visible order. An add lands in one place in the full listing, but an
    /// unmatched row there shifts every visible row after it down by one.
    /// </summary>
    private int VisibleIndexFor(int itemsIndex)
    {
        // With no filter every row is visible, so the two indexes are the same.
        if (_filter is null)
        {
            return itemsIndex;
        }

        var visible = 0;
        // The bound on Items.Count keeps an index past the end from reading outside the list.
        for (var index = 0; index < itemsIndex && index < Items.Count; index++)
        {
            if (Matches(Items[index]))
            {
                visible++;
            }
        }

        return visible;
    }

    private void UpdateFilterState()
    {
        IsFiltered = _filter is not null;
        HasNoMatches = _filter is not null && VisibleItems.Count == 0;
        // Whether the folder shows as empty depends on the rows, so it is announced again every time they change.
        OnPropertyChanged(nameof(IsEmptyFolder));
    }

    /// <summary>
    /// Removes a download that never became a file, so a retry does not stumble over the leftover. A failure here is
    /// merely logged, since the download that led to this has already been reported.
    /// </summary>
    private void DiscardPartialDownload(string partialPath)
    {
        try
        {
            // A missing file is not an error, since the download may have failed before creating
            // it.
            if (File.Exists(partialPath))
            {
                File.Delete(partialPath);
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "File list could not delete the partial download it left behind");
        }
    }
}
