/*
 * Builds the sidebar tree row for one connection in code: a horizontal panel holding a provider
 * icon, the trimmed display name and a shared marker, with a context menu of connection actions
 * attached. Every binding uses a plain path, so it resolves against the row's data context, the
 * connection item it shows. Named parts are registered in the name scope the caller passes in, so
 * each row needs its own scope: a second registration of the same name in one scope fails.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Allalin.UI.Views;

public partial class Sidebar : UserControl
{
    // Row shown for a connection in the tree: provider icon, name and shared marker,
    // with the connection's context menu attached to the row.
    private static StackPanel BuildConnectionRow(INameScope nameScope)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };

        // Setting the menu on the row itself means a right-click on the icon, the name or the
        // marker opens the same menu.
        var connectionMenu = new ContextMenu();
        row.ContextMenu = connectionMenu;
        connectionMenu.Name = "ConnectionMenu";
        nameScope.Register("ConnectionMenu", connectionMenu);

        // Items appear in the order of these calls, so reordering the calls reorders the menu.
        AddConnectionMenuItem(connectionMenu, nameScope, "OpenConnectionItem", "OpenMenuLabel", "OpenCommand");

        // The returned item is kept so that one extra binding can hide it when the connection has
        // no terminal support.
        var openTerminalItem = AddConnectionMenuItem(connectionMenu, nameScope, "OpenTerminalItem", "OpenTerminalMenuLabel", "OpenTerminalCommand");
        openTerminalItem.Bind(Visual.IsVisibleProperty, new Binding("CanOpenTerminal"));

        AddConnectionMenuItem(connectionMenu, nameScope, "EditConnectionItem", "EditMenuLabel", "EditCommand");
        AddConnectionMenuItem(connectionMenu, nameScope, "ChangeCredentialsItem", "ChangeCredentialsMenuLabel", "ChangeCredentialsCommand");
        AddConnectionMenuItem(connectionMenu, nameScope, "ShareConnectionItem", "ShareMenuLabel", "ShareCommand");
        AddConnectionMenuItem(connectionMenu, nameScope, "ManageSharingItem", "ManageSharingMenuLabel", "ManageSharingCommand");
        AddConnectionMenuItem(connectionMenu, nameScope, "RemoveConnectionItem", "RemoveMenuLabel", "RemoveCommand");
        AddConnectionMenuItem(connectionMenu, nameScope, "SyncConnectionItem", "SyncMenuLabel", "SyncCommand");

        var providerIcon = new PathIcon
        {
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center,
        };
        row.Children.Add(providerIcon);
        // The converter turns the bound provider type into the icon geometry.
        providerIcon.Bind(PathIcon.DataProperty, new Binding("ProviderType")
        {
            Converter = ProviderTypeIconConverter.Instance,
        });
        providerIcon.Classes.Add("providerIcon");

        var nameText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        row.Children.Add(nameText);
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        nameText.Classes.Add("mono");
        nameText.Classes.Add("expandedOnly");
        // Long names are cut with an ellipsis, so the tooltip carries the full name.
        nameText.Bind(ToolTip.TipProperty, new Binding("DisplayName"));

        var sharedMarker = new PathIcon();
        row.Children.Add(sharedMarker);
        sharedMarker.Name = "SharedMarker";
        nameScope.Register("SharedMarker", sharedMarker);
        sharedMarker.Classes.Add("expandedOnly");
        sharedMarker.Data = StorageIconGeometry.Shared;
        sharedMarker.Width = 12;
        sharedMarker.Height = 12;
        sharedMarker.VerticalAlignment = VerticalAlignment.Center;
        // A resource observable re-applies the accent brush whenever the resource changes, not
        // just once at build time.
        sharedMarker.Bind(TemplatedControl.ForegroundProperty, sharedMarker.GetResourceObservable("SystemControlForegroundAccentBrush"));
        sharedMarker.Bind(Visual.IsVisibleProperty, new Binding("IsShared"));
        sharedMarker.Bind(ToolTip.TipProperty, new Binding("SharedWithText"));
        // The automation name reuses the tooltip text so screen readers announce who the
        // connection is shared with.
        sharedMarker.Bind(AutomationProperties.NameProperty, new Binding("SharedWithText"));

        return row;
    }

    /// <summary>
    /// Appends one item to the menu, gives it a name and registers that name in the scope, then
    /// binds its header and command to the given property paths.
    /// </summary>
    private static MenuItem AddConnectionMenuItem(ContextMenu menu, INameScope nameScope, string name, string headerPath, string commandPath)
    {
        var item = new MenuItem();
        menu.Items.Add(item);
        item.Name = name;
        nameScope.Register(name, item);
        item.Bind(MenuItem.HeaderProperty, new Binding(headerPath));
        item.Bind(MenuItem.CommandProperty, new Binding(commandPath));
        return item;
    }
}
