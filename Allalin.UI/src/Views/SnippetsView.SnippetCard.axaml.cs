/*
 * Builds in code the visual tree for one snippet card and binds each part by path to the card's
 * data context. BuildSnippetCard stacks a header, a description, a code block and a footer in a
 * four-row grid. The header holds a wrapping title row and an action strip, whose "more" button
 * opens the flyout from BuildCardMenu. Most bindings resolve against the card's own item, while
 * ViewModelBinding reaches up to the enclosing SnippetsView's DataContext for the copy, edit and
 * run buttons and passes the card item as the command parameter. Icons and brushes are looked up
 * by resource key, and the style classes added to each part are the hooks that styles use to
 * target it.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Allalin.Core;
using Allalin.Data;
using Allalin.UI.ViewModels;
using Serilog;

namespace Allalin.UI.Views;

public partial class SnippetsView : UserControl
{
    /// <summary>
    /// Builds the card shown for a single snippet in the list.
    /// </summary>
    private Control BuildSnippetCard()
    {
        var card = new Border();
        card.Classes.Add("card");
        // The whole card gets one automation name from the item's AccessibleName, so assistive
        // tools can announce a card as a single unit.
        card.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));

        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            RowSpacing = 10,
        };
        card.Child = layout;

        // Each builder places its part with Grid.SetRow (rows 0 to 3), so the attached row value,
        // not the order of these Add calls, sets where each part appears.
        layout.Children.Add(BuildCardHeader());
        layout.Children.Add(BuildCardDescription());
        layout.Children.Add(BuildCardCodeBlock());
        layout.Children.Add(BuildCardFooter());

        return card;
    }

    private Control BuildCardHeader()
    {
        // The star column gives the title row all remaining width, and the Auto column sizes to
        // the action strip that BuildCardActions puts in column 1.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
        };
        Grid.SetRow(header, 0);

        // A WrapPanel lets the dot, title, badges and chip move to a second line when the card is
        // narrow, with LineSpacing separating the wrapped lines.
        var titleRow = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            ItemSpacing = 8,
            LineSpacing = 4,
        };
        Grid.SetColumn(titleRow, 0);
        header.Children.Add(titleRow);

        // The danger dot comes first so it leads the title when visible.
        titleRow.Children.Add(CreateStatusDot("AllalinStatusErrorBrush", "RequiresConfirmation"));

        // Long names are cut at 420 units with an ellipsis, and the tooltip binds to the same Name
        // so the full text is still reachable.
        var title = new TextBlock
        {
            MaxWidth = 420,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        title.Classes.Add("h3");
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        title.Bind(ToolTip.TipProperty, new Binding("Name"));
        titleRow.Children.Add(title);

        var badge = new Border();
        badge.Classes.Add("badge");
        // Hidden when HasCategory is false, so an uncategorised snippet shows no empty badge
        // frame.
        badge.Bind(Visual.IsVisibleProperty, new Binding("HasCategory"));
        var badgeText = new TextBlock
        {
            MaxWidth = 180,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        badgeText.Classes.Add("caption");
        badgeText.Bind(TextBlock.TextProperty, new Binding("Category"));
        badge.Child = badgeText;
        titleRow.Children.Add(badge);

        var folderChip = new Border();
        folderChip.Classes.Add("chip");
        folderChip.Bind(Visual.IsVisibleProperty, new Binding("ShowsPackageChip"));
        // The chip's tooltip is fixed text from the view model class, not a binding, so it stays
        // the same whatever package name is shown.
        ToolTip.SetTip(folderChip, SnippetsViewModel.MoveToText);
        var folderContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };
        var folderIcon = CreateIcon("ConnectionManagerFolderIcon", 10);
        // Bound through BindResource rather than read once, so the icon's brush follows the
        // resource if it changes.
        BindResource(folderIcon, TemplatedControl.ForegroundProperty, "SystemControlForegroundBaseMediumBrush");
        folderContent.Children.Add(folderIcon);
        var folderText = new TextBlock
        {
            MaxWidth = 160,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        folderText.Classes.Add("caption");
        folderText.Bind(TextBlock.TextProperty, new Binding("PackageName"));
        folderContent.Children.Add(folderText);
        folderChip.Child = folderContent;
        titleRow.Children.Add(folderChip);

        var dangerBadge = new Border();
        dangerBadge.Classes.Add("dangerBadge");
        // Uses the same RequiresConfirmation path as the status dot, so the dot and this badge
        // always appear or disappear together.
        dangerBadge.Bind(Visual.IsVisibleProperty, new Binding("RequiresConfirmation"));
        var dangerContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };
        dangerContent.Children.Add(CreateIcon("ConnectionManagerWarningIcon", 10));
        var dangerText = new TextBlock();
        dangerText.Classes.Add("caption");
        dangerText.Bind(TextBlock.TextProperty, new Binding("DestructiveText"));
        dangerContent.Children.Add(dangerText);
        dangerBadge.Child = dangerContent;
        titleRow.Children.Add(dangerBadge);

        header.Children.Add(BuildCardActions());
        return header;
    }

    private Control BuildCardActions()
    {
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(actions, 1);

        var copyButton = new Button();
        copyButton.Classes.Add("outlined");
        copyButton.Classes.Add("cardAction");
        // The command comes from the SnippetsView's view model. The empty Binding on the next line
        // passes the card's own DataContext as the parameter, so one command serves every card.
        copyButton.Bind(Button.CommandProperty, ViewModelBinding("CopyCommand", null));
        copyButton.Bind(Button.CommandParameterProperty, new Binding());
        // The fallback of false keeps the copy button hidden whenever the ancestor view model
        // can't be reached.
        copyButton.Bind(Visual.IsVisibleProperty, ViewModelBinding("CanCopy", false));
        copyButton.Bind(AutomationProperties.NameProperty, new Binding("CopyName"));
        copyButton.Bind(ToolTip.TipProperty, new Binding("CopyName"));
        copyButton.Content = CreateActionContent(
            CreateIcon("ConnectionManagerCopyIcon", 12),
            CreateActionLabel(SnippetsViewModel.CopyText));
        actions.Children.Add(copyButton);

        var editButton = new Button();
        editButton.Classes.Add("outlined");
        editButton.Classes.Add("cardAction");
        editButton.Bind(Button.CommandProperty, ViewModelBinding("EditCommand", null));
        editButton.Bind(Button.CommandParameterProperty, new Binding());
        // Unlike the copy button, the edit button's name and tooltip are fixed text rather than
        // bound to the item.
        AutomationProperties.SetName(editButton, SnippetsViewModel.EditText);
        ToolTip.SetTip(editButton, SnippetsViewModel.EditText);
        editButton.Content = CreateActionContent(
            CreateIcon("ConnectionManagerEditIcon", 12),
            CreateActionLabel(SnippetsViewModel.EditText));
        actions.Children.Add(editButton);

        var runButton = new Button();
        runButton.Bind(Button.CommandProperty, ViewModelBinding("RunCommand", null));
        runButton.Bind(Button.CommandParameterProperty, new Binding());
        runButton.Classes.Add("runButton");
        // The accent class marks a snippet that runs at once, the danger class one that asks
        // first, so a card carries exactly one of them.
        runButton.BindClass("accent", new Binding("RunsWithoutAsking"), null);
        runButton.BindClass("danger", new Binding("RequiresConfirmation"), null);
        runButton.Bind(AutomationProperties.NameProperty, new Binding("RunName"));
        runButton.Bind(ToolTip.TipProperty, new Binding("RunName"));
        // The run label is built here instead of by CreateActionLabel because its text is bound to
        // RunText, while CreateActionLabel only takes fixed text.
        var runLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        runLabel.Classes.Add("actionLabel");
        runLabel.Bind(TextBlock.TextProperty, new Binding("RunText"));
        runButton.Content = CreateActionContent(
            CreateIcon("ConnectionManagerPlayIcon", 10),
            runLabel);
        actions.Children.Add(runButton);

        var moreButton = new Button();
        moreButton.Classes.Add("quiet");
        moreButton.Classes.Add("moreButton");
        moreButton.Bind(AutomationProperties.NameProperty, new Binding("MoreName"));
        moreButton.Bind(ToolTip.TipProperty, new Binding("MoreName"));
        // Each call builds a new flyout, so every card owns its own menu instance.
        moreButton.Flyout = BuildCardMenu();
        moreButton.Content = CreateIcon("ConnectionManagerMoreIcon", 14);
        actions.Children.Add(moreButton);

        return actions;
    }

    private MenuFlyout BuildCardMenu()
    {
        // The menu opens below the button with its right edge lined up with the button's right
        // edge.
        var menu = new MenuFlyout
        {
            Placement = PlacementMode.BottomEdgeAlignedRight,
        };

        // Unlike the header buttons, these command paths are plain bindings resolved against the
        // menu item's own DataContext, not through ViewModelBinding, and they set no command
        // parameter.
        menu.Items.Add(CreateMenuItem("runAction", SnippetCardViewModel.RunMenuText, "RunCommand",
            CreateIcon("ConnectionManagerPlayIcon", 10)));
        menu.Items.Add(CreateMenuItem("pasteAction", SnippetCardViewModel.PasteMenuText, "PasteCommand",
            CreateIcon("ConnectionManagerPasteIcon", 12)));
        menu.Items.Add(CreateMenuItem("copyAction", SnippetCardViewModel.CopyMenuText, "CopyCommand",
            CreateIcon("ConnectionManagerCopyIcon", 12)));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem("editAction", SnippetCardViewModel.EditMenuText, "EditCommand",
            CreateIcon("ConnectionManagerEditIcon", 12)));
        menu.Items.Add(CreateMenuItem("duplicateAction", SnippetCardViewModel.DuplicateMenuText, "DuplicateCommand", null));

        var moveItem = new MenuItem
        {
            Header = SnippetCardViewModel.MoveMenuText,
        };
        moveItem.Classes.Add("cardAction");
        moveItem.Classes.Add("moveAction");
        // The submenu's entries are generated from MoveTargets, and each generated container takes
        // moveTargetTheme as its theme.
        moveItem.Bind(ItemsControl.ItemsSourceProperty, new Binding("MoveTargets"));
        moveItem.Icon = CreateIcon("ConnectionManagerFolderIcon", 12);
        // The theme is based on whatever MenuItem theme the resource lookup finds by type, so
        // generated entries keep the usual menu look; if the lookup finds nothing, the cast gives
        // null and the theme has no base.
        var moveTargetTheme = new ControlTheme(typeof(MenuItem))
        {
            BasedOn = this.FindResource(typeof(MenuItem)) as ControlTheme,
        };
        // These setter bindings resolve in each generated entry's own DataContext, the move
        // target, so the header, command and enabled state all come from that target.
        moveTargetTheme.Setters.Add(new Setter(MenuItem.HeaderProperty, new Binding("Name")));
        moveTargetTheme.Setters.Add(new Setter(MenuItem.CommandProperty, new Binding("MoveCommand")));
        moveTargetTheme.Setters.Add(new Setter(InputElement.IsEnabledProperty, new Binding("CanMove")));
        // Radio toggling with a one-way IsCurrent binding marks the current package, and clicking
        // cannot write the check state back into IsCurrent.
        moveTargetTheme.Setters.Add(new Setter(MenuItem.ToggleTypeProperty, MenuItemToggleType.Radio));
        moveTargetTheme.Setters.Add(new Setter(MenuItem.IsCheckedProperty, new Binding("IsCurrent") { Mode = BindingMode.OneWay }));
        moveItem.ItemContainerTheme = moveTargetTheme;
        menu.Items.Add(moveItem);

        var alwaysAskItem = new MenuItem
        {
            Header = SnippetCardViewModel.AlwaysAskMenuText,
            ToggleType = MenuItemToggleType.CheckBox,
        };
        alwaysAskItem.Classes.Add("cardAction");
        alwaysAskItem.Classes.Add("alwaysAskAction");
        // One-way, so clicking never writes AlwaysAsks directly; the change goes through
        // ToggleAlwaysAskCommand, and the check mark follows when AlwaysAsks updates.
        alwaysAskItem.Bind(MenuItem.IsCheckedProperty, new Binding("AlwaysAsks") { Mode = BindingMode.OneWay });
        alwaysAskItem.Bind(MenuItem.CommandProperty, new Binding("ToggleAlwaysAskCommand"));
        menu.Items.Add(alwaysAskItem);

        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem("deleteAction", SnippetCardViewModel.DeleteMenuText, "DeleteCommand", null));

        return menu;
    }

    private Control BuildCardDescription()
    {
        var description = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetRow(description, 1);
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        // Hidden when HasDescription is false, so a snippet without a description shows no blank
        // text line.
        description.Bind(Visual.IsVisibleProperty, new Binding("HasDescription"));
        BindResource(description, TextBlock.ForegroundProperty, "SystemControlForegroundBaseMediumHighBrush");
        return description;
    }

    private Control BuildCardCodeBlock()
    {
        var codeBlock = new Border();
        Grid.SetRow(codeBlock, 2);
        codeBlock.Classes.Add("codeBlock");

        // Long commands scroll sideways instead of wrapping, and with vertical scrolling disabled
        // the block's height follows its content.
        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        codeBlock.Child = scroller;

        // A SelectableTextBlock lets the user select and copy part of the command preview without
        // using the copy action.
        var code = new SelectableTextBlock();
        code.Classes.Add("mono");
        code.Bind(TextBlock.TextProperty, new Binding("CommandPreview"));
        scroller.Content = code;

        return codeBlock;
    }

    private Control BuildCardFooter()
    {
        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
        };
        Grid.SetRow(footer, 3);

        var tags = new ItemsControl
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(tags, 0);
        tags.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tags"));
        tags.Bind(Visual.IsVisibleProperty, new Binding("HasTags"));
        // The panel and chip come from BuildTagsPanel and BuildTagChip. The template discards both
        // of its arguments, so each chip gets its tag string only as its DataContext.
        tags.ItemsPanel = new FuncTemplate<Panel?>(() => BuildTagsPanel());
        tags.ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildTagChip());
        footer.Children.Add(tags);

        var details = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(details, 1);

        var lastUsed = new TextBlock();
        lastUsed.Classes.Add("caption");
        lastUsed.Classes.Add("muted");
        lastUsed.Bind(TextBlock.TextProperty, new Binding("LastUsedText"));
        details.Children.Add(lastUsed);

        var meta = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        meta.Classes.Add("caption");
        meta.Classes.Add("muted");
        meta.Bind(TextBlock.TextProperty, new Binding("RunCountText"));
        details.Children.Add(meta);

        footer.Children.Add(details);
        return footer;
    }

    private void BindResource(Control target, AvaloniaProperty property, string resourceKey)
    {
        // GetResourceObservable pushes a new value whenever the resource under that key changes,
        // so the bound property tracks theme switches.
        target.Bind(property, target.GetResourceObservable(resourceKey));
    }

    private Ellipse CreateStatusDot(string brushKey, string visibilityPath)
    {
        // A fixed 7 by 7 ellipse whose fill comes from brushKey and whose visibility comes from
        // the item property named by visibilityPath.
        var dot = new Ellipse
        {
            Width = 7,
            Height = 7,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(dot, Shape.FillProperty, brushKey);
        dot.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        return dot;
    }

    private PathIcon CreateIcon(string resourceKey, double size)
    {
        return new PathIcon
        {
            Width = size,
            Height = size,
            Data = this.FindResource(resourceKey) as Geometry,
        };
    }

    private static TextBlock CreateActionLabel(string text)
    {
        var label = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.Classes.Add("actionLabel");
        return label;
    }

    private static StackPanel CreateActionContent(PathIcon icon, TextBlock label)
    {
        // The icon comes first and the label second, six units apart, which gives every action
        // button the same layout.
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        content.Children.Add(icon);
        content.Children.Add(label);
        return content;
    }

    private static MenuItem CreateMenuItem(string actionClass, string header, string commandPath, PathIcon? icon)
    {
        var item = new MenuItem
        {
            Header = header,
        };
        // Every menu item shares the cardAction class plus its own action class. A null icon
        // leaves Icon unset, as with the duplicate and delete items.
        item.Classes.Add("cardAction");
        item.Classes.Add(actionClass);
        item.Bind(MenuItem.CommandProperty, new Binding(commandPath));
        if (icon != null)
        {
            item.Icon = icon;
        }
        return item;
    }

    private static Binding ViewModelBinding(string path, object? fallbackValue)
    {
        // The path is prefixed with DataContext and resolved on the nearest SnippetsView ancestor,
        // so "CopyCommand" becomes "DataContext.CopyCommand" on that view. The fallback is used
        // while the binding can't resolve, for example before the card sits under a SnippetsView.
        return new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(SnippetsView),
            },
            FallbackValue = fallbackValue,
        };
    }
}
