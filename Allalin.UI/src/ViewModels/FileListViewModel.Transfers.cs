using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Allalin.Core;
using Allalin.Providers;
using Allalin.Security;
using Allalin.UI.Previews;

namespace Allalin.UI.ViewModels;

/// <summary>
/// The file and folder pane for the open connection.
///
/// It shows one folder at a time and fills it page by page from a listing. The newest browse request
/// wins: a slower listing that finishes late never shows its folder under the open one.
///
/// The same pane also carries the per-item actions applied to the selection: copying the full path,
/// uploading files or a folder, and queuing downloads. Each runs through <see cref="PerformAsync"/>.
/// </summary>
public partial class FileListViewModel : ViewModelBase, IStorageItemActions, IDisposable, IAsyncDisposable
{
    public static string StoppedQueueingText(int queued, int planned)
        => Localization.Localized.Format(
            "Stopped: every transfer was cancelled, so {0} of {1} files were queued and the rest were left alone.",
            queued,
            planned);

    /// <summary>
    /// Runs a browse only after the one asked for before it has finished. The listing that was on
    /// screen is let go only once that earlier browse is done with it, so no two browses ever reset
    /// the pane at the same time.
    /// </summary>
    private async Task BrowseAfterAsync(Task previousBrowse, Listing superseded, ActiveConnection? connection, string? path, bool forceRefresh, Listing listing)
    {
        // One browse at a time, released strictly in the order it was asked for. A listing only replaces
        // another once the request for it has finished, so a slow one can never finish after the folder
        // named since it and show the wrong one.
        await previousBrowse;

        if (superseded is not null)
        {
            // The old listing is closed without being awaited, so a slow close never holds up the
            // folder now being opened.
            ReleaseInTheBackground(superseded);
        }

        // The pane is reset before the cancellation check below. A browse that is no longer wanted
        // still leaves the folder it was asked for, shown empty, rather than the previous folder's
        // rows.
        Items.Clear();
        SearchTerm = null;
        ResetFolderDetails();

        // A detail panel about an item belongs to the folder it was opened in. Walking away closes it
        // rather than leaving it describing something behind the folder the pane now shows. It stays when
        // the refresh is of the same folder.
        if (IsPropertiesOpen &&
            (connection is null ||
             connection.ConnectionId != Connection?.ConnectionId ||
             !string.Equals(path ?? connection.RootPath, CurrentPath, StringComparison.Ordinal)))
        {
            CloseProperties();
        }

        // Rows adopted from uploads into the old folder must not match rows of the new one, so
        // they are forgotten before any page is read.
        ForgetAdoptedRows();
        LoadFailureMessage = null;
        CacheNoticeMessage = null;
        _cacheNoticeHandle = null;
        IsShowingCachedItems = false;
        HasMoreItems = false;
        Connection = connection;
        // With no connection, no path is shown. Otherwise a null path means the connection's root,
        // the same fallback the properties check above uses.
        CurrentPath = connection is null ? null : path ?? connection.RootPath;

        // The listing may have been closed or cancelled by a newer request while the previous
        // browse ran. Opening it now would only be thrown away.
        if (connection is null || listing.IsClosed || listing.Token.IsCancellationRequested)
        {
            return;
        }

        IsLoading = true;
        try
        {
            FolderListingHandle handle = await _listings
                .OpenAsync(connection, CurrentPath, forceRefresh, listing.Token)
                .ConfigureAwait(true);
            // Adopted before the first page is read, so a newer request that closes this listing
            // also closes the handle it now owns.
            listing.Adopt(handle);
            IsShowingCachedItems = handle.Source == FolderListingSource.Cache;
            _cacheNoticeHandle = handle;
            CacheNoticeMessage = NoticeFor(handle);

            // Only the first page is read here; later pages come through LoadMoreAfterAsync.
            await FillAsync(listing, PageSize).ConfigureAwait(true);
            _logger.LogDebug(
                "File list loaded {ItemCount} items of {ProviderType} connection {ConnectionId} at {Path} from {Source}, more items {HasMoreItems}",
                Items.Count,
                connection.ProviderType,
                connection.ConnectionId,
                CurrentPath,
                handle.Source,
                HasMoreItems);
        }
        catch (OperationCanceledException)
        {
            // Walked away, or a newer request took over the pane.
        }
        // A device sharing its Connection with this one that refuses the listing says why, as for a refused download.
        catch (Exception exception) when (exception is ProviderUnavailableException
                                          or ProviderException { InnerException: DeviceSessionException or SharedConnectionException })
        {
            _logger.LogWarning(
                exception,
                "File list could not open {ProviderType} connection {ConnectionId}",
                connection.ProviderType,
                connection.ConnectionId);
            LoadFailureMessage = exception.Message;
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "File list could not list {ProviderType} connection {ConnectionId} at {Path}",
                connection.ProviderType,
                connection.ConnectionId,
                CurrentPath);
            LoadFailureMessage = ListFailureMessage;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Loads the next page of the open listing, after any browse queued ahead of it. A prefetch
    /// clears its flag in the outer finally on every path, including the early returns, so the next
    /// prefetch is never blocked for good.
    /// </summary>
    private async Task LoadMoreAfterAsync(Task previousBrowse, Listing listing, bool prefetch)
    {
        try
        {
            await previousBrowse;
            lock (_browseLock)
            {
                // Walked away, or the open folder changed before this ran.
                if (!ReferenceEquals(listing, _listing))
                {
                    return;
                }
            }

            // A null Items means the listing has already ended and closed what it reads from, so
            // there is no further page.
            if (listing.IsClosed || listing.Items is null || listing.Token.IsCancellationRequested)
            {
                return;
            }

            IsLoadingMore = true;
            try
            {
                await FillAsync(listing, PageSize).ConfigureAwait(true);
                _logger.LogDebug(
                    "File list loaded a further page, {ItemCount} items in total, more items {HasMoreItems}",
                    Items.Count,
                    HasMoreItems);
            }
            catch (OperationCanceledException)
            {
                // Walked away, or the folder was refreshed.
            }
            catch (Exception exception)
            {
                _logger.LogError(
                    exception,
                    "File list could not load the next page of connection {ConnectionId} at {Path}",
                    Connection?.ConnectionId,
                    CurrentPath);
                LoadFailureMessage = ListFailureMessage;
                // After a failed page no further load is offered, so the same failure is not
                // repeated on every scroll.
                HasMoreItems = false;
            }
            finally
            {
                IsLoadingMore = false;
            }
        }
        finally
        {
            if (prefetch)
            {
                lock (_browseLock)
                {
                    _prefetching = false;
                }
            }
        }
    }

    /// <summary>
    /// Adds up to itemsWanted visible rows from the listing. Rows that are skipped do not count
    /// toward that number.
    /// </summary>
    private async Task FillAsync(Listing listing, int itemsWanted)
    {
        IAsyncEnumerator<StorageItem>? items = listing.Items;
        if (items is null)
        {
            HasMoreItems = false;
            return;
        }

        // Skipped rows give their slot back through added--. For example, with itemsWanted 100 and
        // 3 rows already adopted from uploads, 103 rows are read to show 100.
        for (var added = 0; added < itemsWanted; added++)
        {
            if (!await items.MoveNextAsync())
            {
                HasMoreItems = false;

                // The listing has ended, so what it was read from is let go. The pages already on
                // screen stay.
                await listing.CloseItemsAsync();
                return;
            }

            // A row an upload has already put in place is not shown a second time: the listing's copy
            // is taken over by the adopted row. A listing with nothing adopted pays one comparison per row.
            if (_adoptedPaths.Count != 0)
            {
                if (TakeAdoptedRow(items.Current))
                {
                    added--;
                    continue;
                }
            }

            // A row a finished delete or move has removed is not shown again; see AnnounceRemoved.
            if (_removedPaths.Count != 0)
            {
                // Slashes are trimmed at both ends, so "/a/b" and "a/b/" match the same removed
                // entry.
                if (_removedPaths.Contains(items.Current.Path.Trim('/')))
                {
                    added--;
                    continue;
                }
            }

            Items.Add(new StorageItemViewModel(items.Current, this));
        }

        // Set after a full page even when the listing has no rows left. A later load may then find
        // nothing, and it is that load which clears the flag.
        HasMoreItems = true;   // Another row may follow.
    }
    /// <summary>
    /// Runs a per-item action only for a row the pane still lists. A row left over from a folder
    /// the pane has moved away from is ignored without a message.
    /// </summary>
    private Task ActAsync(
        StorageItemViewModel item,
        string verb,
        Func<StorageItemViewModel, ActionScope, Task> perform)
    {
        if (!CanActOn(item) || !Items.Contains(item))
        {
            return Task.CompletedTask;
        }

        // A row whose name awaits an overwrite decision is refused, so two actions never race over
        // the same name.
        if (IsAwaitingConflictDecision(item))
        {
            ActionFailureMessage = AwaitingConflictDecisionText(item.Name);
            return Task.CompletedTask;
        }

        return PerformAsync(verb, item.Path, scope => perform(item, scope));
    }

    /// <summary>
    /// Shared wrapper for every action. It clears the previous messages, runs the work and turns
    /// any failure into one message. The connection is over when one is given, otherwise the pane's
    /// own.
    /// </summary>
    private async Task PerformAsync(string verb, string path, Func<ActionScope, Task> perform, ActiveConnection? over = null)
    {
        if (Connection is null || IsTornDown)
        {
            return;
        }

        // The action's own token, reached through _actionCancellation, so a teardown can end it.
        using var scope = new ActionScope(over ?? Connection, _actionCancellation.Token);
        try
        {
            ActionFailureMessage = null;
            ActionNoticeMessage = null;
            // ConfigureAwait(true) keeps the message properties below on the UI thread.
            await perform(scope).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Navigation closed the pane, or disconnect tore it down; the work stopped on purpose.
        }
        catch (ProviderUnavailableException exception)
        {
            _logger.LogWarning(
                exception,
                "File list could not open {ProviderType} connection {ConnectionId} to {Verb} an item",
                scope.Connection.ProviderType,
                scope.Connection.ConnectionId,
                verb);
            ActionFailureMessage = exception.Message;
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "File list could not {Verb} {Path} of connection {ConnectionId}",
                verb,
                path,
                scope.Connection.ConnectionId);
            ActionFailureMessage = ActionFailureText;
        }
        finally
        {
            // The status line goes whenever the action finishes, succeeds or not; the line that stays is
            // the notice, or the failure.
            ActionStatusMessage = null;
        }
    }
    private async Task CopyPathCoreAsync(StorageItemViewModel item, ActionScope scope)
    {
        // With no clipboard, or one that reports failure, the path counts as not copied and the
        // failure is shown.
        var copied = _systemClipboard is not null &&
                     await _systemClipboard.SetTextAsync(item.Path, scope.Token).ConfigureAwait(true);

        if (copied)
        {
            ActionNoticeMessage = PathCopiedText(item.Name);
        }
        else
        {
            ActionFailureMessage = PathNotCopiedText;
        }
    }

    /// <summary>
    /// The first part of a file for the details panel. A read that fails for any reason other than the
    /// action being cancelled leaves a note instead of a preview.
    /// </summary>
    private async Task<StorageItemPreview.PreviewRead> ReadPreviewAsync(
        ICloudProvider provider,
        StorageItemViewModel item,
        StorageItemMetadata metadata,
        ActionScope scope)
    {
        try
        {
            return await StorageItemPreview.ReadAsync(
                provider,
                item.Path,
                metadata.SizeInBytes ?? item.Item.SizeInBytes,
                scope.Token);
        }
        catch (OperationCanceledException) when (scope.Token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "File list could not fetch a preview of {Path}", item.Path);
            return StorageItemPreview.PreviewRead.None(StorageItemPreview.UnavailableText);
        }
    }

    /// <summary>
    /// A document preview for the details panel. A file the previewer cannot read carries its own note;
    /// any other failure leaves the general one.
    /// </summary>
    private async Task<FilePreviewRead> ReadDocumentPreviewAsync(
        ICloudProvider provider,
        StorageItemViewModel item,
        StorageItemMetadata metadata,
        ActionScope scope)
    {
        try
        {
            return await FilePreviews.ReadAsync(
                provider,
                item.Item,
                metadata.SizeInBytes ?? item.Item.SizeInBytes,
                scope.Token);
        }
        catch (OperationCanceledException) when (scope.Token.IsCancellationRequested)
        {
            throw;
        }
        catch (PreviewUnreadableException exception)
        {
            _logger.LogDebug(exception, "File list could not read a preview of {Path}", item.Path);
            // The previewer's own note explains why this particular file cannot be shown.
            return FilePreviewRead.None(exception.Note);
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "File list could not fetch a preview of {Path}", item.Path);
            return FilePreviewRead.None(FilePreviewFormats.UnavailableText);
        }
    }

    /// <summary>
    /// Whether a property fill that began at this generation is still the one shown, and the pane is still
    /// alive to show it: the open panel has not been repointed at another item or closed since, and
    /// disconnect has not torn the pane down.
    /// </summary>
    private bool IsCurrentProperties(int generation)
        => Volatile.Read(in _propertiesGeneration) == generation && !IsTornDown;

    /// <summary>
    /// Closes the detail panel when it is showing <paramref name="path"/>.
    /// </summary>
    private void ClosePropertiesIfShowing(string path)
    {
        if (_propertiesPath is not null &&
            string.Equals(_propertiesPath, path, StringComparison.Ordinal))
        {
            CloseProperties();
        }
    }
    private static string GoneOrUnreadableNote(StorageItemViewModel item)
        => item.IsFolder
            ? StorageItemProperties.FolderNotLookedIntoNote
            : StorageItemProperties.GoneNote;

    /// <summary>
    /// Opens the properties panel on <paramref name="item"/>: what the listing says at once, then the
    /// provider's latest word on a file with its preview, or a folder's size and contents from a walk.
    /// A newer open or a close drops what this one was still reading.
    /// </summary>
    private async Task PropertiesCoreAsync(StorageItemViewModel item, ActionScope scope)
    {
        int generation = Interlocked.Increment(ref _propertiesGeneration);
        string connectionName = scope.Connection.Label;
        _propertiesPath = item.Path;
        PropertiesPreview = null;
        PropertiesPreviewNote = null;
        ShowDocumentPreview(null);
        _propertiesBuild = () => StorageItemProperties.For(item.Item, connectionName, folderDetails: item.FolderDetails);
        Properties = _propertiesBuild();
        IsReadingProperties = true;
        try
        {
            await using ConnectionProvider provider = await _providerFactory.ConnectAsync(scope.Connection, scope.Token);
            if (item.IsFolder)
            {
                FolderDetails? details = item.FolderDetails;
                string? folderNote = null;
                if (details is null)
                {
                    try
                    {
                        RemoteFolderContents contents = await RemoteFolderWalk.ReadAsync(provider.Provider, item.Path, FolderDetailBudget, scope.Token);
                        details = contents.ToDetails();
                        RememberFolderDetails(item.Path, details, item);
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        _logger.LogDebug(exception, "File list could not look inside {Path} for its properties", item.Path);
                        folderNote = GoneOrUnreadableNote(item);
                    }
                }

                if (IsCurrentProperties(generation))
                {
                    _propertiesBuild = () => StorageItemProperties.For(item.Item, connectionName, folderDetails: details, note: folderNote);
                    Properties = _propertiesBuild();
                }

                return;
            }

            StorageItemMetadata metadata;
            try
            {
                metadata = await provider.Provider.GetMetadataAsync(item.Path, scope.Token);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogDebug(exception, "File list could not read the latest details of {Path}", item.Path);
                string note = exception is ProviderException { Reason: ErrorReason.NotFound } or FileNotFoundException
                    ? GoneOrUnreadableNote(item)
                    : StorageItemProperties.ProviderUnreachableNote;
                if (IsCurrentProperties(generation))
                {
                    _propertiesBuild = () => StorageItemProperties.For(item.Item, connectionName, note: note);
                    Properties = _propertiesBuild();
                }

                return;
            }

            if (!IsCurrentProperties(generation))
            {
                return;
            }

            _propertiesBuild = () => StorageItemProperties.For(item.Item, connectionName, metadata);
            Properties = _propertiesBuild();

            FilePreviewKind kind = FilePreviewFormats.KindOf(item.Item);
            if (kind == FilePreviewKind.Image)
            {
                StorageItemPreview.PreviewRead read = await ReadPreviewAsync(provider.Provider, item, metadata, scope);
                if (IsCurrentProperties(generation))
                {
                    PropertiesPreview = read.Bytes;
                    PropertiesPreviewNote = read.Note;
                }
            }
            else if (kind == FilePreviewKind.Unsupported || FilePreviews.IsDocumentPreview(kind))
            {
                FilePreviewRead read = await ReadDocumentPreviewAsync(provider.Provider, item, metadata, scope);
                if (IsCurrentProperties(generation))
                {
                    ShowDocumentPreview(read.Content is null ? null : FilePreviewViewModel.For(read.Content, _logger));
                    PropertiesPreviewNote = read.Note;
                }
            }
        }
        finally
        {
            if (IsCurrentProperties(generation))
            {
                IsReadingProperties = false;
            }
        }
    }
    private async Task UploadCoreAsync(ActionScope scope)
    {
        // The folder the list is on, or the connection's root when nothing is open. Where the files go.
        string destination = CurrentPath ?? scope.Connection.RootPath;
        // Asks for the files to upload into the list's folder.
        IReadOnlyList<string>? picked = await _prompts
            .AskWhatToUploadAsync(destination, scope.Token)
            .ConfigureAwait(true);

        // A null or empty pick means the picker was dismissed. This is not reported as a failure.
        if (picked is null || picked.Count == 0)
        {
            _logger.LogDebug("File list upload into {Path} was cancelled at the file picker", destination);
            return;
        }

        // Keeps only the picked paths that can be uploaded. refusal explains the rest and is null
        // when nothing was dropped.
        List<string> files = OnlyFilesOf(picked, out string? refusal);
        if (files.Count == 0)
        {
            // Nothing picked could be uploaded: the reason is the whole of it.
            ActionFailureMessage = refusal ?? NothingToUploadText;
            return;
        }

        List<PendingUpload> uploads = PlanUploads(files, destination);
        if (uploads.Count == 0)
        {
            ActionFailureMessage = NothingToUploadText;
            return;
        }

        await SendPlannedAsync(uploads, destination, summary: null, scope).ConfigureAwait(true);

        // Noted rather than failed: the ones that could go are on their way either way, and "nothing
        // uploaded" read about the whole selection would be wrong about the part that did.
        if (refusal is not null && ActionFailureMessage is null)
        {
            // Appended to any notice the send left, such as a summary, rather than replacing it.
            ActionNoticeMessage = ActionNoticeMessage is null ? refusal : ActionNoticeMessage + " " + refusal;
        }
    }

    private async Task UploadFolderCoreAsync(ActionScope scope)
    {
        // The folder the list is on, or the connection's root when nothing is open.
        string destination = CurrentPath ?? scope.Connection.RootPath;
        string? picked = await _prompts
            .AskWhichFolderToUploadAsync(destination, scope.Token)
            .ConfigureAwait(true);

        if (string.IsNullOrWhiteSpace(picked))
        {
            _logger.LogDebug("File list folder upload into {Path} was cancelled at the folder picker", destination);
            return;
        }

        // The folder picker can hand back a file; a folder upload refuses it.
        if (File.Exists(picked) && !Directory.Exists(picked))
        {
            _logger.LogInformation("File list refused a folder upload because a file was picked instead of a folder");
            ActionFailureMessage = FilePickedForFolderUploadText;
            return;
        }

        LocalFolderUploadPlan plan;
        try
        {
            // Walked off the UI thread; what is sent is only what was counted.
            plan = await Task
                .Run(() => LocalFolderUpload.Plan(picked, scope.Token), scope.Token)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Passed up to PerformAsync, which treats it as a stop on purpose rather than an
            // unreadable folder.
            throw;
        }
        catch (Exception exception) when (
            exception is DirectoryNotFoundException or UnauthorizedAccessException or IOException or ArgumentException)
        {
            _logger.LogWarning(exception, "File list could not read the folder {LocalFolder} it was asked to upload", picked);
            ActionFailureMessage = FolderUploadUnreadableText;
            return;
        }

        // An empty plan gets its own message; EmptyFolderText reads it to say why nothing was
        // found.
        if (plan.IsEmpty)
        {
            ActionFailureMessage = EmptyFolderText(plan);
            return;
        }

        List<PendingUpload> uploads = PlanFolderUploads(plan, destination);
        if (uploads.Count == 0)
        {
            ActionFailureMessage = NothingToUploadText;
            return;
        }

        _logger.LogInformation(
            "File list found {FileCount} files in {LocalFolder} to upload into {Path} of connection {ConnectionId}, skipping {UnreadableCount} folders it could not read and {LinkedCount} linked folders that lead outside it; stopped at the file limit: {StoppedAtTheFileLimit}",
            uploads.Count,
            picked,
            destination,
            scope.Connection.ConnectionId,
            plan.UnreadableFolders.Count,
            plan.LinkedFoldersSkipped.Count,
            plan.StoppedAtTheFileLimit);

        await SendPlannedAsync(uploads, destination, FolderUploadSummary(plan, uploads.Count), scope).ConfigureAwait(true);
    }

    /// <summary>
    /// Sends an already-planned list of uploads once any overwrite is accepted, either straight away or
    /// through the transfer queue. Nothing is sent while a name on it awaits a conflict decision.
    /// <paramref name="summary"/> is the notice shown when the send succeeds, or nothing.
    /// </summary>
    private async Task SendPlannedAsync(
        IReadOnlyList<PendingUpload> uploads,
        string folder,
        string? summary,
        ActionScope scope)
    {
        // Checked before any connection is opened, so a conflict costs no round trip to the
        // provider.
        string? conflict = FirstAwaitingConflictDecision(scope, uploads);
        if (conflict is not null)
        {
            ActionFailureMessage = AwaitingConflictDecisionText(conflict);
            return;
        }

        IsUploading = true;
        ActionStatusMessage = PreparingUploadText;
        try
        {
            ConnectionProvider? connection = await OpenForUploadAsync(scope).ConfigureAwait(true);
            if (connection is null)
            {
                return;
            }

            // The connection is disposed once the send or the queueing is done. Queued uploads
            // therefore never rely on this handle.
            await using (connection)
            {
                if (!await UploadOverwriteWasAcceptedAsync(connection, uploads, folder, scope).ConfigureAwait(true))
                {
                    return;
                }

                if (UseTransferQueue)
                {
                    await QueueUploadsAsync(uploads, folder, summary, scope).ConfigureAwait(true);
                }
                else
                {
                    await SendAsync(connection, uploads, folder, summary, scope).ConfigureAwait(true);
                }
            }
        }
        finally
        {
            IsUploading = false;
        }
    }

    /// <summary>
    /// Asks a connection for its handle before anything is sent, giving up after
    /// <see cref="UploadOpeningTimeout"/>.
    /// <para>
    /// A connection is not obliged to answer, so the wait is bounded. A handle that arrives after the
    /// wait was abandoned is released the moment it arrives.
    /// </para>
    /// </summary>
    private async Task<ConnectionProvider?> OpenForUploadAsync(ActionScope scope)
    {
        using CancellationTokenSource opening = CancellationTokenSource.CreateLinkedTokenSource(scope.Token);
        // A timeout on a source linked to the pane's token, so the wait ends on either the clock
        // or navigation.
        opening.CancelAfter(UploadOpeningTimeout);
        Task<ConnectionProvider> connecting = _providerFactory.ConnectAsync(scope.Connection, opening.Token);

        try
        {
            // WaitAsync stops the wait even if ConnectAsync ignores its token. That is why a late
            // handle still has to be released.
            return await connecting.WaitAsync(opening.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (scope.Token.IsCancellationRequested)
        {
            // The pane was navigated away or the connection torn down, which is not a failure to report.
            ReleaseWhenItArrives(connecting);
            throw;
        }
        catch (OperationCanceledException)
        {
            // Only the opening clock can cancel here, since the pane's token was handled above.
            ReleaseWhenItArrives(connecting);
            _logger.LogWarning(
                "File list gave up opening {ProviderType} connection {ConnectionId} to upload after {Timeout}, so nothing was sent",
                scope.Connection.ProviderType,
                scope.Connection.ConnectionId,
                UploadOpeningTimeout);
            ActionFailureMessage = UploadCouldNotStartText(UploadOpeningTimeout);
            return null;
        }
    }

    /// <summary>
    /// Disposes a handle that arrives after the wait for it was given up. A connection that fails
    /// or is cancelled is only logged at debug.
    /// </summary>
    private void ReleaseWhenItArrives(Task<ConnectionProvider> connecting)
    {
        // Detached on purpose: the caller has already answered, so a handle that arrives late is
        // disposed wherever it lands.
        _ = connecting.ContinueWith(
            finished =>
            {
                if (finished.IsCompletedSuccessfully)
                {
                    finished.Result.Dispose();
                }
                else
                {
                    _logger.LogDebug(
                        finished.Exception,
                        "A connection the file list had already given up opening to upload answered too late");
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default);
    }

    private async Task SendAsync(
        ConnectionProvider provider,
        IReadOnlyList<PendingUpload> uploads,
        string folder,
        string? summary,
        ActionScope scope)
    {
        var sent = 0;

        // One refresh at the end rather than one per file. The folders their files are going into, which
        // on a folder upload is many of them, are collected once each.
        var touched = new List<string>();
        var seenFolders = new HashSet<string>(StringComparer.Ordinal);

        foreach (PendingUpload upload in uploads)
        {
            // Checked between files: a file already sent stays sent, and a cancelled run stops
            // before the next one.
            scope.Token.ThrowIfCancellationRequested();

            // A single file shows just its name. A batch also shows the count, for example "(3 of
            // 10)" for the third of ten files.
            ActionStatusMessage = uploads.Count == 1
                ? $"Uploading {upload.Name}..."
                : $"Uploading {upload.Name}... ({sent + 1} of {uploads.Count})";

            // The local file flows straight into the connection, and is let go as soon as the upload
            // returns.
            TransferResult result;
            await using (Stream source = OpenForReading(upload.LocalPath))
            {
                result = await provider.Provider.UploadAsync(
                    source,
                    upload.DestinationPath,
                    progress: null,
                    scope.Token).ConfigureAwait(true);
            }

            if (result.IsFailure)
            {
                _logger.LogWarning(
                    "File list could not upload {LocalName} to {DestinationPath} of connection {ConnectionId}: {ErrorMessage}",
                    upload.Name,
                    upload.DestinationPath,
                    scope.Connection.ConnectionId,
                    result.ErrorMessage);
                ActionFailureMessage = UploadFailureText(upload.Name, sent, result.ErrorMessage);
                // The run stops at the first failed file and the files after it are not sent. sent
                // counts only the files before the failure.
                break;
            }

            sent++;

            // Every folder the landed file could have changed, the list's own among them: a file
            // uploaded into a subfolder changes that subfolder's listing too.
            foreach (string affected in FoldersChangedBy(upload.DestinationPath, folder))
            {
                if (seenFolders.Add(affected))
                {
                    touched.Add(affected);
                }
            }

            // What the connection holds now, read back once the bytes have landed, so the row shows the
            // stored size rather than a guessed one.
            await AdoptUploadedAsync(provider, upload, folder, result, scope).ConfigureAwait(true);
        }

        // Nothing was sent when the first file failed; the failure already says so.
        if (sent == 0)
        {
            // With nothing sent, no summary is shown and no cache is evicted.
            return;
        }

        if (summary is not null)
        {
            ActionNoticeMessage = summary;
        }

        // Each touched folder is evicted once, after the whole run, including when a later file
        // failed.
        await EvictCacheAsync(scope, touched.ToArray()).ConfigureAwait(true);

        // One line for the run rather than one per folder or per file: count, folders, outcome.
        _logger.LogInformation(
            "File list uploaded {UploadedCount} of {RequestedCount} files into {FolderCount} folders under {Path} of connection {ConnectionId}",
            sent,
            uploads.Count,
            touched.Count,
            folder,
            scope.Connection.ConnectionId);
    }

    /// <summary>
    /// Paints a freshly uploaded file into the pane when the pane still shows the folder it went
    /// into.
    /// </summary>
    private async Task AdoptUploadedAsync(
        ConnectionProvider provider,
        PendingUpload upload,
        string folder,
        TransferResult result,
        ActionScope scope)
    {
        // Switched away while the upload was outstanding: nothing is painted, since the list shown by
        // then is not the folder this upload was made into.
        if (!StillShowing(scope))
        {
            return;
        }

        // A file that went into a subfolder has no row in the open list, so only where it landed
        // is reported.
        if (!LandsDirectlyIn(upload.DestinationPath, ShownFolder()))
        {
            // No row of its own to mark: say where it landed, so an upload made into a subfolder of the
            // open one does not read as lost.
            ShowLanded(scope.Connection.ConnectionId, upload.DestinationPath, null, false);

            return;
        }

        // Starts from what the upload carried. A stored size or time read back below replaces it.
        long size = result.BytesTransferred;
        DateTimeOffset? modifiedAt = null;

        try
        {
            StorageItemMetadata written = await provider.Provider
                .GetMetadataAsync(upload.DestinationPath, scope.Token)
                .ConfigureAwait(true);
            // A provider that reports no size keeps the byte count from the upload.
            size = written.SizeInBytes ?? size;
            modifiedAt = written.LastModifiedAt;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // The bytes are there: only what the row shows falls back to what the upload itself carried.
            _logger.LogWarning(
                exception,
                "The upload of {DestinationPath} of connection {ConnectionId} landed, but the stored copy could not be read back, so its row shows what was sent rather than what the provider recorded",
                upload.DestinationPath,
                scope.Connection.ConnectionId);
        }

        ShowLanded(
            scope.Connection.ConnectionId,
            upload.DestinationPath,
            StorageItem.CreateFile(upload.DestinationPath, LastSegmentOf(upload.DestinationPath), size, modifiedAt),
            false);
    }

    /// <summary>
    /// Queues each upload as one batch. A stop on the batch reports how many made it into the queue
    /// rather than failing.
    /// </summary>
    private async Task QueueUploadsAsync(
        IReadOnlyList<PendingUpload> uploads,
        string folder,
        string? summary,
        ActionScope scope)
    {
        TransferQueueController queue = _transfers;
        var queued = 0;

        using EnqueueBatch batch = queue.BeginEnqueueBatch(scope.Connection.ConnectionId, scope.Token);

        try
        {
            foreach (PendingUpload upload in uploads)
            {
                // The batch token, not the scope's, so stopping every transfer ends this loop as
                // well.
                batch.Token.ThrowIfCancellationRequested();

                try
                {
                    TransferStatus status = await queue.EnqueueAsync(
                        scope.Connection.ConnectionId,
                        TransferOperation.Upload,
                        upload.LocalPath,
                        upload.DestinationPath,
                        batch.Token).ConfigureAwait(true);
                    // The upload folder is kept with the transfer so its finish can evict the
                    // folders it changed.
                    Watch(status.TransferId, folder);
                    queued++;
                }
                catch (TransferQueueUnavailableException exception)
                {
                    ActionFailureMessage = exception.Message;
                    // An unavailable queue ends the loop. Uploads queued before it stay queued.
                    break;
                }
            }
        }
        catch (OperationCanceledException) when (batch.WasStopped && !scope.Token.IsCancellationRequested)
        {
            ReportStoppedQueueing(queued, uploads.Count, folder, scope);
            return;
        }

        // Nothing queued means the failure message already says why, so no summary is shown.
        if (queued == 0)
        {
            return;
        }

        // A null summary clears any notice, so a folder upload shows its summary and a file upload
        // shows none.
        ActionNoticeMessage = summary;
        _logger.LogInformation(
            "File list queued {QueuedCount} of {RequestedCount} uploads into {Path} of connection {ConnectionId}",
            queued,
            uploads.Count,
            folder,
            scope.Connection.ConnectionId);
    }

    private async Task QueueDownloadAsync(StorageItemViewModel item, string destination, ActionScope scope)
    {
        if (!await QueueOneDownloadAsync(item.Path, destination, scope).ConfigureAwait(true))
        {
            return;
        }

        ActionNoticeMessage = QueuedText;
        _logger.LogInformation(
            "File list queued a download of {Path} of connection {ConnectionId}",
            item.Path,
            scope.Connection.ConnectionId);
    }

    /// <summary>
    /// Queues one item's download and watches it. Returns false when the queue is unavailable, with the
    /// reason shown as the failure.
    /// </summary>
    private async Task<bool> QueueOneDownloadAsync(
        string remotePath,
        string localPath,
        ActionScope scope,
        CancellationToken? batchToken = null)
    {
        // Only an unavailable queue is turned into false; any other failure reaches PerformAsync.
        try
        {
            TransferStatus status = await _transfers.EnqueueAsync(
                scope.Connection.ConnectionId,
                TransferOperation.Download,
                remotePath,
                localPath,
                batchToken ?? scope.Token).ConfigureAwait(true);
            Watch(status.TransferId);
            return true;
        }
        catch (TransferQueueUnavailableException exception)
        {
            ActionFailureMessage = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// For example, 3 queued of 10 planned reads "3 of 10 files were queued".
    /// </summary>
    private void ReportStoppedQueueing(int queued, int planned, string path, ActionScope scope)
    {
        ActionNoticeMessage = StoppedQueueingText(queued, planned);
        _logger.LogInformation(
            "File list stopped queueing {Path} of connection {ConnectionId} after {Queued} of {Planned}, because every transfer was cancelled",
            path,
            scope.Connection.ConnectionId,
            queued,
            planned);
    }

    /// <summary>
    /// Remembers a queued transfer so its outcome can be shown when it finishes.
    /// </summary>
    /// <param name="uploadedFrom">The folder an upload is going into, kept so the folders it changes can be
    /// dropped from the cache when it finishes; <see langword="null"/> for anything that is not an upload.</param>
    private void Watch(Guid transferId, string? uploadedFrom = null)
    {
        lock (_watchLock)
        {
            // Set through the indexer, so a transfer watched twice keeps its last folder rather
            // than throwing.
            _watchedTransfers[transferId] = uploadedFrom;
        }
    }
    /// <summary>
    /// Follows every queued transfer. Whatever touches the pane's rows goes through OnUiThread.
    /// </summary>
    private void OnQueuedTransferChanged(object? sender, TransferEventArgs args)
    {
        TransferStatus status = args.Status;

        // A finished move or delete took its item away from where it was.
        if (status.RuntimeState == TransferRuntimeState.Completed &&
            (status.Operation == TransferOperation.Move || status.Operation == TransferOperation.DeleteRemote))
        {
            // Done before the checks below, so a finished move or delete hides its source even
            // when this pane did not queue it.
            AnnounceRemoved(status.ConnectionId, status.SourcePath, status.TransferId);
        }

        // An edit queued from this pane is handled by UpdateQueuedEdit and stops here, as does any
        // transfer not yet finished.
        if (UpdateQueuedEdit(status) || !status.IsFinished)
        {
            return;
        }

        if (IsLocalPane)
        {
            OnLocalDownloadFinished(status);
            return;
        }

        bool watched;
        string? uploadedFrom;
        lock (_watchLock)
        {
            // Taken out under the lock, so each finished transfer clears its watch entry once.
            watched = _watchedTransfers.Remove(status.TransferId, out uploadedFrom);
        }

        if (status.RuntimeState == TransferRuntimeState.Completed &&
            status.Operation == TransferOperation.Move)
        {
            // The moved item shows up where it went.
            StorageItem moved = StorageItem.CreateFile(
                status.DestPath,
                LastSegmentOf(status.DestPath),
                status.TotalBytes,
                null);

            OnUiThread(() => ShowLanded(status.ConnectionId, status.DestPath, moved, true));
            return;
        }

        if (status.RuntimeState != TransferRuntimeState.Completed ||
            status.Operation != TransferOperation.Upload)
        {
            return;
        }

        // A watched upload changed the folders it landed in, so their cached listings go.
        if (watched)
        {
            // A watched upload without a recorded folder falls back to the parent of where it
            // landed.
            foreach (string changed in FoldersChangedBy(status.DestPath, uploadedFrom ?? ParentOf(status.DestPath)))
            {
                // Not awaited: a slow eviction never holds up the pane's handling of the event.
                _ = DropCachedFolderAsync(status.ConnectionId, changed);
            }
        }

        // The transfer's own record is what the landed file weighed.
        var landed = StorageItem.CreateFile(
            status.DestPath,
            LastSegmentOf(status.DestPath),
            status.TotalBytes ?? status.BytesTransferred,
            null);

        OnUiThread(() => ShowLanded(status.ConnectionId, status.DestPath, landed, true));
    }

    /// <summary>
    /// Queues an edit's transfers in the order given and follows them as one edit: a progress row while
    /// several files go, the outcome once every part has settled, and <paramref name="afterAllSucceeded"/>
    /// once all of them have succeeded. Returns whether any part was queued.
    /// </summary>
    private async Task<bool> QueueEditsAsync(
        ActionScope scope,
        StorageItemViewModel row,
        IReadOnlyList<(TransferOperation Operation, string SourcePath, string DestPath)> operations,
        string verb,
        string? newPath,
        bool keepRow,
        string[] foldersToEvict,
        Func<CancellationToken, Task<string?>>? afterAllSucceeded)
    {
        TransferQueueController queue = _transfers!;
        var edit = new QueuedEdit(scope.Connection, ShownFolder(), row, verb, newPath, keepRow, foldersToEvict,
            operations.Count, _actionCancellation.Token)
        {
            AfterAllSucceeded = afterAllSucceeded,
        };
        if (operations.Count > 1)
        {
            edit.Progress = new QueuedEditProgressViewModel(verb, row.Name, operations.Count, () => StopQueuedEdit(edit));
            QueuedEdits.Add(edit.Progress);
        }

        var queued = 0;
        // A Stop does not break off the part being queued, which the queue may already hold; the part
        // is recorded and stopped below like the parts before it.
        using (EnqueueBatch batch = queue.BeginEnqueueBatch(scope.Connection.ConnectionId, _actionCancellation.Token))
        {
            try
            {
                foreach (var (operation, sourcePath, destPath) in operations)
                {
                    edit.Stopping.Token.ThrowIfCancellationRequested();
                    batch.Token.ThrowIfCancellationRequested();
                    TransferStatus status = await queue.EnqueueAsync(
                        scope.Connection.ConnectionId, operation, sourcePath, destPath, batch.Token).ConfigureAwait(true);
                    bool stopped;
                    lock (_watchLock)
                    {
                        edit.Parts[status.TransferId] = new QueuedEditPart(queued, LastSegmentOf(sourcePath));
                        _queuedEdits[status.TransferId] = edit;
                        stopped = edit.StopRequested;
                    }

                    queued++;
                    if (stopped)
                    {
                        StopPart(edit, status.TransferId, QueuedEditState.Pending);
                    }
                }
            }
            catch (TransferQueueUnavailableException exception)
            {
                // Parts queued before it stay queued; the rest of the edit never will be.
                ActionFailureMessage = exception.Message;
                edit.Incomplete = true;
            }
            catch (OperationCanceledException) when (edit.Stopping.IsCancellationRequested || batch.WasStopped)
            {
                edit.Incomplete = true;
            }
        }

        // A part that settled before it was recorded is caught up from what the queue says now.
        var statuses = queue.GetStatuses().Where(status => status.IsFinished).ToDictionary(status => status.TransferId);
        lock (_watchLock)
        {
            edit.AllQueued = true;
        }

        foreach (var id in edit.Parts.Keys.ToList())
        {
            if (statuses.TryGetValue(id, out var finished))
            {
                UpdateQueuedEdit(finished);
            }
        }

        ScheduleEditProgress(edit);
        FinishEditIfDone(edit);
        return queued > 0;
    }

    /// <summary>
    /// Queues an edit's transfers in the order given, with nothing to run once all of them have succeeded.
    /// </summary>
    private Task<bool> QueueEditsAsync(
        ActionScope scope,
        StorageItemViewModel row,
        IReadOnlyList<(TransferOperation Operation, string SourcePath, string DestPath)> operations,
        string verb,
        string newPath,
        bool keepRow,
        params string[] foldersToEvict) =>
        QueueEditsAsync(scope, row, operations, verb, newPath, keepRow, foldersToEvict, afterAllSucceeded: null);
}
