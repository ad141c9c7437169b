/*
 * Builds the control tree for one connection entry in code, binding each visual to a property of
 * whatever data context the item receives, so one template serves every entry.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Messaging;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class Sidebar : UserControl
{
    // Item layout for a connection entry: provider icon on the left, name and caption stacked on the right.
    internal static Control BuildConnectionItem()
    {
        // Column 0 sizes to the icon and column 1 takes the remaining width, so long text is
        // trimmed with an ellipsis instead of widening the item.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(0, 2, 0, 2)
        };
        // Paths are resolved at runtime against the data context, so renaming a view-model
        // property silently breaks the binding.
        grid.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));
        grid.Bind(ToolTip.TipProperty, new Binding("ToolTip"));

        var icon = new PathIcon
        {
            Width = 12,
            Height = 12,
            Margin = new Thickness(0, 2, 6, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        // Spanning both rows keeps the icon beside name and caption, while top alignment holds it
        // level with the name.
        Grid.SetRowSpan(icon, 2);
        icon.Bind(PathIcon.DataProperty, new Binding("ProviderType") { Converter = ProviderTypeIconConverter.Instance });
        grid.Children.Add(icon);

        var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(name, 1);
        name.Classes.Add("mono");
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        var caption = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(caption, 1);
        // Name stays in the default row 0, so only the caption needs an explicit row.
        Grid.SetRow(caption, 1);
        caption.Classes.Add("caption");
        caption.Classes.Add("muted");
        caption.Bind(TextBlock.TextProperty, new Binding("Caption"));
        grid.Children.Add(caption);

        return grid;
    }
}
