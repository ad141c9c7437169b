using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views
{
    public partial class MainWindow : Window
    {
        // Layout bounds so the shell stays usable even when dragged to extremes.
        internal const double MinimumSidebarWidth = 180;
        internal const double MaximumSidebarWidth = 480;
        // Rest width when collapsed: an icon-and-name strip wide enough that each
        // entry still reads as its name rather than a bare sliver of glyph.
        internal const double CollapsedSidebarWidth = 56;
        internal const double MinimumBrowsingWidth = 360;
        internal const double MinimumBrowsingHeight = 160;
        internal const double DefaultTransferQueueHeight = 230;
        internal const double MinimumTransferQueueHeight = 110;
        internal const double MaximumTransferQueueHeight = 640;

        // Each sidebar section keeps at least this much height, and the draggable
        // seam between them reserves this much width for its grip.
        internal const double MinimumNavigationHeight = 64;
        internal const double MinimumWorkspacesHeight = 180;
        internal const double RegionSplitterThickness = 5;

        // Panes keep at least this width each, the seam between them reserves this
        // much width, and a dragged share may never hand the whole width to one
        // pane (so its close control always remains reachable).
        internal const double PaneSplitterThickness = 6;
        internal const double MinimumPaneWidth = 160;
        /// <summary>
        /// With a 1000 wide pane area, the default share gives each pane about 497 after the 6 wide
        /// seam. The 0.15 to 0.85 range keeps the smaller pane at no less than about 149.
        /// </summary>
        internal const double DefaultPaneShare = 0.5;
        internal const double MinimumPaneShare = 0.15;
        internal const double MaximumPaneShare = 0.85;

        /// <summary>
        /// These indices must match the rows and columns declared in the window's markup. The two
        /// grids share numbers: column 0 is the sidebar in RootGrid and the primary pane in the
        /// pane grid.
        /// </summary>
        const int SidebarColumn = 0;
        const int SidebarSplitterColumn = 1;
        const int PrimaryPaneColumn = 0;
        const int PaneSplitterColumn = 1;
        const int SecondaryPaneColumn = 2;
        const int BrowsingRow = 2;
        const int TransferQueueSplitterRow = 3;
        const int TransferQueueRow = 4;
        const int NavigationSectionRow = 1;
        const int WorkspacesSectionRow = 3;

        double _transferQueueHeight = DefaultTransferQueueHeight;
        double _paneShare = DefaultPaneShare;
        MainViewModel? _watchedShell;
        SidebarViewModel? _watchedSidebar;

        // The width the sidebar had while expanded, recorded when it collapses so
        // expanding glides back to it without keeping a second persisted width.
        double? _expandedSidebarWidth;
        readonly GridColumnTransition _sidebarTransition;

        // Scrolls the connection tab strip a few points per wheel notch instead
        // of letting each notch jump a whole amount into its overflow controls.
        readonly SmoothHorizontalScroll _tabScroll;

        // The inline connection picker's drop-down: the ceiling for the saved
        // connections list (which scrolls inside when longer) and the window
        // margin kept around it when the summoning tab sits near an edge.
        const double ConnectionPickerWidth = 320;
        const double ConnectionPickerMinWidth = 220;
        const double ConnectionPickerListMaxHeight = 360;
        const double ConnectionPickerListMinHeight = 120;

        // What the panel stacks above the list: the task field with its padding,
        // plus the hint text while there is no query.
        const double ConnectionPickerChromeHeight = 120;
        const double ConnectionPickerWindowMargin = 16;

        public MainWindow()
        {
            InitializeComponent();

            // Palette-opening shortcuts must work regardless of which nested
            // control has keyboard focus, so listen on the window.
            AddHandler(KeyDownEvent, OnTabShortcutKeyDown, RoutingStrategies.Tunnel);

            // Filtering belongs to the window: its Edit and navigation commands
            // filter a *region*, and the region is wherever focus last was -- a
            // file manager's name filter, a server list, this window's own
            // breadcrumb. Scoping the search to one of those made it inert
            // everywhere the user would type.
            AddHandler(KeyDownEvent, OnShellKeyDown, RoutingStrategies.Bubble);

            // A wheel notch jumps the tab strip by a fixed amount, which
            // overshoots its tabs so much that finding one means dragging the
            // scrollbar. Ease that instead: each notch adds a fraction of the
            // viewport, so a half-seen tab moves most of the way into view.
            _tabScroll = new SmoothHorizontalScroll(TabStripViewer);
            // Tunnel routing lets the wheel be handled here before the inner scroll viewer applies
            // its own fixed step.
            ConnectionTabs.AddHandler(PointerWheelChangedEvent, OnTabStripWheel, RoutingStrategies.Tunnel);

            // The inline connection picker keeps its own keyboard model -- typed
            // text filters, Up/Down move, Enter connects, Escape closes -- that
            // must not also drive every focused descendant as XAML KeyBindings.
            ConnectionPickerPanel.AddHandler(KeyDownEvent, OnConnectionPickerKeyDown, RoutingStrategies.Tunnel);
            ConnectionPickerPanel.AddHandler(Button.ClickEvent, OnConnectionPickerClick, RoutingStrategies.Bubble);

            // Middle-clicking a tab closes it, as it does in browsers. Handled
            // releases are seen too, so a named tab's inline editor cannot
            // swallow the click that is meant to close its tab.
            ConnectionTabs.AddHandler(PointerReleasedEvent, OnTabPointerReleased, RoutingStrategies.Bubble, handledEventsToo: true);

            // Tear the tab-strip scroll timer down with the window: it monitors
            // only while a programmatic scroll is still gliding.
            Closed += (_, _) => _tabScroll.Stop();

            // The transition drives only the sidebar column, so collapse and expand animate its
            // width alone.
            _sidebarTransition = new GridColumnTransition(RootGrid.ColumnDefinitions[SidebarColumn]);
            Closed += (_, _) => _sidebarTransition.Stop();

            // Report the layout whenever the user settles a drag, so a slider move
            // is carried in its saved note rather than waiting for some other
            // change or shutdown to flush it.
            SidebarSplitter.DragCompleted += (_, _) => ReportLayout();
            SidebarSectionSplitter.DragCompleted += (_, _) => ReportLayout();
            PaneSplitter.DragCompleted += (_, _) => ReportLayout();
            TransferQueueSplitter.DragCompleted += (_, _) => ReportLayout();
            // Closing reports once more, so a resize that no drag completed is still saved.
            Closing += (_, _) => ReportLayout();

            // Rebinding to a different shell unsubscribes from the old one first,
            // so switching profiles never leaves this window listening twice.
            DataContextChanged += (_, _) => WatchShell();

            // An alert is allowed onto the screen once per notification only when
            // the notification could not be reached by simply looking at the
            // window, so this is the single point where reachability is reported.
            Activated += (_, _) => TellNotificationsWindowIsActive(true);
            Deactivated += (_, _) => TellNotificationsWindowIsActive(false);
            Closed += (_, _) => TellNotificationsWindowIsActive(false);

            // Narrowing or shortening the window would otherwise let each column
            // and row keep forcing the full sum of its pinned minimums, pushing
            // the window past the screen and hiding all four regions. Every such
            // change re-measures both axes.
            RootGrid.PropertyChanged += (_, args) =>
            {
                // Only a bounds change can alter the space available, so other property changes
                // are ignored.
                if (args.Property == BoundsProperty)
                    KeepEveryRegionUsable();
            };

            // The same bound, one level down: the pinned navigation rows and the
            // grips between them otherwise demand more than the sidebar has.
            SidebarLayout.PropertyChanged += (_, args) =>
            {
                if (args.Property == BoundsProperty)
                    KeepBothSidebarSectionsUsable();
            };

            ApplyTransferQueueLayout();
            ApplyContentPaneLayout();
        }

        internal GridColumnTransition SidebarTransition => _sidebarTransition;
        internal SmoothHorizontalScroll TabScroll => _tabScroll;

        /// <summary>
        /// Null until the tab control's template has produced its scroll viewer.
        /// </summary>
        internal ScrollViewer? TabStripViewer() =>
            ConnectionTabs.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();

        internal double TransferQueueHeight => _transferQueueHeight;
        internal double PaneShare => _paneShare;

        void WatchShell()
        {
            // Both old subscriptions are dropped before DataContext is read again, so each shell
            // and sidebar has at most one handler from this window.
            if (_watchedShell is not null)
                _watchedShell.PropertyChanged -= OnShellPropertyChanged;

            if (_watchedSidebar is not null)
                _watchedSidebar.PropertyChanged -= OnSidebarPropertyChanged;

            _watchedShell = DataContext as MainViewModel;
            _watchedSidebar = _watchedShell?.Sidebar;

            if (_watchedShell is not null)
            {
                _watchedShell.PropertyChanged += OnShellPropertyChanged;
                // The saved layout is adopted before the Apply calls below, so the restored queue
                // height and pane share take effect in this same pass.
                AdoptLayout(_watchedShell.Layout);
            }

            var notifications = _watchedShell?.NotificationCenter;
            if (notifications is not null)
            {
                // Listings own the per-host folders, so the center must ask one
                // of them rather than construct its own view of "where files are".
                notifications.FolderOpener = OpenFolderAsync;
                // Seeds the current state, because Activated may already have fired before this
                // center was bound.
                notifications.IsWindowActive = IsActive;
            }

            if (_watchedSidebar is not null)
                _watchedSidebar.PropertyChanged += OnSidebarPropertyChanged;

            ApplyTransferQueueLayout();
            ApplyContentPaneLayout();
            // A rebind jumps straight to the collapsed or expanded width, since a glide here would
            // animate a change the user did not make.
            ApplySidebarCollapse(animate: false);
        }

        /// <summary>Tells the notification center whether this window is the active one.</summary>
        void TellNotificationsWindowIsActive(bool active)
        {
            var notifications = _watchedShell?.NotificationCenter;
            if (notifications is not null)
                notifications.IsWindowActive = active;
        }

        /// <summary>
        /// The folder open is synchronous, and FromResult adapts it to the asynchronous opener the
        /// center expects.
        /// </summary>
        static Task<bool> OpenFolderAsync(string folder)
            => Task.FromResult(FileManager.Open(folder));

        // Collapsing and expanding animate their own change, so both route through
        // ApplySidebarCollapse rather than holding settings to re-apply by hand.
        void OnSidebarPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (args.PropertyName == nameof(SidebarViewModel.IsCollapsed))
                ApplySidebarCollapse(animate: true);
        }

        /// <summary>
        /// With no shell bound, the sidebar counts as expanded.
        /// </summary>
        bool IsSidebarCollapsed => _watchedSidebar?.IsCollapsed == true;

        // Collapsing remembers the expanded width and lets the column settle at a
        // fixed CollapsedSidebarWidth strip; expanding restores it.
        void ApplySidebarCollapse(bool animate)
        {
            var sidebar = RootGrid.ColumnDefinitions[SidebarColumn];
            var splitter = RootGrid.ColumnDefinitions[SidebarSplitterColumn];

            if (IsSidebarCollapsed)
            {
                // Only remember the expanded width once, never while already
                // animating towards the collapsed one.
                if (!_expandedSidebarWidth.HasValue)
                    _expandedSidebarWidth = ExpandedSidebarWidthNow();

                // The grip is hidden and its column zeroed so the collapsed strip cannot be
                // dragged open to an arbitrary width.
                SidebarSplitter.IsVisible = false;
                splitter.Width = new GridLength(0);
                // Without dropping the minimum, the column could not go below 180 to settle at the
                // 56 wide strip.
                sidebar.MinWidth = 0;

                MoveSidebarTo(CollapsedSidebarWidth, animate, completed: null);
            }
            else if (_expandedSidebarWidth is { } expanded)
            {
                // MinWidth and the splitter are restored only once the glide ends. Setting a 180
                // minimum at the start would snap the column past the narrow strip instead of
                // letting it grow.
                MoveSidebarTo(expanded, animate, new Action(() =>
                {
                    sidebar.MinWidth = MinimumSidebarWidth;
                    splitter.Width = new GridLength(RegionSplitterThickness);

                    SidebarSplitter.IsVisible = true;
                    _expandedSidebarWidth = null;
                    KeepEveryRegionUsable();
                }));
            }
        }

        void MoveSidebarTo(double width, bool animate, Action? completed)
        {
            // A hidden window has nothing to animate, so the width is applied at once.
            if (animate && IsVisible)
            {
                _sidebarTransition.Start(width, completed);
                return;
            }

            // Any glide still running is stopped first, so its next tick cannot overwrite the
            // width set here.
            _sidebarTransition.Stop();
            RootGrid.ColumnDefinitions[SidebarColumn].Width = new GridLength(width);
            // Runs the completion at once, so the expand path restores its minimum and splitter
            // exactly as if the animation had finished.
            completed?.Invoke();
        }

        double ExpandedSidebarWidthNow()
        {
            var column = RootGrid.ColumnDefinitions[SidebarColumn];
            // Width can be star or auto sizing, whose Value is a weight rather than pixels, so
            // only an absolute width is read directly and otherwise the rendered ActualWidth is
            // used. Either result is clamped, so a 600 wide column is remembered as 480 and a 120
            // wide one as 180.
            double width = column.Width.IsAbsolute ? column.Width.Value : column.ActualWidth;
            return Math.Clamp(width, MinimumSidebarWidth, MaximumSidebarWidth);
        }

        // Applies each dimension the layout names and leaves the rest where the
        // window already has them, so older notes that knew none of these widths
        // adopt none either.
        internal void AdoptLayout(ShellLayout layout)
        {
            // Every dimension is clamped before use, so an out-of-range saved value never reaches
            // the grid.
            var clamped = layout.Clamped();

            if (clamped.SidebarWidth is { } sidebarWidth)
            {
                // While collapsed, the column holds the 56 wide strip, so a saved width goes into
                // the remembered expanded width instead. Expanding then restores it rather than
                // the strip being widened in place.
                if (IsSidebarCollapsed)
                    _expandedSidebarWidth = sidebarWidth;
                else
                    RootGrid.ColumnDefinitions[SidebarColumn].Width = new GridLength(sidebarWidth);
            }

            if (clamped.NavigationHeight is { } navigationHeight)
            {
                SidebarLayout.RowDefinitions[NavigationSectionRow].Height = new GridLength(navigationHeight);
                // A restored navigation height may leave too little for the workspaces section, so
                // the pair is re-fitted straight away.
                KeepBothSidebarSectionsUsable();
            }

            // Stored only; the Apply calls that follow in WatchShell put it on the grid.
            if (clamped.TransferQueueHeight is { } queueHeight)
                _transferQueueHeight = queueHeight;

            if (clamped.PaneShare is { } paneShare)
                _paneShare = paneShare;
        }
    }
}
