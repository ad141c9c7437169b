using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Data;
using Allalin.UI.Localization;

namespace Allalin.UI.ViewModels
{
    /// <summary>
    /// One pane of Allalin's two-pane layout, browsing a single connection.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A connection is either local or remote. The pane reads
    /// <see cref="ActiveConnection.IsLocal"/> from the connection it is handed rather than
    /// from where it sits, so either pane can show either kind.
    /// </para>
    /// <para>
    /// Transfer is the one place those worlds meet: uploading, downloading and dragging an
    /// item from one pane to the other. The other side is a
    /// <see cref="StorageItemDragPayload.Source"/>, and which direction a transfer runs in
    /// comes from the two sides' <see cref="ActiveConnection.IsLocal"/> flags rather than
    /// from which pane the pointer came from.
    /// </para>
    /// </remarks>
    public partial class FileListViewModel : ViewModelBase, IStorageItemActions, IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Why a proposed folder name cannot be made, using the file manager's own review
        /// message for the problem.
        /// </summary>
        public static string FolderNameProblemText(FolderNameProblem problem) => problem switch
        {
            FolderNameProblem.Blank => Localized.Of("Give the folder a name."),
            FolderNameProblem.SurroundingSpace => Localized.Of("A folder name cannot start or end with a space."),
            FolderNameProblem.DotName => Localized.Of("\".\" and \"..\" cannot be used as folder names."),
            FolderNameProblem.TooLong => Localized.Format("A folder name can be at most {0} characters long.", 255),
            FolderNameProblem.Separator => Localized.Of("A folder name cannot contain / or \\. Create one folder at a time."),
            FolderNameProblem.ControlCharacter => Localized.Of("A folder name cannot contain control characters."),
            FolderNameProblem.ForbiddenCharacter =>
                Localized.Of("A folder name cannot contain any of < > : \" | ? *, because some computers cannot hold such a name."),
            FolderNameProblem.TrailingDot => Localized.Of("A folder name cannot end with a dot."),
            FolderNameProblem.ReservedName => Localized.Of("That name is reserved by Windows, so it cannot be used for a folder."),
            _ => Localized.Of("That name cannot be used for a folder."),
        };

        /// <summary>
        /// Why <paramref name="name"/> is not a folder name, rules first and then an item
        /// already called that. The chooser names the problem as it is typed.
        /// </summary>
        internal string? ProblemWithNewFolderName(string? name) =>
            FolderNames.ProblemWith(name) is { } problem
                ? FolderNameProblemText(problem)
                : RowNamed(name!) is { } item
                    ? item.IsFolder
                        ? FolderAlreadyThereText(name!)
                        : FileInTheWayText(name!)
                    : null;

        /// <summary>
        /// A name nothing here is already called, suggested by the field until someone
        /// types over it: a bounded walk past the collision, and when the bound runs out
        /// the first name is suggested anyway.
        /// </summary>
        internal string SuggestedNewFolderName()
        {
            var first = NewFolderText;
            if (RowNamed(first) is null)
            {
                return first;
            }

            // Bounded by FolderDetailBudget so a folder full of numbered names does not cost an
            // unbounded scan; each probe is a linear search of Items. For example, with "New
            // folder" and "New folder (2)" taken, this yields "New folder (3)".
            for (var n = 2; n < FolderDetailBudget; n++)
            {
                var suggestion = first + " (" + n.ToString(CultureInfo.InvariantCulture) + ")";
                if (RowNamed(suggestion) is null)
                {
                    return suggestion;
                }
            }

            // Past the bound the taken name is returned, and the validator then reports the clash
            // as the user types.
            return first;
        }

        private StorageItemViewModel? RowNamed(string name)
        {
            // Only a local pane off Linux and FreeBSD compares names ignoring case; a remote pane
            // always compares ordinally, whatever machine it runs on.
            var comparison = IsLocalPane && !OperatingSystem.IsLinux() && !OperatingSystem.IsFreeBSD()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            return Items.FirstOrDefault(row => string.Equals(row.Name, name, comparison));
        }

        [RelayCommand(CanExecute = nameof(CanCreateFolder))]
        private Task NewFolderAsync()
        {
            if (!CanCreateFolder)
            {
                return Task.CompletedTask;
            }

            return PerformAsync("create a folder in", CurrentPath, NewFolderCoreAsync);
        }

        private async Task NewFolderCoreAsync(ActionScope scope)
        {
            // A pane with no current folder creates in the connection's root.
            var folder = CurrentPath ?? scope.Connection.RootPath;

            // The prompt names the folder it creates in: the connection's label at the
            // root, or the folder's own name below it.
            var container = string.IsNullOrEmpty(folder.Trim('/'))
                ? scope.Connection.Label
                : LastSegmentOf(folder);

            var name = await _prompts.AskForTextAsync(new FileActionPromptRequest(
                Title: NewFolderText,
                Prompt: NewFolderPromptText(container),
                AcceptButtonText: CreateFolderAcceptText,
                InitialValue: SuggestedNewFolderName())
            {
                // Checked as the user types, so an unusable name stops the accept button
                // before anyone asks the provider.
                Validate = ProblemWithNewFolderName,
            }, scope.Token);

            // Cancelling is its own log entry, so a lost action does not look the same
            // as a cancelled one.
            if (string.IsNullOrWhiteSpace(name))
            {
                _logger.LogDebug("File list new folder in {Path} was cancelled", folder);
                return;
            }

            // Guarded again here: the validator is what the chooser reports with, and
            // checking it now as well keeps a second caller of this action honest.
            if (ProblemWithNewFolderName(name) is { } problem)
            {
                ActionFailureMessage = problem;
                return;
            }

            // For example, folder "/docs" and name "a" give "/" plus whatever Join returns for the
            // pair, so the leading slash of the folder survives the join.
            var path = JoinKeepingTheRoot(folder, name);

            // Reset in the finally below, so a failed or cancelled create never leaves the pane
            // stuck showing the creating state.
            IsCreatingFolder = true;
            ActionStatusMessage = CreatingFolderText(name);

            Allalin.Core.FolderCreationResult result;
            try
            {
                await using var provider = await _providerFactory
                    .ConnectAsync(scope.Connection, scope.Token);
                result = await provider.Provider
                    .CreateFolderAsync(path, scope.Token);
            }
            // Cancellation is not recorded as a failure; anything else is, and is rethrown.
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                RecordActivity(ActivityKind.FolderCreation, ActivityOutcome.Failure,
                    "Creating the folder failed" + ActivityDetail(exception), scope, path);
                throw;
            }
            finally
            {
                IsCreatingFolder = false;
            }

            switch (result.Outcome)
            {
                case Allalin.Core.FolderCreationOutcome.Created:
                    RecordActivity(ActivityKind.FolderCreation, ActivityOutcome.Success,
                        "Created the folder" + OnThisComputer(scope) + ".", scope, path);
                    ActionNoticeMessage = FolderCreatedText(name);
                    break;

                case Allalin.Core.FolderCreationOutcome.AlreadyExists:
                    // An existing folder is a notice rather than a failure, and records no
                    // activity, since nothing was created.
                    ActionNoticeMessage = FolderAlreadyThereText(name);
                    break;

                default:
                    _logger.LogWarning("File list could not create the folder {Path} of " +
                        "connection {ConnectionId}: {Reason}",
                        path, scope.Connection.ConnectionId, result.Reason);
                    RecordActivity(ActivityKind.FolderCreation, ActivityOutcome.Failure,
                        "Creating the folder failed" + ActivityDetail(result.ErrorMessage), scope, path);
                    ActionFailureMessage = result.ErrorMessage ?? ActionFailureText;
                    // Returns before the cache eviction and refresh, because nothing was created
                    // to show.
                    return;
            }

            // Before the redraw rather than after, so the refreshed listing is not served
            // from the cache.
            await EvictCacheAsync(scope, new[] { ParentOf(path) });

            // The user may have moved to another folder or connection while the create ran; only
            // the pane still showing it gets the optimistic row.
            if (StillShowing(scope))
            {
                // The row is shown straight away so the new folder appears before the forced
                // refresh below returns.
                ShowRow(StorageItem.CreateFolder(path, name));

                // Reconciles asynchronously against the provider rather than waiting here.
                StartBrowse(scope.Connection, CurrentPath, forceRefresh: true);
            }
        }

        /// <summary>
        /// Whether New folder can be offered from <paramref name="item"/>'s own menu: the
        /// pane can create folders and the row is one it lists.
        /// </summary>
        public bool CanCreateFolderBeside(StorageItemViewModel? item) =>
            CanCreateFolder && Items.Contains(item);

        /// <summary>
        /// New folder, reached through a row's own right-click menu: the same
        /// create-then-refresh as the pane's command.
        /// </summary>
        public Task CreateFolderBesideAsync(StorageItemViewModel? item) =>
            CanCreateFolderBeside(item)
                ? NewFolderCommand.ExecuteAsync(null)
                : Task.CompletedTask;

        /// <summary>
        /// Joins a proposed name onto a folder, keeping the leading slash of a folder that
        /// starts with one.
        /// </summary>
        internal static string JoinKeepingTheRoot(string folder, string name)
        {
            var joined = Join(folder, name);
            // Only the start of the folder is trimmed before the slash check, so a folder starting
            // with spaces and then "/" still counts as rooted.
            return folder.TrimStart().StartsWith('/') ? "/" + joined : joined;
        }

        /// <summary>
        /// True when this pane is showing this computer rather than a remote storage, which
        /// is a fact about the connection and not about which pane it is in.
        /// </summary>
        public bool IsLocalPane => Connection?.IsLocal == true;

        /// <summary>
        /// Whether work between this pane and the other goes through the Transfer Queue:
        /// there is a queue and this pane is not showing this computer.
        /// </summary>
        private bool UseTransferQueue => _transfers is not null && !IsLocalPane;

        /// <summary>True while this pane is showing a remote storage rather than this
        /// computer, which is what decides whether transfer commands are shown.</summary>
        public bool ShowsTransferActions => Connection is not null && !IsLocalPane;

        /// <summary>The message an empty folder shows in place of rows, for this computer
        /// or for a remote storage.</summary>
        public string EmptyFolderMessage => IsLocalPane ? EmptyLocalFolderNotice : EmptyFolderNotice;

        /// <summary>
        /// True once this pane's connection has listed a folder with no visible rows, no
        /// filter and nothing to report, which is when the empty folder is announced.
        /// </summary>
        public bool IsEmptyFolder =>
            Connection is not null && !IsLoading && LoadFailureMessage is null && !IsFiltered
            && VisibleItems.Count == 0;

        /// <summary>
        /// True while <paramref name="item"/> is a conflict still waiting for the user's
        /// decision. Asks the pending conflicts rather than the item.
        /// </summary>
        public bool IsAwaitingConflictDecision(StorageItemViewModel? item) =>
            item is not null && Connection is not null
            && (_conflicts?.IsAwaitingDecision(Connection.ConnectionId, item.Path) ?? false);

        public Task DownloadAsync(StorageItemViewModel item) =>
            ActAsync(item, "download", DownloadCoreAsync);

        public Task RenameAsync(StorageItemViewModel item) =>
            ActAsync(item, "rename", RenameCoreAsync);

        public Task DeleteAsync(StorageItemViewModel item) =>
            ActAsync(item, "delete", DeleteCoreAsync);

        public Task MoveAsync(StorageItemViewModel item) =>
            ActAsync(item, "move", MoveCoreAsync);

        /// <summary>
        /// Queues a local item into a specific remote destination folder. The match-side
        /// command uses this instead of selecting the stale remote row and pressing the
        /// current-folder Upload button.
        /// </summary>
        public Task UploadIntoAsync(StorageItemViewModel item) =>
            CanUploadInto(item) ? ActAsync(item, "upload into", UploadIntoCoreAsync) : Task.CompletedTask;

        /// <summary>Writes this item's own path to the clipboard. Nothing is sent anywhere.</summary>
        public Task CopyPathAsync(StorageItemViewModel item) =>
            CanActOn(item) && Items.Contains(item)
                ? PerformAsync("copy the path of", item.Path, scope => CopyPathCoreAsync(item, scope))
                : Task.CompletedTask;

        /// <summary>Asks the provider for this item's details and shows them to the user.</summary>
        public Task ShowPropertiesAsync(StorageItemViewModel item) =>
            CanActOn(item) && Items.Contains(item)
                ? PerformAsync("show the properties of", item.Path, scope => PropertiesCoreAsync(item, scope))
                : Task.CompletedTask;

        /// <summary>
        /// Whether "Share link" is offered for this row in this pane's context menu: share
        /// links are available, the row can be acted on, it is a file, and
        /// <see cref="ShareLinks.IsOfferedFor"/> says so for this connection.
        /// </summary>
        public bool CanShareLink(StorageItemViewModel item) =>
            _shareLinks is not null && CanActOn(item) && !item.IsFolder && ShareLinks.IsOfferedFor(Connection);

        /// <summary>
        /// Opens "Share link" for <paramref name="item"/> and shows the answer with a copy
        /// button. A row this pane no longer shows or a pane without a connection does
        /// nothing.
        /// </summary>
        public async Task ShareLinkAsync(StorageItemViewModel item)
        {
            // The row is checked against Items again because the menu may have been opened on a
            // row a later browse has since replaced.
            if (!CanShareLink(item) || !Items.Contains(item) || Connection is not { } connection)
            {
                return;
            }

            var shareLink = new ShareLinkViewModel(_shareLinks, connection, item.Path, item.Name, _systemClipboard);
            try
            {
                await _prompts.ShowShareLinkAsync(shareLink);
            }
            finally
            {
                // Released in the finally so a share link request still running is dropped even if
                // the dialog throws.
                shareLink.Forget();
            }
        }

        /// <summary>
        /// Whether "Versions…" is offered for this row in this pane's context menu. A folder
        /// is not offered here at all.
        /// </summary>
        public bool CanShowVersions(StorageItemViewModel item) =>
            _versionHistory is not null && CanActOn(item) && !item.IsFolder && VersionHistory.IsOfferedFor(Connection);

        /// <summary>
        /// Opens "Versions…" for <paramref name="item"/>: lists the earlier versions its
        /// provider has of it and asks for confirmation before restoring one. A row this
        /// pane no longer shows or a pane without a connection does nothing.
        /// </summary>
        public async Task ShowVersionsAsync(StorageItemViewModel item)
        {
            if (!CanShowVersions(item) || !Items.Contains(item) || Connection is not { } connection)
            {
                return;
            }

            var history = new VersionHistoryViewModel(
                _versionHistory,
                connection,
                item.Path,
                item.Name,
                _prompts.ConfirmVersionRestoreAsync);

            try
            {
                // Started here rather than inside the view once it appears, and cancelled
                // below when the window closes.
                history.LoadCommand.ExecuteAsync(null);
                await _prompts.ShowVersionHistoryAsync(history);
            }
            finally
            {
                history.LoadCommand.Cancel();
                history.RestoreCommand.Cancel();
                history.Close();
            }

            // A restored version makes the listing stale, so this re-lists with a forced
            // refresh while the pane still shows the same connection.
            if (history.HasRestored && Connection == connection)
            {
                await StartBrowse(connection, CurrentPath, forceRefresh: true);
            }
        }

        /// <summary>Reports that an action takes one row at a time when more were selected.</summary>
        public void ReportOneRowAtATime(string verb, int selected) =>
            ActionFailureMessage = OneRowAtATimeText(verb, selected);

        /// <summary>
        /// True when there is somewhere to climb to: a connection is open and the pane is
        /// not already at its root.
        /// </summary>
        public bool CanGoUp => Connection is not null
                               && !IsTornDown
                               && !string.Equals(
                                   FolderForDrop(null),
                                   RootFolder,
                                   StringComparison.Ordinal);

        /// <summary>
        /// Opens the folder above the one this pane is showing, if there is one, never
        /// climbing above the connection's root.
        /// </summary>
        public Task GoUpAsync()
        {
            if (!CanGoUp)
            {
                return Task.CompletedTask;
            }

            var parent = ParentOf(FolderForDrop(null));
            // Keeps the climb at or below the root: a parent shorter than the root, such as an
            // empty one, is replaced by the root itself.
            var up = parent.Length < RootFolder.Length ? RootFolder : parent;
            return ShowAsync(Connection!, up);
        }

        /// <summary>True when the selection is one the other pane could <see cref="PasteAsync">paste</see>
        /// back: at least one item this pane lists.</summary>
        public bool CanCopy(IReadOnlyList<StorageItemViewModel>? rows) =>
            DragPayloadFor(rows ?? Array.Empty<StorageItemViewModel>()) is not null;

        public Task CopyAsync(IReadOnlyList<StorageItemViewModel>? rows) =>
            PutAsideAsync(rows, ClipboardIntent.Copy);

        public Task CutAsync(IReadOnlyList<StorageItemViewModel>? rows) =>
            PutAsideAsync(rows, ClipboardIntent.Cut);

        /// <summary>Whether Paste can run: the same condition as uploading into this pane.</summary>
        public bool CanPaste => CanUpload;

        /// <summary>
        /// Pastes what was copied or cut into this pane's current folder. A cut becomes a
        /// move and clears the clipboard; a copy is pasted through the copy path. Failing
        /// that, files copied on the system clipboard become uploads.
        /// </summary>
        public async Task PasteAsync()
        {
            if (!CanPaste)
            {
                return;
            }

            // Allalin's own buffer wins over files on the system clipboard.
            var carried = _clipboard?.Items;
            if (carried is not null)
            {
                // A cut becomes a move and is cleared once the move has been awaited, so a second
                // paste cannot move the same items again.
                if (_clipboard!.Intent == ClipboardIntent.Cut)
                {
                    // Clipboard items are not required to still be listed, unlike a drag, because
                    // the source pane may have moved on since the cut.
                    await MoveCarriedItemsAsync(carried, destinationFolder: null, itemsMustStillBeListed: false);
                    _clipboard.Clear();
                }
                else
                {
                    // A copy leaves the clipboard as it is, so the same items can be pasted again.
                    await PasteCopiedItemsAsync(carried);
                }

                return;
            }

            var localPaths = _systemClipboard is not null
                ? await _systemClipboard.GetLocalFilePathsAsync(_actionCancellation.Token)
                        .ConfigureAwait(true)
                : Array.Empty<string>();
            // An empty system clipboard gives a notice, not a failure.
            if (localPaths.Count == 0)
            {
                ActionNoticeMessage = NothingToPasteText;
                return;
            }

            await DropLocalItemsAsync(localPaths);
        }

        private async Task PutAsideAsync(IReadOnlyList<StorageItemViewModel>? rows, ClipboardIntent intent)
        {
            var payload = DragPayloadFor(rows ?? Array.Empty<StorageItemViewModel>());
            if (payload is null)
            {
                return;
            }

            if (intent == ClipboardIntent.Cut)
            {
                // With no Allalin clipboard the cut or copy records nothing, but the notice and the
                // system text below still happen.
                _clipboard?.Cut(payload);
            }
            else
            {
                _clipboard?.Copy(payload);
            }

            // A copy or cut following a failed one clears that message.
            ActionFailureMessage = null;
            ActionNoticeMessage = PutAsideText(payload.Items.Count, intent);

            if (_systemClipboard is not null)
            {
                // The system clipboard gets the paths as text, one per line, so they can be pasted
                // into other programs.
                await _systemClipboard.SetTextAsync(
                    string.Join(Environment.NewLine, payload.Items.Select(item => item.Path)),
                    _actionCancellation.Token).ConfigureAwait(true);
            }
        }

        private string RootFolder => (Connection?.RootPath ?? string.Empty).Trim().Trim('/');

        /// <summary>True when <see cref="DropLocalItemsAsync"/> has somewhere it could drop
        /// into: the same condition as uploading into this pane.</summary>
        public bool CanAcceptDrop => CanUpload;

        /// <summary>
        /// Whether a drop onto <paramref name="item"/> can upload into it.
        /// </summary>
        public bool CanDropOnto(StorageItemViewModel? item) => CanUploadInto(item);

        /// <summary>True when the payload came from the other side: its source's
        /// <see cref="ActiveConnection.IsLocal"/> flag differs from this pane's. A payload
        /// without a source counts as remote.</summary>
        private bool CarriesTheOtherSide(StorageItemDragPayload payload) =>
            (payload.Source?.IsLocal ?? false) != IsLocalPane;

        /// <summary>
        /// The drag carried from <paramref name="rows"/>, or null when there is nothing in
        /// them a drag could carry or the pane is closed.
        /// </summary>
        /// <remarks>
        /// Null rather than empty for nothing-draggable: the shell asks before dragging and
        /// a null answer means "start nothing".
        /// </remarks>
        public StorageItemDragPayload? DragPayloadFor(IEnumerable<StorageItemViewModel> rows)
        {
            if (Connection is null || IsTornDown || rows is null)
            {
                return null;
            }

            // Anything not in this pane's own list is not something this pane could hand over.
            var accepted = rows
                .Where(row => row is not null && Items.Contains(row))
                .Select(row => new DraggedStorageItem(row.Path, row.Name, row.IsFolder))
                .ToArray();

            // Null rather than an empty payload, matching the shell's "start nothing" check.
            return accepted.Length == 0
                ? null
                : StorageItemDragPayload.Create(Connection.ConnectionId, accepted, Connection);
        }

        /// <summary>
        /// Drops local paths into this pane's current folder, or into
        /// <paramref name="destinationFolder"/> when one is given.
        /// </summary>
        public Task DropLocalItemsAsync(
            IReadOnlyList<string>? localPaths,
            string? destinationFolder = null)
        {
            if (!CanAcceptDrop || localPaths is null || localPaths.Count == 0)
            {
                return Task.CompletedTask;
            }

            var folder = FolderForDrop(destinationFolder);
            return PerformAsync("take a drop", folder, scope =>
                DropLocalCoreAsync(localPaths, folder, scope));
        }

        /// <summary>
        /// True when <paramref name="payload"/> comes from this same connection and side and
        /// carries items toward a folder other than the one they already lie in.
        /// </summary>
        /// <remarks>
        /// The items are checked in order and the first that decides wins: a folder that
        /// contains the destination refuses the drop, an item from another folder allows it.
        /// Items already in the destination are passed over.
        /// </remarks>
        public bool CanMoveDroppedItems(
            StorageItemDragPayload? payload,
            string? destinationFolder = null)
        {
            if (payload is null || Connection is null || IsTornDown || IsUploading
                || CarriesTheOtherSide(payload) || payload.ConnectionId != Connection.ConnectionId)
            {
                return false;
            }

            var folder = FolderForDrop(destinationFolder);
            foreach (var item in payload.Items)
            {
                // Moving a folder into itself or below itself is refused outright, even if earlier
                // items were already in the destination.
                if (item.IsFolder && IsInsideFolder(folder, item.Path))
                {
                    return false;
                }

                // Compared ordinally with the drop folder, so an item is only passed over when its
                // parent matches the destination exactly.
                if (!string.Equals(ParentOf(item.Path), folder, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when a drop from another connection on the same side can be copied into
        /// this one: the payload has a source and this pane accepts uploads.
        /// </summary>
        public bool CanCopyDroppedItems(StorageItemDragPayload? payload) =>
            payload?.Source is not null
            && CanUpload
            && !CarriesTheOtherSide(payload)
            && payload.ConnectionId != Connection!.ConnectionId;

        /// <summary>
        /// True when a drop from the other side can be transferred rather than refused:
        /// whichever end is this computer has a local root folder to work in.
        /// </summary>
        public bool CanTransferDroppedItems(StorageItemDragPayload? payload)
        {
            if (payload?.Source is null || Connection is null || IsTornDown || IsUploading
                || !CarriesTheOtherSide(payload))
            {
                return false;
            }

            // A local source needs its own folder to resolve from; a remote source needs
            // this pane's folder to download into.
            return payload.Source.IsLocal
                ? !string.IsNullOrWhiteSpace(payload.Source.LocalRootFolder)
                : !string.IsNullOrWhiteSpace(Connection.LocalRootFolder);
        }

        /// <summary>
        /// Drops a payload dragged from a pane: into <paramref name="destinationFolder"/>
        /// when given, otherwise into this pane's own current folder.
        /// </summary>
        /// <remarks>
        /// The same connection moves the items; another connection or the other side copies
        /// or transfers them.
        /// </remarks>
        public Task DropStorageItemsAsync(
            StorageItemDragPayload? payload,
            string? destinationFolder = null) =>
            MoveCarriedItemsAsync(
                payload,
                destinationFolder,
                itemsMustStillBeListed: true,
                copyAcrossConnections: true);

        /// <summary>
        /// Applies a carried payload here: a move within this connection, a copy from
        /// another connection, or a transfer from the other side when allowed.
        /// </summary>
        private Task MoveCarriedItemsAsync(
            StorageItemDragPayload? payload,
            string? destinationFolder,
            bool itemsMustStillBeListed,
            bool copyAcrossConnections = false)
        {
            if (payload is null || Connection is null || IsTornDown || IsUploading)
            {
                return Task.CompletedTask;
            }

            // A payload from the other side is transferred when allowed, and refused
            // otherwise.
            if (CarriesTheOtherSide(payload))
            {
                // Only a drag may transfer; a pasted cut from the other side is refused, since the
                // paste passes copyAcrossConnections as false.
                if (copyAcrossConnections && CanTransferDroppedItems(payload))
                {
                    return TransferAcrossSidesAsync(payload, destinationFolder);
                }

                ActionFailureMessage = DropAcrossLocalAndRemoteText;
                return Task.CompletedTask;
            }

            if (payload.ConnectionId != Connection.ConnectionId)
            {
                var source = payload.Source;
                // A payload from another connection without a source has nothing to copy from.
                if (!copyAcrossConnections || source is null)
                {
                    ActionFailureMessage = DropFromAnotherConnectionText;
                    return Task.CompletedTask;
                }

                var copyDestinationFolder = FolderForDrop(destinationFolder);
                return PerformAsync("copy a drop from another connection", copyDestinationFolder,
                    scope => CopyAcrossConnectionsCoreAsync(payload, source, copyDestinationFolder, scope));
            }

            var folder = FolderForDrop(destinationFolder);
            return PerformAsync("move a drop", folder, scope =>
                DropStorageItemsCoreAsync(payload, folder, itemsMustStillBeListed, scope));
        }

        /// <summary>
        /// Carries a payload whose two ends are different sides, exactly one of them this
        /// computer: a local source is uploaded as a local drop, a remote source is
        /// downloaded into this pane's local folder.
        /// </summary>
        private Task TransferAcrossSidesAsync(StorageItemDragPayload payload, string? destinationFolder)
        {
            var source = payload.Source!;

            if (source.IsLocal)
            {
                IReadOnlyList<string> sources;
                try
                {
                    // Every item must resolve under the source's local root; a single path outside
                    // it fails the whole drop, and nothing is uploaded.
                    sources = payload.Items
                        .Select(item => LocalFileSystemProvider.ResolveUnder(
                            source.LocalRootFolder,
                            item.Path))
                        .ToList();
                }
                catch (ProviderException)
                {
                    ActionFailureMessage = DroppedOutsideTheLocalFolderText;
                    return Task.CompletedTask;
                }

                return DropLocalItemsAsync(sources, destinationFolder);
            }

            var remoteFolder = FolderForDrop(destinationFolder);
            string localFolder;
            try
            {
                // The remote drop folder is mapped to the matching folder under this pane's local
                // root, and a folder outside that root refuses the drop.
                localFolder = LocalFileSystemProvider.ResolveUnder(
                    Connection!.LocalRootFolder,
                    remoteFolder);
            }
            catch (ProviderException)
            {
                ActionFailureMessage = DroppedOutsideTheLocalFolderText;
                return Task.CompletedTask;
            }

            // The action is scoped to the source connection, since the download reads from the
            // remote pane's storage.
            return PerformAsync("download a drop", source.RootPath, scope =>
                DownloadDroppedCoreAsync(payload, localFolder, scope), source);
        }

        /// <summary>
        /// <paramref name="rows"/> dragged out of this pane. An empty or entirely foreign
        /// selection starts nothing.
        /// </summary>
        public Task DragOutAsync(IReadOnlyList<StorageItemViewModel>? rows)
        {
            if (Connection is null || IsTornDown || rows is null || rows.Count == 0)
            {
                return Task.CompletedTask;
            }

            // Bounds the hand-over to this pane's own rows.
            var carried = rows.Where(row => row is not null && Items.Contains(row)).ToArray();
            return carried.Length == 0
                ? Task.CompletedTask
                : PerformAsync("drag out", CurrentPath, scope => DragOutCoreAsync(carried, scope));
        }

        /// <summary>
        /// Tears the pane down for good, without waiting for the release to finish.
        /// </summary>
        /// <remarks>
        /// Dispose means discard, not finish: running actions and the current listing are
        /// cancelled rather than joined.
        /// </remarks>
        public void Dispose()
        {
            // Only the first of Dispose and DisposeAsync gets true here; every later call does
            // nothing.
            if (BeginTeardown(out var browses, out var listing))
            {
                // Fire-and-forget: failures are caught and logged inside CompleteTeardownAsync, so
                // the discarded task never faults unobserved.
                _ = CompleteTeardownAsync(browses, listing);
            }
        }

        /// <inheritdoc cref="Dispose"/>
        /// <remarks>
        /// Awaits the pending browses and the release of the listing instead of leaving
        /// them to finish in the background.
        /// </remarks>
        public async ValueTask DisposeAsync()
        {
            if (BeginTeardown(out var browses, out var listing))
            {
                await CompleteTeardownAsync(browses, listing);
            }
        }

        /// <summary>
        /// Takes the teardown's claim on the browses, the listing and the pane's subscriptions.
        /// False when another caller already has, which is what makes the second call to
        /// either form a no-op rather than a second pass.
        /// </summary>
        private bool BeginTeardown(out Task browses, out Listing? listing)
        {
            lock (_browseLock)
            {
                if (_disposed)
                {
                    browses = Task.CompletedTask;
                    listing = null;
                    return false;
                }

                // Set under the browse lock before anything is cancelled, so a StartBrowse or
                // RequestNextPage racing with teardown sees it and returns a completed task
                // instead of queuing work.
                _disposed = true;

                // Every browse and every release already underway.
                browses = Task.WhenAll(_browses, _releases);

                // Taken here so no later browse can supersede it after this pane is closed.
                listing = _listing;
                _listing = null;
            }

            // Unsubscribes, then cancels the listing, running actions and folder details.
            if (_transfers is not null)
            {
                _transfers.TransferChanged -= OnQueuedTransferChanged;
            }

            // Unsubscribed before anything is cancelled, so a removal notice during teardown no
            // longer reaches this pane.
            _listings.ItemsRemoved -= OnRemoteItemRemoved;
            listing?.Cancel();
            // Cancelled here but disposed only in CompleteTeardownAsync, after the browses have
            // finished, because a browse still running may read its token.
            _actionCancellation.Cancel();
            CancelFolderDetails();
            DocumentPreview?.Dispose();
            return true;
        }

        /// <summary>Waits for the browses, releases the listing and disposes the pane's
        /// cancellation source and folder detail slots.</summary>
        private async Task CompleteTeardownAsync(Task browses, Listing? listing)
        {
            try
            {
                await browses;
                if (listing is not null)
                {
                    await listing.DisposeAsync();
                }
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "File list could not release the listing it was holding");
            }
            finally
            {
                // Disposed last, in the finally, so even a failed listing release still frees the
                // cancellation source and the detail slots.
                _actionCancellation.Dispose();
                _folderDetailSlots.Dispose();
            }
        }

        /// <summary>
        /// Queues the release of a superseded listing behind every previous release.
        /// </summary>
        /// <remarks>
        /// The listing is disposed on the thread pool rather than on the caller's thread.
        /// </remarks>
        private void ReleaseInTheBackground(Listing superseded)
        {
            lock (_browseLock)
            {
                // Each release chains onto the one before it, so superseded listings are disposed
                // one at a time in the order they were replaced.
                _releases = ReleaseAfterAsync(_releases, superseded);
            }
        }

        private async Task ReleaseAfterAsync(Task previousRelease, Listing superseded)
        {
            // A previous release never faults, because its own failure is caught and logged below,
            // so one bad release never stops the ones after it.
            await previousRelease.ConfigureAwait(false);
            try
            {
                // Run on the thread pool so a slow DisposeAsync does not hold up the thread that
                // started the new browse.
                await Task.Run(() => superseded.DisposeAsync().AsTask()).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "File list could not close the listing it was replacing");
            }
        }

        /// <summary>
        /// Starts a browse of <paramref name="path"/> on <paramref name="connection"/> and
        /// returns its task. The listing in flight is cancelled and the new browse runs
        /// after the previous ones. Does nothing once the pane is torn down.
        /// </summary>
        private Task StartBrowse(ActiveConnection connection, string? path, bool forceRefresh)
        {
            lock (_browseLock)
            {
                if (_disposed)
                {
                    return Task.CompletedTask;
                }

                // Cancelled before the replacement is installed, so a listing still loading stops
                // at once instead of finishing into a pane that has moved on.
                var superseded = _listing;
                superseded?.Cancel();
                var listing = new Listing();
                _listing = listing;
                // A new listing starts with no prefetch pending; otherwise a prefetch flag left by
                // the old listing would block prefetching on the new one.
                _prefetching = false;
                // Chained behind the previous browses so listings are applied in request order;
                // the superseded listing is handed over so the browse can release it.
                _browses = BrowseAfterAsync(_browses, superseded, connection, path, forceRefresh, listing);
                return _browses;
            }
        }

        /// <summary>
        /// Loads the next page of the current listing behind the browses already queued.
        /// A prefetch runs only when no other prefetch or load is running and more items
        /// remain.
        /// </summary>
        private Task RequestNextPage(bool prefetch)
        {
            lock (_browseLock)
            {
                // A listing whose Items are not yet loaded has no next page to ask for.
                if (_disposed || _listing?.Items is null)
                {
                    return Task.CompletedTask;
                }

                // Prefetches are dropped rather than queued while one is pending, a load is
                // running, or nothing is left; an explicit Load more is queued regardless.
                if (prefetch && (_prefetching || IsLoading || !HasMoreItems))
                {
                    return Task.CompletedTask;
                }

                if (prefetch)
                {
                    _prefetching = true;
                }

                // Bound to the listing current at this moment, so if a browse later supersedes it,
                // the page loads into the old listing and not the new one.
                _browses = LoadMoreAfterAsync(_browses, _listing, prefetch);
                return _browses;
            }
        }

        [RelayCommand]
        private void DismissActionFailure() => ActionFailureMessage = null;

        [RelayCommand]
        private void DismissActionNotice() => ActionNoticeMessage = null;

        /// <summary>Re-runs the connection's browse bypassing the listing cache.</summary>
        [RelayCommand]
        private Task RefreshAsync() => StartBrowse(Connection!, CurrentPath, forceRefresh: true);

        [RelayCommand]
        private Task LoadMoreAsync() => RequestNextPage(prefetch: false);

        /// <summary>
        /// Uploads chosen local files into this pane's current folder.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanUpload))]
        private Task UploadAsync()
        {
            if (!CanUpload)
            {
                return Task.CompletedTask;
            }

            return PerformAsync("upload", CurrentPath, UploadCoreAsync);
        }

        /// <summary>
        /// Uploads chosen local folders and everything under them into this pane's current
        /// folder.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanUpload))]
        private Task UploadFolderAsync()
        {
            if (!CanUpload)
            {
                return Task.CompletedTask;
            }

            return PerformAsync("upload a folder", CurrentPath, UploadFolderCoreAsync);
        }
    }
}
