using System.ComponentModel;
using Iciclecreek.Terminal;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Serilog;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reports the window's current geometry to its shell. Captured from the
    /// live grids rather than the shell's own view-model properties, so a
    /// drag that has just finished is included.
    /// </summary>
    internal void ReportLayout()
    {
        if (_watchedShell is null)
            return;

        // Only an expanded queue's row holds the user's intended height.
        if (_watchedShell.IsTransferQueueExpanded &&
            RootGrid.RowDefinitions![4].Height is { IsAbsolute: true } queue)
        {
            _transferQueueHeight = Math.Clamp(queue.Value,
                MinimumTransferQueueHeight, MaximumTransferQueueHeight);
        }

        if (_watchedShell.IsSplitView)
            RememberWhereThePanesWereDraggedTo();

        // A collapsed sidebar reports the width it will come back with.
        var sidebarWidth = _expandedSidebarWidth
                           ?? (RootGrid.ColumnDefinitions![0].Width is { IsAbsolute: true } column
                               ? (double?)column.Value
                               : RootGrid.ColumnDefinitions[0].ActualWidth is > 0
                                   ? RootGrid.ColumnDefinitions[0].ActualWidth
                                   : null);
        // Likewise the navigation/inspector divider: remembered from the
        // live split, not from a watched property, so it is reported with
        // every other geometry change.
        var sidebarSplit = SidebarLayout.RowDefinitions![1].Height;
        double? sidebarSplitHeight = sidebarSplit.IsAbsolute
            ? sidebarSplit.Value
            : null;
        _watchedShell.RememberLayout(new ShellLayout(
            sidebarWidth, _transferQueueHeight, _paneShare,
            null, sidebarSplitHeight));
    }

    private void OnShellPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(MainViewModel.Layout) &&
            _watchedShell is not null)
        {
            AdoptLayout(_watchedShell.Layout);
            ApplyTransferQueueLayout();
            ApplyContentPaneLayout();
        }

        if (args.PropertyName == nameof(MainViewModel.IsTransferQueueExpanded))
            ApplyTransferQueueLayout();

        if (args.PropertyName == nameof(MainViewModel.IsSplitView))
            ApplyContentPaneLayout();
    }

    private void ApplyTransferQueueLayout()
    {
        var splitterRow = RootGrid.RowDefinitions![3];
        var queueRow = RootGrid.RowDefinitions![4];
        // A null shell counts as expanded here, so the queue row starts shown with the remembered
        // height until a shell says otherwise.
        if (_watchedShell?.IsTransferQueueExpanded != false)
        {
            splitterRow.Height = new GridLength(5);
            queueRow.MinHeight = MinimumTransferQueueHeight;
            queueRow.Height = new GridLength(_transferQueueHeight);
            KeepEveryRegionUsable();
            return;
        }

        // The splitter may be dragged while the queue is shown, and it modifies
        // the queue's absolute height. Preserve that completed drag before moving
        // to the content-sized row; otherwise reopening uses the pre-drag height.
        if (queueRow.Height is { IsAbsolute: true, Value: >= MinimumTransferQueueHeight } expandedHeight)
        {
            _transferQueueHeight = Math.Min(expandedHeight.Value, MaximumTransferQueueHeight);
        }

        splitterRow.Height = new GridLength(0);
        queueRow.MinHeight = 0;
        // MaxHeight is lifted because an Auto row sized to its content must not stay capped by the
        // drag bound set while expanded.
        queueRow.MaxHeight = double.PositiveInfinity;
        queueRow.Height = GridLength.Auto;
    }

    private void ApplyContentPaneLayout()
    {
        var columns = ContentPanes.ColumnDefinitions!;
        var primaryColumn = columns[0];
        var dividerColumn = columns[1];
        var secondaryColumn = columns[2];

        if (_watchedShell?.IsSplitView == true)
        {
            dividerColumn.Width = new GridLength(6);
            primaryColumn.MinWidth = 160;
            secondaryColumn.MinWidth = 160;
            // The two star widths always sum to 1, so _paneShare of 0.4 gives the primary pane 40%
            // and the secondary 60%.
            primaryColumn.Width = new GridLength(_paneShare, GridUnitType.Star);
            secondaryColumn.Width = new GridLength(1 - _paneShare, GridUnitType.Star);
            return;
        }

        // Captured before the secondary column is zeroed; afterwards the star ratio would read 1:0
        // and the share would be lost.
        RememberWhereThePanesWereDraggedTo();
        dividerColumn.Width = new GridLength(0);
        primaryColumn.MinWidth = 0;
        secondaryColumn.MinWidth = 0;
        secondaryColumn.Width = new GridLength(0);
        primaryColumn.Width = new GridLength(1, GridUnitType.Star);
    }

    /// <summary>
    ///     Capture the current split so changing modes can resume it later.
    /// </summary>
    private void RememberWhereThePanesWereDraggedTo()
    {
        var primary = ContentPanes.ColumnDefinitions![0].Width;
        var secondary = ContentPanes.ColumnDefinitions[2].Width;
        // A pixel or Auto width, as in single-pane mode, carries no share to remember.
        if (!primary.IsStar || !secondary.IsStar)
            return;

        // Star values are relative, so the share is taken from their ratio: 3* and 1* give 0.75
        // before clamping.
        var total = primary.Value + secondary.Value;
        if (total <= 0) return;
        _paneShare = Math.Clamp(primary.Value / total,
            MinimumPaneShare, MaximumPaneShare);
    }

    private void KeepBothSidebarSectionsUsable()
    {
        var availableHeight = SidebarLayout.Bounds.Height;
        if (availableHeight <= 0) return;

        var rows = SidebarLayout.RowDefinitions!;
        double fixedRegionsHeight = 0;
        for (var i = 0; i < rows.Count; i++)
        {
            // Rows 1 and 3 are the navigation and inspector sections; every other row keeps its
            // measured height.
            if (i is not (1 or 3))
                fixedRegionsHeight += rows[i].ActualHeight;
        }

        // The two sections share what the other rows leave, never less
        // than zero when the window is very short.
        var sectionsHeight = Math.Max(0, availableHeight - fixedRegionsHeight);
        // The navigation minimum is taken first, and the inspector gets only what is left, so on a
        // short window the inspector minimum can fall to zero.
        var navigationReserve = Math.Min(MinimumNavigationHeight, sectionsHeight);
        var inspectorMinimum = Math.Min(180, sectionsHeight - navigationReserve);

        // Neither section drops below its minimum usable height, on either
        // side of the splitter.
        rows[1].MinHeight = navigationReserve;
        rows[3].MinHeight = inspectorMinimum;
        // The MaxHeight on row 1 keeps the inspector's minimum free below the splitter; Math.Max
        // stops it falling under row 1's own MinHeight, which would leave the grid an impossible
        // range.
        rows[1].MaxHeight = Math.Max(
            navigationReserve,
            sectionsHeight - inspectorMinimum);
    }

    /// <summary>
    /// Keeps the drag bounds usable at the window's current size.
    /// </summary>
    private void KeepEveryRegionUsable()
    {
        var bounds = RootGrid.Bounds;
        if (bounds.Width > 0)
        {
            const double minimumContentAndInspector = 360;
            // The 5 is the splitter column. For a 900-pixel window the sidebar may reach 900 - 5 -
            // 360 = 535, then clamped between 180 and MaximumSidebarWidth.
            var maximumSidebar = bounds.Width - 5 - minimumContentAndInspector;
            RootGrid.ColumnDefinitions![0].MaxWidth = Math.Clamp(
                maximumSidebar, 180, MaximumSidebarWidth);
        }

        var queueRow = RootGrid.RowDefinitions![4];
        // Before layout, Bounds is empty; the bound is computed only once the window has a height
        // and the queue is expanded to an absolute size.
        if (bounds.Height > 0 && queueRow.Height.IsAbsolute)
        {
            double reservedHeight = 0;
            for (var i = 0; i < RootGrid.RowDefinitions.Count; i++)
            {
                // Rows 2 and 4 are the flexible content row and the queue itself; all other rows
                // are fixed and subtract from what the queue may take.
                if (i is not (2 or 4))
                    reservedHeight += RootGrid.RowDefinitions[i].ActualHeight;
            }
            const double connectionMinimum = 160; // content/status remain usable
            // The clamp keeps the bound from dropping under the queue's minimum, so on a very
            // short window the content row is the one that gives way.
            queueRow.MaxHeight = Math.Clamp(
                bounds.Height - reservedHeight - connectionMinimum,
                MinimumTransferQueueHeight, MaximumTransferQueueHeight);
            return;
        }

        // Without a measured height, fall back to the absolute cap so a stale bound from a larger
        // window does not pin the queue.
        if (queueRow.Height.IsAbsolute)
            queueRow.MaxHeight = MaximumTransferQueueHeight;
    }

    /// <summary>
    /// Refreshes the picker's entries and sizes it to the window before it opens.
    /// </summary>
    private void OnConnectionPickerOpening(object? sender, EventArgs args)
    {
        (DataContext as MainViewModel)?.RefreshConnectionPicker();
        // Sizing is done on every opening because the window may have been resized since the last
        // one.
        FitConnectionPickerToWindow();
    }

    /// <summary>
    /// Focuses the picker's search field when the flyout actually opens.
    /// Posted so it lands after the flyout's own focus handling has settled;
    /// when the search field is hidden the add button gets focus instead.
    /// </summary>
    private void OnConnectionPickerOpened(object? sender, EventArgs args)
    {
        // Focusing synchronously would be undone by the flyout moving focus when it finishes
        // opening.
        Dispatcher.UIThread.Post(() =>
        {
            if (ConnectionPickerSearch.IsEffectivelyVisible)
                ConnectionPickerSearch.Focus(NavigationMethod.Tab);
            else
                ConnectionPickerAddButton.Focus(NavigationMethod.Tab);
        });
    }

    /// <summary>
    /// The attached flyout is clipped by the window. Size the picker from the
    /// measured switcher button position so the rows and scroller stay bounded
    /// in a maximized window as well as a narrow one.
    /// </summary>
    private void FitConnectionPickerToWindow()
    {
        var window = Bounds;
        if (window.Width <= 0 || window.Height <= 0) return;

        ConnectionPickerPanel.Width = Math.Max(
            ConnectionPickerMinWidth,
            Math.Min(ConnectionPickerWidth, window.Width - 32));

        // A failed translation leaves an empty rect at the origin, so the space below becomes the
        // whole window height.
        var anchor = ConnectionPickerButton.TranslatePoint(default, this)
            is { } point
            ? new Rect(point, ConnectionPickerButton.Bounds.Size)
            : default;
        var spaceBelow = window.Height - anchor.Bottom;
        var spaceAbove = anchor.Top;
        // The larger of the two sides is used, since the flyout can open above or below. The 120
        // reserves room for the panel's non-scrolling parts; with 700 pixels free and a margin of
        // 20 the scroller gets 560, clamped to 360.
        var availableBelow = Math.Max(spaceBelow, spaceAbove) -
                             120 -
                             ConnectionPickerWindowMargin;
        ConnectionPickerScroller.MaxHeight = Math.Clamp(
            availableBelow, 120, 360);
        // Each opening starts scrolled to the top, so the first match stays visible.
        ConnectionPickerScroller.Offset = default;
    }

    /// <summary>
    /// Connection rows invoke their command through the Button's own Command
    /// binding; the flyout is closed afterwards in a later dispatcher pass.
    /// </summary>
    private void OnConnectionPickerClick(object? sender, RoutedEventArgs args)
    {
        // Only row buttons close the picker; clicks on the search field or add button leave it
        // open.
        if (args.Source is not Button { Classes: { } classes } ||
            !classes.Contains("connectionPickerRow"))
            return;

        // Posted so the row's own Command binding runs before the flyout tears down its content.
        Dispatcher.UIThread.Post(
            () => ConnectionPickerButton.Flyout?.Hide());
    }

    /// <summary>
    /// Keyboard navigation in the connection picker: Enter in the search field
    /// connects the first match, Up/Down moves between rows, Down moves from
    /// search into rows, Up returns to search, and Home/End jump to the first
    /// and last row.
    /// </summary>
    private void OnConnectionPickerKeyDown(object? sender, KeyEventArgs args)
    {
        if (DataContext is not MainViewModel shell)
            return;

        var rows = ConnectionPickerPanel.GetVisualDescendants()
            .OfType<Button>()
            .Where(button => button.Classes.Contains("connectionPickerRow") &&
                             button.IsEffectivelyVisible)
            .ToList();
        // The key may come from a part inside the TextBox template, so the nearest TextBox
        // ancestor is compared as well.
        var searchFocused = ReferenceEquals(args.Source, ConnectionPickerSearch) ||
                            (args.Source as Visual)
                            ?.FindAncestorOfType<TextBox>() ==
                            ConnectionPickerSearch;
        var focusedRow = rows.FindIndex(row => row.IsFocused);

        switch (args.Key)
        {
            case Key.Enter when searchFocused:
                // With no first match the key is left unhandled, so Enter keeps its default
                // meaning in the text box.
                if (shell.FirstConnectionPickerMatch is { Command: { } connectCommand } match)
                {
                    if (connectCommand.CanExecute(match.ConnectionId))
                    {
                        connectCommand.Execute(match.ConnectionId);
                    }
                    // The flyout closes even when the command refuses to run, so the picker never
                    // stays open after Enter.
                    ConnectionPickerButton.Flyout?.Hide();
                    args.Handled = true;
                }
                break;

            case Key.Down when searchFocused && rows.Count > 0:
                // With a query, row 0 is the match Enter would connect, so Down moves on to the
                // second row; with no query or a single row it goes to row 0.
                FocusConnectionPickerRow(rows[
                    string.IsNullOrWhiteSpace(shell.ConnectionPickerQuery) ||
                    rows.Count <= 1
                        ? 0
                        : 1]);
                args.Handled = true;
                break;
            case Key.Down when focusedRow >= 0 && focusedRow < rows.Count - 1:
                FocusConnectionPickerRow(rows[focusedRow + 1]);
                args.Handled = true;
                break;

            case Key.Up when focusedRow > 0:
                FocusConnectionPickerRow(rows[focusedRow - 1]);
                args.Handled = true;
                break;
            // Up from the first row goes back to the search field only while it is shown;
            // otherwise the key is left unhandled.
            case Key.Up when focusedRow == 0 &&
                             ConnectionPickerSearch.IsEffectivelyVisible:
                ConnectionPickerSearch.Focus(NavigationMethod.Directional);
                args.Handled = true;
                break;

            case Key.Home when focusedRow >= 0:
                FocusConnectionPickerRow(rows[0]);
                args.Handled = true;
                break;
            case Key.End when focusedRow >= 0:
                FocusConnectionPickerRow(rows[^1]);
                args.Handled = true;
                break;
        }
    }

    private static void FocusConnectionPickerRow(Button row)
    {
        row.Focus(NavigationMethod.Directional);
        row.BringIntoView();
    }

    /// <summary>
    /// Toggles the properties panel of the content view that shows the
    /// shell's active file list.
    /// </summary>
    private void OnBrowseInspectorClick(object? sender, RoutedEventArgs args)
    {
        if (DataContext is not MainViewModel shell) return;
        var pane = ContentPanes.GetVisualDescendants().OfType<ContentView>()
            .FirstOrDefault(pane => pane.DataContext is ContentViewModel content &&
                                    content.FileList == shell.ActiveFileList);
        pane?.ToggleProperties();
    }

    /// <summary>
    /// Turns wheel input over the tab strip into horizontal scrolling.
    /// </summary>
    private void OnTabStripWheel(object? sender, PointerWheelEventArgs args)
    {
        if (_tabScroll.Scroll(args.Delta))
            args.Handled = true;
    }

    /// <summary>
    /// Middle button press-and-release closes; release is used because the
    /// press still needs normal pointer handling (selection) first.
    /// </summary>
    private void OnTabPointerReleased(object? sender,
        PointerReleasedEventArgs args)
    {
        if (args.InitialPressMouseButton != MouseButton.Middle)
            return;

        // Middle input may arrive over the tab's inner content. Accept it from
        // anywhere within the tab row, then let the tab's own command decide
        // whether closing is allowed.
        var tab = (args.Source as Visual)?
            .GetSelfAndVisualAncestors()
            .OfType<ListBoxItem>()
            .FirstOrDefault();
        // The release must fall inside the tab; dragging off before releasing cancels the close.
        if (tab?.DataContext is not ShellTabViewModel shellTab ||
            !new Rect(tab.Bounds.Size).Contains(args.GetPosition(tab)))
            return;

        // Handled even when the tab refuses to close, so the middle click does not reach other
        // handlers.
        args.Handled = true;
        if (shellTab.CloseCommand.CanExecute(null))
            shellTab.CloseCommand.Execute(null);
    }

    /// <summary>
    /// Handles the shell's Add Connection, Settings and Search shortcuts.
    /// </summary>
    private void OnShellKeyDown(object? sender, KeyEventArgs args)
    {
        if (args.Handled || DataContext is not MainViewModel shell)
            return;

        var command = shell.Shortcuts.CommandFor(args);
        // These two run before the terminal check, so they also work while a terminal is showing
        // unless it holds focus.
        if (command is ShortcutCommand.AddConnection or ShortcutCommand.OpenSettings)
        {
            RunShellCommand(command, args);
            return;
        }

        // A terminal owns typing while it is showing; searching a file list
        // is meaningless there.
        if (shell.ShowsTerminal || command != ShortcutCommand.Search ||
            !SearchBox.IsEnabled)
            return;

        args.Handled = true;
        SearchBox.Focus(NavigationMethod.Unspecified);
        SearchBox.SelectAll();
    }

    private void RunShellCommand(ShortcutCommand command, KeyEventArgs args)
    {
        // A focused text box or terminal keeps its own meaning for these keys.
        if (DataContext is not MainViewModel shell ||
            IsTextEntry(args.Source as Visual) || IsTerminal(args.Source as Visual))
            return;

        var shellCommand = command == ShortcutCommand.AddConnection
            ? shell.AddConnectionCommand
            : shell.OpenSettingsCommand;
        if (!shellCommand.CanExecute(null))
            return;
        args.Handled = true;
        shellCommand.Execute(null);
    }

    private static bool IsTerminal(Visual? source) =>
        source?.GetSelfAndVisualAncestors().Any(visual =>
            visual is TerminalControl) == true;

    private static bool IsTabCommand(ShortcutCommand command) =>
        command is ShortcutCommand.CloseTab or ShortcutCommand.CloseAllTabs or
            ShortcutCommand.NewTab or ShortcutCommand.ReopenClosedTab;

    /// <summary>
    /// Tab navigation works everywhere; close, close-all, new terminal and
    /// reopen-closed are left to a focused text box.
    /// </summary>
    private void OnTabShortcutKeyDown(object? sender, KeyEventArgs args)
    {
        if (args.Handled || DataContext is not MainViewModel shell)
            return;

        var command = shell.Shortcuts.CommandFor(args);
        if (command is ShortcutCommand.NextTab or ShortcutCommand.PreviousTab)
        {
            if (shell.UsesTabs)
            {
                // Handled is whatever SelectAdjacentTab returns, so a refused move lets the key
                // pass to other handlers.
                args.Handled = shell.SelectAdjacentTab(
                    command == ShortcutCommand.NextTab ? 1 : -1);
            }
            return;
        }

        // Next and previous were handled above; the remaining tab commands step aside for text
        // entry but still run from a terminal.
        if (!IsTabCommand(command) || !shell.UsesTabs ||
            IsTextEntry(args.Source as Visual))
            return;

        switch (command)
        {
            case ShortcutCommand.CloseTab:
                args.Handled = shell.CloseSelectedTab();
                break;
            case ShortcutCommand.CloseAllTabs:
                args.Handled = shell.CloseAllTabs();
                break;
            case ShortcutCommand.NewTab:
                if (shell.NewTerminalCommand.CanExecute(null))
                {
                    args.Handled = true;
                    shell.NewTerminalCommand.Execute(null);
                }
                break;
            case ShortcutCommand.ReopenClosedTab:
                if (!shell.CanReopenClosedTab)
                    break;
                args.Handled = true;
                // Not awaited, so the key is marked handled at once and any failure surfaces
                // inside the task, not here.
                shell.ReopenClosedTabAsync();
                break;
        }
    }

    private static bool IsTextEntry(Visual? source) =>
        source?.GetSelfAndVisualAncestors()
            .Any(visual => visual is TextBox) == true;
}
