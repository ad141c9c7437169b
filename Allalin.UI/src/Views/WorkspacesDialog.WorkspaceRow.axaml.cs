/*
 * Builds the control tree for one workspace row entirely in code, with text, commands, visibility
 * and style classes all bound to whatever data context the row inherits. The row holds three
 * stacked parts: a display section shown while IsShowingItsName is true, a rename section shown
 * while IsRenaming is true, and an error line shown while HasError is true. Each named control
 * gets a Name and is also registered in the scope passed in, so it can be found through that
 * scope. BuildReorderContent supplies the icon-and-label content of the two reorder buttons, and
 * FindGeometry looks up the icon shapes in application resources.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class WorkspacesDialog : Window
{
    /// <summary>
    /// The method is static and sets no DataContext, so every binding here resolves against the
    /// data context the returned Border inherits wherever it is placed.
    /// </summary>
    private static Control BuildWorkspaceRow(INameScope nameScope)
    {
        var row = new Border();
        row.Classes.Add("workspaceRow");
        // BindClass adds the "last" style class while IsLast is true and removes it when it turns
        // false, so styles can target the final row.
        row.BindClass("last", new Binding("IsLast"), null);

        var content = new StackPanel { Spacing = 8 };
        row.Child = content;

        // Display mode: tile, name, badge, summary and row actions
        var nameRow = new Grid
        {
            Name = "NameRow",
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        // Setting Name does not put a code-built control into a scope, so registration is what
        // makes it findable. Registering the same name for a different control in one scope
        // throws, so one scope can hold only one row built by this method.
        nameScope.Register("NameRow", nameRow);
        // The display and rename sections are bound to two separate properties, so whether they
        // can both show, or both hide, depends on the view model.
        nameRow.Bind(Visual.IsVisibleProperty, new Binding("IsShowingItsName"));
        content.Children.Add(nameRow);

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(header, 0);
        Grid.SetColumn(header, 0);
        nameRow.Children.Add(header);

        var tile = new Border();
        Grid.SetColumn(tile, 0);
        tile.Classes.Add("workspaceTile");
        tile.BindClass("active", new Binding("IsActive"), null);
        // FindGeometry is called once, here at build time; if the key is missing it returns null
        // and the icon draws nothing.
        tile.Child = new PathIcon { Data = FindGeometry("ConnectionManagerWorkspacesIcon") };
        header.Children.Add(tile);

        var details = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(details, 1);
        header.Children.Add(details);

        // Left alignment lets the title line shrink to its content, so the badge sits right after
        // the name instead of at the far edge. A name too long for the space is cut with an
        // ellipsis, and the tooltip below still shows it in full.
        var titleLine = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        details.Children.Add(titleLine);

        var nameText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(nameText, 0);
        nameText.Classes.Add("h3");
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Bind(ToolTip.TipProperty, new Binding("Name"));
        titleLine.Children.Add(nameText);

        var activeBadge = new Border();
        Grid.SetColumn(activeBadge, 1);
        activeBadge.Classes.Add("badge");
        activeBadge.Classes.Add("activeBadge");
        // The badge shows under the same IsActive condition that adds the tile's "active" class,
        // so both active cues change together.
        activeBadge.Bind(Visual.IsVisibleProperty, new Binding("IsActive"));
        var activeBadgeText = new TextBlock();
        activeBadgeText.Classes.Add("caption");
        activeBadgeText.Bind(TextBlock.TextProperty, new Binding("ActiveText"));
        activeBadge.Child = activeBadgeText;
        titleLine.Children.Add(activeBadge);

        var summaryText = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        summaryText.Classes.Add("caption");
        summaryText.Classes.Add("muted");
        summaryText.Bind(TextBlock.TextProperty, new Binding("ConnectionCountText"));
        details.Children.Add(summaryText);

        var rowActions = new WrapPanel();
        rowActions.Classes.Add("rowActions");
        nameRow.Children.Add(rowActions);

        var reorder = new Border();
        reorder.Classes.Add("reorder");
        rowActions.Children.Add(reorder);

        var reorderButtons = new StackPanel { Orientation = Orientation.Horizontal };
        reorder.Child = reorderButtons;

        var moveUpButton = new Button { Name = "MoveUpButton" };
        nameScope.Register("MoveUpButton", moveUpButton);
        // The command, tooltip and automation name are bound separately, so screen readers hear
        // MoveUpActionName while the visible label comes from MoveUpLabel.
        moveUpButton.Bind(Button.CommandProperty, new Binding("MoveUpCommand"));
        moveUpButton.Bind(ToolTip.TipProperty, new Binding("MoveUpHintText"));
        moveUpButton.Bind(AutomationProperties.NameProperty, new Binding("MoveUpActionName"));
        // The second argument is a binding path, not display text; the label inside resolves it
        // against the inherited data context.
        moveUpButton.Content = BuildReorderContent("ConnectionManagerChevronUpIcon", "MoveUpLabel");
        reorderButtons.Children.Add(moveUpButton);

        var divider = new Border();
        divider.Classes.Add("reorderDivider");
        reorderButtons.Children.Add(divider);

        var moveDownButton = new Button { Name = "MoveDownButton" };
        nameScope.Register("MoveDownButton", moveDownButton);
        moveDownButton.Bind(Button.CommandProperty, new Binding("MoveDownCommand"));
        moveDownButton.Bind(ToolTip.TipProperty, new Binding("MoveDownHintText"));
        moveDownButton.Bind(AutomationProperties.NameProperty, new Binding("MoveDownActionName"));
        moveDownButton.Content = BuildReorderContent("ConnectionManagerChevronDownIcon", "MoveDownLabel");
        reorderButtons.Children.Add(moveDownButton);

        var renameButton = new Button { Name = "RenameButton" };
        nameScope.Register("RenameButton", renameButton);
        renameButton.Classes.Add("outlined");
        renameButton.Bind(ContentControl.ContentProperty, new Binding("RenameText"));
        renameButton.Bind(Button.CommandProperty, new Binding("BeginRenameCommand"));
        renameButton.Bind(AutomationProperties.NameProperty, new Binding("RenameActionName"));
        rowActions.Children.Add(renameButton);

        var deleteButton = new Button { Name = "DeleteButton" };
        nameScope.Register("DeleteButton", deleteButton);
        deleteButton.Classes.Add("outlined");
        deleteButton.Classes.Add("danger");
        deleteButton.Bind(ContentControl.ContentProperty, new Binding("DeleteText"));
        deleteButton.Bind(Button.CommandProperty, new Binding("DeleteCommand"));
        deleteButton.Bind(AutomationProperties.NameProperty, new Binding("DeleteActionName"));
        rowActions.Children.Add(deleteButton);

        // Rename mode: name box with save and cancel
        var renameRow = new Grid
        {
            Name = "RenameRow",
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 8
        };
        nameScope.Register("RenameRow", renameRow);
        renameRow.Bind(Visual.IsVisibleProperty, new Binding("IsRenaming"));
        content.Children.Add(renameRow);

        var draftNameBox = new TextBox
        {
            Name = "DraftNameBox",
            VerticalContentAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(draftNameBox, 0);
        nameScope.Register("DraftNameBox", draftNameBox);
        draftNameBox.Classes.Add("field");
        // TwoWay writes each edit back to DraftName, so the commit command reads the text typed so
        // far.
        draftNameBox.Bind(TextBox.TextProperty, new Binding("DraftName") { Mode = BindingMode.TwoWay });
        draftNameBox.Bind(AutomationProperties.NameProperty, new Binding("DraftNameLabel"));
        // A KeyBinding is not part of the visual tree and gets no data context of its own. Its
        // command is therefore bound with the text box as Source and a path through the box's
        // DataContext; without the Source, Enter would have no command.
        var enterBinding = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
        enterBinding.Bind(KeyBinding.CommandProperty, new Binding("DataContext.CommitRenameCommand") { Source = draftNameBox });
        draftNameBox.KeyBindings.Add(enterBinding);
        renameRow.Children.Add(draftNameBox);

        var saveNameButton = new Button
        {
            Name = "SaveNameButton",
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(saveNameButton, 1);
        nameScope.Register("SaveNameButton", saveNameButton);
        saveNameButton.Classes.Add("accent");
        saveNameButton.Bind(ContentControl.ContentProperty, new Binding("SaveNameText"));
        // Pressing Enter in the name box and clicking this button both run CommitRenameCommand.
        saveNameButton.Bind(Button.CommandProperty, new Binding("CommitRenameCommand"));
        renameRow.Children.Add(saveNameButton);

        var cancelRenameButton = new Button
        {
            Name = "CancelRenameButton",
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(cancelRenameButton, 2);
        nameScope.Register("CancelRenameButton", cancelRenameButton);
        cancelRenameButton.Classes.Add("outlined");
        cancelRenameButton.Bind(ContentControl.ContentProperty, new Binding("CancelRenameText"));
        cancelRenameButton.Bind(Button.CommandProperty, new Binding("CancelRenameCommand"));
        renameRow.Children.Add(cancelRenameButton);

        var rowErrorText = new TextBlock
        {
            Name = "RowErrorText",
            TextWrapping = TextWrapping.Wrap
        };
        nameScope.Register("RowErrorText", rowErrorText);
        rowErrorText.Classes.Add("caption");
        rowErrorText.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        // The assertive live setting asks assistive technology to announce a new error message at
        // once, without waiting for the user to move focus.
        AutomationProperties.SetLiveSetting(rowErrorText, AutomationLiveSetting.Assertive);
        rowErrorText.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
        // The brush comes from a resource observable, so the error colour updates when the
        // resource changes, for example on a theme switch. The icon geometries, by contrast, are
        // looked up only once.
        rowErrorText.Bind(TextBlock.ForegroundProperty, rowErrorText.GetResourceObservable("SystemControlErrorTextForegroundBrush"));
        content.Children.Add(rowErrorText);

        return row;
    }

    /// <summary>
    /// labelPath is a property path on the row's data context, for example "MoveUpLabel", and is
    /// bound rather than shown as literal text.
    /// </summary>
    private static Control BuildReorderContent(string iconKey, string labelPath)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };

        var glyph = new PathIcon { Data = FindGeometry(iconKey) };
        glyph.Classes.Add("glyph");
        panel.Children.Add(glyph);

        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        label.Classes.Add("reorderLabel");
        label.Bind(TextBlock.TextProperty, new Binding(labelPath));
        panel.Children.Add(label);

        return panel;
    }

    /// <summary>
    /// This returns null when there is no current Application, when the key is not found, or when
    /// the resource found is not a Geometry.
    /// </summary>
    private static Geometry? FindGeometry(string key) =>
        Application.Current?.FindResource(key) as Geometry;
}
