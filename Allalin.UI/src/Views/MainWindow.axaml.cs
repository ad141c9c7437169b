/*
 * Builds the visual tree for one host card in code: a bordered grid with a header, a root-path
 * inset, a credential row, tag chips, a divider and an action footer. Most bindings resolve
 * against the card's own data context, the item being shown. ViewModelBinding instead reaches up
 * to the enclosing HostsView's data context for shared labels. CreateHostCard calls the other
 * builders, and each builder places its result in its own grid row. The six secondary actions are
 * built by one helper, called once for the context menu and once for the footer flyout, so both
 * lists keep the same order.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class HostsView : UserControl
{
    /// <summary>
    /// Each call builds a fresh set of controls and menus, none of them shared with another card.
    /// It is an instance method because the tag list and the footer need instance members of the
    /// view.
    /// </summary>
    private Control CreateHostCard()
    {
        var card = new Border { MinHeight = 168d };
        card.Classes.Add("card");

        var contextMenu = new ContextMenu();
        contextMenu.Items.Add(CreateActionMenuItem("OpenMenuLabel", "OpenCommand"));
        var secondaryMenuItem = CreateActionMenuItem("OpenTerminalMenuLabel", "OpenTerminalCommand");
        // Uses the same CanOpenTerminal binding as the footer's secondary button, so the menu
        // entry and the button appear and disappear together.
        secondaryMenuItem.Bind(Visual.IsVisibleProperty, new Binding("CanOpenTerminal"));
        contextMenu.Items.Add(secondaryMenuItem);
        // The context menu ends up as Open, Open terminal, then the six shared actions in
        // AddSecondaryActions order.
        AddSecondaryActions(contextMenu.Items);
        card.ContextMenu = contextMenu;

        // The first three rows size to their content. The star row holds the tags and takes any
        // spare height from the card's 168 minimum, which pushes row 4 to the bottom.
        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto"),
            RowSpacing = 10d
        };
        card.Child = layout;

        layout.Children.Add(CreateHeader());
        layout.Children.Add(CreateAddressPanel());
        layout.Children.Add(CreateCredentialPanel());
        layout.Children.Add(CreateTagsList());

        // Shares row 4 with the footer. Top alignment plus the footer's 10 top margin keeps the
        // line above the buttons rather than behind them.
        var divider = new Border { VerticalAlignment = VerticalAlignment.Top };
        Grid.SetRow(divider, 4);
        divider.Classes.Add("divider");
        layout.Children.Add(divider);

        layout.Children.Add(CreateFooter());

        return card;
    }

    private static Control CreateHeader()
    {
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12d
        };
        Grid.SetRow(header, 0);

        var iconTile = new Border();
        Grid.SetColumn(iconTile, 0);
        iconTile.Classes.Add("iconTile");
        var icon = new PathIcon();
        icon.Bind(PathIcon.DataProperty, new Binding("ProviderType") { Converter = ProviderTypeIconConverter.Instance });
        iconTile.Child = icon;
        header.Children.Add(iconTile);

        var titles = new StackPanel { Spacing = 2d, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(titles, 1);

        var title = new TextBlock();
        title.Classes.Add("h3");
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        // The title is trimmed with an ellipsis, so the tooltip is where a long name can still be
        // read in full.
        title.Bind(ToolTip.TipProperty, new Binding("DisplayName"));
        titles.Children.Add(title);

        var subtitle = new TextBlock();
        subtitle.Classes.Add("label");
        subtitle.Classes.Add("muted");
        subtitle.Bind(TextBlock.TextProperty, new Binding("ProviderLabel"));
        subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
        titles.Children.Add(subtitle);

        header.Children.Add(titles);
        return header;
    }

    private static Control CreateAddressPanel()
    {
        var inset = new Border();
        Grid.SetRow(inset, 1);
        inset.Classes.Add("inset");
        // A null or empty RootPath hides the whole inset, label included, instead of showing an
        // empty box.
        inset.Bind(Visual.IsVisibleProperty, new Binding("RootPath") { Converter = StringConverters.IsNotNullOrEmpty });

        var content = new StackPanel { Spacing = 2d };

        var label = new TextBlock();
        label.Classes.Add("label");
        label.Classes.Add("muted");
        // The label text comes from the view's data context, not from the item. It is the same
        // text on every card.
        label.Bind(TextBlock.TextProperty, ViewModelBinding("RootPathLabel"));
        content.Children.Add(label);

        var address = new TextBlock();
        address.Classes.Add("mono");
        address.Bind(TextBlock.TextProperty, new Binding("RootPath"));
        address.TextTrimming = TextTrimming.CharacterEllipsis;
        address.Bind(ToolTip.TipProperty, new Binding("RootPath"));
        content.Children.Add(address);

        inset.Child = content;
        return inset;
    }

    private static Control CreateCredentialPanel()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6d };
        Grid.SetRow(row, 2);
        // The whole credential row, chip included, is hidden for a connection nothing can act on.
        row.Bind(Visual.IsVisibleProperty, new Binding("CanAct"));

        var chip = new Border();
        chip.Classes.Add("chip");
        var chipText = new TextBlock();
        chipText.Classes.Add("caption");
        chipText.Bind(TextBlock.TextProperty, ViewModelBinding("CredentialsLabel"));
        chip.Child = chipText;
        row.Children.Add(chip);

        var credential = new TextBlock();
        credential.Classes.Add("monoSmall");
        credential.Classes.Add("muted");
        credential.Bind(TextBlock.TextProperty, ViewModelBinding("CredentialsStoredText"));
        // Caps the text at 240. The tooltip still shows all of it.
        credential.MaxWidth = 240d;
        credential.TextTrimming = TextTrimming.CharacterEllipsis;
        credential.Bind(ToolTip.TipProperty, ViewModelBinding("CredentialsStoredText"));
        credential.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(credential);

        return row;
    }

    private Control CreateTagsList()
    {
        var tags = new ItemsControl { VerticalAlignment = VerticalAlignment.Top };
        Grid.SetRow(tags, 3);
        tags.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tags"));
        // When HasTags is false the list is hidden. The star row still absorbs the spare height,
        // so the footer stays at the bottom.
        tags.Bind(Visual.IsVisibleProperty, new Binding("HasTags"));
        tags.ItemsPanel = TagChipsPanel;
        tags.ItemTemplate = CompactTagTemplate;
        return tags;
    }

    private Control CreateFooter()
    {
        // Column 2 is a star spacer, so the primary and secondary buttons sit on the left and the
        // more button is pushed to the right edge.
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            ColumnSpacing = 8d,
            Margin = new Thickness(0d, 10d, 0d, 0d)
        };
        Grid.SetRow(footer, 4);

        var primary = new Button { Padding = new Thickness(10d, 4d, 10d, 4d) };
        Grid.SetColumn(primary, 0);
        primary.Classes.Add("accent");
        primary.Bind(ContentControl.ContentProperty, new Binding("OpenMenuLabel"));
        primary.Bind(Button.CommandProperty, new Binding("OpenCommand"));
        footer.Children.Add(primary);

        var secondary = new Button { Padding = new Thickness(10d, 4d, 10d, 4d) };
        Grid.SetColumn(secondary, 1);
        secondary.Classes.Add("outlined");
        secondary.Bind(ContentControl.ContentProperty, new Binding("OpenTerminalMenuLabel"));
        secondary.Bind(Button.CommandProperty, new Binding("OpenTerminalCommand"));
        secondary.Bind(Visual.IsVisibleProperty, new Binding("CanOpenTerminal"));
        footer.Children.Add(secondary);

        var more = new Button();
        Grid.SetColumn(more, 3);
        more.Classes.Add("quiet");
        // The more button shows only an icon, so this name is what assistive tools read for it.
        // The tooltip shows the same text.
        more.Bind(AutomationProperties.NameProperty, ViewModelBinding("MoreActionsName"));
        more.Bind(ToolTip.TipProperty, ViewModelBinding("MoreActionsName"));

        // The flyout opens below the button with its right edge aligned to the button's, so it
        // extends leftward into the card.
        var flyout = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        AddSecondaryActions(flyout.Items);
        more.Flyout = flyout;

        var moreIcon = new PathIcon { Width = 14d, Height = 14d };
        // The resource is looked up from this view upward. If it is not found, or is not a
        // Geometry, the icon gets no data and the button is blank.
        if (this.TryFindResource("ConnectionManagerMoreIcon", out var moreIconData))
        {
            moreIcon.Data = moreIconData as Geometry;
        }
        more.Content = moreIcon;
        footer.Children.Add(more);

        return footer;
    }

    /// <summary>
    /// Both the context menu and the flyout get their own new items from here, so changing this
    /// order changes both menus.
    /// </summary>
    private static void AddSecondaryActions(ItemCollection items)
    {
        items.Add(CreateActionMenuItem("EditMenuLabel", "EditCommand"));
        items.Add(CreateActionMenuItem("ChangeCredentialsMenuLabel", "ChangeCredentialsCommand"));
        items.Add(CreateActionMenuItem("SyncMenuLabel", "SyncCommand"));
        items.Add(CreateActionMenuItem("ShareMenuLabel", "ShareCommand"));
        items.Add(CreateActionMenuItem("ManageSharingMenuLabel", "ManageSharingCommand"));
        items.Add(CreateActionMenuItem("RemoveMenuLabel", "RemoveCommand"));
    }

    /// <summary>
    /// Both paths are resolved against the item's data context. For example, "EditMenuLabel" and
    /// "EditCommand" become the header and the command of one entry.
    /// </summary>
    private static MenuItem CreateActionMenuItem(string headerPath, string commandPath)
    {
        var item = new MenuItem();
        item.Bind(MenuItem.HeaderProperty, new Binding(headerPath));
        item.Bind(MenuItem.CommandProperty, new Binding(commandPath));
        return item;
    }

    /// <summary>
    /// Prefixes the path with DataContext and looks it up on the nearest HostsView ancestor. For
    /// example, "RootPathLabel" becomes "DataContext.RootPathLabel" on that view. While no such
    /// ancestor is found, the target gets null.
    /// </summary>
    private static Binding ViewModelBinding(string path) => new Binding("DataContext." + path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(HostsView) },
        FallbackValue = null
    };
}
