/*
 * Builds in code the visual for one log entry: a six-column grid whose cells bind to properties of
 * the row's data context. Severity flags such as IsError or IsWarning only switch style classes on
 * the marker and badge, so colours come from styles that match those classes. Each row's width is
 * bound to a property on the nearest enclosing ApplicationLogsView, so every row follows one
 * shared width.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class ApplicationLogsView : UserControl
{
    /// <summary>
    /// Returns a new control tree on each call, so no two rows share cells.
    /// </summary>
    private static Control BuildLogRow()
    {
        // Columns hold marker, time, severity, source, message and details in that order; only the
        // message column is star-sized, so it takes the leftover width while the others size to
        // their content.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,*,Auto"),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        row.Classes.Add("logColumns");
        // The binding looks up RowWidthProperty by name on an ancestor; outside an
        // ApplicationLogsView it finds no source and the width stays unset.
        row.Bind(Layoutable.WidthProperty, new Binding(RowWidthProperty.Name)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ApplicationLogsView),
            },
        });

        var marker = new Border();
        Grid.SetColumn(marker, 0);
        marker.Classes.Add("rowMarker");
        marker.Classes.Add("markerCell");
        // Both classes apply if both flags are true, leaving precedence to the styles.
        marker.BindClass("error", new Binding("IsError"), null);
        marker.BindClass("warning", new Binding("IsWarning"), null);
        row.Children.Add(marker);

        var time = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(time, 1);
        time.Classes.Add("monoSmall");
        time.Classes.Add("muted");
        time.Classes.Add("timeCell");
        time.Bind(TextBlock.TextProperty, new Binding("TimeText"));
        time.Bind(ToolTip.TipProperty, new Binding("TimeTooltip"));
        row.Children.Add(time);

        // The Panel lets the severityCell class style the column apart from the badge Border
        // inside it.
        var severityCell = new Panel();
        Grid.SetColumn(severityCell, 2);
        severityCell.Classes.Add("severityCell");
        var severity = new Border();
        severity.Classes.Add("severity");
        severity.BindClass("success", new Binding("IsSuccess"), null);
        severity.BindClass("warning", new Binding("IsWarning"), null);
        severity.BindClass("error", new Binding("IsError"), null);
        severity.BindClass("critical", new Binding("IsCritical"), null);
        var severityText = new TextBlock();
        severityText.Classes.Add("caption");
        severityText.Bind(TextBlock.TextProperty, new Binding("SeverityText"));
        severity.Child = severityText;
        severityCell.Children.Add(severity);
        row.Children.Add(severityCell);

        var source = new TextBlock();
        Grid.SetColumn(source, 3);
        source.Classes.Add("accentText");
        source.Classes.Add("sourceCell");
        source.Classes.Add("messageCell");
        source.Bind(TextBlock.TextProperty, new Binding("Source"));
        source.Bind(ToolTip.TipProperty, new Binding("SourceTooltip"));
        row.Children.Add(source);

        var message = new TextBlock();
        Grid.SetColumn(message, 4);
        message.Classes.Add("messageCell");
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        // The tooltip shows the whole message, useful when the column is narrower than the text.
        message.Bind(ToolTip.TipProperty, new Binding("Message"));
        row.Children.Add(message);

        var details = new TextBlock();
        Grid.SetColumn(details, 5);
        details.Classes.Add("monoSmall");
        details.Classes.Add("muted");
        details.Classes.Add("detailsCell");
        details.Classes.Add("messageCell");
        details.Bind(TextBlock.TextProperty, new Binding("Details"));
        details.Bind(ToolTip.TipProperty, new Binding("Details"));
        row.Children.Add(details);

        return row;
    }
}
