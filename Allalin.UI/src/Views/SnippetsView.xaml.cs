using Avalonia.Controls;

namespace Allalin.UI.Views;

/// <summary>
/// The snippet library. It has a header, a toolbar (search, category chips,
/// sort and a list/grid layout switch) and a status bar. Below them, scope and
/// tag filter cards sit beside the snippet list or card grid.
/// The header, toolbar and body live in <see cref="AdaptiveColumns"/> panels.
/// </summary>
public partial class SnippetsView : UserControl
{
    /// <summary>Width that each column of the snippet card grid is sized for.
    /// FitGridColumns derives the column count from the grid's measured width
    /// after every resize and sets it on the panel's Columns.</summary>
    internal const double GridColumnWidth = 380;

    /// <summary>The most columns the snippet card grid shows.</summary>
    internal const int MostGridColumns = 3;

    public SnippetsView()
    {
        InitializeComponent();

        SnippetGrid.SizeChanged += (_, _) => FitGridColumns();
    }

    void FitGridColumns()
    {
        // Before the items panel exists, or when it is not a CardGrid, there is nothing to resize,
        // so the call does nothing.
        if (SnippetGrid.ItemsPanelRoot is not CardGrid panel)
        {
            return;
        }

        // Truncates the measured width to whole columns, then keeps the count between 1 and
        // MostGridColumns. For example, 1000 / 380 gives 2 columns, 200 gives 1 rather than 0, and
        // 1500 gives 3.
        int count = System.Math.Clamp((int)(SnippetGrid.Bounds.Width / GridColumnWidth), 1, MostGridColumns);
        // Setting Columns only when it changes avoids assigning the same value on every resize.
        if (panel.Columns != count)
        {
            panel.Columns = count;
        }
    }
}
