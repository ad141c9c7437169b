/*
 * Builds, in code, the row shown for one scope item in the snippets list: a two-column grid whose
 * wide left button selects the scope and whose narrow right button opens package actions. Text,
 * state and visibility bind to the row's own DataContext, the scope item, while commands are read
 * from the view model on this SnippetsView's DataContext. Rename and delete are offered twice, in
 * a right-click context menu and in the more button's flyout, each entry built by
 * CreateScopeMenuItem.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class SnippetsView : UserControl
{
    /// <summary>
    /// Expects a scope item as DataContext exposing IsSelected, Name, CountText, IsPackage,
    /// AccessibleName and MoreName.
    /// </summary>
    private Control BuildScopeRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };

        var scopeButton = new Button();
        Grid.SetColumn(scopeButton, 0);
        scopeButton.Classes.Add("scopeRow");
        // BindClass switches the "selected" style class on and off as IsSelected changes, so
        // selection styling follows the item with no separate setter.
        scopeButton.BindClass("selected", new Binding("IsSelected"), null);
        scopeButton.Bind(Button.CommandProperty, ViewModelBinding("SelectScopeCommand"));
        // An empty Binding path binds the whole scope item, so SelectScopeCommand receives the
        // scope that was clicked rather than nothing.
        scopeButton.Bind(Button.CommandParameterProperty, new Binding());
        scopeButton.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));

        var contextMenu = new ContextMenu();
        // Both edit entry points follow IsPackage, so a scope that cannot be edited offers neither
        // rename nor delete.
        contextMenu.Bind(Visual.IsVisibleProperty, new Binding("IsPackage"));
        contextMenu.Items.Add(CreateScopeMenuItem("RenameText", "RenamePackageCommand"));
        contextMenu.Items.Add(CreateScopeMenuItem("DeleteText", "DeletePackageCommand"));
        scopeButton.ContextMenu = contextMenu;

        // The icon and count columns size to their content and the name takes what is left, so a
        // long name is trimmed instead of pushing the count out of the row.
        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8
        };

        var folderIcon = new PathIcon
        {
            Width = 12,
            Height = 12,
            Data = this.FindResource("ConnectionManagerFolderIcon") as Geometry
        };
        Grid.SetColumn(folderIcon, 0);
        content.Children.Add(folderIcon);

        var nameText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(nameText, 1);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The tooltip repeats the full name because the visible text may be cut off by the
        // ellipsis.
        nameText.Bind(ToolTip.TipProperty, new Binding("Name"));
        content.Children.Add(nameText);

        var countText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(countText, 2);
        countText.Classes.Add("caption");
        countText.Classes.Add("muted");
        countText.Bind(TextBlock.TextProperty, new Binding("CountText"));
        content.Children.Add(countText);

        scopeButton.Content = content;
        row.Children.Add(scopeButton);

        var moreButton = new Button
        {
            Padding = new Thickness(4)
        };
        Grid.SetColumn(moreButton, 1);
        moreButton.Classes.Add("quiet");
        // When hidden for a non-package scope, the more button measures to zero in its Auto
        // column, so the scope button takes the full row width.
        moreButton.Bind(Visual.IsVisibleProperty, new Binding("IsPackage"));
        moreButton.Bind(AutomationProperties.NameProperty, new Binding("MoreName"));
        moreButton.Bind(ToolTip.TipProperty, new Binding("MoreName"));

        var moreFlyout = new MenuFlyout
        {
            Placement = PlacementMode.BottomEdgeAlignedRight
        };
        moreFlyout.Items.Add(CreateScopeMenuItem("RenameText", "RenamePackageCommand"));
        moreFlyout.Items.Add(CreateScopeMenuItem("DeleteText", "DeletePackageCommand"));
        moreButton.Flyout = moreFlyout;

        moreButton.Content = new PathIcon
        {
            Width = 12,
            Height = 12,
            Data = this.FindResource("ConnectionManagerMoreIcon") as Geometry
        };
        row.Children.Add(moreButton);

        return row;
    }

    /// <summary>
    /// A menu opens in a popup, outside the view's tree, so its command is read from this view's
    /// DataContext directly rather than through an ancestor lookup.
    /// </summary>
    private MenuItem CreateScopeMenuItem(string headerPath, string commandName)
    {
        var item = new MenuItem();
        item.Bind(MenuItem.HeaderProperty, new Binding(headerPath));
        // Source = this makes the path resolve against this view's DataContext, which the popup
        // can reach even though it is not in the view's tree.
        item.Bind(MenuItem.CommandProperty, new Binding("DataContext." + commandName) { Source = this });
        // The parameter is the scope item, so rename and delete know which package they act on.
        item.Bind(MenuItem.CommandParameterProperty, new Binding());
        return item;
    }

    /// <summary>
    /// FallbackValue null leaves the button without a command while no SnippetsView ancestor or
    /// DataContext is found, rather than passing an unset value.
    /// </summary>
    private static Binding ViewModelBinding(string commandName) => new Binding("DataContext." + commandName)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(SnippetsView) },
        FallbackValue = null
    };
}
