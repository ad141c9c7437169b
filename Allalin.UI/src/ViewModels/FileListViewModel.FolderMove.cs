/*
 * Moves or renames a folder on a remote storage, in one of two ways. RelocateFolderAsync first
 * refuses a destination inside the folder itself. If the storage can rename folders, it checks
 * that the destination name is free and makes one server call. Otherwise it hands off to
 * MoveAsync, which reads the folder's files and asks before overwriting. MoveAsync then either
 * queues one move per file or moves them one by one here, records the outcome, and updates the row
 * and the cached listings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;
using Allalin.Providers;
using Allalin.Security;

namespace Allalin.UI.ViewModels;

public partial class FileListViewModel : ViewModelBase, IStorageItemActions, IDisposable, IAsyncDisposable
{
    // The state of one queued edit.
    private enum QueuedEditState
    {
        Pending,
        RetryScheduled,
        Succeeded,
        Failed,
        Cancelled
    }

    /// <summary>A folder move or rename refused because something of the destination's name is already there.</summary>
    public static string FolderDestinationTakenText(string name, string verb) =>
        Localization.Localized.Format("Something named \"{0}\" is already there, so the folder was not {1}.", name, verb);

    /// <summary>
    /// Moves or renames a folder. A storage that renames folders itself (<see cref="CapabilityFlag.DirectoryRename"/>)
    /// does it in one call on the server; any other storage moves each file in it, through the transfer queue when
    /// that is on (<see cref="MoveAsync(StorageItemViewModel, string, ActionScope, string)"/>).
    /// </summary>
    private async Task<bool> RelocateFolderAsync(StorageItemViewModel item, string destinationPath, string verb, ActionScope scope)
    {
        // Moving a folder into itself or below itself could never finish, so it is refused before
        // any connection is opened.
        if (IsInsideFolder(destinationPath, item.Path))
        {
            ActionFailureMessage = FolderIntoItselfText;
            return false;
        }

        bool renamedOnTheServer;
        // The connection is disposed at the end of this block, before the per-file fallback runs,
        // so MoveAsync opens its own connection and two are never held at once here.
        await using (ConnectionProvider provider = await _providerFactory.ConnectAsync(scope.Connection, scope.Token))
        {
            if (!provider.Provider.SupportsCapability(CapabilityFlag.DirectoryRename))
            {
                renamedOnTheServer = false;
            }
            else
            {
                // A rename onto a name already taken would merge two folders or fail half way on the server, so it
                // is refused before anything is touched.
                var taken = await new RemoteExistenceCheck(provider.Provider, scope.Connection.ConnectionId, _logger)
                    .WhichMightBeThereAsync([destinationPath], ParentOf(destinationPath), scope.Token);
                // Only the destination path itself is checked; anything reported as possibly there
                // stops the rename.
                if (taken.Contains(destinationPath))
                {
                    ActionFailureMessage = FolderDestinationTakenText(LastSegmentOf(destinationPath), verb);
                    return false;
                }

                // Any verb other than "renamed" is shown as "Moving".
                string ongoing = verb == "renamed" ? "Renaming" : "Moving";
                ActionStatusMessage = $"{ongoing} {item.Name}...";
                Result moved;
                try
                {
                    // A single server call moves the whole folder with everything in it.
                    moved = await provider.Provider.MoveAsync(item.Path, destinationPath, scope.Token);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // Cancellation is excluded by the filter, so a cancelled rename propagates
                    // without a failure record, while any other exception is recorded and then
                    // rethrown unchanged.
                    RecordActivity(ActivityKind.Move, ActivityOutcome.Failure,
                        $"{ongoing} the folder to {destinationPath} failed{ActivityDetail(exception)}", scope, item.Path);
                    throw;
                }

                // Succeeded gets the noun form of the verb, "rename" or "move", for its message; a
                // false result is also written to the activity record.
                if (!Succeeded(moved.IsSuccess, moved.ErrorMessage, verb == "renamed" ? "rename" : "move", item, scope))
                {
                    RecordActivity(ActivityKind.Move, ActivityOutcome.Failure,
                        $"{ongoing} the folder to {destinationPath} failed{ActivityDetail(moved.ErrorMessage)}", scope, item.Path);
                    return false;
                }

                renamedOnTheServer = true;
            }
        }

        // Reached only when the storage lacks folder renaming; the success record and row update
        // below belong to the server path alone.
        if (!renamedOnTheServer)
        {
            return await MoveAsync(item, verb, scope, destinationPath);
        }

        // The verb is capitalised by its first letter, so "moved" becomes "Moved".
        RecordActivity(ActivityKind.Move, ActivityOutcome.Success,
            $"{char.ToUpperInvariant(verb[0])}{verb[1..]} the folder to {destinationPath}{OnThisComputer(scope)}.", scope, item.Path);

        // The row stays only if the folder lands in the listing on screen.
        if (LandsDirectlyIn(destinationPath, CurrentPath ?? scope.Connection.RootPath))
        {
            // The row keeps the old kind, size and modification time and takes only the new path
            // and last segment as its name.
            ReplaceRow(item, new StorageItem(destinationPath, LastSegmentOf(destinationPath), item.Kind, item.SizeInBytes, item.LastModifiedAt), scope);
        }
        else
        {
            RemoveRow(item, scope);
        }

        // Every listing under the old path is gone with it, and both parents changed.
        await EvictCacheAsync(scope, [item.Path, ParentOf(item.Path), ParentOf(destinationPath), destinationPath]);
        _logger.LogInformation("File list {Verb} the folder {Path} to {DestinationPath} of connection {ConnectionId} on the server",
            verb, item.Path, destinationPath, scope.Connection.ConnectionId);
        return true;
    }

    // Moves or renames a folder by moving each file in it, through the transfer queue when that is on.
    private async Task<bool> MoveAsync(StorageItemViewModel item, string verb, ActionScope scope, string destinationPath)
    {
        // The same guard as in RelocateFolderAsync, since this method can also be reached on its
        // own.
        if(IsInsideFolder(destinationPath, item.Path))
        {
            ActionFailureMessage = FolderIntoItselfText;
            return false;
        }
        await using ConnectionProvider provider = await _providerFactory.ConnectAsync(scope.Connection, scope.Token);

        // A null result stops the move with false before anything is changed.
        RemoteFolderContents? folder = await ReadFolderAsync(provider, item, scope, true, true);
        if(folder == null)
        {
            return false;
        }

        // a file in the folder still waiting on a conflict decision blocks the move
        if(HoldsSomethingAwaitingAConflictDecision(scope, folder, out string? awaitingPath))
        {
            // Moving a file whose conflict is still open would race with that decision, so the
            // whole folder waits.
            ActionFailureMessage = AwaitingConflictDecisionText(awaitingPath);
            return false;
        }

        // Each destination keeps the file's path below the folder, so "/a/docs/x/y.txt" moved from
        // "/a/docs" to "/b/papers" becomes "/b/papers/x/y.txt".
        List<(string SourcePath, string DestinationPath)> moves =
            folder.Files.Select(file => (file.Path, destinationPath + file.Path.Substring(item.Path.Length)))
                .ToList();

        // do they exist already? if yes, user has a chance to abort
        if(!await FolderOverwriteWasAcceptedAsync(provider, moves, destinationPath, scope))
        {
            return false;
        }

        // The connection is taken out of the scope here so the callback below, which may run after
        // this method returns, still knows which connection to clean up.
        ActiveConnection movedConnection = scope.Connection;
        // With the queue on, the method returns as soon as the edits are queued. Its result comes
        // from QueueEditsAsync, and the direct loop below is skipped.
        if(UseTransferQueue)
        {
            ActionScope movedScope = scope;
            StorageItemViewModel movedItem = item;
            IReadOnlyList<(TransferOperation Kind, string SourcePath, string DestinationPath)> edits = new List<(
                TransferOperation Kind,
                string SourcePath,
                string DestinationPath)>(moves.Select(move => (TransferOperation.Move, move.SourcePath,
                move.DestinationPath)));

            // the listings of every folder the move touches
            return await QueueEditsAsync(movedScope, movedItem, edits, verb, destinationPath,
                folder.StoppedAtTheItemLimit,
                [folder.FolderPath, .. folder.Folders, ParentOf(item.Path), ParentOf(destinationPath), destinationPath],
                // a store with real folders removes the emptied folder once the queue is done
                HasRealFolders(provider.Provider)
                    ? cancellation => RemoveEmptiedFolderAsync(movedConnection, item.Path, item.Name,
                          cancellation, verb)
                    : AnnounceRemovedAfter(movedConnection.ConnectionId, item.Path));
        }

        int movedCount = 0;
        string? inconsistency = null;
        string ongoingForm = verb == "renamed" ? "Renaming" : "Moving";
        try
        {
            // Files move one at a time, in listing order. The loop stops at the first failure, and
            // files already moved stay at the destination.
            foreach ((string SourcePath, string DestinationPath) in moves)
            {
                // Cancellation is checked between files, so it takes effect before the next move
                // starts.
                scope.Token.ThrowIfCancellationRequested();
                ActionStatusMessage = $"{char.ToUpperInvariant(verb[0])}{verb[1..^1]}ing {item.Name}... " +
                    $"({movedCount + 1} of {moves.Count})";
                Result moved = await provider.Provider.MoveAsync(SourcePath, DestinationPath, scope.Token);
                if(moved.IsFailure)
                {
                    // The partial result is kept as text and recorded once the loop has ended, so
                    // it names how many files moved before the failing one.
                    inconsistency = $"{ongoingForm} the folder to {destinationPath} stopped after " +
                        $"{FilesText(movedCount)} of {moves.Count}, " +
                        $"because {LastSegmentOf(SourcePath)} could not be moved" +
                        $"{ActivityDetail(moved.ErrorMessage)}";
                    _logger.LogWarning("File list could not move {Path} to {DestinationPath} of connection {ConnectionId}: " +
                        "{ErrorMessage}", SourcePath, DestinationPath, scope.Connection.ConnectionId, moved.ErrorMessage);
                    ActionFailureMessage = FolderActionFailureText(verb, LastSegmentOf(SourcePath), movedCount,
                        moved.ErrorMessage);
                    break;
                }

                movedCount++;
            }
        }
        catch(OperationCanceledException)
        {
            // A cancelled move is recorded with the count reached, then rethrown so the caller
            // sees the cancellation.
            RecordActivity(ActivityKind.Move, ActivityOutcome.Cancelled,
                $"{ongoingForm} the folder to {destinationPath} was stopped after {FilesText(movedCount)} of " +
                $"{moves.Count}.", scope, item.Path);
            throw;
        }
        catch(Exception exception)
        {
            // Any other exception is recorded with the count reached and rethrown; the row and
            // cache updates below are then skipped.
            RecordActivity(ActivityKind.Move, ActivityOutcome.Failure,
                $"{ongoingForm} the folder to {destinationPath} stopped after {FilesText(movedCount)} of " +
                $"{moves.Count}{ActivityDetail(exception)}", scope, item.Path);
            throw;
        }
        // The outcomes are checked in order: a stopped loop is a failure. A listing cut at the
        // item limit is a warning, because files beyond the limit were never moved. Anything else
        // is a success.
        if(inconsistency != null)
        {
            RecordActivity(ActivityKind.Move, ActivityOutcome.Failure, inconsistency, scope, item.Path);
        }
        else if(folder.StoppedAtTheItemLimit)
        {
            RecordActivity(ActivityKind.Move, ActivityOutcome.Warning,
                $"{char.ToUpperInvariant(verb[0])}{verb[1..]} {FilesText(movedCount)} of the folder to " +
                $"{destinationPath}{OnThisComputer(scope)}, but it holds more than Allalin counted, " +
                "so some are still where they were.", scope, item.Path);
        }
        else
        {
            RecordActivity(ActivityKind.Move, ActivityOutcome.Success,
                $"{char.ToUpperInvariant(verb[0])}{verb[1..]} the folder and the {FilesText(movedCount)} in it to " +
                $"{destinationPath}{OnThisComputer(scope)}.", scope, item.Path);
        }

        // a store with real folders loses the emptied folder too
        if(movedCount == moves.Count && !folder.StoppedAtTheItemLimit && HasRealFolders(provider.Provider))
        {
            // Removal is tried only when every listed file moved and the listing was complete,
            // since otherwise the folder still holds files. A non-null result is the reason the
            // folder was kept.
            string? keptBecause = await RemoveEmptiedFolderAsync(provider.Provider, item.Path, item.Name,
                scope.Token, verb);
            if(keptBecause != null)
            {
                _logger.LogWarning("File list moved every file out of {Path} of connection {ConnectionId} but kept " +
                    "the folder: {Reason}", item.Path, scope.Connection.ConnectionId, keptBecause);
            }
        }

        // the row stays only if the folder lands in the listing on screen
        if(movedCount == moves.Count && !folder.StoppedAtTheItemLimit)
        {
            // After a partial move the row is left as it was, because the folder still exists at
            // its old path.
            if(LandsDirectlyIn(destinationPath, CurrentPath ?? scope.Connection.RootPath))
            {
                ReplaceRow(item,
                    new StorageItem(destinationPath, LastSegmentOf(destinationPath), item.Kind, item.SizeInBytes, item.LastModifiedAt), scope);
            }
            else
            {
                RemoveRow(item, scope);
            }
        }
        // Cached listings are evicted whatever the outcome, since even a partial move changed both
        // trees.
        await EvictFolderTreeAsync(scope, folder, ParentOf(item.Path), ParentOf(destinationPath), destinationPath);

        _logger.LogInformation("File list {Verb} {MovedCount} of {FileCount} files from {Path} to {DestinationPath} " +
            "of connection {ConnectionId}",
            verb, movedCount, moves.Count, item.Path, destinationPath, scope.Connection.ConnectionId);
        // True only when every listed file moved; a stopped loop returns false after its failure
        // was recorded above.
        return movedCount == moves.Count;
    }
}
