/*
 * Builds the visual tree of one tunnel card for the port forwarding view in code. BuildTunnelCard
 * lays out a three-row grid and binds each text, style class, visibility flag and command by
 * property path, so every value comes from the card's inherited DataContext rather than being set
 * here. The private helpers create bound text blocks, icons whose geometry comes from resources,
 * classed buttons and menu items. Appearance depends on style class names such as "active" or
 * "failed" toggled by bindings. No state is kept between calls, and each call returns a new card.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class PortForwardingView : UserControl
{
    // One tunnel card: kind tile, title line with badges and status pill, host and
    // summary line, action buttons with an overflow menu, the route and a status line.
    internal static Control BuildTunnelCard()
    {
        // The bottom margin of 10 is the gap between cards stacked one under another.
        var card = new Border { Margin = new Thickness(0, 0, 0, 10) };
        card.Classes.Add("card");
        // Screen readers announce the whole card by the view model's AccessibleName; the child
        // texts are not combined into it here.
        card.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));

        // Row 0 holds the tile, summary and actions, row 1 the route and row 2 the status line.
        // The middle star column takes whatever width the two Auto columns leave.
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 12
        };
        card.Child = grid;

        // Kind tile
        var kindTile = new Border();
        Grid.SetRow(kindTile, 0);
        Grid.SetColumn(kindTile, 0);
        kindTile.Classes.Add("kindTile");
        // The "!" path negates the value, so the tile carries "stopped" exactly when IsActive is
        // false.
        kindTile.BindClass("stopped", new Binding("!IsActive"), null);
        kindTile.Child = BoundText<TextBlock>("KindLetter", "h3");
        grid.Children.Add(kindTile);

        // Title, badges and details
        var summary = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(summary, 0);
        Grid.SetColumn(summary, 1);
        grid.Children.Add(summary);

        // A WrapPanel lets the badges and pill drop to a new line on a narrow card instead of
        // being clipped.
        var titleRow = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 8, LineSpacing = 4 };
        summary.Children.Add(titleRow);

        var title = BoundText<TextBlock>("Name", "h3");
        // The title is capped at 360 and trimmed with an ellipsis. The tooltip binds the same
        // Name, so the full text can still be read.
        title.MaxWidth = 360;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.Bind(ToolTip.TipProperty, new Binding("Name"));
        title.VerticalAlignment = VerticalAlignment.Center;
        titleRow.Children.Add(title);

        var kindBadge = new Border();
        kindBadge.Classes.Add("kindBadge");
        // The remote and dynamic classes are bound independently, so the badge can carry both at
        // once if both flags are true.
        kindBadge.BindClass("remote", new Binding("IsRemote"), null);
        kindBadge.BindClass("dynamic", new Binding("IsDynamic"), null);
        kindBadge.Child = BoundText<TextBlock>("KindText", "caption");
        titleRow.Children.Add(kindBadge);

        var statusPill = new Border();
        statusPill.Classes.Add("statusPill");
        // Active, busy and failed are separate bindings that can be set together. Which look wins
        // is decided by the styles, not here.
        statusPill.BindClass("active", new Binding("IsActive"), null);
        statusPill.BindClass("busy", new Binding("IsBusy"), null);
        statusPill.BindClass("failed", new Binding("IsFailed"), null);
        var pillContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        // The dot has no size or fill set here, so its look comes only from styles.
        pillContent.Children.Add(new Ellipse());
        pillContent.Children.Add(BoundText<TextBlock>("StatusText", "caption"));
        statusPill.Child = pillContent;
        titleRow.Children.Add(statusPill);

        var detailRow = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 10, LineSpacing = 2 };
        summary.Children.Add(detailRow);

        var hostPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        var hostIcon = ResourceIcon("ConnectionManagerHostsIcon");
        hostIcon.Width = 11;
        hostIcon.Height = 11;
        // A resource observable, rather than a single lookup, keeps the brush current when theme
        // resources change.
        hostIcon.Bind(TemplatedControl.ForegroundProperty, hostIcon.GetResourceObservable("SystemControlForegroundBaseMediumBrush"));
        hostPanel.Children.Add(hostIcon);
        var host = BoundText<TextBlock>("HostLabel", "caption", "muted");
        host.MaxWidth = 260;
        host.TextTrimming = TextTrimming.CharacterEllipsis;
        host.Bind(ToolTip.TipProperty, new Binding("HostLabel"));
        hostPanel.Children.Add(host);
        detailRow.Children.Add(hostPanel);

        var summaryText = BoundText<TextBlock>("RouteCaption", "caption", "muted");
        detailRow.Children.Add(summaryText);

        // Actions
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetRow(actions, 0);
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        // Log and edit use fixed names and tooltips from static texts. The start, retry and stop
        // buttons instead get their label from ToggleText.
        var logButton = ActionButton("ConnectionManagerListIcon", "iconAction", "logAction");
        logButton.Bind(Button.CommandProperty, new Binding("ShowLogCommand"));
        AutomationProperties.SetName(logButton, TunnelCardViewModel.LogText);
        ToolTip.SetTip(logButton, TunnelCardViewModel.LogText);
        actions.Children.Add(logButton);

        var editButton = ActionButton("ConnectionManagerEditIcon", "iconAction", "editAction");
        editButton.Bind(Button.CommandProperty, new Binding("EditCommand"));
        AutomationProperties.SetName(editButton, TunnelCardViewModel.EditText);
        ToolTip.SetTip(editButton, TunnelCardViewModel.EditText);
        actions.Children.Add(editButton);

        // Start, retry and stop sit side by side, and only their bound flags (CanStart, IsFailed,
        // CanStop) decide which are shown. Nothing here makes those flags exclusive.
        var startButton = ActionButton("ConnectionManagerPlayIcon", "toggleAction", "startAction", "accent");
        startButton.Bind(Button.CommandProperty, new Binding("StartCommand"));
        startButton.Bind(Visual.IsVisibleProperty, new Binding("CanStart"));
        BindToggleText(startButton);
        actions.Children.Add(startButton);

        // Retry runs the same StartCommand as start; only its icon, classes and visibility flag
        // differ.
        var retryButton = ActionButton("ConnectionManagerRetryIcon", "toggleAction", "retryAction", "retry");
        retryButton.Bind(Button.CommandProperty, new Binding("StartCommand"));
        retryButton.Bind(Visual.IsVisibleProperty, new Binding("IsFailed"));
        BindToggleText(retryButton);
        actions.Children.Add(retryButton);

        var stopButton = ActionButton("ConnectionManagerStopIcon", "toggleAction", "outlined", "stopAction");
        stopButton.Bind(Button.CommandProperty, new Binding("StopCommand"));
        stopButton.Bind(Visual.IsVisibleProperty, new Binding("CanStop"));
        BindToggleText(stopButton);
        actions.Children.Add(stopButton);

        // This button gets no command; clicking it opens the flyout assigned below.
        var moreButton = ActionButton("ConnectionManagerMoreIcon", "iconAction", "moreAction");
        AutomationProperties.SetName(moreButton, TunnelCardViewModel.MoreText);
        ToolTip.SetTip(moreButton, TunnelCardViewModel.MoreText);

        // The menu repeats the card's actions. Start and stop follow the same CanStart and CanStop
        // flags as the buttons, while the remaining entries are always listed.
        var moreMenu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        var startItem = MenuAction(TunnelCardViewModel.StartText, "StartCommand", "startMenu");
        startItem.Bind(Visual.IsVisibleProperty, new Binding("CanStart"));
        moreMenu.Items.Add(startItem);
        var stopItem = MenuAction(TunnelCardViewModel.StopText, "StopCommand", "stopMenu");
        stopItem.Bind(Visual.IsVisibleProperty, new Binding("CanStop"));
        moreMenu.Items.Add(stopItem);
        moreMenu.Items.Add(MenuAction(TunnelCardViewModel.LogText, "ShowLogCommand", "logMenu"));
        moreMenu.Items.Add(new Separator());
        moreMenu.Items.Add(MenuAction(TunnelCardViewModel.EditText, "EditCommand", "editMenu"));
        moreMenu.Items.Add(MenuAction(TunnelCardViewModel.DuplicateText, "DuplicateCommand", "duplicateMenu"));
        moreMenu.Items.Add(new Separator());
        moreMenu.Items.Add(MenuAction(TunnelCardViewModel.DeleteText, "DeleteCommand", "deleteMenu"));
        moreButton.Flyout = moreMenu;
        actions.Children.Add(moreButton);

        // Route
        var route = new Border { Margin = new Thickness(0, 10, 0, 0) };
        Grid.SetRow(route, 1);
        Grid.SetColumn(route, 0);
        Grid.SetColumnSpan(route, 3);
        route.Classes.Add("route");
        grid.Children.Add(route);

        var routeGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12
        };
        route.Child = routeGrid;

        var endpoints = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemSpacing = 10,
            LineSpacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(endpoints, 0);
        // SelectableTextBlock lets the user select and copy the listening and destination
        // endpoints.
        endpoints.Children.Add(BoundText<SelectableTextBlock>("ListeningText", "mono"));
        var arrow = ResourceIcon("ConnectionManagerArrowRightIcon");
        arrow.Width = 12;
        arrow.Height = 12;
        arrow.VerticalAlignment = VerticalAlignment.Center;
        arrow.Bind(TemplatedControl.ForegroundProperty, arrow.GetResourceObservable("SystemControlForegroundAccentBrush"));
        endpoints.Children.Add(arrow);
        endpoints.Children.Add(BoundText<SelectableTextBlock>("DestinationText", "mono"));
        routeGrid.Children.Add(endpoints);

        var routeInfo = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(routeInfo, 1);
        // Live traffic shows only while IsActive is true, whereas the total next to it is always
        // visible.
        var connection = BoundText<TextBlock>("TrafficText", "caption", "accentText");
        connection.Bind(Visual.IsVisibleProperty, new Binding("IsActive"));
        routeInfo.Children.Add(connection);
        routeInfo.Children.Add(BoundText<TextBlock>("TotalText", "caption", "muted"));
        routeGrid.Children.Add(routeInfo);

        // Status line
        var statusLine = new TextBlock { Margin = new Thickness(0, 8, 0, 0) };
        Grid.SetRow(statusLine, 2);
        Grid.SetColumn(statusLine, 0);
        Grid.SetColumnSpan(statusLine, 3);
        statusLine.Classes.Add("caption");
        statusLine.Classes.Add("statusLine");
        // The failed class follows IsFailed, the same flag the status pill and retry button use.
        statusLine.BindClass("failed", new Binding("IsFailed"), null);
        // The status line's "busy" class follows IsReconnecting, while the status pill's "busy"
        // follows IsBusy, so the two can differ.
        statusLine.BindClass("busy", new Binding("IsReconnecting"), null);
        statusLine.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
        // When HasStatusMessage is false the line is hidden and takes no layout space, so the card
        // shrinks to two rows.
        statusLine.Bind(Visual.IsVisibleProperty, new Binding("HasStatusMessage"));
        grid.Children.Add(statusLine);

        return card;
    }

    /// <summary>
    /// The constraint accepts any TextBlock type with a parameterless constructor, which covers
    /// both TextBlock and SelectableTextBlock. Classes are added in the order given, then Text is
    /// bound to the path against the inherited DataContext.
    /// </summary>
    private static T BoundText<T>(string path, params string[] classes) where T : TextBlock, new()
    {
        var text = new T();
        text.Classes.AddRange(classes);
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    /// <summary>
    /// The lookup runs through the icon itself, so the key resolves against the resources in scope
    /// wherever the icon sits in the tree. The Data updates if that resource changes.
    /// </summary>
    private static PathIcon ResourceIcon(string key)
    {
        var icon = new PathIcon();
        icon.Bind(PathIcon.DataProperty, icon.GetResourceObservable(key));
        return icon;
    }

    /// <summary>
    /// The button's content is a resource-backed icon plus the given classes. Callers bind the
    /// command, visibility and labels themselves.
    /// </summary>
    private static Button ActionButton(string iconKey, params string[] classes)
    {
        var button = new Button { Content = ResourceIcon(iconKey) };
        button.Classes.AddRange(classes);
        return button;
    }

    /// <summary>
    /// The accessible name and tooltip both bind to ToggleText, so all three toggle buttons share
    /// one label that changes with the view model.
    /// </summary>
    private static void BindToggleText(Button button)
    {
        button.Bind(AutomationProperties.NameProperty, new Binding("ToggleText"));
        button.Bind(ToolTip.TipProperty, new Binding("ToggleText"));
    }

    /// <summary>
    /// The header is a fixed string, not a binding. Every item gets the shared "cardAction" class
    /// plus its own class, and its command is bound by path.
    /// </summary>
    private static MenuItem MenuAction(string header, string command, string menuClass)
    {
        var item = new MenuItem { Header = header };
        item.Classes.Add("cardAction");
        item.Classes.Add(menuClass);
        item.Bind(MenuItem.CommandProperty, new Binding(command));
        return item;
    }
}
