using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;
using Allalin.Providers;

namespace Allalin.UI.ViewModels;

/// <summary>
/// The file area of the workspace.
/// </summary>
public partial class FileListViewModel : ViewModelBase, IStorageItemActions, IDisposable, IAsyncDisposable
{
    /// <summary>How long an upload may take to open its source before it is given up.</summary>
    internal static readonly TimeSpan DefaultUploadOpeningTimeout = TimeSpan.FromSeconds(30);

    /// <summary>How local paths compare: without case where the file system ignores it.</summary>
    private static readonly StringComparer LocalPathComparer =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>
    /// Runs <paramref name="previous"/>, then <paramref name="next"/>. A fault in
    /// <paramref name="previous"/> ends the sequence before <paramref name="next"/> is awaited.
    /// </summary>
    internal static async Task Serialized(Task previous, Task next)
    {
        // The await of previous throws first, so next's fault is never observed when both fail.
        await previous;
        await next;
    }

    /// <summary>
    /// Rewrites the text that was made in the previous language.
    /// </summary>
    protected override void RedrawForLanguage()
    {
        base.RedrawForLanguage();
        // The notice's wording is language-dependent, but it is NOT rebuilt by a language change, so
        // without this a pane already open keeps its copy in the language it was opened in.
        if (_cacheNoticeHandle is { } handle && CacheNoticeMessage != null)
        {
            // Rebuilt only while a notice shows; a handle with no message showing stays hidden.
            CacheNoticeMessage = NoticeFor(handle);
        }
        // Every status and stage string is frozen when it is made, so a row already on
        // screen would otherwise keep the language it was opened in until re-selected.
        foreach (StorageItemViewModel item in Items)
        {
            item.RefreshLocalizedText();
        }
        foreach (QueuedEditProgressViewModel edit in QueuedEdits)
        {
            edit.RefreshLocalizedText();
        }
        // The Type column sorts by wording that has just changed, so it is rebuilt.
        if (Sorting.Column == FileListSortColumn.Type)
        {
            // Other columns keep their order because their keys do not depend on wording.
            RebuildVisibleItems();
        }
        foreach (FileListSortHeader header in Sorting.Headers)
        {
            header.RefreshLocalizedText();
        }
        // Properties is rebuilt so its wording follows too.
        if (_propertiesBuild != null)
        {
            Properties = _propertiesBuild();
        }
    }

    partial void OnSearchTermChanged(string? value)
    {
        var term = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        // Whitespace-only input counts as no filter, and an unchanged trimmed term skips the
        // rebuild.
        if (string.Equals(term, _filter, StringComparison.Ordinal)) return;

        _filter = term;
        RebuildVisibleItems();
    }

    /// <summary>
    /// Everything the picker offered that names an actual file, with the reason anything was
    /// left out.
    /// </summary>
    internal static List<string> OnlyFilesOf(IReadOnlyList<string> localPaths, out string? refusal)
    {
        ArgumentNullException.ThrowIfNull(localPaths);

        var files = new List<string>(localPaths.Count);
        var seen = new HashSet<string>(LocalPathComparer);
        var sawFolder = false;
        var sawMissing = false;

        foreach (var path in localPaths)
        {
            // Blank entries are dropped without setting either refusal.
            if (string.IsNullOrWhiteSpace(path)) continue;

            // The folder test comes first because File.Exists is false for a folder, which would
            // otherwise be reported as missing.
            if (Directory.Exists(path)) { sawFolder = true; continue; }
            if (!File.Exists(path)) { sawMissing = true; continue; }

            var full = Path.GetFullPath(path);
            // Duplicates are judged on the full path, but the path is kept as the picker gave it;
            // the first spelling of a file wins.
            if (seen.Add(full)) files.Add(path);
        }

        // A picked folder is reported ahead of a missing file.
        refusal = sawFolder
            ? FolderPickedForFileUploadText
            : sawMissing ? PickedFileIsGoneText : null;
        return files;
    }

    /// <summary>
    /// Where each picked file goes. Pure, and each destination is taken only once.
    /// </summary>
    internal static List<PendingUpload> PlanUploads(IReadOnlyList<string> localPaths, string folder)
    {
        ArgumentNullException.ThrowIfNull(localPaths);

        var uploads = new List<PendingUpload>(localPaths.Count);
        var taken = new HashSet<string>(StringComparer.Ordinal);

        foreach (var source in localPaths)
        {
            if (string.IsNullOrWhiteSpace(source)) continue;

            // The last segment, free of whichever separator the path was picked with.
            var name = Path.GetFileName(source.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // A bare root such as "/" still yields no name after trimming and is skipped.
            if (string.IsNullOrWhiteSpace(name)) continue;

            var destination = Join(folder, name);
            // A second file with the same name into the same folder is dropped, so the first one
            // picked wins; comparison is ordinal, so names differing only in case both go.
            if (taken.Add(destination)) uploads.Add(new PendingUpload(source, name, destination));
        }

        return uploads;
    }

    /// <summary>
    /// Where each file of an uploaded folder goes: under the folder's own name inside the
    /// destination folder.
    /// </summary>
    internal static List<PendingUpload> PlanFolderUploads(LocalFolderUploadPlan plan, string folder)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var uploads = new List<PendingUpload>(plan.Files.Count);
        var taken = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in plan.Files)
        {
            if (string.IsNullOrWhiteSpace(file.RelativePath)) continue;

            // With folder name "Trip" and relative path "day1/a.jpg", the name is
            // "Trip/day1/a.jpg" and, into "Photos", the destination "Photos/Trip/day1/a.jpg".
            var name = Join(plan.FolderName, file.RelativePath);
            var destination = Join(folder, name);
            if (taken.Add(destination))
            {
                uploads.Add(new PendingUpload(file.LocalPath, name, destination));
            }
        }
        return uploads;
    }

    /// <summary>
    /// Where each file of a dropped selection goes, each destination taken only once.
    /// </summary>
    internal static List<PendingUpload> PlanDroppedUploads(LocalDropPlan plan, string folder)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var uploads = new List<PendingUpload>(plan.Files.Count);
        var taken = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in plan.Files)
        {
            if (string.IsNullOrWhiteSpace(file.RelativePath)) continue;

            // A dropped file keeps its relative path below the target, without a containing folder
            // name added as a folder upload does.
            var destination = Join(folder, file.RelativePath);
            if (taken.Add(destination))
            {
                uploads.Add(new PendingUpload(file.LocalPath, file.RelativePath, destination));
            }
        }
        return uploads;
    }

    /// <summary>
    /// What a dropped selection came to, as one sentence, followed by whatever was skipped.
    /// </summary>
    /// <param name="plan">The dropped selection.</param>
    /// <param name="fileCount">The number of files the selection holds.</param>
    internal static string DropSummary(LocalDropPlan plan, int fileCount)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var what = fileCount == 1 ? "1 file" : $"{fileCount} files";
        var unreadable = plan.UnreadableFolders.Count == 0
            ? string.Empty
            : plan.UnreadableFolders.Count == 1
                ? " 1 folder could not be read and was skipped."
                : $" {plan.UnreadableFolders.Count} folders could not be read and were skipped.";
        var missing = plan.Missing.Count == 0
            ? string.Empty
            : plan.Missing.Count == 1
                ? " 1 item is no longer on this computer and was skipped."
                : $" {plan.Missing.Count} items are no longer on this computer and were skipped.";
        var capped = plan.StoppedAtTheFileLimit
            ? $" More than {50000} files were dropped, so only the first were taken - "
              + "drop the rest separately."
            : string.Empty;
        return $"{what} from {plan.DroppedDescription}.{unreadable}{missing}{capped}";
    }

    /// <summary>
    /// The text of the drop surface, kept apart from the view so the wording can be checked. The
    /// target is named unless it is the top of the connection.
    /// </summary>
    internal static string DropTargetText(string folder)
    {
        return folder.Length == 0
            ? "Drop here to send this into the top of this connection"
            : "Drop here to send this into \"" + LastSegmentOf(folder) + "\"";
    }

    /// <summary>
    /// The completed text of a cross-connection drop, naming the folder it landed in.
    /// </summary>
    internal static string DropMoveSummary(int movedCount, string folder)
    {
        var what = movedCount == 1 ? "1 item" : $"{movedCount} items";
        var where = folder.Length == 0 ? "the top of this connection" : "\"" + LastSegmentOf(folder) + "\"";
        return what + " moved into " + where + ".";
    }

    /// <summary>
    /// The drag vocabulary's file name: the file's own name for one, a count for more.
    /// </summary>
    internal static string DragOutName(IReadOnlyList<StorageItemViewModel> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        // Reads rows[0] unguarded, so an empty list throws; with three rows this gives "x.txt and
        // 2 others".
        return rows.Count == 1 ? rows[0].Name : $"{rows[0].Name} and {rows.Count - 1} others";
    }

    /// <summary>
    /// The sentence for an upload that turned up nothing to send. Says why, because either reading
    /// produces the same empty plan and "empty folder" alone misstates an unreadable one.
    /// </summary>
    internal static string EmptyFolderText(LocalFolderUploadPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var gaps = plan.UnreadableFolders.Count == 0
            ? string.Empty
            : plan.UnreadableFolders.Count == 1
                ? " 1 folder inside it could not be read."
                : $" {plan.UnreadableFolders.Count} folders inside it could not be read.";
        return $"\"{plan.FolderName}\" holds no files, so there was nothing to upload.{gaps}";
    }

    /// <summary>
    /// What an uploaded folder came to, as one sentence. The folder's name leads.
    /// </summary>
    /// <param name="plan">The uploaded folder.</param>
    /// <param name="fileCount">The number of files the folder holds.</param>
    internal static string FolderUploadSummary(LocalFolderUploadPlan plan, int fileCount)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var what = fileCount == 1 ? "1 file" : $"{fileCount} files";
        var unreadable = plan.UnreadableFolders.Count == 0
            ? string.Empty
            : plan.UnreadableFolders.Count == 1
                ? " 1 folder could not be read and was skipped."
                : $" {plan.UnreadableFolders.Count} folders could not be read and were skipped.";
        var capped = plan.StoppedAtTheFileLimit
            ? $" That folder holds more than {50000} files, so only the first "
              + "were taken - upload the rest separately."
            : string.Empty;
        return $"{what} from \"{plan.FolderName}\".{unreadable}{capped}";
    }

    /// <summary>
    /// The sentence for a remote folder that turned up nothing to act on, naming the reason.
    /// </summary>
    internal static string EmptyRemoteFolderText(string folderName)
    {
        return $"\"{folderName}\" holds no files, so there was nothing to do. An empty folder is not stored as anything a provider can act on.";
    }

    /// <summary>
    /// What a failed folder action came to. The same shape as the upload sentence - name it, report
    /// the progress made, then the same stopped-at-the-first-failure reassurance.
    /// </summary>
    internal static string FolderActionFailureText(string verb, string name, int alreadyDone, string providerMessage)
    {
        // The count is of files finished before the failing one, so 2 reads "2 files were moved
        // before it."
        var done = alreadyDone switch
        {
            0 => "Nothing was " + verb + ".",
            1 => "1 file was " + verb + " before it.",
            _ => $"{alreadyDone} files were {verb} before it.",
        };
        // A blank provider message is replaced with the general failure text so the sentence never
        // ends empty.
        var message = string.IsNullOrWhiteSpace(providerMessage) ? ActionFailureText : providerMessage;
        return $"\"{name}\" could not be {verb}. {done} {FolderActionStoppedGuidance} {message}";
    }

    /// <summary>
    /// What a downloaded folder came to, as one sentence.
    /// </summary>
    internal static string FolderDownloadSummary(string folderName, int fileCount)
    {
        return fileCount == 1
            ? "1 file from \"" + folderName + "\"."
            : $"{fileCount} files from \"{folderName}\".";
    }

    /// <summary>
    /// What an upload into a folder came to, as one sentence: the count, then where.
    /// </summary>
    internal static string UploadIntoSummary(string folderName, int fileCount)
    {
        return fileCount == 1
            ? "1 file into \"" + folderName + "\"."
            : $"{fileCount} files into \"{folderName}\".";
    }

    /// <summary>
    /// Whether a path names something kept under the folder. Pure, so the boundary it draws can be
    /// checked without a connection.
    /// </summary>
    /// <remarks>
    /// Segment-exact: everything is inside the top of the connection, and the folder itself counts
    /// as inside it. A path merely starting with the folder's name does not count, which is what
    /// stops <c>Photos 2025</c> being inside <c>Photos</c>.
    /// </remarks>
    internal static bool IsInsideFolder(string candidate, string folder)
    {
        // Surrounding whitespace and slashes go from both sides, so "/Photos/" and "Photos"
        // compare equal.
        var path = candidate.Trim().Trim('/');
        var root = folder.Trim().Trim('/');
        // An empty folder is the top of the connection, which holds every path.
        if (root.Length == 0) return true;

        // Segment-exact: with folder "Photos", "Photos/a.jpg" is inside and "Photos 2025/a.jpg" is
        // not, because the match needs the trailing "/".
        return string.Equals(path, root, StringComparison.Ordinal)
               || path.StartsWith(root + "/", StringComparison.Ordinal);
    }

    /// <summary>
    /// Where a provider-relative path lands on this computer: joined under
    /// <paramref name="root"/> one segment at a time. Pure. A path that would resolve
    /// outside <paramref name="root"/> is refused with an <see cref="IOException"/>.
    /// </summary>
    internal static string LocalPathUnder(string root, string relativePath)
    {
        var result = root;
        // Empty segments are dropped, so "a//b/" and "/a/b" both give two segments; with none at
        // all the root itself comes back.
        foreach (var segment in relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            // A rooted segment makes Path.Combine discard what came before it, which the check
            // below then refuses.
            result = Path.Combine(result, segment);
        }

        // Splitting on '/' alone leaves a segment like ".." or one carrying a backslash intact, so
        // the joined result is checked after it is built, not before.
        if (!StaysUnder(root, result))
        {
            throw new IOException($"\"{relativePath}\" does not name a place inside the local folder.");
        }
        return result;
    }

    /// <summary>Whether <paramref name="path"/> resolves to <paramref name="root"/> or somewhere beneath it.</summary>
    private static bool StaysUnder(string root, string path)
    {
        // An empty path resolves against the working directory, so both sides are taken to full
        // form before comparison; ".." segments are collapsed here, which is what catches a
        // relative path climbing out.
        var baseFull = Path.GetFullPath(root.Length == 0 ? "." : root);
        var full = Path.GetFullPath(path.Length == 0 ? "." : path);
        var trimmedBase = Path.TrimEndingDirectorySeparator(baseFull);
        var trimmedFull = Path.TrimEndingDirectorySeparator(full);
        // The root itself counts as under the root, matched after trailing separators are dropped
        // from both sides.
        if (LocalPathComparer.Equals(trimmedFull, trimmedBase)) return true;

        var prefix = trimmedBase + Path.DirectorySeparatorChar;
        // A root such as "C:\" or "/" already ends in its separator and cannot be trimmed, so it
        // is its own prefix instead of gaining a second separator.
        if (Path.EndsInDirectorySeparator(baseFull) && trimmedBase.Length == baseFull.Length)
        {
            prefix = baseFull;
        }
        // The prefix ends in a separator, so "C:\data" does not admit "C:\database"; the length
        // check keeps the bare prefix from counting as beneath it.
        return full.Length > prefix.Length
               && LocalPathComparer.Equals(full[..prefix.Length], prefix);
    }

    /// <summary>
    /// Whether a just-dropped destination is one directly inside this folder, which is the only
    /// kind of change the listing can express. Pure, so the boundary can be checked.
    /// </summary>
    internal static bool LandsDirectlyIn(string destinationPath, string folder)
    {
        // Only a direct child matches: "Photos/a.jpg" lands in "Photos", "Photos/Trip/a.jpg" does
        // not.
        return string.Equals(ParentOf(destinationPath), folder.Trim().Trim('/'), StringComparison.Ordinal);
    }

    /// <summary>
    /// The last segment of a relative path.
    /// </summary>
    internal static string LastSegmentOf(string path)
    {
        var trimmed = path.Trim('/');
        var separator = trimmed.LastIndexOf('/');
        // "a/b/c/" gives "c"; a path without '/' comes back trimmed whole.
        return separator < 0 ? trimmed : trimmed[(separator + 1)..];
    }

    /// <summary>
    /// What an upload that stopped partway came to. The granularity is the file, so the sentence can be
    /// exact about how much of the batch already exists remotely.
    /// </summary>
    internal static string UploadFailureText(string name, int alreadyUploaded, string providerMessage)
    {
        var done = alreadyUploaded switch
        {
            0 => "Nothing was uploaded.",
            1 => "1 file was uploaded before it.",
            _ => $"{alreadyUploaded} files were uploaded before it.",
        };
        // A blank provider message is replaced with the general failure text so the sentence never
        // ends empty.
        var message = string.IsNullOrWhiteSpace(providerMessage) ? ActionFailureText : providerMessage;
        return $"\"{name}\" could not be uploaded. {done} {UploadStoppedGuidance} {message}";
    }

    /// <summary>Opens a local file to be read from start to end, leaving it readable to others.</summary>
    private static Stream OpenForReading(string localPath)
    {
        // Reading with FileShare.Read lets other readers in but refuses writers for as long as the
        // upload holds the file.
        return new FileStream(localPath, new FileStreamOptions
        {
            Mode = FileMode.Open,
            Access = FileAccess.Read,
            Share = FileShare.Read,
            Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
        });
    }

    /// <summary>
    /// The sentence for an item that waits on a conflict the user has not resolved yet.
    /// </summary>
    internal static string AwaitingConflictDecisionText(string name)
    {
        return $"\"{name}\" is waiting for you to resolve a conflict, so Allalin will not act on it until you have chosen which copy to keep. Everything else here is unaffected.";
    }

    /// <summary>
    /// The folder part of a relative path, empty for something at the top.
    /// </summary>
    internal static string ParentOf(string path)
    {
        var trimmed = path.Trim('/');
        var separator = trimmed.LastIndexOf('/');
        // "a/b/c" gives "a/b"; "c" or "/c/" gives the empty top.
        return separator < 0 ? string.Empty : trimmed[..separator];
    }

    /// <summary>
    /// A name joined under a folder, both free of surrounding slashes.
    /// </summary>
    internal static string Join(string folder, string name)
    {
        var parent = folder.Trim().Trim('/');
        var child = name.Trim().Trim('/');
        // With an empty folder the child stands alone, so the result never starts with "/".
        return parent.Length == 0 ? child : parent + "/" + child;
    }

    /// <summary>One file of a queued edit and how it went.</summary>
    private sealed class QueuedEditPart
    {
        public QueuedEditPart(int order, string name)
        {
            Order = order;
            Name = name;
        }

        public int Order { get; }

        public string Name { get; }

        public QueuedEditState State { get; set; }

        public string? Message { get; set; }
    }

    /// <summary>An edit whose files were handed to the transfer queue one part at a time.</summary>
    private sealed class QueuedEdit
    {
        public QueuedEdit(
            ActiveConnection connection,
            string folder,
            StorageItemViewModel row,
            string verb,
            string? newPath,
            bool keepRow,
            string[] foldersToEvict,
            int planned,
            CancellationToken teardown)
        {
            Connection = connection;
            Folder = folder;
            Row = row;
            Verb = verb;
            NewPath = newPath;
            KeepRow = keepRow;
            FoldersToEvict = foldersToEvict;
            Planned = planned;
            // Linked to the teardown token, so closing the pane stops every part of the edit as
            // well.
            Stopping = CancellationTokenSource.CreateLinkedTokenSource(teardown);
            Parts = new Dictionary<Guid, QueuedEditPart>();
        }

        public ActiveConnection Connection { get; }

        public string Folder { get; }

        public StorageItemViewModel Row { get; }

        public string Verb { get; }

        public string? NewPath { get; }

        public bool KeepRow { get; }

        public string[] FoldersToEvict { get; }

        public int Planned { get; }

        public CancellationTokenSource Stopping { get; }

        public Dictionary<Guid, QueuedEditPart> Parts { get; }

        public QueuedEditProgressViewModel? Progress { get; set; }

        public bool ProgressPosted { get; set; }

        public bool AllQueued { get; set; }

        public bool Incomplete { get; set; }

        public bool Finished { get; set; }

        public bool StopRequested { get; set; }

        public string? ShownFailure { get; set; }

        public Func<CancellationToken, Task<string>>? AfterAllSucceeded { get; init; }

        public string? FollowUpFailure { get; set; }

        public QueuedEditCounts Counts()
        {
            var succeeded = 0;
            var failed = 0;
            var cancelled = 0;
            var retrying = 0;
            foreach (var part in Parts.Values)
            {
                switch (part.State)
                {
                    case QueuedEditState.Succeeded:
                        succeeded++;
                        break;
                    case QueuedEditState.Failed:
                        failed++;
                        break;
                    case QueuedEditState.Cancelled:
                        cancelled++;
                        break;
                    case QueuedEditState.RetryScheduled:
                        retrying++;
                        break;
                }
            }
            // The last flag is true while parts are still being handed over, so the counts can
            // trail Planned until AllQueued is set.
            return new QueuedEditCounts(Planned, Parts.Count, succeeded, failed, cancelled, retrying, !AllQueued);
        }
    }

    /// <summary>A file copied from one connection into another.</summary>
    private sealed record CrossConnectionFile(string SourcePath, string Name, string DestinationPath);

    /// <summary>The connection an action runs against and the token that stops it.</summary>
    private sealed class ActionScope : IDisposable
    {
        private readonly CancellationTokenSource _cancellation;

        public ActionScope(ActiveConnection connection, CancellationToken teardown)
        {
            Connection = connection;
            // Linked to the teardown token, so closing the pane also stops this action; disposing
            // leaves the teardown token untouched.
            _cancellation = CancellationTokenSource.CreateLinkedTokenSource(teardown);
        }

        public ActiveConnection Connection { get; }

        public CancellationToken Token => _cancellation.Token;

        public void Dispose()
        {
            _cancellation.Dispose();
        }
    }

    /// <summary>An open folder listing and the provider it reads from.</summary>
    private sealed class Listing : IAsyncDisposable
    {
        private readonly CancellationTokenSource _cancellation = new();
        private ConnectionProvider? _provider;

        public IAsyncEnumerator<Allalin.Core.StorageItem>? Items { get; private set; }

        public bool IsClosed { get; private set; }

        /// <summary>
        /// Once closed, the source is disposed, so an already-cancelled token is handed out instead
        /// of touching it.
        /// </summary>
        public CancellationToken Token => IsClosed ? new CancellationToken(true) : _cancellation.Token;

        public void Adopt(FolderListingHandle handle)
        {
            _provider = handle.Provider;
            Items = handle.Items;
        }

        public void Cancel()
        {
            // Cancelling a disposed source throws, so cancellation is skipped once closed.
            if (!IsClosed)
            {
                _cancellation.Cancel();
            }
        }

        public async ValueTask CloseItemsAsync()
        {
            var items = Items;
            // Items is cleared before disposal so a second call finds nothing to dispose.
            Items = null;
            if (items != null)
            {
                await items.DisposeAsync();
            }
        }

        public async ValueTask DisposeAsync()
        {
            // A second dispose does nothing.
            if (IsClosed) return;

            try
            {
                await CloseItemsAsync();
            }
            finally
            {
                // Marked closed in finally, so even a failing enumerator dispose still releases
                // the token source and provider.
                IsClosed = true;
                var provider = _provider;
                _provider = null;
                _cancellation.Dispose();
                if (provider != null)
                {
                    await provider.DisposeAsync();
                }
            }
        }
    }
}
