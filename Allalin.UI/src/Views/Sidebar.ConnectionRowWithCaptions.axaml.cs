/*
 * Builds in code the control for one connection entry: a header grid holding an icon and the name,
 * then four caption lines stacked below. Every text, tooltip, visibility and class is bound by
 * property path to the data context the row inherits, and one shared helper gives all captions the
 * same look.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Allalin.UI.Views;

/// <summary>Left sidebar: connections tree.</summary>
public partial class Sidebar : UserControl
{
    /// <summary>
    /// One connection row: a laptop icon beside the name, then muted caption lines beneath it.
    /// </summary>
    internal Control BuildConnectionRow()
    {
        var row = new StackPanel { Margin = new Thickness(0, 2, 0, 2) };
        // Gives the whole row one accessible name, taken from AccessibleName.
        row[!AutomationProperties.NameProperty] = new Binding("AccessibleName");

        // The Auto column fits the icon, and the star column gives the name whatever width is
        // left.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        row.Children.Add(header);

        var icon = new PathIcon
        {
            Width = 12,
            Height = 12,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (this.TryFindResource("ConnectionManagerLaptopIcon", out var laptop))
        {
            // A resource that is not a Geometry leaves the icon without data, and a missing
            // resource skips this step.
            icon.Data = laptop as Geometry;
        }

        // A dynamic resource, so the icon tint follows theme changes.
        icon[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush");
        header.Children.Add(icon);

        var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(name, 1);
        name[!TextBlock.TextProperty] = new Binding("DisplayName");
        // The tooltip repeats the name so that a trimmed name can still be read in full.
        name[!ToolTip.TipProperty] = new Binding("DisplayName");
        header.Children.Add(name);

        var address = Caption("Address");
        address[!ToolTip.TipProperty] = new Binding("Address");
        row.Children.Add(address);

        var detail = Caption("Detail");
        detail[!Visual.IsVisibleProperty] = new Binding("HasDetail");
        row.Children.Add(detail);

        var status = Caption("Status");
        // Adds the attention class while NeedsAttention is true, so styles can mark the status
        // line.
        status.BindClass("attention", new Binding("NeedsAttention"), null!);
        status[!ToolTip.TipProperty] = new Binding("Status");
        row.Children.Add(status);

        var usage = Caption("Usage");
        usage[!ToolTip.TipProperty] = new Binding("UsageDetail");
        row.Children.Add(usage);

        return row;
    }

    private static TextBlock Caption(string path)
    {
        var caption = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        caption.Classes.Add("caption");
        caption.Classes.Add("muted");
        caption[!TextBlock.TextProperty] = new Binding(path);
        return caption;
    }
}
