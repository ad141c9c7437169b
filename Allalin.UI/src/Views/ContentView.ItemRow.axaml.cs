/*
 * Builds in code the row shown for each storage item in a list: a grid with an icon, name, size,
 * modified-date, type and item-count cells, then a strip of action buttons. Cell content binds to
 * the row's own data context, the item. Column widths and the visibility of optional cells come
 * from the enclosing ListBox's data context, and button tooltips from the nearest UserControl's
 * data context. Widths attach only once the row enters a visual tree.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Allalin.Core;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class ContentView : UserControl
{
    /// <summary>
    /// Each call returns a new, independent row with no data context of its own, so every path
    /// below resolves against whatever DataContext the row inherits.
    /// </summary>
    internal static Control BuildItemRow()
    {
        // A fresh name scope per row lets every row reuse names such as SizeCell without clashing,
        // and the grid owns the scope in which the cells are registered.
        var scope = new NameScope();
        var row = new Grid { Name = "RowColumns", ColumnSpacing = 8 };
        NameScope.SetNameScope(row, scope);
        scope.Register("RowColumns", row);

        // Column order is fixed: 0 is the auto-sized icon, 1 to 5 are width-bound cells, 6 is a
        // star filler that takes leftover space and pushes the actions right, and 7 holds the
        // actions; the Grid.SetColumn indices below must match it.
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        row.ColumnDefinitions.Add(BoundColumn(row, "NameColumn"));
        row.ColumnDefinitions.Add(BoundColumn(row, "SizeColumn"));
        row.ColumnDefinitions.Add(BoundColumn(row, "ModifiedColumn"));
        row.ColumnDefinitions.Add(BoundColumn(row, "TypeColumn"));
        row.ColumnDefinitions.Add(BoundColumn(row, "ItemsColumn"));
        row.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        row.ColumnDefinitions.Add(BoundColumn(row, "ActionsColumn"));

        var icon = new PathIcon();
        row.Children.Add(icon);
        Grid.SetColumn(icon, 0);
        // A binding with no path hands the whole item to the converter, which picks the icon
        // geometry.
        icon.Bind(PathIcon.DataProperty, new Binding { Converter = StorageItemIconConverter.Instance });
        icon.Classes.Add("itemIcon");
        icon.BindClass("folder", new Binding("IsFolder"), null!);
        icon.Width = 14;
        icon.Height = 14;
        icon.VerticalAlignment = VerticalAlignment.Center;
        icon.Bind(ToolTip.TipProperty, new Binding("TypeText"));

        var nameText = new TextBlock();
        row.Children.Add(nameText);
        Grid.SetColumn(nameText, 1);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.VerticalAlignment = VerticalAlignment.Center;
        nameText.TextTrimming = TextTrimming.CharacterEllipsis;
        nameText.Bind(ToolTip.TipProperty, new Binding("Path"));

        var sizeCell = new TextBlock();
        row.Children.Add(sizeCell);
        Grid.SetColumn(sizeCell, 2);
        sizeCell.Name = "SizeCell";
        scope.Register("SizeCell", sizeCell);
        sizeCell.Classes.Add("caption");
        sizeCell.Bind(TextBlock.TextProperty, new Binding("DisplaySize"));
        sizeCell.VerticalAlignment = VerticalAlignment.Center;
        sizeCell.HorizontalAlignment = HorizontalAlignment.Right;
        sizeCell.Bind(ToolTip.TipProperty, new Binding("SizeTooltip"));

        var modifiedCell = new TextBlock();
        row.Children.Add(modifiedCell);
        Grid.SetColumn(modifiedCell, 3);
        modifiedCell.Name = "ModifiedCell";
        scope.Register("ModifiedCell", modifiedCell);
        modifiedCell.Classes.Add("caption");
        modifiedCell.Classes.Add("cell");
        modifiedCell.Bind(TextBlock.TextProperty, new Binding("DisplayLastModifiedAt"));
        modifiedCell.TextTrimming = TextTrimming.CharacterEllipsis;
        modifiedCell.VerticalAlignment = VerticalAlignment.Center;

        var typeCell = new TextBlock();
        row.Children.Add(typeCell);
        Grid.SetColumn(typeCell, 4);
        typeCell.Name = "TypeCell";
        scope.Register("TypeCell", typeCell);
        // Visibility comes from the list's Columns object rather than the item, so toggling
        // ShowsType shows or hides this cell in all rows of that list at once.
        typeCell.Bind(IsVisibleProperty, FromList("Columns.ShowsType"));
        typeCell.Classes.Add("caption");
        typeCell.Classes.Add("cell");
        typeCell.Bind(TextBlock.TextProperty, new Binding("TypeText"));
        typeCell.TextTrimming = TextTrimming.CharacterEllipsis;
        typeCell.VerticalAlignment = VerticalAlignment.Center;

        var itemCountCell = new TextBlock();
        row.Children.Add(itemCountCell);
        Grid.SetColumn(itemCountCell, 5);
        itemCountCell.Name = "ItemCountCell";
        scope.Register("ItemCountCell", itemCountCell);
        itemCountCell.Bind(IsVisibleProperty, FromList("Columns.ShowsItems"));
        itemCountCell.Classes.Add("caption");
        itemCountCell.Classes.Add("cell");
        itemCountCell.Bind(TextBlock.TextProperty, new Binding("DisplayItemCount"));
        itemCountCell.VerticalAlignment = VerticalAlignment.Center;
        itemCountCell.HorizontalAlignment = HorizontalAlignment.Right;
        itemCountCell.TextTrimming = TextTrimming.CharacterEllipsis;
        // Reuses the size tooltip rather than a separate item-count tooltip.
        itemCountCell.Bind(ToolTip.TipProperty, new Binding("SizeTooltip"));

        var actions = new StackPanel();
        row.Children.Add(actions);
        // Index 7 skips the star filler in column 6.
        Grid.SetColumn(actions, 7);
        actions.Name = "RowActions";
        scope.Register("RowActions", actions);
        actions.Classes.Add("rowActions");
        actions.Orientation = Orientation.Horizontal;
        actions.Spacing = 2;
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        actions.VerticalAlignment = VerticalAlignment.Center;
        // When the item's CanAct is false the whole strip is hidden; the upload button below also
        // needs IsFolder to be true.
        actions.Bind(IsVisibleProperty, new Binding("CanAct"));

        actions.Children.Add(ActionButton("DownloadCommand", "DownloadActionName", "DownloadHint", StorageIconGeometry.DownloadAction));

        var uploadButton = ActionButton("UploadIntoCommand", "UploadIntoActionName", "UploadIntoHint", StorageIconGeometry.UploadIntoAction);
        uploadButton.Name = "UploadIntoRowButton";
        scope.Register("UploadIntoRowButton", uploadButton);
        uploadButton.Bind(IsVisibleProperty, new Binding("IsFolder"));
        actions.Children.Add(uploadButton);

        actions.Children.Add(ActionButton("RenameCommand", "RenameActionName", "RenameHint", StorageIconGeometry.RenameAction));
        actions.Children.Add(ActionButton("MoveCommand", "MoveActionName", "MoveHint", StorageIconGeometry.MoveAction));
        actions.Children.Add(ActionButton("DeleteCommand", "DeleteActionName", "DeleteHint", StorageIconGeometry.DeleteAction));

        return row;
    }

    /// <summary>
    /// A column whose width follows the list's shared widths. A column definition is not in the visual
    /// tree, so it cannot look for the list itself: the row finds it once it is placed in one, and the
    /// column binds to that list's data context from then on.
    /// </summary>
    private static ColumnDefinition BoundColumn(Grid row, string widthProperty)
    {
        var column = new ColumnDefinition();
        // The handler runs on every attach and is never removed, so a re-attached row rebinds to
        // whichever ListBox then contains it. Without a ListBox ancestor the column keeps its
        // initial width.
        row.AttachedToVisualTree += (_, _) =>
        {
            if (row.FindAncestorOfType<ListBox>() is { } list)
            {
                // The path goes through the list's DataContext, so a new list view model is picked
                // up too; "SizeColumn" becomes "DataContext.Columns.SizeColumn" on the list.
                column.Bind(ColumnDefinition.WidthProperty, new Binding("DataContext.Columns." + widthProperty) { Source = list });
            }
        };
        return column;
    }

    private static Button ActionButton(string commandPath, string labelPath, string toolTipPath, Geometry iconData)
    {
        var button = new Button();
        button.Classes.Add("rowAction");
        // The command and accessible name resolve against the item, so each row acts on its own
        // item.
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        button.Bind(AutomationProperties.NameProperty, new Binding(labelPath));
        // For example, "DownloadHint" becomes "DataContext.DownloadHint" on the nearest
        // UserControl ancestor, so all rows share one tooltip text.
        button.Bind(ToolTip.TipProperty, FromView(toolTipPath));
        button.Content = new PathIcon { Data = iconData, Width = 14, Height = 14 };
        return button;
    }

    /// <summary>
    /// Unlike a column definition, the target here is a visual, so a FindAncestor source can find
    /// the nearest ListBox itself; "Columns.ShowsItems" becomes "DataContext.Columns.ShowsItems" on
    /// that ListBox.
    /// </summary>
    private static Binding FromList(string path) =>
        new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox) }
        };

    /// <summary>
    /// Same as FromList but stops at the nearest UserControl, so a UserControl nested between the
    /// row and the view would be found first.
    /// </summary>
    private static Binding FromView(string path) =>
        new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        };
}
