/*
 * Runs the main window's lifecycle, dock and menu behaviour: opening and confirmed closing, the
 * tab header with its context menu, Ctrl+wheel UI scaling, collapsing and restoring the dock
 * columns, and menu handlers that open modal tool windows or the help page. Both exit paths, the
 * window's Closing event and the Exit menu item, ask through a YesNoWindow, save the layout and
 * close every tab before calling Close. They share _exitConfirmed, so the second Close passes
 * straight through. _docksCollapsed records which way the dock toggle goes next, and the widths it
 * restores are kept in the view model's Preference.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Allalin.Agent.Services;
using Allalin.Core.Interfaces;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class MainWindow : Window
{
    private TabControl? _dockHost;
    /// <summary>
    /// Starts false, so the docks begin expanded and the first toggle collapses them.
    /// </summary>
    private bool _docksCollapsed;

    public MainWindow()
    {
        InitializeComponent();

        // Looked up only after InitializeComponent, because the XAML loader is what creates the
        // named control.
        _dockHost = this.FindControl<TabControl>("DockHost");

        // Confirm exit on close
        Closing += OnWindowClosing;
        Opened += OnWindowOpened;
    }

    /// <summary>
    /// Set only once the user has confirmed exit, so the Close issued after cleanup is not
    /// intercepted and asked about a second time.
    /// </summary>
    private bool _exitConfirmed;

    private async void OnWindowOpened(object? sender, EventArgs e)
    {
        // Nothing happens on open unless the DataContext is a MainWindowViewModel.
        if (DataContext is MainWindowViewModel vm)
            await vm.OnWindowOpenedAsync();
    }

    private async void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // The Close at the end of this method raises Closing again, and this check lets that
        // second pass finish the close.
        if (_exitConfirmed) return;
        // Cancel is set before the await so the window stays open while the dialog is shown; a
        // confirmed exit closes the window again once cleanup finishes.
        e.Cancel = true;
        var confirm = new YesNoWindow("Confirm Exit", "Exit Allalin?");
        var confirmed = await confirm.ShowDialog<bool>(this);
        // On "No" the method returns with Cancel still true, so the window stays open.
        if (!confirmed)
        {
            return;
        }

        // Set before the awaited cleanup so the closing Close below goes through without another
        // prompt.
        _exitConfirmed = true;

        // Save layout and close all tabs (disposes SSH/SFTP/FTP connections)
        if (DataContext is MainWindowViewModel vm)
        {
            vm.SaveLayout();
            await vm.CloseAllTabsAsync();
        }

        // Re-raises Closing, which now returns early because the flag is set.
        Close();
    }

    /// <summary>
    /// Every part is registered in the given name scope under its own name, so templates can find
    /// it by name. All bindings are plain property paths, resolved against whatever DataContext the
    /// header receives.
    /// </summary>
    private static Control BuildTabHeader(INameScope scope)
    {
        // A transparent background, rather than none, makes the gaps between children
        // hit-testable, so a right-click anywhere on the header opens the tab menu.
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Background = Brushes.Transparent
        };

        var tabMenu = new ContextMenu { Name = "TabMenu" };
        scope.Register("TabMenu", tabMenu);
        panel.ContextMenu = tabMenu;

        var moveTabLeftItem = new MenuItem { Name = "MoveTabLeftItem" };
        scope.Register("MoveTabLeftItem", moveTabLeftItem);
        moveTabLeftItem.Bind(MenuItem.HeaderProperty, new Binding("MoveTabLeftHeader"));
        moveTabLeftItem.Bind(MenuItem.CommandProperty, new Binding("MoveTabLeftCommand"));
        tabMenu.Items.Add(moveTabLeftItem);

        var moveTabRightItem = new MenuItem { Name = "MoveTabRightItem" };
        scope.Register("MoveTabRightItem", moveTabRightItem);
        moveTabRightItem.Bind(MenuItem.HeaderProperty, new Binding("MoveTabRightHeader"));
        moveTabRightItem.Bind(MenuItem.CommandProperty, new Binding("MoveTabRightCommand"));
        tabMenu.Items.Add(moveTabRightItem);

        var closeTabItem = new MenuItem { Name = "CloseTabItem" };
        scope.Register("CloseTabItem", closeTabItem);
        closeTabItem.Bind(MenuItem.HeaderProperty, new Binding("CloseTabHeader"));
        // Uses the same CloseCommand as the ✕ button, so both close the tab the same way.
        closeTabItem.Bind(MenuItem.CommandProperty, new Binding("CloseCommand"));
        tabMenu.Items.Add(closeTabItem);

        var tabNumber = new TextBlock
        {
            Name = "TabNumber",
            VerticalAlignment = VerticalAlignment.Center
        };
        scope.Register("TabNumber", tabNumber);
        tabNumber.Classes.Add("caption");
        tabNumber.Bind(TextBlock.TextProperty, new Binding("TabNumber"));
        // Bound as a resource observable, so the colour follows theme changes instead of being
        // read once.
        tabNumber.Bind(TextBlock.ForegroundProperty,
            tabNumber.GetResourceObservable("SystemControlForegroundBaseMediumBrush"));
        panel.Children.Add(tabNumber);

        var tabTitle = new TextBlock
        {
            Name = "TabTitle",
            MaxWidth = 200,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        scope.Register("TabTitle", tabTitle);
        tabTitle.Bind(TextBlock.TextProperty, new Binding("Title"));
        panel.Children.Add(tabTitle);

        var closeTabButton = new Button
        {
            Name = "CloseTabButton",
            Content = "✕",
            Padding = new Thickness(4, 0, 4, 0),
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        scope.Register("CloseTabButton", closeTabButton);
        closeTabButton.Classes.Add("closeTab");
        closeTabButton.Bind(Button.CommandProperty, new Binding("CloseCommand"));
        closeTabButton.Bind(AutomationProperties.NameProperty, new Binding("CloseTabAutomationName"));
        closeTabButton.Bind(ToolTip.TipProperty, new Binding("CloseTabToolTip"));
        panel.Children.Add(closeTabButton);

        return panel;
    }

    private void OnExplorerTabPointerWheel(object? sender, PointerWheelEventArgs e)
    {
        // Only Ctrl on its own matches, because the modifier check is an equality test;
        // Ctrl+Shift+wheel leaves the event unhandled.
        if (e.KeyModifiers == KeyModifiers.Control)
        {
            const double min = 0.5;
            const double max = 2.0;
            const double step = 0.1;
            var current = UiScaleState.Scale;
            // Each notch moves the scale by 0.1 and the clamp keeps it between 0.5 and 2.0; for
            // example 1.95 scrolled up gives 2.05, which is clamped to 2.0.
            var delta = e.Delta.Y > 0 ? step : -step;
            UiScaleState.Scale = Math.Clamp(current + delta, min, max);
            e.Handled = true;
        }
    }

    private void OnMainSplitterPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        const double threshold = 20;
        // Reads the width through its string form and falls back to "340" when the column isn't
        // found. Only a width that parses as a number of at least 20 counts as still open; 12, for
        // example, fails the test.
        var double2Star = double.TryParse(
            this.FindControl<ColumnDefinition>("DocksColumn2")?.Width.ToString() ?? "340",
            out var parsed) && parsed >= threshold;

        // A splitter dragged below the threshold while the docks are expanded goes through the
        // normal toggle, so the widths are saved and both columns set to 0.
        if (!_docksCollapsed && !double2Star)
            ToggleDockButton_OnClick(this, new RoutedEventArgs());
    }

    private void ToggleDockButton_OnClick(object? sender, RoutedEventArgs e)
    {
        var dockCol1 = this.FindControl<ColumnDefinition>("DocksColumn1");
        var dockCol2 = this.FindControl<ColumnDefinition>("DocksColumn2");
        // Both branches dereference vm, so this handler expects the DataContext to be a
        // MainWindowViewModel.
        var vm = DataContext as MainWindowViewModel;
        // «/» indicates current column width (expanded). Click to collapse.
        if (!_docksCollapsed)
        {
            // A width is stored in Preference only when its string form parses as a number;
            // otherwise the earlier saved value stays and is what expand restores.
            if (double.TryParse(dockCol1?.Width.ToString() ?? "0", out var col1)) 
                vm!.Preference.DockColumnWidth1 = col1;
            if (double.TryParse(dockCol2?.Width.ToString() ?? "0", out var col2))
                vm!.Preference.DockColumnWidth2 = col2;
            // Any parse failure is swallowed here, and the flag below still flips.
            try
            {
                if (dockCol1 != null)
                    dockCol1.Width = GridLength.Parse("0");
                
                if (dockCol2 != null)
                    dockCol2.Width = GridLength.Parse("0");
                
            }
            catch
            {
            }
        }
        else
        {
            // expand
            var width1 = vm!.Preference.DockColumnWidth1;
            // Restores the widths saved at the last collapse, or whatever Preference already held
            // if none were saved.
            var width2 = vm!.Preference.DockColumnWidth2;
            try
            {
                if (dockCol1 != null)
                    dockCol1.Width = GridLength.Parse(width1.ToString());

                if (dockCol2 != null)
                    dockCol2.Width = GridLength.Parse(width2.ToString());
            }
            catch
            {
            }
        }

        // Flips even when a column was missing or a parse failed, so the next click always takes
        // the opposite branch.
        _docksCollapsed = !_docksCollapsed;
    }

    private async void OnNewConnectionClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm)
            await vm.AddServerAsync();
    }

    private async void OnOpenFtpTestClicked(object? sender, RoutedEventArgs e)
    {
        var win = new FtpTestWindow();
        await win.ShowDialog(this);
    }

    private async void OnOpenFileSharingClicked(object? sender, RoutedEventArgs e)
    {
        var win = new FileSharingWindow();
        await win.ShowDialog(this);
    }

    private async void OnOpenFileViewerClicked(object? sender, RoutedEventArgs e)
    {
        var win = new FileViewerWindow();
        await win.ShowDialog(this);
    }

    private async void OnOpenDiskViewerClicked(object? sender, RoutedEventArgs e)
    {
        // Use current tab's SshManager if available; otherwise create a temporary one
        ISshManager? manager = null;
        Action<ISshManager>? onManagerClosed = null;

        // A tab's SshManager is borrowed. No close callback is passed, so the tab keeps ownership
        // of its manager.
        if (DataContext is MainWindowViewModel vm
            && vm.SelectedTab is TabViewModel tab)
        {
            manager = tab.SshManager;
        }

        if (manager is null)
        {
            var sshMgr = new SshManager();
            manager = sshMgr;
            // A manager created here is handed with a callback that disposes it, tying its
            // lifetime to the disk viewer.
            onManagerClosed = m => m.Dispose();
        }

        var win = new DiskViewerWindow(manager, onManagerClosed);
        await win.ShowDialog(this);
    }

    private async void OnOpenPortForwardingClicked(object? sender, RoutedEventArgs e)
    {
        var win = new PortForwardingWindow();
        await win.ShowDialog(this);
    }

    private async void OnExitClicked(object? sender, RoutedEventArgs e)
    {
        await CloseWithConfirmationAsync();
    }

    /// <summary>
    /// Follows the same confirm, save layout and close tabs sequence as OnWindowClosing, but starts
    /// it from the menu instead of a window close.
    /// </summary>
    private async Task CloseWithConfirmationAsync()
    {
        var confirm = new YesNoWindow("Confirm Exit", "Exit Allalin?");

        var confirmed = await confirm.ShowDialog<bool>(this);
        if (!confirmed)
        {
            return;
        }

        // Set before Close so that OnWindowClosing does not prompt again when Close raises it.
        _exitConfirmed = true;

        // Save layout and close all tabs
        if (DataContext is MainWindowViewModel vm)
        {
            vm.SaveLayout();
            await vm.CloseAllTabsAsync();
        }

        Close();
    }

    private void OnHelpClicked(object? sender, RoutedEventArgs e)
    {
        var url = "https://help.example/docs";

        try
        {
            // If OpenUrl throws, the catch retries with the macOS open command.
            OpenUrl(url);
        }
        catch
        {
            // fallback
            System.Diagnostics.Process.Start("open", url);
        }
    }

    private static void OpenUrl(string url)
    {
        // On Windows the URL itself is the file name and shell execution lets the system pick the
        // handler; other systems go through open or xdg-open.
        if (OperatingSystem.IsWindows())
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        else if (OperatingSystem.IsMacOS())
            System.Diagnostics.Process.Start("open", url);
        else
            System.Diagnostics.Process.Start("xdg-open", url);
    }

    private async void OnTabMenuItemClicked(object? sender, RoutedEventArgs e)
    {
        // The tab to act on comes from the menu item's Tag; any other sender or Tag is ignored.
        if (sender is not MenuItem { Tag: TabViewModel tab })
            return;

        if (DataContext is MainWindowViewModel vm)
            await vm.CloseTabCommand.ExecuteAsync(tab);
    }

    private async void OnMoveTabLeftClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: TabViewModel tab })
            return;

        if (DataContext is MainWindowViewModel vm)
            vm.TabGroups[0].MoveTab(tab, tab.TabGroup - 1);
    }

    private async void OnMoveTabRightClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: TabViewModel tab })
            return;

        if (DataContext is MainWindowViewModel vm)
            vm.TabGroups[0].MoveTab(tab, tab.TabGroup + 1);
    }
}
