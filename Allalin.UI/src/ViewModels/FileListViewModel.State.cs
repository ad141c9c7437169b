using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Serilog;
using Allalin.Data;
using Allalin.Providers;
using Allalin.Security;

namespace Allalin.UI.ViewModels;

/// <summary>
/// The file list pane of a connection: browses its folders, shows an item's properties,
/// and gates the upload and new-folder actions.
/// </summary>
public partial class FileListViewModel : ViewModelBase, IStorageItemActions, IDisposable, IAsyncDisposable
{
    /// <summary>The connection the pane is browsing.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UploadCommand))]
    [NotifyCanExecuteChangedFor(nameof(UploadFolderCommand))]
    [NotifyCanExecuteChangedFor(nameof(NewFolderCommand))]
    [NotifyPropertyChangedFor(nameof(IsEmptyFolder))]
    [NotifyPropertyChangedFor(nameof(IsLocalPane))]
    [NotifyPropertyChangedFor(nameof(ShowsTransferActions))]
    [NotifyPropertyChangedFor(nameof(EmptyFolderMessage))]
    public partial ActiveConnection? Connection { get; set; }

    /// <summary>
    /// Whether an upload is in flight: a second drop or pick while one is in flight is
    /// rejected, not queued behind it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UploadCommand))]
    [NotifyCanExecuteChangedFor(nameof(UploadFolderCommand))]
    public partial bool IsUploading { get; set; }

    /// <summary>The folder being shown.</summary>
    [ObservableProperty]
    public partial string CurrentPath { get; set; }

    /// <summary>The search term the pane is filtered by.</summary>
    [ObservableProperty]
    public partial string SearchTerm { get; set; }

    /// <summary>Whether the pane is filtered by a search term.</summary>
    [ObservableProperty]
    public partial bool IsFiltered { get; set; }

    /// <summary>Whether the search term matches nothing.</summary>
    [ObservableProperty]
    public partial bool HasNoMatches { get; set; }

    /// <summary>
    /// Whether a listing is in flight; further pages continue under <see cref="IsLoadingMore"/>.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmptyFolder))]
    public partial bool IsLoading { get; set; }

    /// <summary>Whether a further page of the listing is being fetched.</summary>
    [ObservableProperty]
    public partial bool IsLoadingMore { get; set; }

    /// <summary>Whether the listing has pages not yet fetched.</summary>
    [ObservableProperty]
    public partial bool HasMoreItems { get; set; }

    /// <summary>
    /// Whether what is on screen is the cached set while the fresh listing is still coming.
    /// </summary>
    [ObservableProperty]
    public partial bool IsShowingCachedItems { get; set; }

    /// <summary>
    /// The pane's one notice of a listing that came up short: the cap a provider declared,
    /// and the saved set it reached. The list still shows what it can honestly name.
    /// </summary>
    [ObservableProperty]
    public partial string? ActionNoticeMessage { get; set; }

    /// <summary>
    /// A notice that is not a failure, left in the pane's own language rather than the
    /// status bar's.
    /// </summary>
    [ObservableProperty]
    public partial string? CacheNoticeMessage { get; set; }

    /// <summary>
    /// Why the last listing failed; while it is set the pane is not reported as an empty folder.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmptyFolder))]
    public partial string? LoadFailureMessage { get; set; }

    /// <summary>Why the last file action here did not land.</summary>
    [ObservableProperty]
    public partial string? ActionFailureMessage { get; set; }

    /// <summary>A notice about the current file action that is not a failure.</summary>
    [ObservableProperty]
    public partial string? ActionStatusMessage { get; set; }

    /// <summary>What the properties panel shows; null while the panel is closed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPropertiesOpen))]
    [NotifyCanExecuteChangedFor(nameof(ClosePropertiesCommand))]
    public partial StorageItemProperties? Properties { get; private set; }

    /// <summary>The image bytes the properties panel shows.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPropertiesPreview))]
    public partial byte[]? PropertiesPreview { get; private set; }

    /// <summary>Why the properties panel has no preview to show.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPropertiesPreviewNote))]
    public partial string? PropertiesPreviewNote { get; private set; }

    /// <summary>Whether the properties panel's read is still in flight.</summary>
    [ObservableProperty]
    public partial bool IsReadingProperties { get; private set; }

    /// <summary>The document preview the properties panel shows.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDocumentPreview))]
    public partial FilePreviewViewModel? DocumentPreview { get; private set; }

    /// <summary>
    /// True while a document preview is shown in the properties panel.
    /// </summary>
    public bool HasDocumentPreview => DocumentPreview is not null;

    /// <summary>
    /// The panel counts as open whenever Properties is set; closing it clears Properties last.
    /// </summary>
    public bool IsPropertiesOpen => Properties is not null;

    /// <summary>
    /// An empty byte array counts as no preview, the same as null.
    /// </summary>
    public bool HasPropertiesPreview => PropertiesPreview is { Length: > 0 };

    /// <summary>
    /// An empty note counts as no note, the same as null.
    /// </summary>
    public bool HasPropertiesPreviewNote => !string.IsNullOrEmpty(PropertiesPreviewNote);

    /// <summary>The path of the item the properties panel is showing.</summary>
    public string? PropertiesPath => _propertiesPath;

    /// <summary>The browses still in flight, together with the releases they left behind.</summary>
    internal Task BrowsesInFlight
    {
        get
        {
            // Both tasks are read under the same lock that guards them, so a caller never pairs a
            // browse with releases from a different moment.
            lock (_browseLock)
            {
                // Once the releases have completed, the browse task is handed back as it is rather
                // than wrapped in a fresh WhenAll on every read.
                return _releases.IsCompleted
                    ? _browses
                    : Task.WhenAll(_browses, _releases);
            }
        }
    }

    /// <summary>
    /// Whether a next page is being fetched ahead of the list end.
    /// </summary>
    internal bool IsPrefetching
    {
        get
        {
            // Read under the browse lock so the flag agrees with the browse state it is set
            // alongside.
            lock (_browseLock)
            {
                return _prefetching;
            }
        }
    }

    /// <summary>
    /// Whether the pane has been disposed; every action gate refuses once it is set.
    /// </summary>
    internal bool IsTornDown
    {
        get
        {
            // Read under the browse lock, so once disposal has set it every later CanOpen,
            // CanActOn, CanUpload or CanCreateFolder check sees it and refuses.
            lock (_browseLock)
            {
                return _disposed;
            }
        }
    }

    /// <summary>Browses the connection at the given folder.</summary>
    public Task ShowAsync(ActiveConnection connection, string? path = null, bool forceRefresh = false) =>
        StartBrowse(connection, path, forceRefresh);

    /// <summary>
    /// Called as the view realizes a row: describes a folder there, and asks for the next
    /// page once the row is close enough to the end of the list.
    /// </summary>
    public void NotifyItemRealized(int index)
    {
        // A folder row is described as it is realized, whether or not it is near enough to the end
        // to ask for more.
        DescribeFolderAt(index);

        // A row asks for the next page only when it sits within PrefetchThreshold rows of the end.
        // With 100 visible items and a threshold of 10, rows 90 to 99 ask and row 89 does not; a
        // negative index never asks.
        if (index < 0 || index < VisibleItems.Count - PrefetchThreshold)
        {
            return;
        }

        RequestNextPage(true);
    }

    public bool CanOpen(StorageItemViewModel? item) =>
        item is not null
        && item.IsFolder
        && Connection is not null
        && !IsTornDown
        && Items.Contains(item);

    /// <summary>Open an item: descend into a folder, or do nothing for anything else.</summary>
    public Task OpenAsync(StorageItemViewModel? item)
    {
        // CanOpen is checked again here because a command may run after the list, connection or
        // pane has changed, and an item no longer in Items is ignored.
        if (!CanOpen(item))
        {
            return Task.CompletedTask;
        }

        // CanOpen has already proven that Connection and item are not null.
        return ShowAsync(Connection!, item!.Path);
    }

    /// <summary>
    /// Whether the item can be activated: a folder to descend into, or a file in the list
    /// whose properties can be shown.
    /// </summary>
    public bool CanActivate(StorageItemViewModel? item) =>
        CanOpen(item)
        || (item is not null
            && !item.IsFolder
            && CanActOn(item)
            && Items.Contains(item));

    /// <inheritdoc />
    public Task ActivateAsync(StorageItemViewModel? item)
    {
        if (item is null)
        {
            // Null does nothing, and a file opens its properties instead of being browsed into.
            return Task.CompletedTask;
        }

        if (!item.IsFolder)
        {
            return ShowPropertiesAsync(item);
        }

        return OpenAsync(item);
    }

    /// <summary>
    /// Closes the properties panel. Bumping the generation first stops whatever read is
    /// still in flight for it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsPropertiesOpen))]
    public void CloseProperties()
    {
        // The generation is bumped before any field is cleared, so a read still in flight sees a
        // stale generation and drops its result instead of reopening the panel it belonged to.
        Interlocked.Increment(ref _propertiesGeneration);
        _propertiesPath = null;
        IsReadingProperties = false;
        PropertiesPreview = null;
        PropertiesPreviewNote = null;
        ShowDocumentPreview(null);
        // Properties is cleared after the preview fields, so IsPropertiesOpen and the close
        // command's CanExecute only flip once the panel has nothing left to show.
        Properties = null;
        // Dropping the build here means a later open starts its own rather than finishing the one
        // this close abandoned.
        _propertiesBuild = null;
    }

    /// <summary>
    /// Swaps the document preview, disposing whichever it replaces.
    /// </summary>
    private void ShowDocumentPreview(FilePreviewViewModel? preview)
    {
        // The new preview is shown before the old one is disposed, so the view never holds a
        // preview that has already been disposed.
        var previous = DocumentPreview;
        DocumentPreview = preview;
        previous?.Dispose();
    }

    /// <summary>Whether an action can be taken on the item right now.</summary>
    public bool CanActOn(StorageItemViewModel? item) =>
        item is not null
        && Connection is not null
        && !IsTornDown;

    /// <summary>
    /// Whether a drag of local items may land on the folder: none while another upload
    /// is in flight.
    /// </summary>
    public bool CanUploadInto(StorageItemViewModel? item) =>
        item is not null
        && item.IsFolder
        && CanActOn(item)
        && !IsUploading;

    /// <summary>Whether an upload into the folder the pane is showing can start.</summary>
    public bool CanUpload => Connection is not null && !IsUploading && !IsTornDown;

    /// <summary>
    /// Whether a folder can be created in the folder the pane is showing; not while
    /// another creation is in flight.
    /// </summary>
    public bool CanCreateFolder => Connection is not null && !IsCreatingFolder && !IsTornDown;

    /// <summary>
    /// Whether a creation is in flight: a second press during the round trip is refused.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NewFolderCommand))]
    [NotifyPropertyChangedFor(nameof(CanCreateFolder))]
    public partial bool IsCreatingFolder { get; private set; }

    /// <summary>The prompt's title.</summary>
    public static string NewFolderText => Localization.Localized.Of("New folder");

    /// <summary>
    /// The prompt's question, with the folder that will hold it named.
    /// </summary>
    public static string NewFolderPromptText(string folderLabel) =>
        Localization.Localized.Format("Name for the new folder in \"{0}\":", folderLabel);

    /// <summary>The prompt's accept word.</summary>
    public static string CreateFolderAcceptText => Localization.Localized.Of("Create");

    /// <summary>The line shown while the folder is being created.</summary>
    public static string CreatingFolderText(string name) =>
        Localization.Localized.Format("Creating the folder \"{0}\"...", name);

    /// <summary>The line shown once the folder is created.</summary>
    public static string FolderCreatedText(string name) =>
        Localization.Localized.Format("Created the folder \"{0}\".", name);

    /// <summary>
    /// A folder of that name already there; nothing was created.
    /// </summary>
    public static string FolderAlreadyThereText(string name) =>
        Localization.Localized.Format(
            "A folder named \"{0}\" is already here, so nothing was created.",
            name);

    /// <summary>
    /// A file of that name instead; nothing was created.
    /// </summary>
    public static string FileInTheWayText(string name) =>
        Localization.Localized.Format(
            "A file named \"{0}\" is already here, so a folder of that name cannot be created.",
            name);
}
