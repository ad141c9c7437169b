namespace Allalin.UI.ViewModels;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Allalin.UI.Localization;

/// <summary>
/// One of the two panes of the single window: breadcrumb, toolbar and the file list with its
/// preview.
/// </summary>
/// <remarks>
/// Owns its own <see cref="FileListViewModel"/>. The pane follows the <see cref="ActiveContext"/>
/// while it's the active one (and keeps its current connection when it isn't), and watches the
/// workspace so that an inactive pane whose connection left the workspace is emptied.
/// </remarks>
public partial class ContentViewModel : ViewModelBase, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Read by the constructor, the pane's handlers and BeginTeardown; its two events are
    /// unsubscribed once when the pane is torn down.
    /// </summary>
    private readonly ActiveContext _activeContext;
    /// <summary>
    /// Guards only the _disposed check-and-set, so exactly one of Dispose and DisposeAsync runs the
    /// teardown.
    /// </summary>
    private readonly object _gate = new();
    private bool _disposed;

    /// <summary>The list's column widths.</summary>
    public FileListColumnWidths Columns { get; } = new();

    /// <summary>Whether this pane's browser follows the active connection (the main panes) or owns its own.</summary>
    public bool FollowsActiveConnection { get; set; } = true;

    /// <summary>The rows that <see cref="RememberSelection"/> last stored for this pane's list.</summary>
    public IReadOnlyList<StorageItemViewModel> RememberedSelection { get; private set; } = Array.Empty<StorageItemViewModel>();

    /// <summary>The horizontal offset that <see cref="RememberScrollOffset"/> last stored, never negative.</summary>
    public double RememberedScrollX { get; private set; }

    /// <summary>The vertical offset that <see cref="RememberScrollOffset"/> last stored, never negative.</summary>
    public double RememberedScrollY { get; private set; }

    /// <summary>
    /// The pane subscribes to the active context's events here and drops them in BeginTeardown, so
    /// a pane that is never disposed stays reachable from the context.
    /// </summary>
    public ContentViewModel(
        ActiveContext activeContext,
        FileListViewModel fileList,
        FileShortcuts shortcuts = null)
    {
        ArgumentNullException.ThrowIfNull(activeContext);
        ArgumentNullException.ThrowIfNull(fileList);

        _activeContext = activeContext;

        FileList = fileList;
        // A null shortcuts argument falls back to the current platform's set.
        Shortcuts = shortcuts ?? FileShortcuts.ForThisPlatform();
        // The breadcrumb is built on the same list, so it always describes the folder this pane
        // shows, and it is disposed with the pane.
        Breadcrumb = new BreadcrumbViewModel(fileList);

        // Subscribed after every property is assigned, since a handler reads FileList and the
        // workspace as soon as an event arrives.
        _activeContext.ActiveWorkspaceChanged += OnActiveWorkspaceChanged;
        _activeContext.ActiveConnectionChanged += OnActiveConnectionChanged;

        RedrawWhenTheLanguageChanges();
    }

    /// <summary>
    /// Raised when this pane was clicked, so the window can move the active pane here (whatever
    /// that click then does to its list or its toolbar still applies to this pane).
    /// </summary>
    public event EventHandler? ActivationRequested;

    public FileListViewModel FileList { get; }

    public FileShortcuts Shortcuts { get; }

    public BreadcrumbViewModel Breadcrumb { get; }

    /// <summary>
    /// Whether this is the pane the active connection's actions go through. A pane that becomes
    /// active while showing nothing picks up the active connection.
    /// </summary>
    [ObservableProperty]
    private bool _isActivePane = true;

    /// <summary>
    /// Only a pane that follows the active connection and shows nothing picks one up; a pane
    /// already showing a connection keeps it on activation.
    /// </summary>
    partial void OnIsActivePaneChanged(bool value)
    {
        if (value && FollowsActiveConnection && FileList.Connection is null
            && _activeContext.ActiveConnection is { } connection)
        {
            // Not awaited: the change notification returns at once and the listing runs on its
            // own; BrowsesInFlight exposes it for tests.
            FileList.ShowAsync(connection);
        }
    }

    /// <summary>Stores the given rows as this pane's remembered selection.</summary>
    public void RememberSelection(IEnumerable<StorageItemViewModel> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        // Copied into a new collection, so later changes to the caller's sequence don't reach the
        // remembered rows.
        RememberedSelection = [.. rows];
    }

    /// <summary>Stores the list's scroll offset, clamping negative values to zero.</summary>
    public void RememberScrollOffset(double x, double y)
    {
        // Clamped so a negative offset, such as one read during an overscroll, is stored as zero;
        // 12.5 stays 12.5, -3 becomes 0.
        RememberedScrollX = Math.Max(0d, x);
        RememberedScrollY = Math.Max(0d, y);
    }

    /// <summary>
    /// Moves the active pane here, unless that's already the case.
    /// </summary>
    public void Activate() => ActivationRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>The window's active workspace.</summary>
    public ActiveWorkspace? Workspace => _activeContext.ActiveWorkspace;

    public string NothingSelectedText
    {
        get
        {
            var workspace = Workspace;

            // Three cases: no workspace, a workspace with connections, and an empty workspace,
            // which gets a hint to add one.
            return workspace == null
                ? NoWorkspaceText
                : workspace.HasConnections
                    ? Localized.Format("Select a Connection in \"{0}\" to browse it.", workspace.Name)
                    : Localized.Format("\"{0}\" has no connections yet. Add one to start browsing.", workspace.Name);
        }
    }

    public static string NoWorkspaceText
        => Localized.Of("Select a Connection in the sidebar to browse it.");

    public static string UploadFileText => Localized.Of("Upload File");

    public static string UploadFolderText => Localized.Of("Upload folder");

    public static string NewFolderText => FileListViewModel.NewFolderText;

    /// <summary>
    /// Not static like its neighbours because the shortcut's description depends on this pane's
    /// Shortcuts.
    /// </summary>
    public string NewFolderHint
        => Localized.Format("Create a folder in the folder shown here ({0})", Shortcuts.Describe(ShortcutCommand.NewFolder));

    public static string RefreshText => Localized.Of("Refresh");

    public static string TryAgainText => Localized.Of("Try again");

    public static string DismissText => Localized.Of("Dismiss");

    public static string QueuedEditsName => Localized.Of("Folder operations in progress");

    public static string FetchMoreText => Localized.Of("Fetch more");

    public static string FetchingText => Localized.Of("Fetching...");

    public static string ListingFolderText => Localized.Of("Listing folder...");

    public static string ReadingLatestDetailsText => Localized.Of("Reading the latest details...");

    public static string NameColumnHeading => Localized.Of("NAME");

    public static string SizeColumnHeading => Localized.Of("SIZE");

    public static string ModifiedColumnHeading => Localized.Of("MODIFIED");

    public static string TypeColumnHeading => Localized.Of("TYPE");

    public static string ItemsColumnHeading => Localized.Of("ITEMS");

    public static string ResizeNameColumnName => Localized.Of("Resize the Name column");

    public static string ResizeSizeColumnName => Localized.Of("Resize the Size column");

    public static string ResizeModifiedColumnName => Localized.Of("Resize the Modified column");

    public static string ResizeTypeColumnName => Localized.Of("Resize the Type column");

    public static string ResizeItemsColumnName => Localized.Of("Resize the Items column");

    public static string FilesAndFoldersName => Localized.Of("Files and folders");

    public static string PropertiesName => Localized.Of("Properties");

    public static string ResizePropertiesPanelName => Localized.Of("Resize the Properties panel");

    public static string ClosePropertiesPanelName => Localized.Of("Close the Properties panel");

    public static string ImagePreviewName => Localized.Of("Image preview");

    public static string UploadFileHint
        => Localized.Of("Send one or more files from this computer into the folder shown here. Folders are left out; use Upload folder for those.");

    public static string UploadFolderHint
        => Localized.Of("Send a folder from this computer into the folder shown here, keeping its structure.");

    public static string RefreshHint
        => Localized.Of("Refetch this folder from the provider and update the local cache.");

    public static string UploadIntoFolderHint => Localized.Of("Send files from this computer into this folder.");

    public static string ResizeNameColumnHint => Localized.Of("Drag to resize the Name column, double click to reset it");

    public static string ResizeSizeColumnHint => Localized.Of("Drag to resize the Size column, double click to reset it");

    public static string ResizeModifiedColumnHint => Localized.Of("Drag to resize the Modified column, double click to reset it");

    public static string ResizeTypeColumnHint => Localized.Of("Drag to resize the Type column, double click to reset it");

    public static string ResizeItemsColumnHint => Localized.Of("Drag to resize the Items column, double click to reset it");

    public static string ResizePropertiesPanelHint => Localized.Of("Drag to resize the Properties panel");

    public static string ResizePreviewName => Localized.Of("Resize the preview");

    public static string ResizePreviewHint => Localized.Of("Drag to give the preview more or less room");

    public static string ClosePropertiesPanelHint => Localized.Of("Close the Properties panel (Esc)");

    public static string DownloadHint => Localized.Of("Download");

    public static string UploadIntoHint => Localized.Of("Upload files into this folder");

    public static string RenameHint => Localized.Of("Rename");

    public static string MoveHint => Localized.Of("Move");

    public static string DeleteHint => Localized.Of("Delete");

    /// <summary>Every refetch-or-list still running, so tests can await the kickoff without a delay.</summary>
    internal Task BrowsesInFlight => FileList.BrowsesInFlight;

    /// <summary>Begins tearing this pane down, once: <c>false</c> means an earlier Dispose won.</summary>
    private bool BeginTeardown()
    {
        // Only the flag is set under the lock; the unsubscribing runs outside it, once, by
        // whichever caller flipped the flag first.
        lock (_gate)
        {
            if (_disposed)
            {
                return false;
            }

            _disposed = true;
        }

        // Runs in either disposal path, before the list is disposed, so no redraw or context event
        // reaches a list being torn down.
        StopRedrawingWhenTheLanguageChanges();

        _activeContext.ActiveWorkspaceChanged -= OnActiveWorkspaceChanged;
        _activeContext.ActiveConnectionChanged -= OnActiveConnectionChanged;
        Breadcrumb.Dispose();

        return true;
    }

    public void Dispose()
    {
        if (BeginTeardown())
        {
            // Only the winning call disposes the list, so the list is never disposed twice even
            // when both Dispose and DisposeAsync are called.
            FileList.Dispose();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (BeginTeardown())
        {
            await FileList.DisposeAsync();
        }
    }

    /// <summary>
    /// Refreshes the pane's workspace bindings when the workspace changes. An inactive pane that
    /// follows the active connection is cleared when its connection is no longer in the workspace.
    /// </summary>
    private void OnActiveWorkspaceChanged(object? sender, ActiveWorkspaceChangedEventArgs args)
    {
        // Workspace and NothingSelectedText read through to the context, so they are raised by
        // hand on every workspace change, active pane or not.
        OnPropertyChanged(nameof(Workspace));
        OnPropertyChanged(nameof(NothingSelectedText));

        // The active pane is left alone here: it follows through OnActiveConnectionChanged
        // instead.
        if (IsActivePane || !FollowsActiveConnection)
        {
            return;
        }

        // A null workspace makes the check fail, so a pane still showing a connection is emptied
        // when the workspace goes away entirely.
        if (FileList.Connection is { } connection
            && args.Workspace?.Contains(connection.ConnectionId) != true)
        {
            FileList.ShowAsync(null);
        }
    }

    /// <summary>
    /// Points the active pane at the new active connection. The inactive pane keeps what it
    /// has.
    /// </summary>
    private void OnActiveConnectionChanged(object? sender, ActiveConnectionChangedEventArgs args)
    {
        // The inactive pane keeps its connection; the workspace handler is what empties it if that
        // connection leaves the workspace.
        if (!IsActivePane || !FollowsActiveConnection)
        {
            return;
        }

        // A null connection clears the list.
        FileList.ShowAsync(args.Connection);
    }
}
