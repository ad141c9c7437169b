/*
 * Builds in code the control tree for each destination row in the run-snippet dialog. Every row is
 * a Button whose bindings read properties of the row's data item. Clicking the row sends that item
 * to the ChooseCommand on the enclosing ItemsControl's DataContext. A three-column grid lays out a
 * selection marker, the name with its chips and subtitle, and a kind icon. Icon geometries are
 * looked up through this window's resources when each row is built.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Allalin.UI.Views;

/// <summary>
/// Modal for running a snippet against one or more hosts. The user picks
/// destinations from a list of rows; each row toggles its chosen state
/// through the dialog's view model.
/// </summary>
public partial class RunSnippetDialog : Window
{
    /// <summary>
    /// The property builds a new template on every read. The factory ignores both of its arguments
    /// and builds a fresh row for each item, and the item becomes the row's DataContext.
    /// </summary>
    private IDataTemplate DestinationRowTemplate =>
        new FuncDataTemplate<object>((_, _) => BuildDestinationRow());

    private Button BuildDestinationRow()
    {
        var row = new Button();
        row.Classes.Add("destRow");
        // The "chosen" style class is on the row exactly while the item's IsChosen is true.
        row.BindClass("chosen", new Binding("IsChosen"), null!);
        // A row whose item is unavailable is disabled, so clicking it cannot run the command.
        row.Bind(InputElement.IsEnabledProperty, new Binding("IsAvailable"));
        // The item does not supply the command. The binding walks up to the nearest ItemsControl
        // and reads ChooseCommand from that control's DataContext. If no such ancestor is found,
        // the fallback leaves the row with no command.
        row.Bind(Button.CommandProperty, new Binding("DataContext.ChooseCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
            FallbackValue = null,
        });
        // An empty binding passes the row's own DataContext, the item, so the command receives the
        // row that was clicked.
        row.Bind(Button.CommandParameterProperty, new Binding());
        row.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));

        // The marker and the kind icon take their natural widths, and the star column gives the
        // details whatever space remains.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 12,
        };
        row.Content = grid;

        // Selection marker: radio dot or check mark.
        var marker = new Panel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(marker, 0);
        grid.Children.Add(marker);

        // Visibility follows IsSingle on the item. Nothing here stops this dot and the check mark
        // from showing together.
        var radio = new Ellipse();
        radio.Classes.Add("radio");
        radio.Bind(IsVisibleProperty, new Binding("IsSingle"));
        marker.Children.Add(radio);

        var checkMark = new Border();
        checkMark.Classes.Add("checkMark");
        checkMark.Bind(IsVisibleProperty, new Binding("IsBroadcast"));
        checkMark.Child = new PathIcon
        {
            Width = 9,
            Height = 9,
            Data = this.FindResource("ConnectionManagerCheckIcon") as Geometry,
        };
        marker.Children.Add(checkMark);

        // Name, status chips and subtitle.
        var details = new StackPanel { Spacing = 2 };
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var header = new WrapPanel { ItemSpacing = 6, LineSpacing = 2 };
        details.Children.Add(header);

        var title = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 300,
            VerticalAlignment = VerticalAlignment.Center,
        };
        title.Classes.Add("h3");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(title);

        var onlineBadge = new Border();
        onlineBadge.Classes.Add("onlineBadge");
        onlineBadge.Bind(IsVisibleProperty, new Binding("Tab.IsLive"));
        var onlineText = new TextBlock();
        onlineText.Classes.Add("caption");
        onlineText.Bind(TextBlock.TextProperty, new Binding("StateText"));
        onlineBadge.Child = onlineText;
        header.Children.Add(onlineBadge);

        var statusChip = new Border();
        statusChip.Classes.Add("chip");
        // This is the negation of the badge's binding, so exactly one of the online badge and the
        // status chip shows the same StateText.
        statusChip.Bind(IsVisibleProperty, new Binding("!Tab.IsLive"));
        var statusText = new TextBlock();
        statusText.Classes.Add("caption");
        statusText.Bind(TextBlock.TextProperty, new Binding("StateText"));
        statusChip.Child = statusText;
        header.Children.Add(statusChip);

        // The protocol chip has no visibility binding, so it appears on every row.
        var protocolChip = new Border();
        protocolChip.Classes.Add("chip");
        var protocolText = new TextBlock();
        protocolText.Classes.Add("caption");
        protocolText.Bind(TextBlock.TextProperty, new Binding("KindText"));
        protocolChip.Child = protocolText;
        header.Children.Add(protocolChip);

        var subtitle = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        subtitle.Classes.Add("caption");
        subtitle.Classes.Add("muted");
        // The subtitle is bound to BadgeText and is trimmed with an ellipsis when it is too long.
        subtitle.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
        details.Children.Add(subtitle);

        // Kind icon: host or open tab.
        var kind = new Panel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(kind, 2);
        grid.Children.Add(kind);

        var hostIcon = new PathIcon
        {
            Width = 14,
            Height = 14,
            Data = this.FindResource("ConnectionManagerHostsIcon") as Geometry,
        };
        hostIcon.Bind(IsVisibleProperty, new Binding("IsRemote"));
        // Unlike the Data lookup, which reads the geometry once, this observable updates the brush
        // when the resource changes.
        hostIcon.Bind(TemplatedControl.ForegroundProperty, hostIcon.GetResourceObservable("SystemControlForegroundBaseMediumBrush"));
        kind.Children.Add(hostIcon);

        var tabIcon = new PathIcon
        {
            Width = 14,
            Height = 14,
            Data = this.FindResource("ConnectionManagerSidebarIcon") as Geometry,
        };
        tabIcon.Bind(IsVisibleProperty, new Binding("IsLocal"));
        tabIcon.Bind(TemplatedControl.ForegroundProperty, tabIcon.GetResourceObservable("SystemControlForegroundBaseMediumBrush"));
        kind.Children.Add(tabIcon);

        // The Button is the root of the row.
        return row;
    }
}
