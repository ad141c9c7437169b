/*
 * Builds the sidebar's shared-connection card in code and handles the sidebar tree's double-tap,
 * repair and copy events. The card's bindings are all relative, so they read from whatever
 * DataContext the card inherits. The card holds a header, a presence row, a summary and a nested
 * list whose items come from BuildSharedConnectionEntry. The handlers reach the shell view model
 * through the control's DataContext, forward work to its commands or clipboard reporting, and mark
 * the event handled when they act.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

/// <summary>
/// Workspace sidebar with collapsible host sections.
/// </summary>
public partial class Sidebar : UserControl
{
    public Sidebar()
    {
        // Loads the paired XAML markup into this instance, so it must run before anything defined
        // there is used.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Every binding here names a path such as DisplayName, Presence.Description or Connections.
    /// They resolve against the inherited data context, so the card shows nothing useful unless
    /// that context exposes these members.
    /// </summary>
    private Control BuildSharedConnectionCard()
    {
        var card = new Border();
        card.Classes.Add("sharedCard");
        card.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));

        var content = new StackPanel { Spacing = 2 };
        card.Child = content;

        // The icon and marker columns size to their content and the title takes the remaining
        // width. A long name is then trimmed with an ellipsis and does not push the marker out.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        content.Children.Add(header);

        var folderIcon = new PathIcon
        {
            Data = StorageIconGeometry.WorkspaceFolder,
            Width = 14,
            Height = 14,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Binding to the resource observable keeps the foreground tracking the accent brush
        // whenever that resource changes, such as on a theme switch.
        folderIcon.Bind(TemplatedControl.ForegroundProperty, folderIcon.GetResourceObservable("SystemControlForegroundAccentBrush"));
        header.Children.Add(folderIcon);

        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        // The tooltip repeats the full name, because the visible text may be cut off by the
        // ellipsis.
        title.Bind(ToolTip.TipProperty, new Binding("DisplayName"));
        header.Children.Add(title);

        // The geometry comes from a resource lookup, and the as-cast leaves Data null if the key
        // is missing or holds something other than a Geometry.
        var incomingMarker = new PathIcon
        {
            Data = this.FindResource("ConnectionManagerArrowLeftIcon") as Geometry,
            Width = 12,
            Height = 12,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(incomingMarker, 2);
        // The class name lets styles select this marker apart from the folder icon.
        incomingMarker.Classes.Add("incomingMarker");
        incomingMarker.Bind(TemplatedControl.ForegroundProperty, incomingMarker.GetResourceObservable("SystemControlForegroundAccentBrush"));
        incomingMarker.Bind(ToolTip.TipProperty, new Binding("IncomingDescription"));
        incomingMarker.Bind(AutomationProperties.NameProperty, new Binding("IncomingDescription"));
        header.Children.Add(incomingMarker);

        // The description stretches and trims, and the status to its right keeps its natural
        // width.
        var presenceRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        content.Children.Add(presenceRow);

        var presenceDescription = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        presenceDescription.Classes.Add("caption");
        presenceDescription.Classes.Add("muted");
        presenceDescription.Bind(TextBlock.TextProperty, new Binding("Presence.Description"));
        presenceDescription.Bind(ToolTip.TipProperty, new Binding("Presence.Description"));
        presenceRow.Children.Add(presenceDescription);

        var presenceStatus = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(6, 0, 0, 0),
        };
        Grid.SetColumn(presenceStatus, 1);
        presenceStatus.Bind(AutomationProperties.NameProperty, new Binding("Presence.AutomationName"));
        presenceRow.Children.Add(presenceStatus);

        var presenceDot = new Ellipse();
        presenceDot.Classes.Add("presence");
        // Adds the "online" class while Presence.IsOnline is true and removes it otherwise, so
        // styles can recolor the dot.
        presenceDot.BindClass("online", new Binding("Presence.IsOnline"), null);
        presenceStatus.Children.Add(presenceDot);

        var presenceLabel = new TextBlock();
        presenceLabel.Classes.Add("caption");
        presenceLabel.Classes.Add("muted");
        presenceLabel.Bind(TextBlock.TextProperty, new Binding("Presence.StatusLabel"));
        presenceStatus.Children.Add(presenceLabel);

        var summary = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        summary.Classes.Add("caption");
        summary.Classes.Add("muted");
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
        content.Children.Add(summary);

        // The template ignores its item and arguments, so each built entry gets its data from the
        // inherited DataContext, one per element of Connections. The left margin indents the list
        // under the header.
        var entries = new ItemsControl
        {
            Margin = new Thickness(12, 2, 0, 0),
            ItemTemplate = new FuncDataTemplate<SharedConnectionEntryViewModel>((_, _) => BuildSharedConnectionEntry()),
        };
        entries.Bind(ItemsControl.ItemsSourceProperty, new Binding("Connections"));
        entries.Bind(AutomationProperties.NameProperty, new Binding("ConnectionsAutomationName"));
        content.Children.Add(entries);

        return card;
    }

    private void OnTreeDoubleTapped(object? sender, RoutedEventArgs e)
    {
        if (sender is not TreeView tree)
        {
            return;
        }

        if (e.Source is not Control source)
        {
            return;
        }

        if (DataContext is not ApplicationShellViewModel viewModel)
        {
            return;
        }

        // A tunnel profile item wins over the selection: double-tapping anywhere inside one opens
        // the tunnels view and stops.
        var item = source.FindAncestorOfType<TreeViewItem>();
        if (item?.DataContext is TunnelProfileViewModel tunnel)
        {
            viewModel.OpenTunnelsCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // For other items the tree's current selection is used rather than the tapped element.
        if (tree.SelectedItem is not ConnectionManagerSharedConnectionViewModel sharedConnection)
        {
            return;
        }

        // Prefers the connection whose role is Management and falls back to the first one. An
        // empty list yields null, which ends the handler below.
        var connection = sharedConnection.Connections.FirstOrDefault(candidate => candidate.Connection.Role == HostRoleNames.Management)
                              ?? sharedConnection.Connections.FirstOrDefault();
        // Also requires an active workspace, and nothing runs while none is open.
        if (connection is null ||
            viewModel.ActiveWorkspace is not WorkspaceTabViewModel workspace)
        {
            return;
        }

        // Example: a connection that is not a secure utility but is classified as RDP sends
        // "Connect". A secure utility always sends "Show Overview", and any other connection sends
        // "Terminal".
        var defaultAction = connection.IsSecureUtility
            ? "Show Overview"
            : HostTransportClassifier.Classify(connection.Connection).IsRdpTransport ? "Connect" : "Terminal";
        viewModel.ExecuteConnectionManagerDefaultActionCommand.Execute(defaultAction);
        e.Handled = true;
    }

    /// <summary>
    /// Any repair event from the profiles tree opens the tunnels view.
    /// </summary>
    private void OnProfilesTreeRepaired(object? sender, RoutedEventArgs e)
    {
        (DataContext as ApplicationShellViewModel)?.OpenTunnelsCommand.Execute(null);
        e.Handled = true;
    }

    /// <summary>
    /// As an async void handler it cannot report to its caller. Exceptions raised in the try block
    /// are recorded as a failed recent operation instead of propagating.
    /// </summary>
    private async void OnTreeCopyRequested(object? sender, RoutedEventArgs e)
    {
        // The first arm that matches decides the text and the status message. The final typed arm
        // covers sources that are not such menu items by walking up to the enclosing tree item,
        // and any other source gives nulls.
        var (text, style) = e.Source switch
        {
            MenuItem { DataContext: SidebarHostGroupViewModel group } => (group.SectionName, "Host group copied."),
            MenuItem { DataContext: ConnectionDefinition connection } => (connection.Name, "Connection copied."),
            MenuItem { DataContext: SidebarFileEntryViewModel file } => (file.Name, "File name copied."),
            MenuItem { DataContext: TunnelProfileViewModel profile } => (profile.Name, "Tunnel profile copied."),
            MenuItem { DataContext: ConnectionManagerSharedConnectionViewModel shared } => (shared.DisplayName, "Connection copied."),
            MenuItem { DataContext: ConnectionManagerConnectionViewModel { Connection.IsPseudoEntry: true } entry } => (entry.Connection.Name, "Connection copied."),
            MenuItem { DataContext: ConnectionManagerConnectionViewModel menuConnection } => (menuConnection.Connection.Name, "Connection copied."),
            _ when e.Source is Control control &&
                   control.FindAncestorOfType<TreeViewItem>()?.DataContext is ConnectionManagerConnectionViewModel entry =>
                (entry.Connection.Name, "Connection copied."),
            _ => (null, null),
        };

        // An unrecognized source copies nothing and reports nothing.
        if (text is null)
        {
            return;
        }

        try
        {
            // With no top-level window or clipboard, the handler returns quietly and records
            // neither success nor failure.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null)
            {
                return;
            }

            // Success is reported only after the clipboard write completes, using the tuple's
            // second value as the message.
            await clipboard.SetTextAsync(text);
            (DataContext as ApplicationShellViewModel)?.CompleteTransientAction(
                "Copy",
                "Completed",
                style,
                "Succeeded");
        }
        catch (Exception exception)
        {
            (DataContext as ApplicationShellViewModel)?.RecordRecentOperation(new RecentOperationEntry(
                "Copy",
                $"Copy failed: {exception.Message}",
                "Failed",
                DateTimeOffset.UtcNow,
                "Failed",
                ShowRecentExceptionHandling(exception.Message)));
        }
    }

}
