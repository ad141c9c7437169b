/*
 * Named event handlers for the main window that forward to other members of the class. Every
 * splitter drag completion, and window closing, calls ReportLayout. Opening calls WatchShell, and
 * activation changes pass a flag to TellNotificationsWindowIsActive. Bounds changes of the root
 * grid or sidebar layout run the routines that keep regions usable.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Allalin.UI.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Uses the EventHandler signature so it can be subscribed to any plain event that should halt
    /// the tab scroll.
    /// </summary>
    private void StopTabScroll(object? d, EventArgs e)
    {
        _tabScroll.Stop();
    }

    private void StopSidebarTransition(object? d, EventArgs e)
    {
        _sidebarTransition.Stop();
    }

    private void OnSidebarSectionSplitterDragCompleted(object? d, VectorEventArgs e)
    {
        ReportLayout();
    }

    private void OnSidebarSplitterDragCompleted(object? d, VectorEventArgs e)
    {
        ReportLayout();
    }

    private void OnPaneSplitterDragCompleted(object? d, VectorEventArgs e)
    {
        ReportLayout();
    }

    private void OnTransferQueueSplitterDragCompleted(object? d, VectorEventArgs e)
    {
        ReportLayout();
    }

    private void OnWindowClosing(object? d, WindowClosingEventArgs e)
    {
        ReportLayout();
    }

    private void OnWindowOpened(object? d, EventArgs e)
    {
        WatchShell();
    }

    private void OnWindowActivated(object? d, EventArgs e)
    {
        TellNotificationsWindowIsActive(true);
    }

    private void OnWindowDeactivated(object? d, EventArgs e)
    {
        TellNotificationsWindowIsActive(false);
    }

    /// <summary>
    /// Closing reports the window as inactive, the same as deactivation.
    /// </summary>
    private void OnWindowClosed(object? d, EventArgs e)
    {
        TellNotificationsWindowIsActive(false);
    }

    private void OnRootGridPropertyChanged(object? d, AvaloniaPropertyChangedEventArgs args)
    {
        // This event fires for every property of the grid, so only bounds changes go on.
        if (args.Property != BoundsProperty)
            return;

        KeepEveryRegionUsable();
    }

    private void OnSidebarLayoutPropertyChanged(object? d, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.Property != BoundsProperty)
            return;

        KeepBothSidebarSectionsUsable();
    }

    private void FocusConnectionPicker()
    {
        // IsEffectivelyVisible also requires every ancestor to be visible; otherwise the add
        // button gets focus instead.
        if (ConnectionPickerSearch.IsEffectivelyVisible)
            ConnectionPickerSearch.Focus(NavigationMethod.Tab);
        else
            ConnectionPickerAddButton.Focus(NavigationMethod.Tab);
    }

    private void HideConnectionPicker()
    {
        // Does nothing when the button has no flyout.
        ConnectionPickerButton.Flyout?.Hide();
    }
}
