/*
 * Moves one remote item, asks before moves or uploads replace remote items that already exist, and
 * reads back uploaded items to update their rows. Both overwrite checks send the destination paths
 * to a remote existence check. Only when some of those paths may already exist do they show one
 * confirmation that lists the names, and declining stops the operation before anything is sent. A
 * move opens a provider for the action's connection and confirms first. It then either queues the
 * move or performs it directly, recording activity for a failure or a success.
 */
using System.Threading.Channels;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Allalin.Core;
using Allalin.Data;
using Allalin.UI.Previews;

namespace Allalin.UI.ViewModels;

public partial class FileListViewModel : ViewModelBase, IStorageItemActions, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Asks to confirm a move that would overwrite items already at <paramref name="destinationPath"/>.
    /// Returns true when nothing would be overwritten or the overwrite was accepted.
    /// </summary>
    private async Task<bool> FolderOverwriteWasAcceptedAsync(ConnectionProvider provider,
        IReadOnlyList<(string Source, string DestinationPath)> moves, string destinationPath, ActionScope scope)
    {
        var collisions = await new RemoteExistenceCheck(provider.Provider, scope.Connection.ConnectionId, _logger)
            .WhichMightBeThereAsync(moves.Select(move => move.DestinationPath).ToList(), destinationPath, scope.Token);
        // Only destinations reported as possibly present are kept, and each is shown by its last
        // path segment, so moving /a/x.txt to /b/x.txt lists x.txt.
        var existing = moves.Where(move => collisions.Contains(move.DestinationPath))
            .Select(move => LastSegmentOf(move.DestinationPath))
            .ToList();
        if (existing.Count == 0)
        {
            return true;
        }

        if (await _prompts.ConfirmOverwriteAsync(existing, destinationPath, scope.Token))
        {
            return true;
        }

        // Declining is logged and reported as false, so the caller moves nothing.
        _logger.LogDebug("File list folder move into {Path} was declined at the overwrite confirmation, so nothing " +
            "was moved", destinationPath);
        return false;
    }

    /// <summary>
    /// Moves one remote item to <paramref name="destinationPath"/>, through the transfer queue when it is in use.
    /// Returns false when the overwrite was declined or the move failed.
    /// </summary>
    private async Task<bool> MoveRemoteItemAsync(StorageItemViewModel item, string destinationPath, ActionScope scope)
    {
        ActionStatusMessage = "Moving " + item.Name + "...";
        // The provider is disposed when this method returns, and the queued branch hands
        // QueueEditsAsync only the scope, item and paths, not this provider.
        await using var provider = await _providerFactory.ConnectAsync(scope.Connection, scope.Token);
        // The check is scoped to the destination's parent folder, where a same-named item would
        // sit, and declining returns before any move starts.
        if (!await FolderOverwriteWasAcceptedAsync(provider, [(item.Path, destinationPath)], ParentOf(destinationPath),
                scope))
        {
            return false;
        }

        if (UseTransferQueue)
        {
            // The queued branch passes the same two parent folders that the direct branch evicts
            // from the cache.
            return await QueueEditsAsync(scope, item, [(TransferOperation.Move, item.Path, destinationPath)], "moved",
                destinationPath, false, [ParentOf(item.Path), ParentOf(destinationPath)]);
        }

        Result result;
        try
        {
            result = await provider.Provider.MoveAsync(item.Path, destinationPath, scope.Token);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
            // Cancellation passes straight through without an activity entry, while any other
            // exception is recorded as a failed move and rethrown to the caller.
            RecordActivity(Allalin.Data.ActivityKind.Move, Allalin.Data.ActivityOutcome.Failure,
                "Moving the file to " + destinationPath + " failed" + ActivityDetail(ex), scope, item.Path);
            throw;
        }

        // A result that reports failure goes through Succeeded and is also recorded as a failed
        // move, and the row stays in the list.
        if (!Succeeded(result.IsSuccess, result.ErrorMessage, "move", item, scope))
        {
            RecordActivity(Allalin.Data.ActivityKind.Move, Allalin.Data.ActivityOutcome.Failure,
                "Moving the file to " + destinationPath + " failed" + ActivityDetail(result.ErrorMessage), scope,
                item.Path);
            return false;
        }

        RecordActivity(Allalin.Data.ActivityKind.Move, Allalin.Data.ActivityOutcome.Success,
            "Moved the file to " + destinationPath + OnThisComputer(scope) + ".", scope, item.Path);
        // The row leaves the listing because the item is no longer at its old path, and both
        // parent folders are evicted so either one is read again later.
        RemoveRow(item, scope);
        await EvictCacheAsync(scope, [ParentOf(item.Path), ParentOf(destinationPath)]);
        _logger.LogDebug("File list moved {Path} to {DestinationPath} of connection {ConnectionId}", item.Path,
            destinationPath, scope.Connection.ConnectionId);
        return true;
    }

    /// <summary>
    /// Asks to confirm an upload that would overwrite items already under <paramref name="folder"/>.
    /// Returns true when nothing would be overwritten or the overwrite was accepted.
    /// </summary>
    private async Task<bool> UploadOverwriteWasAcceptedAsync(ConnectionProvider provider,
        IReadOnlyList<PendingUpload> uploads, string folder, ActionScope scope)
    {
        var collisions = await new RemoteExistenceCheck(provider.Provider, scope.Connection.ConnectionId, _logger)
            .WhichMightBeThereAsync(uploads.Select(upload => upload.DestinationPath).ToList(), folder, scope.Token);
        // Unlike the move check, names come from each upload's Name rather than from the last
        // segment of its destination path.
        var existing = uploads.Where(upload => collisions.Contains(upload.DestinationPath))
            .Select(upload => upload.Name)
            .ToList();
        if (existing.Count == 0)
        {
            return true;
        }

        if (await _prompts.ConfirmOverwriteAsync(existing, folder, scope.Token))
        {
            return true;
        }

        _logger.LogDebug("File list upload into {Path} was declined at the overwrite confirmation, " +
            "so nothing was sent", folder);
        return false;
    }

    /// <summary>
    /// Reads back the uploaded files and folders, so their rows show the size and date the server reports and
    /// the folders' details. Stops when the list is torn down or shows another connection.
    /// </summary>
    private async Task RefreshUploadedRowsAsync(ActiveConnection connection, string[] files, string[] folders)
    {
        // Runs on the _actionCancellation token rather than an action scope's token, and
        // cancellation is rethrown while any other metadata failure only skips that file.
        var token = _actionCancellation.Token;
        await using var provider = await _providerFactory.ConnectAsync(connection, token);
        foreach (var path in files)
        {
            StorageItemMetadata metadata;
            try
            {
                metadata = await provider.Provider.GetMetadataAsync(path, token);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "File list could not read back {Path} of connection {ConnectionId} after it " +
                    "was uploaded", path, connection.ConnectionId);
                continue;
            }

            // Checked after each server read, because the list may have been torn down or switched
            // to another connection while waiting, and rows must not take another connection's
            // data.
            if (IsTornDown || connection != Connection)
            {
                return;
            }

            var row = RowAt(path);
            // A path whose row is gone or now shows a folder is skipped.
            if (row is not null && !row.IsFolder)
            {
                // Only size and date are replaced, and a value the server leaves null keeps the
                // row's current one, so a null size with 1024 shown keeps 1024.
                row.Refresh(row.Item with
                {
                    SizeInBytes = metadata.SizeInBytes ?? row.SizeInBytes,
                    LastModifiedAt = metadata.LastModifiedAt ?? row.LastModifiedAt
                });
            }
        }

        foreach (var folder in folders)
        {
            // Each walk is limited by FolderDetailBudget, and unlike the file reads it has no
            // catch, so an exception here ends the whole refresh.
            var contents = await RemoteFolderWalk.ReadAsync(provider.Provider, folder, FolderDetailBudget, token);
            if (IsTornDown || connection != Connection)
            {
                return;
            }

            var row = RowAt(folder);
            if (row is not null && row.IsFolder)
            {
                RememberFolderDetails(folder, contents.ToDetails(), row);
            }
        }
    }
}
