/*
 * Builds a workspace header in code: an accent-coloured folder icon followed by a panel holding
 * the workspace name, an active marker and a stats chip, plus a right-click menu with edit, share
 * and remove items. Every text, visibility and command comes from bindings resolved against the
 * header's data context. The menu items and the marker are registered in a name scope of the
 * header's own, which is attached to the root before it is returned.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Allalin.UI.Views;

public partial class Sidebar : UserControl
{
    /// <summary>The sidebar has no markup: its layout is built in code.</summary>
    private void InitializeComponent() => BuildLayout(this);

    // The parts of the code-built layout the sidebar's code works with, found by the names the layout gives them.
    private Grid SidebarRoot => this.FindControl<Grid>(nameof(SidebarRoot))!;

    /// <summary>
    /// Each access searches the layout again, and the `!` relies on the layout having registered
    /// this name.
    /// </summary>
    private AccessibleTreeView WorkspaceTree => this.FindControl<AccessibleTreeView>(nameof(WorkspaceTree))!;

    private ScrollViewer SharedSections => this.FindControl<ScrollViewer>(nameof(SharedSections))!;

    private static Control BuildWorkspaceHeader()
    {
        // Holds the header's names so they resolve inside this header rather than in the sidebar's
        // scope.
        var scope = new NameScope();

        var menu = new ContextMenu { Name = "WorkspaceMenu" };
        scope.Register("WorkspaceMenu", menu);

        var editItem = new MenuItem { Name = "EditWorkspaceItem" };
        scope.Register("EditWorkspaceItem", editItem);
        editItem.Bind(MenuItem.HeaderProperty, new Binding("EditMenuLabel"));
        editItem.Bind(MenuItem.CommandProperty, new Binding("EditCommand"));
        menu.Items.Add(editItem);

        var shareItem = new MenuItem { Name = "ShareWorkspaceItem" };
        scope.Register("ShareWorkspaceItem", shareItem);
        shareItem.Bind(MenuItem.HeaderProperty, new Binding("ShareMenuLabel"));
        shareItem.Bind(MenuItem.CommandProperty, new Binding("ShareCommand"));
        menu.Items.Add(shareItem);

        var removeItem = new MenuItem { Name = "RemoveWorkspaceItem" };
        scope.Register("RemoveWorkspaceItem", removeItem);
        removeItem.Bind(MenuItem.HeaderProperty, new Binding("RemoveMenuLabel"));
        removeItem.Bind(MenuItem.CommandProperty, new Binding("RemoveCommand"));
        menu.Items.Add(removeItem);

        // Setting the menu on the root lets a right-click anywhere on the header open it.
        var root = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            ContextMenu = menu
        };

        var icon = new PathIcon
        {
            Data = StorageIconGeometry.WorkspaceFolder,
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A resource observable keeps the brush in step if the theme resource changes after the
        // icon is built.
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("SystemControlForegroundAccentBrush"));
        root.Children.Add(icon);

        var details = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        // Grouping the name, marker and chip in one panel lets a single style class act on all
        // three together.
        details.Classes.Add("expandedOnly");
        root.Children.Add(details);

        var nameText = new TextBlock();
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Classes.Add("h3");
        nameText.VerticalAlignment = VerticalAlignment.Center;
        nameText.TextTrimming = TextTrimming.CharacterEllipsis;
        // The tooltip shows the full name when the text is cut off with an ellipsis.
        nameText.Bind(ToolTip.TipProperty, new Binding("Name"));
        details.Children.Add(nameText);

        var marker = new TextBlock { Name = "ActiveWorkspaceMarker" };
        scope.Register("ActiveWorkspaceMarker", marker);
        marker.Classes.Add("caption");
        marker.Bind(TextBlock.TextProperty, new Binding("ActiveText"));
        marker.VerticalAlignment = VerticalAlignment.Center;
        marker.Bind(TextBlock.ForegroundProperty, marker.GetResourceObservable("SystemControlForegroundAccentBrush"));
        // The marker shows only while the bound IsActive value is true.
        marker.Bind(Visual.IsVisibleProperty, new Binding("IsActive"));
        marker.Bind(ToolTip.TipProperty, new Binding("ActiveHint"));
        details.Children.Add(marker);

        var chip = new Border { Padding = new Thickness(5, 0, 5, 0) };
        chip.Classes.Add("chip");
        var countText = new TextBlock();
        countText.Classes.Add("caption");
        countText.Classes.Add("muted");
        // The nested path reads Summary from the bound Stats object.
        countText.Bind(TextBlock.TextProperty, new Binding("Stats.Summary"));
        chip.Child = countText;
        details.Children.Add(chip);

        // Attached only after every name is registered, so the finished scope goes out with the
        // root.
        NameScope.SetNameScope(root, scope);
        return root;
    }
}
