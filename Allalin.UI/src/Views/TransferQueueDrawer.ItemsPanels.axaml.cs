// =============================================================================
// Allalin — TransferQueueDrawer (code-behind)
// =============================================================================

using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace Allalin.UI.Views;

public partial class TransferQueueDrawer : UserControl
{
    // Items panel laying items out in a single row.
    private static StackPanel CreateHorizontalItemsPanel()
    {
        var panel = new StackPanel();
        // Set at template priority rather than as a local value, so a locally set Orientation
        // still takes precedence.
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        return panel;
    }

    // Group header: a label followed by a count pill.
    private static StackPanel CreateGroupHeader()
    {
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6d
        };

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Classes.Add("label");
        // Binding paths are plain strings resolved against the DataContext, so renaming Name or
        // Count only surfaces as a binding error at runtime.
        label.Bind(TextBlock.TextProperty, new Binding("Name"));
        header.Children.Add(label);

        var pill = new Border();
        pill.Classes.Add("countPill");
        var count = new TextBlock();
        count.Classes.Add("caption");
        count.Bind(TextBlock.TextProperty, new Binding("Count"));
        pill.Child = count;
        header.Children.Add(pill);

        return header;
    }

    // Items panel for the virtualised transfer list.
    private static VirtualizingStackPanel CreateVirtualizingItemsPanel()
    {
        // Only visible rows get containers, keeping long queues cheap.
        return new VirtualizingStackPanel();
    }
}
