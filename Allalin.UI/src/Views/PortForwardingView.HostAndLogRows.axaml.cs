/*
 * Builds, in code, the visual trees for two kinds of row: a host choice that pairs a connection
 * dot with the host's name, and a log row that puts a timestamp beside its message. Each control
 * binds to a property of the data context the row is given, and the look comes from the style
 * classes added here.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using System;


#nullable enable
namespace Allalin.UI.Views {
    
    
    /// <summary>
    /// PortForwardingView
    /// </summary>
    public partial class PortForwardingView : UserControl {
        
        private partial class RowTemplates {
            
            public static object BuildHostChoice(System.IServiceProvider? prov) {
                StackPanel panel = new StackPanel();
                panel.Orientation = Orientation.Horizontal;
                panel.Spacing = 6;

                Ellipse dot = new Ellipse();
                // Children of a horizontal panel appear in the order they are added, so the dot
                // sits to the left of the name.
                panel.Children.Add(dot);
                dot.Classes.Add("onlineDot");
                // The dot is hidden rather than removed, so its layout slot follows IsConnected.
                dot.Bind(Visual.IsVisibleProperty, new Binding("IsConnected"));
                dot.VerticalAlignment = VerticalAlignment.Center;

                TextBlock name = new TextBlock();
                panel.Children.Add(name);
                name.Bind(TextBlock.TextProperty, new Binding("DisplayText"));
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                // The tooltip shows the same DisplayText, so a name cut off by the ellipsis can
                // still be read in full.
                name.Bind(ToolTip.TipProperty, new Binding("DisplayText"));

                return panel;
            }
            
            public static object BuildLogRow(System.IServiceProvider? prov) {
                Border border = new Border();
                border.Classes.Add("logRow");

                Grid grid = new Grid();
                border.Child = grid;
                // The Auto column takes the width of the timestamp, and the star column gives the
                // message all of the width left over.
                grid.ColumnDefinitions = new ColumnDefinitions {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(1, GridUnitType.Star)
                };
                grid.ColumnSpacing = 10;

                TextBlock time = new TextBlock();
                grid.Children.Add(time);
                Grid.SetColumn(time, 0);
                time.Classes.Add("caption");
                time.Classes.Add("muted");
                time.Classes.Add("mono");
                time.Bind(TextBlock.TextProperty, new Binding("Time"));
                // Top alignment keeps the time level with the first line of a message that is
                // taller than one line.
                time.VerticalAlignment = VerticalAlignment.Top;

                // Being selectable lets the user copy the message text, while the timestamp stays
                // a plain TextBlock.
                SelectableTextBlock message = new SelectableTextBlock();
                grid.Children.Add(message);
                Grid.SetColumn(message, 1);
                message.Classes.Add("caption");
                message.Classes.Add("logMessage");
                // Each class is present only while its bound flag is true, so a row whose flags
                // are both true carries both classes at once.
                message.BindClass("warning", new Binding("IsWarning"), null);
                message.BindClass("error", new Binding("IsError"), null);
                message.Bind(TextBlock.TextProperty, new Binding("Message"));

                return border;
            }
        }
    }
}
