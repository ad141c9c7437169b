/*
 * Builds the connection picker's list in code and puts it into the window's picker scroller once
 * the markup has loaded. The list is a header with a workspace icon and a workspace name, then an
 * item list with one template-built control per picker entry. Bindings with no source resolve
 * against the inherited data context. The header binds to WorkspaceHeader and
 * ConnectionPickerEntries on that context, while each row binds to its own entry. Header controls
 * are registered in a name scope of their own, which is attached to the list's root.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loads the window's markup with its names, then puts the picker's code-built list into its
    /// scroller.
    /// </summary>
    private void InitializeComponent()
    {
        InitializeComponent(loadXaml: true);
        var pickerNames = new NameScope();
        var pickerList = BuildConnectionPickerPanel(pickerNames);
        NameScope.SetNameScope(pickerList, pickerNames);
        ConnectionPickerScroller.Content = pickerList;
    }

    /// <summary>
    /// Returns the root panel; the caller must attach nameScope to it so that names registered here
    /// can be found.
    /// </summary>
    private StackPanel BuildConnectionPickerPanel(INameScope nameScope)
    {
        var root = new StackPanel
        {
            Spacing = 1
        };

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Avalonia.Thickness(10, 8, 10, 4)
        };
        root.Children.Add(header);

        var workspaceIcon = new PathIcon
        {
            Data = StorageIconGeometry.WorkspaceFolder,
            Width = 11,
            Height = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A resource observable, not a one-off lookup, so the icon's colour follows theme changes
        // to that brush.
        workspaceIcon.Bind(
            TemplatedControl.ForegroundProperty,
            workspaceIcon.GetResourceObservable("SystemControlForegroundBaseMediumBrush"));
        header.Children.Add(workspaceIcon);

        var workspaceHeader = new TextBlock
        {
            Name = "ConnectionPickerWorkspaceHeader",
            MaxWidth = 260,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Registered by hand because code-built controls are not added to a name scope by setting
        // Name alone.
        nameScope.Register("ConnectionPickerWorkspaceHeader", workspaceHeader);
        workspaceHeader.Classes.Add("label");
        workspaceHeader.Classes.Add("muted");
        workspaceHeader.Bind(TextBlock.TextProperty, new Binding("WorkspaceHeader"));
        // The tooltip repeats the full header, since text longer than the 260 MaxWidth is cut off
        // with an ellipsis.
        workspaceHeader.Bind(ToolTip.TipProperty, new Binding("WorkspaceHeader"));
        header.Children.Add(workspaceHeader);

        // The template builds a fresh control for each entry in the bound collection, so each row
        // binds to its own entry.
        var entries = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ConnectionPickerEntry>(
                (entry, scope) => BuildConnectionPickerEntryTemplate(entry, scope))
        };
        entries.Bind(ItemsControl.ItemsSourceProperty, new Binding("ConnectionPickerEntries"));
        root.Children.Add(entries);

        return root;
    }

    /// <summary>
    /// One picker row: a button that opens its connection, showing the connection's name, where it
    /// is kept and whether it is open; the divider entry is a separator.
    /// </summary>
    private static Control BuildConnectionPickerEntryTemplate(ConnectionPickerEntry entry, INameScope nameScope)
    {
        // A null entry gives null rather than true here, so it falls through and gets an ordinary
        // button row.
        if (entry?.IsSeparator == true)
        {
            return new Separator();
        }

        var row = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        // MainWindow finds the rows by this class for the picker's keyboard and click handling.
        row.Classes.Add("connectionPickerRow");
        row.Classes.Add("quiet");
        row.Bind(Button.CommandProperty, new Binding("Command"));
        // Clicking runs the entry's command with its ConnectionId as the parameter.
        row.Bind(Button.CommandParameterProperty, new Binding("ConnectionId"));
        row.Bind(Avalonia.Automation.AutomationProperties.NameProperty, new Binding("AccessibleName"));

        // Icon and status take only the width they need, and the names column fills the rest, so
        // long names are trimmed rather than pushing out the status.
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 8 };
        row.Content = content;

        var icon = new PathIcon { Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Center };
        // The converter turns the provider type into the icon geometry.
        icon.Bind(PathIcon.DataProperty, new Binding("ProviderType") { Converter = ProviderTypeIconConverter.Instance });
        content.Children.Add(icon);

        var names = new StackPanel();
        Grid.SetColumn(names, 1);
        content.Children.Add(names);
        var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        name.Bind(TextBlock.TextProperty, new Binding("ConnectionName"));
        names.Children.Add(name);
        var provider = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        provider.Classes.Add("caption");
        provider.Classes.Add("muted");
        provider.Bind(TextBlock.TextProperty, new Binding("ProviderLabel"));
        names.Children.Add(provider);

        var status = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        status.Classes.Add("caption");
        status.Bind(TextBlock.TextProperty, new Binding("Status"));
        Grid.SetColumn(status, 2);
        content.Children.Add(status);

        return row;
    }
}
