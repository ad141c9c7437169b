using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class ApplicationLogsView : UserControl
{
    // The exact design width of a log row — the measure the fit must reach.
    public static readonly StyledProperty<double> RowWidthProperty =
        AvaloniaProperty.Register<ApplicationLogsView, double>(nameof(RowWidth), 880);

    /// <summary>
    /// Every change in the page's own size refits the whole layout, so the rows can be brought back
    /// to the row width the fit must reach.
    /// </summary>
    private void OnRootSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        FitPage();
    }

    private void OnScrollerSizeChanged(object? sender, EventArgs e)
    {
        FitPage();
    }


    private void OnDetailsSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        ArrangeDetails();
    }

    private void OnLogsSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        FitRows();
    }

    /// <summary>
    /// The header scroller follows the table's horizontal offset, keeping the column titles over
    /// their cells as the rows scroll sideways.
    /// </summary>
    private void OnLogHeaderScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        FollowHeaderScroll();
    }

    private void OnSplitterReleased(object? sender, VectorEventArgs e)
    {
        OnSplitterReleased();
    }

    private void OnRailRestoreTap(object? sender, TappedEventArgs e)
    {
        // The tap does nothing when no view model is followed.
        _followed?.RestoreDetailsCommand.Execute(null);
    }

    /// <summary>
    /// The "hot" class marks the grip while the pointer is over it; leaving clears it.
    /// </summary>
    private void OnGripDragEnter(object? sender, PointerEventArgs e)
    {
        DetailsGrip.Classes.Set("hot", true);
    }

    private void OnGripDragLeave(object? sender, PointerEventArgs e)
    {
        DetailsGrip.Classes.Set("hot", false);
    }
}
