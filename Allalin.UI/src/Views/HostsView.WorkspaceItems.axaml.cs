/*
 * Builds, in code, the item panels and the workspace item row used by the hosts view. Each
 * workspace item is a horizontal row with a folder icon, the item's Name and a muted caption
 * showing its Host.Name, all bound against the item's data context. The two panel factories set
 * their layout values at template priority, so a value set directly on the panel replaces them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Allalin.UI.Views;

public partial class HostsView : UserControl
{
    private static Panel CreateHorizontalItemsPanel()
    {
        var panel = new StackPanel();
        // Template priority ranks below a local value, so a local setting still wins.
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        return panel;
    }

    private static Control CreateWorkspaceItem()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };

        panel.Children.Add(new PathIcon
        {
            Width = 12.0,
            Height = 12.0,
            VerticalAlignment = VerticalAlignment.Center,
            Data = StorageIconGeometry.WorkspaceFolder
        });

        // A name longer than 180 units is cut with an ellipsis, and the tooltip bound to the same
        // Name shows it in full.
        var nameText = new TextBlock
        {
            MaxWidth = 180.0,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Bind(ToolTip.TipProperty, new Binding("Name"));
        panel.Children.Add(nameText);

        var captionText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        captionText.Classes.Add("caption");
        captionText.Classes.Add("muted");
        captionText.Bind(TextBlock.TextProperty, new Binding("Host.Name"));
        panel.Children.Add(captionText);

        return panel;
    }

    private static Panel CreateCardItemsPanel()
    {
        var grid = new CardGrid();
        // Lays cards out two per row, so five cards take three rows.
        grid.SetValue(Avalonia.Controls.Primitives.UniformGrid.ColumnsProperty, 2, BindingPriority.Template);
        grid.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top, BindingPriority.Template);
        return grid;
    }
}
