using System;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class ApplicationLogsView : UserControl
{
    /// <summary>
    /// The desired width for the inspector panel on a fresh open.
    /// The running width lives in <see cref="DetailsWidth"/> and changes
    /// whenever the operator drags the splitter or a restore is requested.
    /// </summary>
    public const double DefaultDetailsWidth = 400;

    /// <summary>
    /// The narrowest width a released drag keeps. A release narrower than this
    /// but not below <see cref="CollapseBelow"/> is widened back to it.
    /// </summary>
    public const double MinimumDetailsWidth = 300;

    /// <summary>
    /// The narrowest the filter strip and table are allowed to be made by
    /// dragging. A panel that shuts all the way returns the whole width to the
    /// table, so this floor is what keeps the table from being squeezed out of
    /// existence.
    /// </summary>
    public const double MinimumTableWidth = 280;

    /// <summary>
    /// The shortest the log body may be. Rather than squeeze it below this,
    /// the page grows and scrolls.
    /// </summary>
    public const double MinimumTableHeight = 320;

    /// <summary>
    /// The shortest track each entry draws within, no matter how narrow the
    /// table shrinks. Below it the columns stop getting any narrower, so the
    /// operator pans the rows sideways and the column header follows.
    /// </summary>
    public const double MinimumRowWidth = 880;

    /// <summary>
    /// The splitter width below which a released drag collapses the panel to
    /// its rail. The drag follows the pointer, so some width must read as
    /// closed.
    /// </summary>
    public const double CollapseBelow = 200;

    /// <summary>
    /// The narrowest the open panel may be dragged, and the least room it is
    /// offered however narrow the body becomes.
    /// </summary>
    public const double DraggableFloor = 120;

    /// <summary>
    /// Room kept between the row track and the scroller's viewport edge, so
    /// the last column stays clear of the scrollbar.
    /// </summary>
    private const double RowPadding = 24;

    private ApplicationLogsViewModel? _followed;
    private ScrollViewer? _rowsScroller;

    public ApplicationLogsView()
    {
        InitializeComponent();
        LogRows.ItemTemplate = new FuncDataTemplate<ApplicationLogEntryViewModel>((_, _) => BuildLogRow());

        // Starting height until the first layout pass fits the page.
        PageRoot.Height = 640;

        var search = _shortcuts.GesturesFor(ShortcutCommand.Search).FirstOrDefault();
        // On a platform with no search gesture the hint is left empty.
        SearchShortcutHint.Text = search?.ToString("p", null) ?? string.Empty;

        // Tunnel, so Escape and the search shortcut are seen before the
        // focused control gets to handle them.
        AddHandler(KeyDownEvent, OnKeyDownTunnel, RoutingStrategies.Tunnel);

        DataContextChanged += OnDataContextChanged;

        // Refit the page whenever the scroll area or its content changes size.
        PageScroller.SizeChanged += (_, _) => FitPage();
        PageRoot.LayoutUpdated += (_, _) => FitPage();

        // The room the panel may take depends on the body's width, so it is
        // rearranged whenever the body resizes.
        LogBody.SizeChanged += (_, _) =>
        {
            ArrangeDetails();
            FitPage();
        };
        LogRows.SizeChanged += (_, _) => FitRows();

        // The scroll viewer lives inside the list's template, so it is found
        // once that template comes into being.
        LogRows.TemplateApplied += OnRowsTemplateApplied;
        LogHeaderScroller.ScrollChanged += (_, _) => FollowHeaderScroll();

        // Settle the width once, when the drag ends.
        DetailsSplitter.DragCompleted += (_, _) => OnSplitterReleased();
        DetailsSplitter.DoubleTapped += (_, _) =>
        {
            DetailsWidth = DefaultDetailsWidth;
            ArrangeDetails();
        };
        DetailsSplitter.PointerEntered += (_, _) =>
        {
            if (_followed?.IsInspectorOpen == true)
            {
                // The resize cursor is only shown while the panel is open, because the splitter is
                // hidden otherwise.
                DetailsSplitter.Cursor = new Cursor(StandardCursorType.SizeWestEast);
            }
        };
        DetailsSplitter.PointerExited += (_, _) => DetailsSplitter.ClearValue(CursorProperty);
    }

    private readonly FileShortcuts _shortcuts = FileShortcuts.ForThisPlatform();

    /// <summary>The panel's current width. 400 on a fresh open; a drag moves it.</summary>
    public double DetailsWidth { get; private set; } = DefaultDetailsWidth;

    /// <summary>
    /// The width the scroller hands the row track: its viewport less the
    /// padding that keeps the last column clear of the scrollbar. While every
    /// column still fits this comes out wider than the track needs, so the
    /// track fills the viewport and nothing is left to scroll; once the
    /// columns reach their absolute minimums it falls below the fixed
    /// floor, the track keeps that floor, and the row scrollbar takes over
    /// the panning.
    /// </summary>
    public double RowWidth
    {
        get => GetValue(RowWidthProperty);
        private set => SetValue(RowWidthProperty, value);
    }

    private void OnDataContextChanged(object? sender, EventArgs args)
    {
        // Unhook the previous view model so a replaced context no longer rearranges this view.
        if (_followed is not null)
        {
            _followed.PropertyChanged -= OnViewModelPropertyChanged;
            _followed.DetailsRestoreRequested -= OnDetailsRestoreRequested;
        }

        // Any context that is not this view model leaves the page with the inspector shut.
        _followed = DataContext as ApplicationLogsViewModel;

        if (_followed is not null)
        {
            _followed.PropertyChanged += OnViewModelPropertyChanged;
            _followed.DetailsRestoreRequested += OnDetailsRestoreRequested;
        }

        ArrangeDetails();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // A null or empty property name means that every property may have changed, so it is
        // handled like a change to the inspector's state.
        if (args.PropertyName is nameof(ApplicationLogsViewModel.IsInspectorOpen)
            or nameof(ApplicationLogsViewModel.IsDetailsCollapsed)
            or null or "")
        {
            ArrangeDetails();
        }
    }

    private void OnDetailsRestoreRequested(object? sender, EventArgs args)
    {
        // The saved drag width is dropped so that a restore reopens the panel at the default width
        // rather than at the last width dragged.
        DetailsWidth = DefaultDetailsWidth;
        ArrangeDetails();
    }

    /// <summary>
    /// Sizes <see cref="PageRoot"/> to the scroll area's height, but never so
    /// short that the log body loses its minimum height; past that the page
    /// scrolls instead.
    /// </summary>
    private void FitPage()
    {
        var available = PageScroller.Bounds.Height - PageRoot.Margin.Top - PageRoot.Margin.Bottom;
        // Before the first layout, or when the margins take up all the room, there is nothing to
        // fit, so the page keeps its current height.
        if (available <= 0)
        {
            return;
        }

        // Fill the available height, or more if the log body would otherwise
        // fall below its minimum.
        var fitted = Math.Max(available, LogBody.Bounds.Top + MinimumTableHeight);

        // A NaN height means the page is still auto-sized and must be given a height. Otherwise
        // the page is only rewritten on a change of more than half a pixel, because this runs from
        // LayoutUpdated and every write would start another pass.
        if (double.IsNaN(PageRoot.Height) || Math.Abs(PageRoot.Height - fitted) > 0.5)
        {
            PageRoot.Height = fitted;
        }
    }

    /// <summary>
    /// Hooks the scroll viewer from the list's template, so the row track
    /// follows its viewport and the header follows its horizontal offset.
    /// </summary>
    private void OnRowsTemplateApplied(object? sender, TemplateAppliedEventArgs args)
    {
        // A template can be applied again, so the old scroller is unhooked first to avoid a second
        // handler.
        if (_rowsScroller is not null)
        {
            _rowsScroller.ScrollChanged -= OnRowsScrollChanged;
        }

        _rowsScroller = args.NameScope.Find<ScrollViewer>("PART_ScrollViewer");

        if (_rowsScroller is not null)
        {
            _rowsScroller.ScrollChanged += OnRowsScrollChanged;
        }

        FitRows();
    }

    private void OnRowsScrollChanged(object? sender, ScrollChangedEventArgs args)
    {
        FitRows();

        // Move the header when the operator pans the rows themselves, so the
        // columns stay visible while entries scroll. Written only on a real
        // change, so the two scrollers cannot echo a write back at each other.
        if (_rowsScroller is not null
            && Math.Abs(LogHeaderScroller.Offset.X - _rowsScroller.Offset.X) > 0.1)
        {
            LogHeaderScroller.Offset = new Vector(_rowsScroller.Offset.X, 0);
        }
    }

    /// <summary>
    /// Pans the rows to match the header's horizontal offset. The check writes
    /// only on a real change, which keeps this from echoing back what the
    /// rows' own handler just wrote.
    /// </summary>
    private void FollowHeaderScroll()
    {
        if (_rowsScroller is not null
            && Math.Abs(LogHeaderScroller.Offset.X - _rowsScroller.Offset.X) > 0.1)
        {
            _rowsScroller.Offset = new Vector(LogHeaderScroller.Offset.X, _rowsScroller.Offset.Y);
        }
    }

    private void FitRows()
    {
        // Until the template's scroller has measured a viewport, the list's own bounds stand in
        // for it. With neither, the row width is left alone.
        var viewport = _rowsScroller is { Viewport.Width: > 0 } scroller
            ? scroller.Viewport.Width
            : LogRows.Bounds.Width;

        if (viewport <= 0)
        {
            return;
        }

        // A 1200-wide viewport gives a 1176 track that fills the view. A 700-wide viewport gives
        // 676, which is below the floor, so the track stays at 880 and the rows pan sideways.
        var fitted = Math.Max(MinimumRowWidth, viewport - RowPadding);
        // Writing only on a change of more than half a pixel keeps the size and scroll events this
        // triggers from refitting the rows in a loop.
        if (Math.Abs(RowWidth - fitted) > 0.5)
        {
            RowWidth = fitted;
        }

        // The header spans what a row item does (its 12 padding each side), less its own 21 margins, so it pans as far.
        LogHeaderColumns.Width = fitted + 24 - 42;
    }

    /// <summary>
    /// Lays out the details column for the inspector's state: shut, collapsed
    /// to its rail, or open at <see cref="DetailsWidth"/> within the room the
    /// table leaves.
    /// </summary>
    private void ArrangeDetails()
    {
        // Three columns: the filter strip and table, the drag strip, the rail
        // or restored panel.
        var columns = LogBody.ColumnDefinitions;
        var column = columns[2];

        var open = _followed?.IsInspectorOpen == true;
        var collapsed = _followed?.IsDetailsCollapsed == true;

        DetailsSplitter.IsVisible = open && !collapsed;

        if (!open)
        {
            // Shut. The column drops to nothing so the table reclaims the
            // full body.
            column.MinWidth = 0;
            // These bounds are reset because an open panel leaves a minimum and maximum behind
            // that would stop the column from reaching zero or auto size.
            column.MaxWidth = double.PositiveInfinity;
            column.Width = new GridLength(0);
            return;
        }

        if (collapsed)
        {
            // The rail is a fixed-width button; the restore column hugs it
            // rather than starring alongside the filter strip and table,
            // which would hand the rail a star-sized gap of its own.
            column.MinWidth = 0;
            column.MaxWidth = double.PositiveInfinity;
            column.Width = GridLength.Auto;
            // The rail keeps a gap from the table, since the drag strip that would separate them
            // is hidden while collapsed.
            DetailsPanel.Margin = new Thickness(12, 0, 0, 0);
            return;
        }

        // No margin while the panel is open.
        DetailsPanel.Margin = new Thickness(0);

        // The widest the panel can claim is what is left of the body after the
        // table's minimum and the drag strip; the table's minimum stops this
        // column before the table is crushed.
        var available = LogBody.Bounds.Width > 0
            ? Math.Max(DraggableFloor, LogBody.Bounds.Width - MinimumTableWidth - DetailsSplitter.Width)
            : DefaultDetailsWidth;

        column.MinWidth = DraggableFloor;
        column.MaxWidth = available;
        // The stored width is clamped here but never overwritten, so a panel squeezed by a narrow
        // window widens back to it when the body grows again.
        column.Width = new GridLength(Math.Clamp(DetailsWidth, DraggableFloor, available));
    }

    /// <summary>
    /// Settles the panel where the drag was released. A width below
    /// <see cref="CollapseBelow"/> collapses it to its rail; anything else is
    /// kept, but at least <see cref="MinimumDetailsWidth"/> wide.
    /// </summary>
    private void OnSplitterReleased()
    {
        var width = LogBody.ColumnDefinitions[2].ActualWidth;

        // Without a view model there is nothing to collapse, so a narrow release falls through and
        // is widened to the minimum instead.
        if (width < CollapseBelow && _followed is not null)
        {
            // Going to the rail, not shutting the inspector.
            _followed.IsDetailsCollapsed = true;
            return;
        }

        // Anything released at or above CollapseBelow but narrower than MinimumDetailsWidth is
        // widened back to it, so a release at 250 keeps 300, while one at 450 keeps 450.
        DetailsWidth = Math.Max(MinimumDetailsWidth, width);
        ArrangeDetails();
    }

    private void OnKeyDownTunnel(object? sender, KeyEventArgs args)
    {
        // Escape only counts on its own and only while the inspector is open. Otherwise the key
        // passes on to the focused control.
        if (args.Key == Key.Escape
            && args.KeyModifiers == KeyModifiers.None
            && _followed is { IsInspectorOpen: true } followed)
        {
            args.Handled = true;
            followed.CloseInspectorCommand.Execute(null);
            return;
        }

        if (_shortcuts.CommandFor(args) != ShortcutCommand.Search)
        {
            return;
        }

        args.Handled = true;
        // Focusing as if by Tab and then selecting all lets the operator type over the current
        // query straight away.
        LogSearchBox.Focus(NavigationMethod.Tab);
        LogSearchBox.SelectAll();
    }
}
