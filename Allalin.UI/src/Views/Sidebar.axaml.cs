using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class Sidebar : UserControl
{
    internal const double SharedSectionsShare = 0.4;
    internal const double MinimumSharedSectionsHeight = 64;

    public Sidebar()
    {
        InitializeComponent();

        SidebarRoot.PropertyChanged += (_, args) =>
        {
            if (args.Property == BoundsProperty) KeepTheTreeFirst();
        };

        WorkspaceTree.AddHandler(ContextRequestedEvent, OnTreeContextRequested, RoutingStrategies.Bubble);
        // handledEventsToo is needed because the tree may already mark double-taps and Enter as
        // handled for expanding, and the open must still run.
        WorkspaceTree.AddHandler(DoubleTappedEvent, OnTreeDoubleTapped, RoutingStrategies.Bubble, handledEventsToo: true);
        WorkspaceTree.AddHandler(KeyDownEvent, OnTreeKeyDown, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    // The panel keeps whatever height the trees ask for, which on a window taller than their
    // scroll limits is most of the panel. Cap the shared ones to a share of the sidebar so the
    // workspace — the top section, where its tree's header sits — holds the read order.
    private void KeepTheTreeFirst()
    {
        var height = SidebarRoot.Bounds.Height;
        // Bounds is zero before the first layout, and capping then would pin the sections to the
        // floor.
        if (height > 0)
            SharedSections.MaxHeight = System.Math.Max(MinimumSharedSectionsHeight, height * SharedSectionsShare);
    }

    private void OnTreeDoubleTapped(object? sender, TappedEventArgs args)
    {
        if (ConnectionUnder(args.Source) is not { } node) return;

        if (Open(node))
            args.Handled = true;
    }

    // Enter on a connection opens it — the key behind the connection menu's open item, the same
    // action a double-click takes. Enter on a workspace keeps expanding it, a tree's own gesture.
    private void OnTreeKeyDown(object? sender, KeyEventArgs args)
    {
        // Only a bare Enter opens, leaving modified Enter presses to other handlers.
        if (args.Key != Key.Enter || args.KeyModifiers != KeyModifiers.None) return;
        if (ConnectionUnder(args.Source) is not { } node) return;

        if (Open(node))
            args.Handled = true;
    }

    private bool Open(ConnectionNodeViewModel node)
    {
        return DataContext is SidebarViewModel sidebar && sidebar.OpenConnection(node);
    }

    private static ConnectionNodeViewModel? ConnectionUnder(object? source)
    {
        for (var visual = source as Visual; visual is not null; visual = visual.GetVisualParent())
        {
            // Buttons and menu items inside a row keep their own clicks and keys, so a press on
            // them never opens the connection.
            if (visual is Button or MenuItem) return null;

            if (visual is TreeViewItem { DataContext: ConnectionNodeViewModel node })
                return node;
        }

        return null;
    }

    // A right-click may land on the menu's own glyph or on white space between the glyph and the
    // name, or between the node and its header's edge, which sit outside the template's pressed
    // background. The row under wherever it lands carries the menu, so a row one finger can hit
    // opens one without a pixel-precise press. Whatever controls the row hosts take what falls on
    // them.
    private void OnTreeContextRequested(object? sender, ContextRequestedEventArgs args)
    {
        // A control inside the row that opened its own menu already handled the request, so it is
        // left alone.
        if (args.Handled) return;
        if (RowUnder(args.Source) is not { DataContext: WorkspaceNodeViewModel or ConnectionNodeViewModel } row) return;
        if (MenuHostOf(row) is { ContextMenu: { } menu } host)
        {
            menu.Open(host);
            args.Handled = true;
        }
    }

    private static TreeViewItem? RowUnder(object? source)
    {
        for (var visual = source as Visual; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual is TreeViewItem item)
                return item;
        }

        return null;
    }

    // The template parts that host a node's menu. Each one takes the row's node as its own
    // DataContext, so a right-click that reaches one of them never needs the row under it.
    internal static Control? MenuHostOf(TreeViewItem item)
    {
        // Search the row's own descendants for a control holding a menu for this node. The
        // RowUnder check drops controls inside nested child rows, since a child row shares no
        // DataContext with its parent yet could otherwise match by walking down.
        return item.GetVisualDescendants().OfType<Control>()
            .Where(control => control.ContextMenu is not null && control.DataContext == item.DataContext)
            .FirstOrDefault(control => RowUnder(control) == item);
    }
}
