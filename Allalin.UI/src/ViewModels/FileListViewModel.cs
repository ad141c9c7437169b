/*
 * Backs a pane that lists one folder of a connection, either a remote storage or this computer,
 * and runs file actions on it. The code here covers copy and paste within one connection.
 * PasteCopiedItemsAsync sends items from another connection, or from the other kind of pane, on to
 * MoveCarriedItemsAsync. Otherwise it copies each item through PerformAsync, which supplies the
 * ActionScope. CopyWithinConnectionCoreAsync then picks a destination name, using
 * FreeCopyPathAsync and CopyNameFor when the item is already in that folder. It hands each file or
 * folder to CopyFileToAsync or CopyFolderToAsync, which either queue edits on the Transfer Queue
 * or copy directly through ProviderCopy, record the outcome in the activity log, evict cached
 * listings and show the new rows.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;
using System.Collections.ObjectModel;

namespace Allalin.UI.ViewModels;

public partial class FileListViewModel : ViewModelBase, IStorageItemActions, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Upper bound for the loop in FreeCopyPathAsync: copy numbers 1 through 100 are tried, and if
    /// every one is taken the copy stops with NoFreeCopyNameText.
    /// </summary>
    internal const int MostCopyNamesTried = 100;
    public const int PageSize = 200;
    public const int PrefetchThreshold = 40;

    internal const string ListFailureMessage =
        "Allalin could not list this folder. The details are in the log.";

    internal const string ActionFailureText =
        "Allalin could not finish that action. The details are in the log.";

    /// <summary>
    /// Begins with a space so it reads on directly after whatever text is placed in front of it.
    /// </summary>
    internal const string AwaitingConflictDecisionGuidance =
        " is waiting for you to resolve a conflict, so Allalin will not act on it "
        + "until you have chosen which copy to keep. Everything else here is unaffected.";

    internal const string PartialDownloadSuffix = ".allalin-partial";

    internal const string PathNotCopiedText =
        "Allalin could not put that path on this computer's clipboard. "
        + "Select the path in Properties and copy it from there instead.";

    internal const string NothingToPasteText =
        "There is nothing to paste. Copy files in your file manager to upload "
        + "them here, or cut items in Allalin to move them here.";

    internal const string NothingToUploadText =
        "Allalin could not work out a name to upload any of those files under, "
        + "so nothing was sent.";

    internal const string FolderPickedForFileUploadText =
        "Upload File sends files only, so the folder that was picked was left out. "
        + "Use Upload folder to send a folder and everything in it.";

    internal const string PickedFileIsGoneText =
        "That file is no longer on this computer, so nothing was sent.";

    internal const string FilePickedForFolderUploadText =
        "Upload folder sends a folder and everything in it, and a file was picked. "
        + "Use Upload File to send a single file.";

    internal const string PreparingUploadText = "Opening this connection to upload...";
    internal const string UploadStoppedGuidance = "Allalin stopped there, so nothing after it was sent.";
    internal const string QueuedText = "Added to the Transfer Queue. Watch its progress in the Transfers drawer.";

    internal const string FolderUploadUnreadableText =
        "Allalin could not read that folder. It may have been moved, removed, or "
        + "this account may not be allowed to open it.";

    internal const string LocalFolderUnwritableText =
        "Allalin could not make the folders it needs on this computer. Check there "
        + "is room and that the destination can be written to.";

    internal const string FolderIntoItselfText =
        "A folder cannot be moved inside itself. Pick a folder that is not underneath it.";

    internal const string FolderActionStoppedGuidance =
        "Allalin stopped there, so nothing after it was touched.";

    internal const string NothingUsableWasDroppedText =
        "Allalin found nothing it could send in what was dropped. A folder with no "
        + "files in it, and an item that is no longer on this computer, both have "
        + "nothing to upload.";

    internal const string DroppedItemsUnreadableText =
        "Allalin could not read what was dropped. It may have been moved, removed, or "
        + "this account may not be allowed to open it.";

    internal const string DropFromAnotherConnectionText =
        "Those items belong to a different Connection, so Allalin will not move them here. "
        + "Drag them across instead to copy them, which leaves the originals where they are.";

    internal const string DropAcrossLocalAndRemoteText =
        "One of those panes is showing this computer and the other a remote storage, so a cut "
        + "cannot be moved between them. Drag the items across instead, which uploads or "
        + "downloads a copy through the Transfer Queue.";

    internal const string DroppedOutsideTheLocalFolderText =
        "Allalin could not tell where on this computer those items came from, so nothing was sent. "
        + "Drag them again from inside the folder this pane is showing.";

    internal const string DroppedItemIsGoneText =
        "Allalin could not find what was dragged in this folder any more, so nothing was moved. "
        + "Refresh and try again.";

    internal const string DroppedWhereItAlreadyIsText =
        "Nothing was moved, because that is the folder it is already in.";

    internal const int FolderDetailBudget = 1000;
    internal const int FolderDetailConcurrency = 2;

    private readonly ConnectionProviderFactory _providerFactory;
    private readonly CachedListingService _listings;
    private readonly FileActionPrompts _prompts;
    private readonly PendingConflicts? _conflicts;
    private readonly TransferQueueController? _transfers;
    private readonly StorageClipboard? _clipboard;
    private readonly SystemClipboard? _systemClipboard;
    private readonly CrossConnectionTransfers? _crossConnection;
    private readonly IUiDispatcher? _dispatcher;
    private readonly ActivityLog? _activity;
    private readonly ShareLinks? _shareLinks;
    private readonly VersionHistory? _versionHistory;

    private readonly Dictionary<Guid, string> _watchedTransfers = [];
    private readonly Dictionary<Guid, QueuedEdit> _queuedEdits = [];
    /// <summary>
    /// Ordinal comparers here and in the sets below make paths that differ only in letter case
    /// separate entries.
    /// </summary>
    private readonly HashSet<string> _adoptedPaths = new(StringComparer.Ordinal);
    private readonly HashSet<string> _removedPaths = new(StringComparer.Ordinal);
    private readonly object _removalLock = new();
    private Task _removals = Task.CompletedTask;
    private readonly List<(Guid ConnectionId, string Path)> _pendingRemovedRows = [];
    private bool _removedRowsPosted;

    private readonly object _followUpLock = new();
    private Task _editFollowUps = Task.CompletedTask;

    private readonly HashSet<string> _pendingReadBacks = new(StringComparer.Ordinal);
    private readonly HashSet<string> _pendingFolderLooks = new(StringComparer.Ordinal);
    private Task _readBacks = Task.CompletedTask;
    private readonly object _watchLock = new();
    private ActiveConnection? _readBackConnection;
    private bool _readingBack;
    private bool _localDownloadLanded;

    private readonly CancellationTokenSource _actionCancellation = new();

    /// <summary>
    /// Both the initial and the maximum count are FolderDetailConcurrency, so at most two holders
    /// can be inside at once.
    /// </summary>
    private readonly SemaphoreSlim _folderDetailSlots = new(FolderDetailConcurrency, FolderDetailConcurrency);
    private readonly Dictionary<string, FolderDetails> _folderDetails = new(StringComparer.Ordinal);
    private readonly HashSet<string> _folderDetailsInFlight = new(StringComparer.Ordinal);
    private readonly object _folderDetailLock = new();
    private CancellationTokenSource _folderDetailCancellation = new();
    private readonly List<Task> _folderDetailWork = [];

    private int _propertiesGeneration;
    private string? _propertiesPath;
    private Func<StorageItemProperties>? _propertiesBuild;

    private readonly ILogger<FileListViewModel> _logger;
    private Listing? _listing;
    private bool _prefetching;

    private readonly object _browseLock = new();
    private Task _browses = Task.CompletedTask;

    private Task _releases = Task.CompletedTask;
    private bool _disposed;

    private FolderListingHandle? _cacheNoticeHandle;

    public FileListSorting Sorting { get; } = new();
    public ObservableCollection<StorageItemViewModel> Items { get; } = [];
    public ObservableCollection<StorageItemViewModel> VisibleItems { get; } = [];
    private string? _filter;

    internal TimeSpan UploadOpeningTimeout { get; set; } = DefaultUploadOpeningTimeout;
    public ObservableCollection<QueuedEditProgressViewModel> QueuedEdits { get; } = [];

    internal TimeSpan ReadBackDelay { get; set; } = TimeSpan.FromMilliseconds(400);

    public FileListViewModel(
        ConnectionProviderFactory providerFactory,
        CachedListingService listings,
        FileActionPrompts prompts,
        ILogger<FileListViewModel> logger,
        PendingConflicts? conflicts = null,
        TransferQueueController? transfers = null,
        StorageClipboard? clipboard = null,
        SystemClipboard? systemClipboard = null,
        CrossConnectionTransfers? crossConnection = null,
        IUiDispatcher? dispatcher = null,
        ActivityLog? activity = null,
        ShareLinks? shareLinks = null,
        VersionHistory? versionHistory = null)
    {
        // Only these four dependencies are required. Every later parameter defaults to null and
        // leaves its field null.
        ArgumentNullException.ThrowIfNull(providerFactory);
        ArgumentNullException.ThrowIfNull(listings);
        ArgumentNullException.ThrowIfNull(prompts);
        ArgumentNullException.ThrowIfNull(logger);
        _providerFactory = providerFactory;
        _listings = listings;
        _prompts = prompts;
        _logger = logger;
        _conflicts = conflicts;
        _transfers = transfers;
        _clipboard = clipboard;
        _systemClipboard = systemClipboard;
        _crossConnection = crossConnection;
        _dispatcher = dispatcher;
        _activity = activity;
        _shareLinks = shareLinks;
        _versionHistory = versionHistory;
        // The queue's change events are only subscribed when a transfer queue was supplied.
        if (_transfers is not null)
            _transfers.TransferChanged += OnQueuedTransferChanged;
        // These handlers are instance methods, so the listing service, Items and Sorting keep a
        // reference to this view model for as long as the handlers stay attached.
        _listings.ItemsRemoved += OnRemoteItemRemoved;
        Items.CollectionChanged += OnItemsChanged;
        Sorting.Changed += OnSortingChanged;
        RedrawWhenTheLanguageChanges();
    }

    internal static string CopyNameSuffix => Localization.Localized.Of(" (copy)");

    internal static string NoFreeCopyNameText(string name) =>
        Localization.Localized.Format("Allalin could not find a free name for a copy of \"{0}\" in this folder.", name);

    /// <summary>
    /// An empty folder path is shown as "/", so copies made at the top of a connection read as
    /// "into "/"".
    /// </summary>
    internal static string CopiedText(int count, string folder) =>
        count == 1
            ? Localization.Localized.Format("Copied 1 item into \"{0}\".", folder.Length == 0 ? "/" : folder)
            : Localization.Localized.Format("Copied {0} items into \"{1}\".", count, folder.Length == 0 ? "/" : folder);

    /// <summary>
    /// Builds the name for the given copy number by putting the localized suffix before the last
    /// extension. For example, "report.pdf" with 1 gives "report (copy).pdf". With 2, the suffix
    /// without its last character, " (copy", gets " 2" and then ")" added, which gives "report
    /// (copy 2).pdf".
    /// </summary>
    internal static string CopyNameFor(string name, int copyNumber)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentOutOfRangeException.ThrowIfLessThan(copyNumber, 1);
        var suffix = CopyNameSuffix;
        var marker = copyNumber == 1
            ? suffix
            : $"{suffix[..^1]} {copyNumber}{suffix[^1]}";
        // A dot at index 0, as in ".bashrc", or a trailing dot, as in "notes.", is not treated as
        // an extension, so the marker is appended: ".bashrc (copy)".
        var dot = name.LastIndexOf('.');
        return dot > 0 && dot != name.Length - 1
            ? name[..dot] + marker + name[dot..]
            : name + marker;
    }

    private Task PasteCopiedItemsAsync(StorageItemDragPayload? payload)
    {
        // Does nothing without a payload or connection, after teardown, or while IsUploading is
        // set. That includes the span of an earlier paste that is still copying.
        if (payload is null || Connection is null || IsTornDown || IsUploading)
            return Task.CompletedTask;
        // Items from another connection, or from the other side of a local/remote pair, cannot be
        // copied server-side here, so they go through the move path with its own rules.
        if (CarriesTheOtherSide(payload) || payload.ConnectionId != Connection.ConnectionId)
            return MoveCarriedItemsAsync(payload, null, false, true);
        var folder = FolderForDrop(null);
        return PerformAsync("paste a copy", folder, scope => CopyWithinConnectionCoreAsync(payload, folder, scope), null);
    }

    private async Task CopyWithinConnectionCoreAsync(StorageItemDragPayload payload, string folder, ActionScope scope)
    {
        // Prefers the row currently shown at each path and builds a detached row when the item is
        // not in this listing.
        var rows = payload.Items.Select(item => RowAt(item.Path) ?? DetachedRowFor(item)).ToList();
        // Raised for the whole batch so a second paste is refused until this one ends. The finally
        // resets it even on cancellation or failure.
        IsUploading = true;
        var copied = 0;
        try
        {
            // One provider connection serves every item in the batch and is disposed when the
            // method leaves the try block.
            await using var provider = await _providerFactory.ConnectAsync(scope.Connection, scope.Token);
            foreach (var row in rows)
            {
                scope.Token.ThrowIfCancellationRequested();
                // An item waiting on a conflict stops the batch. Items copied before it stay, and
                // items after it are not tried.
                if (IsAwaitingConflictDecision(row))
                {
                    ActionFailureMessage = AwaitingConflictDecisionText(row.Name);
                    break;
                }
                // Copying into the folder the item already sits in needs a distinct name. Any
                // other folder keeps the original name.
                var destination = AlreadyIn(row, folder)
                    ? await FreeCopyPathAsync(provider, folder, row.Name, scope)
                    : Join(folder, row.Name);
                if (destination is null)
                {
                    ActionFailureMessage = NoFreeCopyNameText(row.Name);
                    break;
                }
                var wasCopied = row.IsFolder
                    ? await CopyFolderToAsync(provider, row, destination, scope)
                    : await CopyFileToAsync(provider, row, destination, scope);
                // The callee has already set the failure message or the user declined an
                // overwrite, so the remaining items are skipped.
                if (!wasCopied)
                    break;
                copied++;
            }
        }
        finally
        {
            IsUploading = false;
        }
        // When nothing was copied there is no notice and no log line; any failure message set
        // above stands alone.
        if (copied == 0)
            return;
        // Uses ??= so a notice already set during the copy is not replaced by the summary.
        ActionNoticeMessage ??= CopiedText(copied, folder);
        _logger.LogInformation(
            "File list copied {CopiedCount} of {HeldCount} items into {Path} of connection {ConnectionId}",
            copied, rows.Count, folder, scope.Connection.ConnectionId);
    }

    private async Task<string?> FreeCopyPathAsync(ConnectionProvider provider, string folder, string name, ActionScope scope)
    {
        // Tries candidates in order and returns the first free one, e.g. "a (copy).txt" is taken
        // so "a (copy 2).txt" is checked next.
        for (var copyNumber = 1; copyNumber <= MostCopyNamesTried; copyNumber++)
        {
            var candidate = Join(folder, CopyNameFor(name, copyNumber));
            // The in-memory row check runs first. Because of &&, the provider is only asked about
            // a candidate no shown row already occupies.
            if (RowAt(candidate) is null && !await MightAlreadyBeThereAsync(provider, candidate, scope))
                return candidate;
        }
        return null;
    }

    private async Task<bool> CopyFileToAsync(ConnectionProvider provider, StorageItemViewModel item, string destinationPath, ActionScope scope)
    {
        // Confirms any overwrite before copying. A refusal returns false, which ends the caller's
        // batch.
        if (!await FolderOverwriteWasAcceptedAsync(provider, [(item.Path, destinationPath)], ParentOf(destinationPath), scope))
            return false;
        // In queue mode the copy becomes a queued edit and the result depends on whether it was
        // queued. The destination's parent is listed for refresh.
        if (UseTransferQueue)
        {
            return await QueueEditsAsync(
                scope, item,
                [(TransferOperation.Copy, item.Path, destinationPath)],
                "copied", destinationPath, true,
                [ParentOf(destinationPath)]);
        }
        ActionStatusMessage = "Copying " + item.Name + "...";
        CopyResult result;
        try
        {
            result = await ProviderCopy.CopyAsync(provider.Provider, item.Path, destinationPath, true, null, scope.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancelled copy is recorded as Cancelled and rethrown, so the caller's batch ends
            // too.
            RecordActivity(ActivityKind.Copy, ActivityOutcome.Cancelled,
                "Copying the file to " + destinationPath + " was stopped.", scope, item.Path);
            throw;
        }
        if (!result.IsSuccess)
        {
            // Shows the provider's own error when it gives one, otherwise the generic action
            // failure text.
            ActionFailureMessage = result.ErrorMessage ?? ActionFailureText;
            RecordActivity(ActivityKind.Copy, ActivityOutcome.Failure,
                "Copying the file to " + destinationPath + " failed" + ActivityDetail(result.ErrorMessage), scope, item.Path);
            return false;
        }
        RecordActivity(ActivityKind.Copy, ActivityOutcome.Success,
            $"Copied the file to {destinationPath}{OnThisComputer(scope)}{(result.ServerSide ? " on the server" : string.Empty)}.",
            scope, item.Path);
        // The destination's parent listing is evicted before the row is shown, so a later listing
        // re-reads that folder rather than serving the cached copy.
        await EvictCacheAsync(scope, [ParentOf(destinationPath)]);
        // The new row is only added when StillShowing(scope) holds, so a pane that has navigated
        // elsewhere is not given a row from the old folder.
        if (StillShowing(scope))
        {
            ShowLanded(
                scope.Connection.ConnectionId,
                destinationPath,
                StorageItem.CreateFile(destinationPath, LastSegmentOf(destinationPath), result.BytesCopied ?? item.SizeInBytes, null),
                true);
        }
        return true;
    }

    private async Task<bool> CopyFolderToAsync(ConnectionProvider provider, StorageItemViewModel item, string destinationPath, ActionScope scope)
    {
        // Refuses a destination that IsInsideFolder places within the source folder itself before
        // reading anything.
        if (IsInsideFolder(destinationPath, item.Path))
        {
            ActionFailureMessage = FolderIntoItselfText;
            return false;
        }
        // A null result means the folder could not be read; ReadFolderAsync is left to report it,
        // and the batch ends.
        var contents = await ReadFolderAsync(provider, item, scope, true, true);
        if (contents is null)
            return false;
        // Maps each file by its relative path. For example, file "a/b.txt" under a folder copied
        // to "/docs (copy)" lands at "/docs (copy)/a/b.txt".
        var copies = contents.Files
            .Select(file => (Source: file.Path, Target: Join(destinationPath, file.RelativePath)))
            .ToList();
        // One overwrite confirmation covers every target file in the folder.
        if (!await FolderOverwriteWasAcceptedAsync(provider, copies, destinationPath, scope))
            return false;
        // Queued folder copies list for refresh the destination's parent, the destination and each
        // source subfolder mapped under the destination through RelativeTo.
        if (UseTransferQueue)
        {
            return await QueueEditsAsync(
                scope, item,
                [.. copies.Select(copy => (TransferOperation.Copy, copy.Source, copy.Target))],
                "copied", destinationPath, true,
                [
                    ParentOf(destinationPath),
                    destinationPath,
                    .. contents.Folders.Select(folder => Join(destinationPath, RelativeTo(folder, contents.FolderPath))),
                ]);
        }
        // done counts files copied so far. It feeds the progress text, the activity lines and the
        // FolderActionFailureText call.
        var done = 0;
        string? refusal = null;
        try
        {
            foreach (var (source, target) in copies)
            {
                scope.Token.ThrowIfCancellationRequested();
                ActionStatusMessage = $"Copying {item.Name}... ({done + 1} of {copies.Count})";
                var result = await ProviderCopy.CopyAsync(provider.Provider, source, target, true, null, scope.Token);
                // The first failing file ends the loop. Files copied before it stay at the
                // destination and later ones are not tried.
                if (!result.IsSuccess)
                {
                    refusal = $"Copying the folder to {destinationPath} stopped after {FilesText(done)} of {copies.Count}, "
                        + $"because {LastSegmentOf(source)} could not be copied{ActivityDetail(result.ErrorMessage)}";
                    ActionFailureMessage = FolderActionFailureText("copied", LastSegmentOf(source), done, result.ErrorMessage);
                    break;
                }
                done++;
            }
        }
        catch (OperationCanceledException)
        {
            RecordActivity(ActivityKind.Copy, ActivityOutcome.Cancelled,
                $"Copying the folder to {destinationPath} was stopped after {FilesText(done)} of {copies.Count}.",
                scope, item.Path);
            throw;
        }
        // Three outcomes are recorded. A refusal is a failure. A read that stopped at its item
        // limit is a warning, because only part of the folder was copied. Anything else is a
        // success.
        if (refusal is not null)
        {
            RecordActivity(ActivityKind.Copy, ActivityOutcome.Failure, refusal, scope, item.Path);
        }
        else if (contents.StoppedAtTheItemLimit)
        {
            RecordActivity(ActivityKind.Copy, ActivityOutcome.Warning,
                $"Copied {FilesText(done)} of the folder to {destinationPath}{OnThisComputer(scope)}, but it holds more than Allalin counted, so some were not copied.",
                scope, item.Path);
        }
        else
        {
            RecordActivity(ActivityKind.Copy, ActivityOutcome.Success,
                $"Copied the folder and the {FilesText(done)} in it to {destinationPath}{OnThisComputer(scope)}.",
                scope, item.Path);
        }
        // Evicted even after a refusal, since earlier files may already have landed there.
        await EvictCacheAsync(scope, [ParentOf(destinationPath), destinationPath]);
        if (done > 0 && StillShowing(scope))
            ShowLanded(scope.Connection.ConnectionId, copies[0].Target, null, false);
        // Returns true when no file was refused, including the item-limit warning case, so the
        // caller counts it and moves on.
        return refusal is null;
    }

    /// <summary>
    /// Takes a path relative to root by slicing off root's length plus one separator after trimming
    /// whitespace and slashes. For example, "/docs/a/b" under "/docs" gives "docs/a/b" minus
    /// "docs/", so "a/b". An empty root returns the whole trimmed folder, and a folder no longer
    /// than root gives an empty string.
    /// </summary>
    private static string RelativeTo(string folder, string root)
    {
        var trimmedFolder = folder.Trim().Trim('/');
        var trimmedRoot = root.Trim().Trim('/');
        if (trimmedRoot.Length == 0)
            return trimmedFolder;
        return trimmedFolder.Length > trimmedRoot.Length
            ? trimmedFolder[(trimmedRoot.Length + 1)..]
            : string.Empty;
    }

    private void ShowCopyFinished(QueuedEdit edit, QueuedEditCounts counts)
    {
        // Nothing is shown if no copy succeeded, the edit has no new path, or the pane has moved
        // away from the edit's folder; the folder comparison is ordinal.
        if (counts.Succeeded == 0
            || edit.NewPath is not { } newPath
            || !string.Equals(ShownFolder(), edit.Folder, StringComparison.Ordinal))
            return;
        // A folder is shown through a path one level below the new folder and no item. A file is
        // shown with a file item carrying the original row's size.
        if (edit.Row.IsFolder)
        {
            ShowLanded(edit.Connection.ConnectionId, Join(newPath, "_"), null, false);
            return;
        }
        ShowLanded(
            edit.Connection.ConnectionId,
            newPath,
            StorageItem.CreateFile(newPath, LastSegmentOf(newPath), edit.Row.SizeInBytes, null),
            true);
    }

    internal static string OneRowAtATimeText(string verb, int selected) =>
        $"Allalin can {verb} one item at a time, and {selected} are selected. Select one, or use cut and paste to "
        + "move several at once.";

    internal static string PathCopiedText(string name) =>
        "Copied the path of \"" + name + "\" to the clipboard.";

    internal static string PutAsideText(int count, ClipboardIntent intent)
    {
        // One item reads "1 item". Any other count is written out, e.g. 3 gives "3 items ready to
        // move. ..." for a cut.
        var items = count == 1 ? "1 item" : $"{count} items";
        return intent == ClipboardIntent.Cut
            ? items + " ready to move. Open the folder to move into and paste."
            : items + " copied. Open the folder to copy into and paste.";
    }

    public static string PropertyRowsName => Localization.Localized.Of("Details");

    public static string EmptyFolderNotice =>
        Localization.Localized.Of("This folder is empty. Upload files from this computer to put something in it.");

    public static string EmptyLocalFolderNotice => Localization.Localized.Of("This folder on this computer is empty.");

    public static string NoMatchesNotice => Localization.Localized.Of("No files found");
    /// <summary>
    /// Returns the same localized text as NoMatchesNotice, looked up again on every read.
    /// </summary>
    public string NoMatchesText => NoMatchesNotice;

    /// <summary>
    /// Rounds the timeout to whole seconds with a floor of 1. For example, 400 ms rounds to 0 and
    /// is shown as 1. Math.Round rounds halves to even, so 2.5 s shows as 2.
    /// </summary>
    internal static string UploadCouldNotStartText(TimeSpan timeout) =>
        $"Allalin could not open this connection within {Math.Max(1, (int)Math.Round(timeout.TotalSeconds))} "
        + "seconds, so nothing was uploaded. Check you are online, then try again.";

    internal static string CrossConnectionFolderTooLargeText(string folderName) =>
        $"\"{folderName}\" holds more than {50000} items, so Allalin would copy only part of it. "
        + "Nothing was copied - drag its subfolders across one at a time instead.";

    internal static string ReadingToCopyText(string connectionName) =>
        $"Reading what was dragged from {connectionName}...";

    /// <summary>
    /// An empty folder means the top of the connection. Otherwise only its last segment is quoted.
    /// For example, 3 files from "Work" into "/a/b" read "3 files copied from Work into "b".".
    /// </summary>
    internal static string CrossConnectionCopySummary(int fileCount, string sourceName, string folder)
    {
        var files = fileCount == 1 ? "1 file" : $"{fileCount} files";
        var destination = folder.Length == 0
            ? "the top of this connection"
            : $"\"{LastSegmentOf(folder)}\"";
        return $"{files} copied from {sourceName} into {destination}.";
    }
}
