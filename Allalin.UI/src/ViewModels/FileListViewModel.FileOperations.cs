using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;

namespace Allalin.UI.ViewModels;

public partial class FileListViewModel : ViewModelBase, IStorageItemActions
{
    /// <summary>
    /// The child of <paramref name="folder"/> that lies on the way to
    /// <paramref name="destinationPath"/>, or null when the destination is the folder itself,
    /// one of its direct children, or not inside it at all.
    /// </summary>
    internal static string? ChildOnTheWayTo(string destinationPath, string folder)
    {
        // Both paths are trimmed of spaces and slashes so "/a/b/" and "a/b" compare alike. For
        // example, a destination of "/a/b/c/" and a folder of "a" leave "a/b/c" and "a".
        string destination = destinationPath.Trim().Trim('/');
        string parent = folder.Trim().Trim('/');

        // An empty parent is the root, so the whole destination counts as the remainder. Otherwise
        // the trailing slash in parent + "/" keeps "ab/c" from matching a folder named "a".
        string? remainder = parent.Length == 0
            ? destination
            : destination.StartsWith(parent + "/", StringComparison.Ordinal)
                ? destination.Substring(parent.Length + 1)
                : null;

        // An empty remainder means the destination is the folder itself, and null means it lies
        // outside the folder. Neither has a child on the way.
        if (string.IsNullOrEmpty(remainder))
        {
            return null;
        }

        int slash = remainder.IndexOf('/');

        // A slash inside the remainder means the destination sits at least two levels down. With
        // remainder "b/c" under "a", the result is "a/b". With no slash, the destination is a
        // direct child and gets null.
        if (slash > 0)
        {
            return Join(parent, remainder.Substring(0, slash));
        }

        return null;
    }

    /// <summary>
    /// The folders that could be holding an item that was just put somewhere.
    ///
    /// <para>
    /// An item that was moved or renamed or copied <i>went into</i> a folder, so that folder is
    /// out of date - but so is every folder it is nested inside, because each of <i>those</i>
    /// shows it too, somewhere down inside itself.
    /// </para>
    ///
    /// <para>
    /// Everything from the destination's folder up to <paramref name="uploadedFrom"/> is returned.
    /// Nothing above it is, and a folder outside it ends the walk.
    /// </para>
    /// </summary>
    internal static IReadOnlyList<string> FoldersChangedBy(string destinationPath, string uploadedFrom)
    {
        // Trimmed the same way as the walked folders, so the ordinal comparison below matches
        // "/a/" against "a".
        string root = uploadedFrom.Trim().Trim('/');

        List<string> folders = new List<string>();

        // The loop has no condition because every exit comes from the checks below. Each folder is
        // added before it is tested, so the folder that stops the walk is still returned.
        for (string folder = ParentOf(destinationPath); ; folder = ParentOf(folder))
        {
            folders.Add(folder);

            // The walk stops on reaching the upload root, the storage root (an empty string), or a
            // folder outside the root. For destination "a/b/c/f" with root "a", this yields
            // "a/b/c", "a/b", "a". With root "x", it yields only "a/b/c" and then stops.
            if (string.Equals(folder, root, StringComparison.Ordinal)
                || folder.Length == 0
                || (root.Length > 0 && !folder.StartsWith(root + "/", StringComparison.Ordinal)))
            {

                return folders;
            }
        }
    }

    /// <summary>
    /// Gets rid of one folder's cached listing after an edit has gone out through the queue, so
    /// that going back into it later shows what is actually there rather than what was there
    /// before.
    /// </summary>
    private async Task DropCachedFolderAsync(Guid connectionId, string folder)
    {
        // A failed eviction is only logged. The edit itself has already gone through, so it must
        // not be reported as failed.
        try
        {
            // CancellationToken.None is passed on purpose: the eviction runs after the action's
            // work, so a cancelled scope should not leave the stale listing in place.
            await _listings.EvictAsync(connectionId, folder, CancellationToken.None);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "The cached listing of {Path} of connection {ConnectionId} could not be dropped after a queued upload finished, so it may be stale until it is refreshed",
                folder,
                connectionId);
        }
    }

    /// <summary>
    /// Whether <paramref name="path"/> may already exist on the connection, as far as it will say.
    /// A fault is asked about rather than silently assumed absent, because an overwrite that was
    /// not noticed is the cost this whole question exists to avoid.
    /// </summary>
    private async Task<bool> MightAlreadyBeThereAsync(ConnectionProvider provider, string path, ActionScope scope)
    {
        try
        {
            await provider.Provider.GetMetadataAsync(path, scope.Token);
            // Any metadata answer at all counts as the path being there, whether it is a file or a
            // folder.
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation stops the whole action; absorbing it here would let the upload go ahead
            // with the question it was supposed to carry already abandoned.
            throw;
        }
        catch (FileNotFoundException)
        {
            // Only a definite "not found" counts as absent. Every other fault falls through to the
            // catch below.
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
        catch (Exception exception)
        {
            // Every other fault is asked about rather than assumed absent. A connection that
            // could not say is one that may have been full or slow, and treating that as
            // "nothing is there to replace" is what would let an overwrite happen unasked.
            _logger.LogWarning(
                exception,
                "Allalin could not tell whether {Path} of connection {ConnectionId} is already there, so the upload treats it as though it is and asks before replacing it",
                path,
                scope.Connection.ConnectionId);
            return true;
        }
    }

    /// <summary>
    /// The name of one of the destinations a dropped batch would land on that an undecided conflict already covers,
    /// or null when none of them is still being asked about.
    /// </summary>
    private string? FirstAwaitingConflictDecision(ActionScope scope, IReadOnlyList<PendingUpload> uploads)
    {
        // Without a conflict service, nothing can be awaiting a decision.
        if (_conflicts is null)
        {
            return null;
        }

        foreach (PendingUpload upload in uploads)
        {
            // Checked per destination path on this scope's connection. The name of the first match
            // is returned for the message.
            if (_conflicts.IsAwaitingDecision(scope.Connection.ConnectionId, upload.DestinationPath))
            {
                return upload.Name;
            }
        }

        return null;
    }

    private async Task DownloadCoreAsync(StorageItemViewModel item, ActionScope scope)
    {
        if (item.IsFolder)
        {
            await FolderDownloadCoreAsync(item, scope);
            return;
        }

        string? destination = await _prompts.AskWhereToSaveAsync(item.Name, scope.Token);

        if (string.IsNullOrWhiteSpace(destination))
        {
            _logger.LogDebug("File list download of {Path} was cancelled at the save dialog", item.Path);
            return;
        }

        if (UseTransferQueue)
        {
            await QueueDownloadAsync(item, destination, scope);
            return;
        }

        ActionStatusMessage = "Downloading " + item.Name + "...";

        // The partial file sits beside the chosen destination, so the final File.Move stays on the
        // same volume.
        string partial = destination + PartialDownloadSuffix;
        bool completed = false;

        // Connected before the try block, so a failed connect never reaches the finally that
        // disposes the provider or discards a partial file that was never opened.
        ConnectionProvider provider = await _providerFactory.ConnectAsync(scope.Connection, scope.Token);

        try
        {
            // Written to a .allalin-partial file and only given its real place once every byte has
            // arrived. A transfer that is cancelled, or that fails partway, must not leave behind
            // a truncated file that looks as though it downloaded.
            TransferResult result;

            // The stream is closed before the move below, because an open FileShare.None handle
            // would block File.Move.
            await using (FileStream target = new FileStream(
                       partial,
                       FileMode.Create,
                       FileAccess.Write,
                       FileShare.None))
            {
                result = await provider.Provider.DownloadAsync(item.Path, target, 0, null, scope.Token);
            }

            // On failure, completed stays false and the finally removes the partial file.
            if (!Succeeded(result.IsSuccess, result.ErrorMessage, "download", item, scope))
            {
                return;
            }

            // overwrite is true because the save dialog has already let the person pick this
            // destination, including one that exists.
            File.Move(partial, destination, overwrite: true);
            // Set only after the move, so any failure up to this point still cleans up the partial
            // file.
            completed = true;

            _logger.LogDebug(
                "File list downloaded {ByteCount} bytes of {Path} of connection {ConnectionId}",
                result.BytesTransferred,
                item.Path,
                scope.Connection.ConnectionId);
        }
        finally
        {
            if (!completed)
            {
                DiscardPartialDownload(partial);
            }

            await provider.DisposeAsync();
        }
    }

    private async Task RenameCoreAsync(StorageItemViewModel item, ActionScope scope)
    {
        if (item.IsFolder)
        {
            await FolderRenameCoreAsync(item, scope);
            return;
        }

        string? newName = await _prompts.AskForTextAsync(
            new FileActionPromptRequest("Rename", "New name for \"" + item.Name + "\":", "Rename", item.Name),
            scope.Token);

        // An unchanged name is treated as cancelled so no MoveAsync is made onto the same path.
        // This check compares the untrimmed text, unlike the folder rename.
        if (string.IsNullOrWhiteSpace(newName) || newName == item.Name)
        {
            _logger.LogDebug("File list rename of {Path} was cancelled or unchanged", item.Path);
            return;
        }

        // A slash would make the rename move the item into another folder, so it is refused here
        // instead.
        if (newName.Contains('/', StringComparison.Ordinal))
        {
            ActionFailureMessage = "A name cannot contain a slash. Use Move to put the item in another folder.";
            return;
        }

        string destinationPath = Join(ParentOf(item.Path), newName);

        if (UseTransferQueue)
        {
            // Queued edits name the source folder as the one to refresh, since that is where the
            // renamed row lives.
            await QueueEditsAsync(
                scope,
                item,
                new[] { (TransferOperation.Move, item.Path, destinationPath) },
                "renamed",
                destinationPath,
                false,
                new[] { ParentOf(item.Path) });
            return;
        }

        ActionStatusMessage = "Renaming " + item.Name + "...";

        Allalin.Core.Result result;

        try
        {
            ConnectionProvider provider = await _providerFactory.ConnectAsync(scope.Connection, scope.Token);

            try
            {
                result = await provider.Provider.MoveAsync(item.Path, destinationPath, scope.Token);
            }
            finally
            {
                await provider.DisposeAsync();
            }
        }
        catch (Exception thrown) when (thrown is not OperationCanceledException)
        {
            RecordActivity(ActivityKind.Move, ActivityOutcome.Failure, "Renaming the file failed" + ActivityDetail(thrown), scope, item.Path);
            throw;
        }

        if (!Succeeded(result.IsSuccess, result.ErrorMessage, "rename", item, scope))
        {
            RecordActivity(ActivityKind.Move, ActivityOutcome.Failure, "Renaming the file failed" + ActivityDetail(result.ErrorMessage), scope, item.Path);
            return;
        }

        RecordActivity(ActivityKind.Move, ActivityOutcome.Success, "Renamed the file to " + destinationPath + OnThisComputer(scope) + ".", scope, item.Path);

        // The row is replaced in place using the old kind, size and time, so the listing updates
        // without a refresh.
        ReplaceRow(item, new StorageItem(destinationPath, newName, item.Kind, item.SizeInBytes, item.LastModifiedAt), scope);

        // The parent's cached listing is dropped so a later visit does not show the old name.
        await EvictCacheAsync(scope, new[] { ParentOf(item.Path) });

        _logger.LogDebug("File list renamed {Path} to {DestinationPath} of connection {ConnectionId}", item.Path, destinationPath, scope.Connection.ConnectionId);
    }

    private async Task DeleteCoreAsync(StorageItemViewModel item, ActionScope scope)
    {
        if (item.IsFolder)
        {
            await DeleteFolderAsync(item, scope);
            return;
        }

        // Asked before the queue-or-direct choice, so a queued delete is confirmed too.
        bool confirmed = await _prompts.ConfirmDeleteAsync(item.Name, item.Path, scope.Token);

        if (!confirmed)
        {
            _logger.LogDebug("File list delete of {Path} was declined at the confirmation", item.Path);
            return;
        }

        if (UseTransferQueue)
        {
            await QueueEditsAsync(
                scope,
                item,
                new[] { (TransferOperation.DeleteRemote, item.Path, item.Path) },
                "deleted",
                null,
                false,
                new[] { ParentOf(item.Path) });
            return;
        }

        ActionStatusMessage = "Deleting " + item.Name + "...";

        Allalin.Core.Result result;

        try
        {
            ConnectionProvider provider = await _providerFactory.ConnectAsync(scope.Connection, scope.Token);

            try
            {
                result = await provider.Provider.DeleteAsync(item.Path, scope.Token);
            }
            finally
            {
                await provider.DisposeAsync();
            }
        }
        catch (Exception thrown) when (thrown is not OperationCanceledException)
        {
            RecordActivity(ActivityKind.Deletion, ActivityOutcome.Failure, "Deleting the file failed" + ActivityDetail(thrown), scope, item.Path);
            throw;
        }

        if (!Succeeded(result.IsSuccess, result.ErrorMessage, "delete", item, scope))
        {
            RecordActivity(ActivityKind.Deletion, ActivityOutcome.Failure, "Deleting the file failed" + ActivityDetail(result.ErrorMessage), scope, item.Path);
            return;
        }

        RecordActivity(ActivityKind.Deletion, ActivityOutcome.Success, "Deleted the file" + OnThisComputer(scope) + ".", scope, item.Path);

        // The row is removed only after a successful delete, so a failure leaves it showing.
        RemoveRow(item, scope);

        await EvictCacheAsync(scope, new[] { ParentOf(item.Path) });

        _logger.LogDebug("File list deleted {Path} of connection {ConnectionId}", item.Path, scope.Connection.ConnectionId);
    }

    private async Task MoveCoreAsync(StorageItemViewModel item, ActionScope scope)
    {
        if (item.IsFolder)
        {
            await FolderMoveCoreAsync(item, scope);
            return;
        }

        string sourceFolder = ParentOf(item.Path);

        string? folder = await _prompts.AskForTextAsync(
            new FileActionPromptRequest("Move", "Folder to move \"" + item.Name + "\" into:", "Move", sourceFolder),
            scope.Token);

        // An empty string is not treated as a cancel; it names the root. Only null, or the folder
        // the file is already in, ends the move.
        if (folder is null || folder.Trim() == sourceFolder)
        {
            _logger.LogDebug("File list move of {Path} was cancelled or unchanged", item.Path);
            return;
        }

        await MoveRemoteItemAsync(item, Join(folder, item.Name), scope);
    }

    /// <summary>Puts up a way to name a folder and moves it there on confirmation.</summary>
    private async Task FolderRenameCoreAsync(StorageItemViewModel item, ActionScope scope)
    {
        string? newName = await _prompts.AskForTextAsync(
            new FileActionPromptRequest(
                "Rename folder",
                "New name for the folder \"" + item.Name + "\":",
                "Rename",
                item.Name),
            scope.Token);

        // Compared after trimming, so a name that differs only by surrounding spaces counts as
        // unchanged.
        if (string.IsNullOrWhiteSpace(newName) || newName!.Trim() == item.Name)
        {
            _logger.LogDebug("File list rename of folder {Path} was cancelled or unchanged", item.Path);
            return;
        }

        if (newName.Contains('/', StringComparison.Ordinal))
        {
            ActionFailureMessage = "A name cannot contain a slash. Use Move to put the folder somewhere else.";
            return;
        }

        await RelocateFolderAsync(item, Join(ParentOf(item.Path), newName.Trim()), "renamed", scope);
    }

    /// <summary>Puts up a way to name a destination folder and moves it there on confirmation.</summary>
    private async Task FolderMoveCoreAsync(StorageItemViewModel item, ActionScope scope)
    {
        string sourceFolder = ParentOf(item.Path);

        string? folder = await _prompts.AskForTextAsync(
            new FileActionPromptRequest("Move folder", "Folder to move \"" + item.Name + "\" into:", "Move", sourceFolder),
            scope.Token);

        // Slashes are also trimmed here, so "/a/" matches the parent "a", unlike the file move
        // above.
        if (folder is null || folder.Trim().Trim('/') == sourceFolder)
        {
            _logger.LogDebug("File list move of folder {Path} was cancelled or unchanged", item.Path);
            return;
        }

        await RelocateFolderAsync(item, Join(folder, item.Name), "moved", scope);
    }

    /// <summary>
    /// Downloads a folder, with everything in it, into a folder chosen by the person who asked.
    ///
    /// <para>
    /// The listing is one walk - this same folder and every folder beneath it - building the set
    /// of every file that needs copying <i>before</i> anything is written on this computer. A
    /// failure here ends everything: a listing that could not finish would otherwise be discovered
    /// only after some folders had already been created on this computer for nothing it could
    /// copy, which is more confusing than a clean "could not look at everything in this folder"
    /// up front.
    /// </para>
    ///
    /// <para>
    /// Each file is then fetched into a partial file next to where the real one is wanted, and
    /// only given its real name once every byte has been written. A file that fails or is
    /// cancelled part-way leaves nothing behind that could be mistaken for a finished download,
    /// and what <i>has</i> already arrived stays rather than being thrown away.
    /// </para>
    /// </summary>
    private async Task FolderDownloadCoreAsync(StorageItemViewModel item, ActionScope scope)
    {
        string? destination = await _prompts.AskWhereToSaveFolderAsync(item.Name, scope.Token);

        if (string.IsNullOrWhiteSpace(destination))
        {
            _logger.LogDebug("File list download of folder {Path} was cancelled at the folder picker", item.Path);
            return;
        }

        ConnectionProvider provider = await _providerFactory.ConnectAsync(scope.Connection, scope.Token);

        try
        {
            // On a null result the listing has already reported its own failure, so this method
            // only returns.
            RemoteFolderContents? contents = await ReadFolderAsync(
                provider,
                item,
                scope,
                true,
                true);

            if (contents is null)
            {
                return;
            }

            // Checked against every listed file before any local folder is created.
            if (HoldsSomethingAwaitingAConflictDecision(scope, contents, out string? awaitingName))
            {
                ActionFailureMessage = AwaitingConflictDecisionText(awaitingName!);
                return;
            }

            // The download lands in a new folder named after the remote folder, inside the one
            // that was chosen.
            string root = LocalPathUnder(destination, item.Name);

            List<(RemoteFile File, string LocalPath)> downloads = new List<(RemoteFile, string)>(contents.Files.Count);

            foreach (RemoteFile file in contents.Files)
            {
                downloads.Add((file, LocalPathUnder(root, file.RelativePath)));
            }

            // Every local folder is created before any transfer, so a folder that cannot be
            // created stops things before a byte is sent.
            if (!TryPrepareLocalFolders(downloads, out string? creationFailure))
            {
                ActionFailureMessage = creationFailure;
                return;
            }

            // The listing provider is still disposed in the finally when queueing. The queue does
            // not use it.
            if (UseTransferQueue)
            {
                await QueueFolderDownloadAsync(item.Name, item.Path, downloads, scope);
                return;
            }

            await SendFolderDownloadAsync(provider, item.Name, item.Path, downloads, scope);
        }
        finally
        {
            await provider.DisposeAsync();
        }
    }

    /// <summary>
    /// Puts a folder download down on the transfer queue - one entry per file - rather than
    /// sending it over a connection of its own. Enqueueing is quick, so the browser comes free
    /// for anything else the person wants to do.
    /// </summary>
    private async Task QueueFolderDownloadAsync(
        string name,
        string path,
        IReadOnlyList<(RemoteFile File, string LocalPath)> downloads,
        ActionScope scope)
    {
        int queued = 0;

        using EnqueueBatch batch = _transfers!.BeginEnqueueBatch(scope.Connection.ConnectionId, scope.Token);

        try
        {
            foreach ((RemoteFile file, string localPath) in downloads)
            {
                batch.Token.ThrowIfCancellationRequested();

                // A false result stops the batch. The entries queued so far stay, and only those
                // are counted.
                if (!await QueueOneDownloadAsync(file.Path, localPath, scope, batch.Token))
                {
                    break;
                }

                queued++;
            }
        }
        catch (OperationCanceledException) when (batch.WasStopped && !scope.Token.IsCancellationRequested)
        {
            // The batch was stopped from the queue rather than by this action being cancelled,
            // so what was queued up to then is reported.
            ReportStoppedQueueing(queued, downloads.Count, path, scope);
            return;
        }

        if (queued == 0)
        {
            // Nothing was added to the queue, and reporting a count of zero would read as an error.
            return;
        }

        ActionNoticeMessage = FolderDownloadSummary(name, queued) + " Added to the Transfer Queue. Watch its progress in the Transfers drawer.";

        _logger.LogInformation(
            "File list queued {QueuedCount} of {FileCount} downloads of {Path} of connection {ConnectionId}",
            queued,
            downloads.Count,
            path,
            scope.Connection.ConnectionId);
    }

    /// <summary>
    /// Sends a folder download over the connection that did the listing, one file at a time,
    /// when there is no transfer queue to put it on.
    /// </summary>
    private async Task SendFolderDownloadAsync(
        ConnectionProvider provider,
        string name,
        string path,
        IReadOnlyList<(RemoteFile File, string LocalPath)> downloads,
        ActionScope scope)
    {
        int received = 0;

        foreach ((RemoteFile file, string localPath) in downloads)
        {
            scope.Token.ThrowIfCancellationRequested();

            // The shown position is one-based, so the first file reads "1 of N".
            ActionStatusMessage = "Downloading " + name + "... (" + (received + 1).ToString(CultureInfo.CurrentCulture) + " of " + downloads.Count.ToString(CultureInfo.CurrentCulture) + ")";

            string partial = localPath + PartialDownloadSuffix;
            bool landed = false;

            try
            {
                TransferResult result;

                await using (FileStream target = new FileStream(
                           partial,
                           FileMode.Create,
                           FileAccess.Write,
                           FileShare.None))
                {
                    result = await provider.Provider.DownloadAsync(file.Path, target, 0, null, scope.Token);
                }

                if (result.IsFailure)
                {
                    _logger.LogWarning(
                        "File list could not download {Path} of connection {ConnectionId}: {ErrorMessage}",
                        file.Path,
                        scope.Connection.ConnectionId,
                        result.ErrorMessage);

                    ActionFailureMessage = FolderActionFailureText(
                        "downloaded",
                        LastSegmentOf(file.Path),
                        received,
                        result.ErrorMessage);
                    // The first failed file ends the whole folder. Files already received stay on
                    // disk.
                    break;
                }

                // The stream has been closed by now, so the partial file can be renamed over any
                // existing file.
                File.Move(partial, localPath, overwrite: true);
                landed = true;
                received++;
            }
            finally
            {
                if (!landed)
                {
                    // Whatever happened - a failure, a cancellation, or an exception from
                    // somewhere else - the partial file must not outlive this attempt.
                    DiscardPartialDownload(partial);
                }
            }
        }

        if (received == 0)
        {
            // Nothing landed, and the failure (if any) is already set above rather than as
            // this operation's notice - a zero-of-N summary would be both redundant and wrong.
            return;
        }

        ActionNoticeMessage = FolderDownloadSummary(name, received);

        _logger.LogInformation(
            "File list downloaded {ReceivedCount} of {FileCount} files of {Path} of connection {ConnectionId}",
            received,
            downloads.Count,
            path,
            scope.Connection.ConnectionId);
    }

    /// <summary>
    /// Uploads files chosen by the person into a folder this connection is already showing -
    /// the row of the current listing they asked to upload into, rather than whatever folder
    /// happens to be being viewed when the action starts.
    /// </summary>
    private async Task UploadIntoCoreAsync(StorageItemViewModel item, ActionScope scope)
    {
        IReadOnlyList<string>? chosen = await _prompts.AskWhatToUploadAsync(item.Path, scope.Token);

        if (chosen is null || chosen.Count == 0)
        {
            _logger.LogDebug("File list upload into {Path} was cancelled at the file picker", item.Path);
            return;
        }

        string? refusal;
        // refusal describes any chosen paths that are not files. It can be set even when some
        // files survived.
        List<string> files = OnlyFilesOf(chosen, out refusal);

        if (files.Count == 0)
        {
            // Nothing nameable was chosen. Saying that is kinder than wrapping up an empty
            // batch, whose summary does not match what was asked for.
            ActionFailureMessage = refusal ?? NothingToUploadText;
            return;
        }

        // Planning can still drop every file, for example because of a refused name. That case
        // gets the same message as an empty choice.
        List<PendingUpload> uploads = PlanUploads(files, item.Path);
        if (uploads.Count == 0)
        {
            ActionFailureMessage = NothingToUploadText;
            return;
        }

        await SendPlannedAsync(uploads, item.Path, UploadIntoSummary(item.Name, uploads.Count), scope);

        // The refusal is about what was asked for rather than what was sent, so unless the
        // sending failed it is added to whatever notice the sending left.
        if (refusal is not null && ActionFailureMessage is null)
        {
            ActionNoticeMessage = ActionNoticeMessage is null ? refusal : ActionNoticeMessage + " " + refusal;
        }
    }

    /// <summary>
    /// Sends a drop that originated outside Allalin itself - a Finder, Explorer or a file
    /// manager - into the folder it was dropped on.
    ///
    /// <para>
    /// Resolving what was dropped (a folder walk that can be large or be cancelled partway) runs
    /// off the UI thread: everything downstream of it is the same work as an ordinary upload.
    /// A local item that could not be read is reported here; connection failures surface from
    /// the per-file upload, exactly as an Upload the person picked themselves reports them.
    /// </para>
    /// </summary>
    private async Task DropLocalCoreAsync(IReadOnlyList<string> localPaths, string folder, ActionScope scope)
    {
        LocalDropPlan plan;

        try
        {
            // The token goes both to the walk and to Task.Run, so a cancel before the work starts
            // also stops it.
            plan = await Task.Run(() => LocalDrop.Plan(localPaths, scope.Token), scope.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the filtered catch, even though
            // OperationCanceledException is not among the types listed there.
            throw;
        }
        catch (Exception exception) when (
            exception is DirectoryNotFoundException or UnauthorizedAccessException or IOException or ArgumentException)
        {
            // Something that was dropped could not be read, for example because it was moved
            // or removed while the walk was going, so that is said plainly rather than the
            // walk's own exception text.
            _logger.LogWarning(
                exception,
                "File list could not read what was dropped into {Path}",
                folder);

            ActionFailureMessage = DroppedItemsUnreadableText;
            return;
        }

        if (plan.IsEmpty)
        {
            ActionFailureMessage = NothingUsableWasDroppedText;
            return;
        }

        List<PendingUpload> uploads = PlanDroppedUploads(plan, folder);

        if (uploads.Count == 0)
        {
            // Every dropped name was refused, the other path to nothing beyond a folder that
            // simply held nothing (which is what plan.IsEmpty above already covers).
            ActionFailureMessage = NothingToUploadText;
            return;
        }

        _logger.LogInformation(
            "File list found {FileCount} files in the {DroppedCount} items dropped into {Path} of connection {ConnectionId}, skipping {UnreadableCount} folders it could not read and {MissingCount} items that are no longer there and {LinkedCount} linked folders that lead outside what was dropped; stopped at the file limit: {StoppedAtTheFileLimit}",
            uploads.Count,
            plan.DroppedNames.Count,
            folder,
            scope.Connection.ConnectionId,
            plan.UnreadableFolders.Count,
            plan.Missing.Count,
            plan.LinkedFoldersSkipped.Count,
            plan.StoppedAtTheFileLimit);

        await SendPlannedAsync(uploads, folder, DropSummary(plan, uploads.Count), scope);
    }

    /// <summary>
    /// Moves items dragged from one of Allalin's own listings into the folder shown. Items already
    /// in that folder are passed over, and when all of them are, that is said rather than left to
    /// happen quietly; see <see cref="DroppedWhereItAlreadyIsText"/>.
    /// </summary>
    private async Task DropStorageItemsCoreAsync(
        StorageItemDragPayload payload,
        string folder,
        bool itemsMustStillBeListed,
        ActionScope scope)
    {
        // A dragged item this listing no longer holds is never dropped quietly: a refresh that
        // raced the drag, or a remote change under a local listing, is said plainly instead.
        List<StorageItemViewModel> rows = new List<StorageItemViewModel>(payload.Items.Count);

        foreach (DraggedStorageItem dragged in payload.Items)
        {
            // A row no longer listed here may still be rebuilt from the drag data when the caller
            // allows it.
            StorageItemViewModel? row = RowAt(dragged.Path) ?? (itemsMustStillBeListed ? null : DetachedRowFor(dragged));

            if (row is null)
            {
                ActionFailureMessage = DroppedItemIsGoneText;
                return;
            }

            rows.Add(row);
        }

        if (rows.TrueForAll(row => AlreadyIn(row, folder)))
        {
            // Every item is already in this folder, so the entire batch is a no-op - said
            // rather than left to happen quietly. Checked row by row: a drop can carry items
            // from different folders.
            ActionNoticeMessage = DroppedWhereItAlreadyIsText;
            return;
        }

        // Set before the loop and cleared in the finally, so the busy state never outlives a
        // failure or a cancellation.
        IsUploading = true;
        int moved = 0;

        try
        {
            foreach (StorageItemViewModel row in rows)
            {
                scope.Token.ThrowIfCancellationRequested();

                // An item already here is passed over rather than moved onto itself.
                if (AlreadyIn(row, folder))
                {
                    continue;
                }

                // The batch stops at the first item with a pending conflict. Items moved before it
                // stay moved.
                if (IsAwaitingConflictDecision(row))
                {
                    ActionFailureMessage = AwaitingConflictDecisionText(row.Name);
                    break;
                }

                string destinationPath = Join(folder, row.Name);

                bool relocated = row.IsFolder
                    ? await RelocateFolderAsync(row, destinationPath, verb: "moved", scope)
                    : await MoveRemoteItemAsync(row, destinationPath, scope);

                // A failed relocation stops the batch. The count covers only what moved before it.
                if (!relocated)
                {
                    break;
                }

                moved++;
            }
        }
        finally
        {
            IsUploading = false;
        }

        // Either nothing moved, or a failure message has already been set, so no summary notice is
        // given.
        if (moved == 0)
        {
            return;
        }

        ActionNoticeMessage = DropMoveSummary(moved, folder);

        _logger.LogInformation(
            "File list moved {MovedCount} of {DroppedCount} dropped items into {Path} of connection {ConnectionId}",
            moved,
            rows.Count,
            folder,
            scope.Connection.ConnectionId);
    }

    /// <summary>
    /// Copies what was dragged out of <i>another</i> connection's listing into the folder shown
    /// here - never a move: the source still has its items afterwards.
    ///
    /// <para>
    /// Everything is read and checked first, and the destination is asked about overwriting
    /// before anything is sent. The copies then go onto the cross-connection transfers when
    /// there are any, or are sent here through a staging folder otherwise.
    /// </para>
    /// </summary>
    private async Task CopyAcrossConnectionsCoreAsync(
        StorageItemDragPayload payload,
        ActiveConnection source,
        string folder,
        ActionScope scope)
    {
        // An item still awaiting a conflict decision on the source connection must not be
        // copied while that decision is being asked about.
        foreach (DraggedStorageItem item in payload.Items)
        {
            // The source connection is checked here. Destinations on this connection are checked
            // after planning.
            if (_conflicts?.IsAwaitingDecision(source.ConnectionId, item.Path) == true)
            {
                ActionFailureMessage = AwaitingConflictDecisionText(item.Name);
                return;
            }
        }

        IsUploading = true;

        ActionStatusMessage = ReadingToCopyText(source.Label);

        try
        {
            ConnectionProvider sourceProvider = await _providerFactory.ConnectAsync(source, scope.Token);

            try
            {
                List<CrossConnectionFile>? files = await PlanCrossConnectionCopyAsync(sourceProvider, source, payload, folder, scope);

                // A null plan means planning has already reported why it stopped.
                if (files is null)
                {
                    return;
                }

                // Where each source file is written before it is uploaded to its own destination.
                // Staged under names that sort into the same order as the files were read.
                string staging = _crossConnection?.NewStagingFolder() ??
                    Path.Combine(Path.GetTempPath(), "Allalin", "staging", Guid.CreateVersion7().ToString("n"));

                List<PendingUpload> uploads = new List<PendingUpload>(files.Count);

                for (int index = 0; index < files.Count; index++)
                {
                    uploads.Add(new PendingUpload(
                        Path.Combine(staging, (index + 1).ToString("D6", CultureInfo.InvariantCulture)),
                        files[index].Name,
                        files[index].DestinationPath));
                }

                // A normal upload refuses a destination another part of Allalin is still waiting on
                // an answer about, and so does this.
                string? awaitingAnswer = FirstAwaitingConflictDecision(scope, uploads);

                if (awaitingAnswer is not null)
                {
                    ActionFailureMessage = AwaitingConflictDecisionText(awaitingAnswer);
                    return;
                }

                ActionStatusMessage = PreparingUploadText;

                // A null provider means opening the destination failed, and that has already been
                // reported.
                ConnectionProvider? destinationProvider = await OpenForUploadAsync(scope);

                if (destinationProvider is null)
                {
                    return;
                }

                try
                {
                    // Asked before queueing or sending, so nothing is transferred until every
                    // overwrite has been accepted.
                    if (!await UploadOverwriteWasAcceptedAsync(destinationProvider, uploads, folder, scope))
                    {
                        return;
                    }

                    string summary = CrossConnectionCopySummary(uploads.Count, source.Label, folder);

                    if (_crossConnection is not null)
                    {
                        // When queued, both providers opened here are still disposed by the
                        // finally blocks. The queue is given the source connection, not this
                        // provider.
                        await QueueCrossConnectionCopiesAsync(source, files, uploads, folder, summary, scope);
                        return;
                    }

                    await SendCrossConnectionCopiesAsync(
                        sourceProvider,
                        destinationProvider,
                        files,
                        uploads,
                        staging,
                        folder,
                        summary,
                        scope);
                }
                finally
                {
                    await destinationProvider.DisposeAsync();
                }
            }
            finally
            {
                await sourceProvider.DisposeAsync();
            }
        }
        finally
        {
            IsUploading = false;
        }
    }
}
