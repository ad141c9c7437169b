using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class ContentView : UserControl
{
    /// <summary>The distance a press must travel before it is a swipe.</summary>
    internal const double DragThreshold = 4;

    /// <summary>The press awaiting the pull that decides between an arm and a drag.</summary>
    private PointerPressedEventArgs? _pressed;

    /// <summary>The row under <see cref="_pressed"/>, so a lone release can edit its name.</summary>
    private StorageItemViewModel? _pressedRow;

    private bool _dragging;

    private bool _dropLandedInside;

    /// <summary>
    /// The default width of the properties area, restored whenever it is closed and
    /// opened again. It is a default rather than a maximum: the area still widens
    /// further when placing a document beside the rows needs the room.
    /// </summary>
    internal const double DefaultPropertiesPanelWidth = 320;

    /// <summary>
    /// Narrowest width that still keeps headings and values readable. A panel narrower
    /// than this is restored to its remembered width when it opens.
    /// </summary>
    internal const double MinimumPropertiesPanelWidth = 220;

    /// <summary>
    /// Widest width a properties panel may take, so an over-eager drag cannot make it
    /// crowd out the file rows altogether.
    /// </summary>
    internal const double MaximumPropertiesPanelWidth = 720;

    /// <summary>The splitter between the rows and the properties area.</summary>
    internal const double PropertiesSplitterWidth = 6;

    /// <summary>
    /// The width a panel open on a document settles at once there is anywhere to place
    /// one. Placement widens toward this, never past it.
    /// </summary>
    internal const double DocumentPreviewPanelWidth = 560;

    /// <summary>The narrowest the file rows ever become — a list must stay legible.</summary>
    internal const double MinimumRowsWidth = 280;

    /// <summary>The least vertical space the preview area needs to remain a preview.</summary>
    internal const double MinimumPreviewHeight = 120;

    /// <summary>
    /// The least vertical space the details section needs. Below this the metadata list
    /// overlaps its own last field and the note beneath it; the preview yields first, so
    /// the details stop at this rather than the other way round.
    /// </summary>
    internal const double MinimumDetailsHeight = 64;

    /// <summary>The splitter between the preview area and the details below it.</summary>
    internal const double PreviewSplitterHeight = 6;

    internal const string RowMenuName = "RowMenu";
    internal const string DownloadMenuItemName = "DownloadMenuItem";
    internal const string RenameMenuItemName = "RenameMenuItem";
    internal const string MoveMenuItemName = "MoveMenuItem";
    internal const string CopyPathMenuItemName = "CopyPathMenuItem";
    internal const string DeleteMenuItemName = "DeleteMenuItem";
    internal const string PropertiesMenuItemName = "PropertiesMenuItem";
    internal const string NewFolderMenuItemName = "NewFolderMenuItem";
    internal const string ListMenuName = "ListMenu";
    internal const string ShareLinkMenuItemName = "ShareLinkMenuItem";
    internal const string VersionHistoryMenuItemName = "VersionHistoryMenuItem";

    private Task _drops = Task.CompletedTask;

    public ContentView()
    {
        InitializeComponent();
        FileRows.ItemTemplate = new FuncDataTemplate<StorageItemViewModel>((_, _) => BuildItemRow(), supportsRecycling: true);

        AddHandler(InputElement.PointerPressedEvent, OnPanePointerPressed,
            RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(InputElement.KeyDownEvent, OnPaneKeyDown,
            RoutingStrategies.Bubble, handledEventsToo: false);
        // The row handlers listen with handledEventsToo because ListBox items handle presses,
        // releases and keys themselves; without it a click on a row would never reach these
        // handlers.
        FileRows.AddHandler(InputElement.DoubleTappedEvent, OnRowsDoubleTapped,
            RoutingStrategies.Bubble, handledEventsToo: true);
        FileRows.AddHandler(InputElement.KeyDownEvent, OnRowsKeyDown,
            RoutingStrategies.Bubble, handledEventsToo: true);
        FileRows.AddHandler(InputElement.PointerPressedEvent, OnRowsPointerPressed,
            RoutingStrategies.Bubble, handledEventsToo: true);
        FileRows.AddHandler(InputElement.PointerMovedEvent, OnRowsPointerMoved,
            RoutingStrategies.Bubble, handledEventsToo: true);
        FileRows.AddHandler(InputElement.PointerReleasedEvent, OnRowsPointerReleased,
            RoutingStrategies.Bubble, handledEventsToo: true);

        // Both this handler and the one below run on every DataContext change, so menu, panel
        // layout and column fit all follow a new folder.
        DataContextChanged += (_, _) => WatchFileList();
        FileRows.SelectionChanged += OnRowsSelectionChanged;
        BrowseArea.SizeChanged += (_, _) => KeepRowsAndPanelInsideThePane();
        // Applied once before any DataContext so the panel and splitter columns start collapsed
        // rather than at their XAML widths.
        ApplyPropertiesPanelLayout();
        FileRows.AddHandler(ScrollViewer.ScrollChangedEvent, OnRowsScrolled,
            RoutingStrategies.Bubble, handledEventsToo: true);
        HeaderScroller.ScrollChanged += OnHeaderScrolled;
        // The header's width, less its column margins, is the space the columns are fitted into; a
        // resize of the pane refits them.
        HeaderScroller.SizeChanged += (_, _) => FitColumnsToThePane();
        DataContextChanged += (_, _) => FitColumnsToThePane();

        // Pointer events rather than a Thumb's drag gestures: a press and move loop
        // driven by capture resizes at the pointer's own speed with nothing to lag
        // behind it, where a Thumb translates its own movement into a delta.
        foreach (var resizer in new[] { NameColumnResizer, SizeColumnResizer, ModifiedColumnResizer, TypeColumnResizer, ItemsColumnResizer })
        {
            resizer.PointerPressed += OnColumnResizerPressed;
            resizer.PointerMoved += OnColumnResizerMoved;
            resizer.PointerReleased += OnColumnResizerReleased;
            // Losing capture without a release, for instance when the window loses focus, must
            // still end the drag, or the next move over the edge would resize from a stale start.
            resizer.PointerCaptureLost += (_, _) => _resizing = null;
            resizer.DoubleTapped += OnColumnResizerDoubleTapped;
        }
    }

    private FileListColumnWidths? Columns =>
        (DataContext as ContentViewModel)?.Columns;

    /// <summary>
    /// Keeps the two ScrollViewers the view owns together: the rows' horizontal
    /// offset becomes the header's, so overscrolling the list past its last column
    /// takes the headings with it rather than revealing a gap over them. The rows'
    /// offset is also remembered for the current folder.
    /// </summary>
    private void OnRowsScrolled(object? sender, ScrollChangedEventArgs args)
    {
        // The rows' own ScrollViewer is also ListBox's root. Following every nested
        // element would copy control-internal extents into a viewer that can have a
        // different size; only the viewer whose TemplatedParent is the rows themselves
        // owns the complete horizontal range.
        if (args.Source is not ScrollViewer rows || rows.TemplatedParent != FileRows)
        {
            return;
        }

        FollowRows(rows);
        // Offsets produced while switching or restoring folders belong to ListBox's reset or to
        // the restore itself, and remembering them would overwrite the folder's saved position.
        if (!_rebinding && !_restoring &&
            DataContext is ContentViewModel content)
        {
            content.RememberScrollOffset(rows.Offset.X, rows.Offset.Y);
        }
    }

    private void FitColumnsToThePane() =>
        Columns?.FitTo(HeaderScroller.Bounds.Width
            - HeaderColumns.Margin.Left - HeaderColumns.Margin.Right);

    private void OnHeaderScrolled(object? sender, ScrollChangedEventArgs args)
    {
        // Equal offsets mean the change came from the rows through FollowRows; stopping here ends
        // the header-to-rows-to-header round trip.
        if (FileRows.Scroll is not ScrollViewer rows ||
            HeaderScroller.Offset.X == rows.Offset.X)
        {
            return;
        }

        rows.Offset = new Vector(HeaderScroller.Offset.X, rows.Offset.Y);
        FollowRows(rows);
    }

    /// <summary>
    /// Shares one horizontal scroll position between the header and a row viewer.
    /// The comparison is the termination condition: assigning an already equal
    /// offset raises no event, so each side reflecting the other stops in one step.
    /// </summary>
    private void FollowRows(ScrollViewer rows)
    {
        if (HeaderScroller.Offset.X != rows.Offset.X ||
            HeaderScroller.Offset.Y != 0)
        {
            HeaderScroller.Offset = new Vector(rows.Offset.X, 0);
        }
    }

    // --- Switching folders ------------------------------------------------

    /// <summary>
    /// True while the view is processing DataContext changing to a different folder.
    /// ListBox loses its own selection and scroll state in the same synchronous
    /// update, before this view has a chance to save the outgoing folder.
    /// </summary>
    private bool _rebinding;
    private bool _restoring;
    private ContentViewModel? _boundContent;

    protected override void OnDataContextBeginUpdate()
    {
        // Set before the base call so SelectionChanged and ScrollChanged raised while ListBox
        // clears itself are ignored.
        _rebinding = true;
        base.OnDataContextBeginUpdate();
    }

    protected override void OnDataContextEndUpdate()
    {
        base.OnDataContextEndUpdate();
        _rebinding = false;
        // Only a different ViewModel is restored; re-raising the same one would reapply remembered
        // state over what the user has since done.
        if (DataContext is not ContentViewModel content ||
            ReferenceEquals(content, _boundContent))
        {
            return;
        }

        _boundContent = content;
        RestoreViewState(content);
        // ListBox's own scroll-to-selection can run after SelectionChanged and
        // snap beside the restored row, so the state is restored once more after
        // layout has loaded.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => RestoreViewState(content),
            Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private void OnRowsSelectionChanged(object? sender, SelectionChangedEventArgs args)
    {
        // The outgoing ItemsSource and null DataContext only clear ListBox itself;
        // restoring the incoming folder's names into the ViewModel would promote
        // the previous folder's selection/action state onto the new folder.
        if (_rebinding || _restoring ||
            DataContext is not ContentViewModel content ||
            !ReferenceEquals(FileRows.ItemsSource, content.FileList.VisibleItems))
        {
            return;
        }

        content.RememberSelection(SelectedRows());
    }

    /// <summary>
    /// Restores selection and scroll after DataContext changes. Switching back to a
    /// folder which is already loaded performs the same remembered-offset work as a
    /// freshly loaded folder; both use the existing suppression flag and are bounded by
    /// the changing DataContext rather than recursive scroll callbacks.
    /// </summary>
    private void RestoreViewState(ContentViewModel content)
    {
        // The posted second pass can run after another switch; it must not apply this folder's
        // state to a newer one.
        if (!ReferenceEquals(DataContext, content) ||
            !ReferenceEquals(FileRows.ItemsSource, content.FileList.VisibleItems)) { return; }

        _restoring = true;
        try
        {
            var visible = content.FileList.VisibleItems;
            // Remembered items no longer visible, such as deleted or filtered-out files, are
            // dropped so ListBox is never asked to select items it does not hold.
            var selection = content.RememberedSelection.Where(visible.Contains).ToList();
            FileRows.SelectedItems?.Clear();
            foreach (var item in selection) { FileRows.SelectedItems?.Add(item); }

            if (FileRows.Scroll is ScrollViewer rows)
            {
                // Written after the selection so this offset, not ListBox's scroll toward the
                // selected item, is the one left in place.
                rows.Offset = new Vector(content.RememberedScrollX, content.RememberedScrollY);
                FollowRows(rows);
            }
        }
        finally
        {
            _restoring = false;
        }
    }

    // --- Sub-column resizing ----------------------------------------------

    private void OnColumnResizerPressed(object? sender, PointerPressedEventArgs args)
    {
        // Only a left press on a header edge tagged with its column starts a drag; other buttons
        // fall through to the header.
        if (sender is not Border { Tag: FileListColumn column } border ||
            Columns is not { } columns ||
            !args.GetCurrentPoint(border).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Positions are taken against HeaderColumns, not the edge, because the edge moves with the
        // width it changes; measuring against it would feed the drag its own movement.
        _resizing = (column, args.GetPosition(HeaderColumns).X, columns.WidthOf(column));
        args.Pointer.Capture(border);
        args.Handled = true;
    }

    private void OnColumnResizerMoved(object? sender, PointerEventArgs args)
    {
        if (_resizing is not var (column, startX, startWidth) ||
            Columns is not { } columns)
        {
            return;
        }

        // The width comes from the start width plus total travel, not accumulated deltas, so
        // rounding never drifts. Dragging 40 px right from a 200 px column asks for 240, whatever
        // Resize then allows.
        columns.Resize(column, startWidth + args.GetPosition(HeaderColumns).X - startX);
        args.Handled = true;
    }

    private void OnColumnResizerReleased(object? sender, PointerReleasedEventArgs args)
    {
        if (_resizing is null)
        {
            return;
        }

        _resizing = null;
        args.Pointer.Capture(null);
        args.Handled = true;
    }

    private void OnColumnResizerDoubleTapped(object? sender, TappedEventArgs args)
    {
        if (sender is Border { Tag: FileListColumn column } &&
            Columns is { } columns)
        {
            columns.Reset(column);
            args.Handled = true;
        }
    }

    // --- Properties panel ---------------------------------------------------

    /// <summary>The remembered width of the properties panel.</summary>
    internal double PropertiesPanelWidth => _propertiesPanelWidth;

    /// <summary>
    /// The width the panel was widened to for a document preview; null while the
    /// panel is not widened.
    /// </summary>
    private double? _widenedTo;

    /// <summary>Width preserved while a placed preview makes the panel temporarily wider.</summary>
    private double _propertiesPanelWidth = DefaultPropertiesPanelWidth;

    private FileListViewModel? _watchedFileList;

    /// <summary>
    /// A header edge being dragged: the column it bounds, the pointer's x it
    /// started at, and the width it had. null when no drag is in progress.
    /// </summary>
    private (FileListColumn Column, double StartX, double StartWidth)? _resizing;

    /// <summary>Toggles the open properties panel (See menu action).</summary>
    internal void ToggleProperties()
    {
        if (FileList is not { } list)
        {
            return;
        }

        if (list.IsPropertiesOpen)
        {
            list.ClosePropertiesCommand.Execute(null);
            return;
        }

        // SelectedItem is the first selected row; with several rows selected the panel opens on
        // that one, and with none nothing happens.
        if (FileRows.SelectedItem is not StorageItemViewModel item ||
            !item.PropertiesCommand.CanExecute(null))
        {
            return;
        }

        item.PropertiesCommand.Execute(null);
    }

    /// <summary>
    /// The content DataContext carries FileList and Shortcuts; the rows need the
    /// latter's action commands for their context menu, at the view where the
    /// row templates live. The panel's layout follows the ViewModel's flag.
    /// </summary>
    private void WatchFileList()
    {
        // The menu is rebuilt only when Shortcuts changes, recognised by the Tag, so each folder
        // switch does not create a new menu.
        if (DataContext is ContentViewModel content &&
            (FileRows.ContextMenu is null ||
                !ReferenceEquals(FileRows.ContextMenu.Tag, content.Shortcuts)))
        {
            FileRows.ContextMenu = CreateListMenu(content.Shortcuts);
            FileRows.ContextMenu.Tag = content.Shortcuts;
        }

        // Unsubscribing the old list first keeps a previous folder's flag changes from rearranging
        // this pane.
        if (_watchedFileList is not null)
        {
            _watchedFileList.PropertyChanged -= OnFileListPropertyChanged;
        }

        _watchedFileList = FileList;
        if (_watchedFileList is not null)
        {
            _watchedFileList.PropertyChanged += OnFileListPropertyChanged;
        }

        ApplyPropertiesPanelLayout();
        ApplyPreviewLayout();
    }

    private void OnFileListPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(FileListViewModel.IsPropertiesOpen))
        {
            ApplyPropertiesPanelLayout();
        }
        else if (args.PropertyName == nameof(FileListViewModel.HasDocumentPreview))
        {
            ApplyPreviewLayout();
        }
    }

    /// <summary>
    /// Lays out the placed-document area. With no document, the first row collapses
    /// to zero height and no splitter remains, so the details take the whole body.
    /// </summary>
    private void ApplyPreviewLayout()
    {
        var rows = PropertiesBody.RowDefinitions;
        var previewing = FileList is { IsPropertiesOpen: true, HasDocumentPreview: true };

        // Star sizes of 3 to 1 give the preview three quarters of the body height, within both
        // minimum heights.
        rows[0].Height = previewing ? new GridLength(3, GridUnitType.Star) : new GridLength(0);
        rows[0].MinHeight = previewing ? MinimumPreviewHeight : 0;
        rows[1].Height = new GridLength(previewing ? PreviewSplitterHeight : 0);
        rows[2].Height = new GridLength(1, GridUnitType.Star);
        rows[2].MinHeight = previewing ? MinimumDetailsHeight : 0;

        FitPanelToPreview(previewing);
    }

    /// <summary>
    /// Widens the panel so that a placed document has a working surface, and settles back
    /// once the document goes.
    /// </summary>
    /// <remarks>
    /// The width used at entry is remembered as it enters, so leaving restores the
    /// metadata width rather than leaving a document-sized gap: the placement is borrowed
    /// for the placed result and not remembered as the user's width. If the user resized
    /// the widened panel, that width is kept instead, within the panel's limits.
    /// </remarks>
    private void FitPanelToPreview(bool previewing)
    {
        var column = BrowseArea.ColumnDefinitions[2];

        // Only an absolute width can be remembered and restored; a star or auto column, as while
        // closed, is left alone.
        if (FileList?.IsPropertiesOpen != true ||
            column.Width is not { IsAbsolute: true } entered)
        {
            return;
        }

        var width = entered.Value;

        if (previewing)
        {
            // The room left once the rows keep their minimum and the splitter its width. In a 900
            // px area that is 900 − 280 − 6 = 614, so the panel widens to 560; in 800 px it gets
            // 514.
            var limit = BrowseArea.Bounds.Width
                      - MinimumRowsWidth - PropertiesSplitterWidth;
            var wanted = System.Math.Min(System.Math.Min(DocumentPreviewPanelWidth,
                                                         MaximumPropertiesPanelWidth), limit);
            // Widening happens once per preview and only upward; a panel already wider than the
            // wanted width keeps its width and nothing is recorded to restore.
            if (_widenedTo is null && wanted > width)
            {
                _propertiesPanelWidth = width;
                _widenedTo = wanted;
                column.Width = new GridLength(wanted);
            }
            return;
        }

        if (_widenedTo is { } restoreTo)
        {
            _widenedTo = null;
            // Half a pixel absorbs layout rounding: a width still at the widened value means the
            // user did not resize, so the width from before widening returns.
            if (System.Math.Abs(width - restoreTo) < 0.5)
            {
                column.Width = new GridLength(_propertiesPanelWidth);
                return;
            }
            // A width the user dragged to while previewing becomes the remembered width, held
            // within the panel limits.
            _propertiesPanelWidth = System.Math.Clamp(width, MinimumPropertiesPanelWidth,
                                                      MaximumPropertiesPanelWidth);
        }
    }

    /// <summary>
    /// Applies the splitter and panel columns in one helper. When FileList is null the
    /// BrowseArea rows occupy all space, even if a ViewModel still has a stale open flag.
    /// </summary>
    private void ApplyPropertiesPanelLayout()
    {
        var columns = BrowseArea.ColumnDefinitions;
        var splitter = columns[1];
        var panel = columns[2];

        if (FileList?.IsPropertiesOpen == true)
        {
            // A closed panel has width 0, below the minimum, so opening always takes the
            // remembered width; a panel already open at a usable width keeps it.
            var entered = panel.Width is not { IsAbsolute: true } width || width.Value < MinimumPropertiesPanelWidth;

            splitter.Width = new GridLength(PropertiesSplitterWidth);
            panel.MinWidth = MinimumPropertiesPanelWidth;
            panel.MaxWidth = MaximumPropertiesPanelWidth;

            if (entered)
            {
                panel.Width = new GridLength(_propertiesPanelWidth);
            }

            // The remembered width may not fit the current pane, so the rows' minimum is enforced
            // right after opening.
            KeepRowsAndPanelInsideThePane();
            return;
        }

        // A panel closed while still at its widened preview width is not the user's choice, so
        // that width must not replace the remembered one.
        var widened = _widenedTo is { } restoring &&
            panel.Width is { IsAbsolute: true } current &&
            System.Math.Abs(current.Value - restoring) < 0.5;
        if (!widened &&
            panel.Width is { IsAbsolute: true } settled &&
            settled.Value >= MinimumPropertiesPanelWidth)
        {
            // Capped because the remembered width is applied on reopening without a maximum check
            // of its own.
            _propertiesPanelWidth = System.Math.Min(settled.Value, MaximumPropertiesPanelWidth);
        }
        _widenedTo = null;
        // Called after _widenedTo is cleared and while the open flag is false, so the preview rows
        // collapse and FitPanelToPreview returns without touching the width.
        ApplyPreviewLayout();

        splitter.Width = new GridLength(0);
        panel.MinWidth = 0;
        panel.MaxWidth = double.PositiveInfinity;
        // MaxWidth and MinWidth are released first so the zero width is not clamped back up to the
        // minimum.
        panel.Width = new GridLength(0);
    }
}
