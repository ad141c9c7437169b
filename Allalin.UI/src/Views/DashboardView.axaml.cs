using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

/// <summary>
/// The Dashboard home surface: a responsive grid of read-only widget cards, plus the
/// "Customize dashboard" widget picker.
/// </summary>
public partial class DashboardView : UserControl
{
    // Below this width the widget grid drops to a single column; at or above the second threshold it
    // goes to three columns.
    private const double TwoColumnWidth = 620;
    private const double ThreeColumnWidth = 980;

    /// <summary>
    /// The widget UniformGrid binds to this by ancestor lookup. It shows 3 columns until the first
    /// SizeChanged.
    /// </summary>
    public static readonly StyledProperty<int> WidgetColumnsProperty =
        AvaloniaProperty.Register<DashboardView, int>(nameof(WidgetColumns), 3);

    public DashboardView()
    {
        // This must run first because it assigns DashboardScroller.
        InitializeComponent();
        // The scroller has horizontal scrolling disabled, so its width is the width the grid
        // actually has. Example: 800 gives 2 columns.
        DashboardScroller.SizeChanged += (_, args) => WidgetColumns = ColumnsFor(args.NewSize.Width);
    }

    /// <summary>How many columns the widget grid fits at the current available width.</summary>
    public int WidgetColumns
    {
        get => GetValue(WidgetColumnsProperty);
        set => SetValue(WidgetColumnsProperty, value);
    }

    /// <summary>Maps an available width to a column count: 1 (narrow), 2 (medium), or 3 (wide).</summary>
    public static int ColumnsFor(double width) => width switch
    {
        >= ThreeColumnWidth => 3,
        >= TwoColumnWidth => 2,
        _ => 1
    };
}
