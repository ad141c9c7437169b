/*
 * Builds the whole Workspaces dialog in code: window settings, a scrolling body with an info
 * banner, a create field with its button, and the workspace list with loading, empty and failure
 * states, then a pinned footer with a summary and a close button. Texts, commands and visibility
 * flags are bound by path to the window's inherited DataContext, and each list item is rendered
 * through BuildWorkspaceRow. AddStyles registers class- and name-based styles plus two width
 * queries on the root grid that rearrange row actions and tighten spacing. BindTo, BindResource,
 * ResourceSetter and CreateStyle wrap the Avalonia binding and styling calls used throughout.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class WorkspacesDialog : Window
{
    /// <summary>
    /// Builds the tree top-down and assigns it to Content; the name scope is attached only after
    /// every named control has been registered.
    /// </summary>
    private void BuildLayout()
    {
        // Controls created in code are not registered by setting Name alone, so each named control
        // below is added to this scope explicitly so it can be looked up by name.
        var nameScope = new NameScope();

        Title = "Workspaces";
        Width = 640;
        Height = 600;
        MinWidth = 360;
        MinHeight = 420;
        // Bound through the resource observable rather than set once, so the background follows
        // the brush if the resource under that key changes, for example on a theme switch.
        BindResource(this, BackgroundProperty, "AllalinCardBackgroundBrush");
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Must run before the banner icon is created, because that icon finds this geometry by
        // key; if the order were swapped the lookup would return null and the icon would have no
        // Data.
        Resources.Add("WorkspacesInfoIcon", BuildInfoIcon());

        // Styles go in before the content so the name and class selectors, and the container
        // queries keyed to the root grid, are in place when the controls are attached.
        AddStyles();

        // Row 0 takes all remaining height for the scrolling body, while the Auto row keeps the
        // footer pinned below it at its own height.
        var root = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        // This container name must match the Name of both ContainerQuery objects in AddStyles, and
        // width sizing is what lets those queries measure it; renaming either side disables the
        // responsive styles.
        Container.SetName(root, "WorkspacesPage");
        Container.SetSizing(root, ContainerSizing.Width);
        Content = root;

        // With horizontal scrolling disabled the body is measured at the viewport width, so
        // wrapping text blocks wrap instead of growing a horizontal scroll range.
        var scrollViewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        Grid.SetRow(scrollViewer, 0);
        root.Children.Add(scrollViewer);

        // The name PageBody is also the target of the margin styles in AddStyles, including the
        // narrow override.
        var pageBody = new StackPanel { Name = "PageBody", Spacing = 20 };
        nameScope.Register("PageBody", pageBody);
        scrollViewer.Content = pageBody;

        // Info banner
        var infoBanner = new Border { Classes = { "infoBanner" } };
        pageBody.Children.Add(infoBanner);

        var infoGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12 };
        infoBanner.Child = infoGrid;

        // Looks the key up from this window outward; the cast yields null if the resource is
        // missing or is not a Geometry, leaving the icon empty rather than throwing.
        var infoIcon = new PathIcon { Data = this.FindResource("WorkspacesInfoIcon") as Geometry };
        Grid.SetColumn(infoIcon, 0);
        infoGrid.Children.Add(infoIcon);

        var explanationText = new TextBlock
        {
            Name = "ExplanationText",
            Classes = { "body", "muted" },
            TextWrapping = TextWrapping.Wrap,
        };
        nameScope.Register("ExplanationText", explanationText);
        Grid.SetColumn(explanationText, 1);
        // BindTo creates a path-only binding, so the text comes from the ExplanationText property
        // of whatever DataContext the window carries.
        BindTo(explanationText, TextBlock.TextProperty, "ExplanationText");
        infoGrid.Children.Add(explanationText);

        // Create section
        var createSection = new StackPanel { Spacing = 8 };
        pageBody.Children.Add(createSection);

        var createHeading = new TextBlock { Classes = { "h3" } };
        BindTo(createHeading, TextBlock.TextProperty, "NewWorkspaceLabelText");
        createSection.Children.Add(createHeading);

        var createGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        createSection.Children.Add(createGrid);

        var newWorkspaceBox = new TextBox
        {
            Name = "NewWorkspaceBox",
            Classes = { "field" },
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        nameScope.Register("NewWorkspaceBox", newWorkspaceBox);
        Grid.SetColumn(newWorkspaceBox, 0);
        BindTo(newWorkspaceBox, TextBox.PlaceholderTextProperty, "NewWorkspacePlaceholderText");
        // The visible heading is a separate text block, so the box gets its accessible name and
        // help text bound to the same view model strings.
        BindTo(newWorkspaceBox, AutomationProperties.NameProperty, "NewWorkspaceLabelText");
        BindTo(newWorkspaceBox, AutomationProperties.HelpTextProperty, "CreateOnEnterHintText");
        // Two-way, so each edit writes back to NewWorkspaceName, which the create command can then
        // read.
        newWorkspaceBox.Bind(TextBox.TextProperty, new Binding("NewWorkspaceName") { Mode = BindingMode.TwoWay });

        var enterBinding = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
        // A key binding is outside the visual tree, so it reaches the view model through the box.
        enterBinding.Bind(KeyBinding.CommandProperty, new Binding("DataContext.CreateCommand") { Source = newWorkspaceBox });
        // Attached to the box itself, so Enter triggers creation only while the box has keyboard
        // focus.
        newWorkspaceBox.KeyBindings.Add(enterBinding);

        // A small key hint drawn inside the box's right edge; the narrow container query hides it
        // at widths of 440 or less.
        var keycap = new Border { Classes = { "keycap" } };
        BindTo(keycap, ToolTip.TipProperty, "CreateOnEnterHintText");
        var keycapText = new TextBlock { Classes = { "caption", "muted" } };
        BindTo(keycapText, TextBlock.TextProperty, "EnterKeyText");
        keycap.Child = keycapText;
        newWorkspaceBox.InnerRightContent = keycap;
        createGrid.Children.Add(newWorkspaceBox);

        // MinHeight plus stretch alignment keep the button at least as tall as the text box beside
        // it in the same grid row.
        var createButton = new Button
        {
            Name = "CreateButton",
            Classes = { "accent" },
            MinHeight = 34,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        nameScope.Register("CreateButton", createButton);
        Grid.SetColumn(createButton, 1);
        // The button runs the same CreateCommand as the Enter key binding, and Avalonia enables or
        // disables it according to the command's CanExecute.
        BindTo(createButton, Button.CommandProperty, "CreateCommand");
        BindTo(createButton, AutomationProperties.NameProperty, "CreateLabelText");

        var createContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        createContent.Children.Add(new PathIcon
        {
            Classes = { "glyph" },
            Data = this.FindResource("ConnectionManagerAddIcon") as Geometry,
        });
        var createLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        BindTo(createLabel, TextBlock.TextProperty, "CreateLabelText");
        createContent.Children.Add(createLabel);
        createButton.Content = createContent;
        createGrid.Children.Add(createButton);

        // Workspace list section
        var listSection = new StackPanel { Spacing = 8 };
        pageBody.Children.Add(listSection);

        var listHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12 };
        listSection.Children.Add(listHeader);

        var listHeading = new TextBlock { Classes = { "h3" }, VerticalAlignment = VerticalAlignment.Bottom };
        Grid.SetColumn(listHeading, 0);
        BindTo(listHeading, TextBlock.TextProperty, "ExistingWorkspacesText");
        listHeader.Children.Add(listHeading);

        var listHint = new TextBlock
        {
            Classes = { "caption", "muted" },
            VerticalAlignment = VerticalAlignment.Bottom,
            TextAlignment = TextAlignment.Right,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(listHint, 1);
        BindTo(listHint, TextBlock.TextProperty, "OrderHintText");
        listHeader.Children.Add(listHint);

        var listPane = new Border { Classes = { "pane" } };
        // The pane, the loading text, the empty panel and the failure banner each follow their own
        // view model flag, so the view shows whichever combination those flags describe.
        BindTo(listPane, Visual.IsVisibleProperty, "HasWorkspaces");
        listSection.Children.Add(listPane);

        var workspaceList = new ItemsControl
        {
            Name = "WorkspaceList",
            ItemTemplate = new FuncDataTemplate<WorkspaceRowViewModel>((_, rowScope) => BuildWorkspaceRow(rowScope)),
        };
        nameScope.Register("WorkspaceList", workspaceList);
        BindTo(workspaceList, ItemsControl.ItemsSourceProperty, "Workspaces");
        BindTo(workspaceList, AutomationProperties.NameProperty, "ListNameText");
        listPane.Child = workspaceList;

        var loadingText = new TextBlock
        {
            Name = "LoadingText",
            Classes = { "caption", "muted" },
            TextWrapping = TextWrapping.Wrap,
        };
        nameScope.Register("LoadingText", loadingText);
        BindTo(loadingText, TextBlock.TextProperty, "LoadingNoticeText");
        // Polite makes screen readers announce a changed loading notice without interrupting
        // current speech; the failure text below uses Assertive so errors interrupt.
        AutomationProperties.SetLiveSetting(loadingText, AutomationLiveSetting.Polite);
        BindTo(loadingText, Visual.IsVisibleProperty, "IsLoading");
        listSection.Children.Add(loadingText);

        var emptyPanel = new Border { Classes = { "inset" }, Padding = new Thickness(16, 20, 16, 20) };
        BindTo(emptyPanel, Visual.IsVisibleProperty, "HasNoWorkspaces");
        listSection.Children.Add(emptyPanel);

        var emptyContent = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
        emptyPanel.Child = emptyContent;

        emptyContent.Children.Add(new Border
        {
            Classes = { "iconTile" },
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new PathIcon { Data = this.FindResource("ConnectionManagerWorkspacesIcon") as Geometry },
        });

        var emptyText = new TextBlock
        {
            Name = "EmptyText",
            Classes = { "body", "muted" },
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        nameScope.Register("EmptyText", emptyText);
        BindTo(emptyText, TextBlock.TextProperty, "EmptyNoticeText");
        AutomationProperties.SetLiveSetting(emptyText, AutomationLiveSetting.Polite);
        emptyContent.Children.Add(emptyText);

        var failurePanel = new Border { Name = "FailurePanel", Classes = { "failureBanner" } };
        nameScope.Register("FailurePanel", failurePanel);
        // IsNotNull shows the banner for any non-null message, an empty string included, and hides
        // it only when FailureMessage is null.
        failurePanel.Bind(Visual.IsVisibleProperty, new Binding("FailureMessage") { Converter = ObjectConverters.IsNotNull });
        listSection.Children.Add(failurePanel);

        var failureGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        failurePanel.Child = failureGrid;

        var failureText = new TextBlock
        {
            Name = "FailureText",
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        nameScope.Register("FailureText", failureText);
        Grid.SetColumn(failureText, 0);
        BindTo(failureText, TextBlock.TextProperty, "FailureMessage");
        AutomationProperties.SetLiveSetting(failureText, AutomationLiveSetting.Assertive);
        BindResource(failureText, TextBlock.ForegroundProperty, "SystemControlErrorTextForegroundBrush");
        failureGrid.Children.Add(failureText);

        // The button shows DismissLabelText and runs DismissFailureCommand; the banner disappears
        // only once FailureMessage becomes null.
        var retryButton = new Button { Classes = { "outlined" }, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(retryButton, 1);
        BindTo(retryButton, ContentControl.ContentProperty, "DismissLabelText");
        BindTo(retryButton, Button.CommandProperty, "DismissFailureCommand");
        failureGrid.Children.Add(retryButton);

        // Footer
        var footer = new Border { Name = "Footer", BorderThickness = new Thickness(0, 1, 0, 0) };
        nameScope.Register("Footer", footer);
        Grid.SetRow(footer, 1);
        BindResource(footer, Border.BackgroundProperty, "AllalinInsetBackgroundBrush");
        BindResource(footer, Border.BorderBrushProperty, "AllalinCardBorderBrush");
        root.Children.Add(footer);

        var footerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        footer.Child = footerGrid;

        var summaryGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(summaryGrid, 0);
        // The summary shows only while HasWorkspaces is true, while the close button in the other
        // column stays visible regardless.
        BindTo(summaryGrid, Visual.IsVisibleProperty, "HasWorkspaces");
        footerGrid.Children.Add(summaryGrid);

        // Styled only through the onlineDot class; this method sets no size or fill on it.
        var onlineDot = new Ellipse { Classes = { "onlineDot" } };
        Grid.SetColumn(onlineDot, 0);
        summaryGrid.Children.Add(onlineDot);

        var summaryText = new TextBlock
        {
            Name = "SummaryText",
            Classes = { "caption", "muted" },
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        nameScope.Register("SummaryText", summaryText);
        Grid.SetColumn(summaryText, 1);
        BindTo(summaryText, TextBlock.TextProperty, "SummaryText");
        // The text trims with an ellipsis in the auto-sized column, so the same text is repeated
        // as a tooltip for when it is cut off.
        BindTo(summaryText, ToolTip.TipProperty, "SummaryText");
        summaryGrid.Children.Add(summaryText);

        var closeButton = new Button
        {
            Name = "CloseButton",
            Classes = { "outlined" },
            MinWidth = 88,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            IsCancel = true,
        };
        nameScope.Register("CloseButton", closeButton);
        Grid.SetColumn(closeButton, 1);
        BindTo(closeButton, ContentControl.ContentProperty, "CloseLabelText");
        closeButton.Click += OnClose;
        footerGrid.Children.Add(closeButton);

        // Attaching the scope to the window lets name lookups from this window or its descendants
        // find the registered controls.
        NameScope.SetNameScope(this, nameScope);
        // Completing the scope closes it to further registrations, so every Register call above
        // has to come before this line.
        nameScope.Complete();
    }

    /// <summary>
    /// Styles are appended to the window in order, and both container queries come last so their
    /// setters win over the base styles for the same properties while a query matches.
    /// </summary>
    private void AddStyles()
    {
        // 24 horizontal and 20 vertical margin at normal widths; the narrow query replaces it with
        // 16 on every side.
        Styles.Add(CreateStyle(x => x.OfType<StackPanel>().Name("PageBody"),
            new Setter(Layoutable.MarginProperty, new Thickness(24, 20, 24, 20))));

        Styles.Add(CreateStyle(x => x.OfType<Border>().Name("Footer"),
            new Setter(Decorator.PaddingProperty, new Thickness(24, 12, 24, 12))));

        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("infoBanner"),
            ResourceSetter(Border.BackgroundProperty, "AllalinInsetBackgroundBrush"),
            ResourceSetter(Border.BorderBrushProperty, "AllalinCardBorderBrush"),
            new Setter(Border.BorderThicknessProperty, new Thickness(1)),
            new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
            new Setter(Decorator.PaddingProperty, new Thickness(14, 12, 14, 12))));

        // Descendant matches any PathIcon inside the banner; the 16 by 16 size, top alignment and
        // one-pixel top margin line the icon up with the first line of the wrapping text.
        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("infoBanner").Descendant().OfType<PathIcon>(),
            new Setter(Layoutable.WidthProperty, 16d),
            new Setter(Layoutable.HeightProperty, 16d),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
            new Setter(Layoutable.MarginProperty, new Thickness(0, 1, 0, 0)),
            ResourceSetter(TemplatedControl.ForegroundProperty, "SystemControlForegroundAccentBrush")));

        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("keycap"),
            new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 6, 0)),
            new Setter(Decorator.PaddingProperty, new Thickness(6, 1, 6, 1)),
            new Setter(Border.CornerRadiusProperty, new CornerRadius(4)),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            ResourceSetter(Border.BackgroundProperty, "AllalinInsetBackgroundBrush"),
            ResourceSetter(Border.BorderBrushProperty, "AllalinCardBorderBrush"),
            new Setter(Border.BorderThicknessProperty, new Thickness(1))));

        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("workspaceRow"),
            new Setter(Decorator.PaddingProperty, new Thickness(14, 12, 14, 12)),
            new Setter(Border.BackgroundProperty, Brushes.Transparent),
            ResourceSetter(Border.BorderBrushProperty, "AllalinCardBorderBrush"),
            new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1))));

        // A row that also carries the last class drops its bottom divider, so only rows with a
        // following row are separated by a line.
        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("workspaceRow").Class("last"),
            new Setter(Border.BorderThicknessProperty, new Thickness(0))));

        // The :pointerover pseudo-class gives rows a hover background while the pointer is over
        // them.
        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("workspaceRow").Class(":pointerover"),
            ResourceSetter(Border.BackgroundProperty, "AllalinInsetBackgroundBrush")));

        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("workspaceTile"),
            new Setter(Layoutable.WidthProperty, 36d),
            new Setter(Layoutable.HeightProperty, 36d),
            new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            ResourceSetter(Border.BackgroundProperty, "AllalinInsetBackgroundBrush"),
            ResourceSetter(Border.BorderBrushProperty, "AllalinCardBorderBrush"),
            new Setter(Border.BorderThicknessProperty, new Thickness(1))));

        // Child matches only a PathIcon placed directly in the tile, unlike the Descendant
        // selector used for the banner icon.
        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("workspaceTile").Child().OfType<PathIcon>(),
            new Setter(Layoutable.WidthProperty, 16d),
            new Setter(Layoutable.HeightProperty, 16d),
            ResourceSetter(TemplatedControl.ForegroundProperty, "SystemControlForegroundBaseMediumBrush")));

        // An active tile swaps its border for the accent tint, and the next style recolours its
        // icon to the accent brush.
        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("workspaceTile").Class("active"),
            ResourceSetter(Border.BackgroundProperty, "AllalinAccentTintBrush"),
            new Setter(Border.BorderThicknessProperty, new Thickness(0))));

        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("workspaceTile").Class("active").Child().OfType<PathIcon>(),
            ResourceSetter(TemplatedControl.ForegroundProperty, "SystemControlForegroundAccentBrush")));

        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("activeBadge"),
            ResourceSetter(Border.BackgroundProperty, "AllalinStatusSuccessTintBrush"),
            new Setter(Layoutable.MarginProperty, new Thickness(8, 0, 0, 0))));

        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("activeBadge").Child().OfType<TextBlock>(),
            ResourceSetter(TextBlock.ForegroundProperty, "AllalinStatusSuccessBrush")));

        // By default the action panel sits in row 0, column 1 of the row's grid, beside the row
        // content; the medium query moves it to its own row below.
        Styles.Add(CreateStyle(x => x.OfType<WrapPanel>().Class("rowActions"),
            new Setter(Grid.RowProperty, 0),
            new Setter(Grid.ColumnProperty, 1),
            new Setter(Layoutable.MarginProperty, new Thickness(16, 0, 0, 0)),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            new Setter(WrapPanel.ItemSpacingProperty, 6d),
            new Setter(WrapPanel.LineSpacingProperty, 6d)));

        // ClipToBounds keeps the child buttons' backgrounds inside the 6-pixel rounded corners, so
        // the group reads as one segmented control.
        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("reorder"),
            new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
            ResourceSetter(Border.BorderBrushProperty, "AllalinCardBorderBrush"),
            new Setter(Border.BorderThicknessProperty, new Thickness(1)),
            ResourceSetter(Border.BackgroundProperty, "AllalinCardBackgroundBrush"),
            new Setter(Visual.ClipToBoundsProperty, true)));

        // Buttons inside the reorder group lose their own background, border and rounding, and
        // MinHeight 0 lets them shrink to the group's height.
        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("reorder").Descendant().OfType<Button>(),
            new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 5, 8, 5)),
            new Setter(Layoutable.MinHeightProperty, 0d),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch)));

        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("reorder").Descendant().OfType<Border>().Class("reorderDivider"),
            new Setter(Layoutable.WidthProperty, 1d),
            ResourceSetter(Border.BackgroundProperty, "AllalinCardBorderBrush")));

        // Targets the template's PART_ContentPresenter because in hover and pressed states the
        // button theme paints that part, so setting the Button's own Background would not show.
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("danger").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            ResourceSetter(ContentPresenter.BackgroundProperty, "AllalinStatusErrorTintBrush"),
            ResourceSetter(ContentPresenter.BorderBrushProperty, "AllalinStatusErrorBrush"),
            ResourceSetter(ContentPresenter.ForegroundProperty, "AllalinStatusErrorBrush")));

        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("danger").Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"),
            ResourceSetter(ContentPresenter.BackgroundProperty, "AllalinStatusErrorTintBrush"),
            ResourceSetter(ContentPresenter.BorderBrushProperty, "AllalinStatusErrorBrush"),
            ResourceSetter(ContentPresenter.ForegroundProperty, "AllalinStatusErrorBrush")));

        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("failureBanner"),
            ResourceSetter(Border.BackgroundProperty, "AllalinStatusErrorTintBrush"),
            new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
            new Setter(Decorator.PaddingProperty, new Thickness(14, 10, 14, 10))));

        // Matches while the WorkspacesPage grid is 600 or narrower; with the default 640 width it
        // is inactive, and resizing the window to 500 turns it on.
        var mediumQuery = new ContainerQuery
        {
            Name = "WorkspacesPage",
            Query = StyleQueries.Width(null, StyleQueryComparisonOperator.LessThanOrEquals, 600),
        };
        // Moves row actions under the row content in row 1 spanning both columns, indented 48 from
        // the left and aligned left.
        mediumQuery.Children.Add(CreateStyle(x => x.OfType<WrapPanel>().Class("rowActions"),
            new Setter(Grid.RowProperty, 1),
            new Setter(Grid.ColumnProperty, 0),
            new Setter(Grid.ColumnSpanProperty, 2),
            new Setter(Layoutable.MarginProperty, new Thickness(48, 10, 0, 0)),
            new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left)));
        Styles.Add(mediumQuery);

        // Matches at 440 or narrower, for example at the 360 minimum width, where the medium query
        // also matches.
        var narrowQuery = new ContainerQuery
        {
            Name = "WorkspacesPage",
            Query = StyleQueries.Width(null, StyleQueryComparisonOperator.LessThanOrEquals, 440),
        };
        narrowQuery.Children.Add(CreateStyle(x => x.OfType<StackPanel>().Name("PageBody"),
            new Setter(Layoutable.MarginProperty, new Thickness(16))));
        narrowQuery.Children.Add(CreateStyle(x => x.OfType<Border>().Name("Footer"),
            new Setter(Decorator.PaddingProperty, new Thickness(16, 10, 16, 10))));
        // Both queries set rowActions margins; at 420 both match and this later style wins,
        // replacing the 48 left indent with 0 and keeping the 10 top gap.
        narrowQuery.Children.Add(CreateStyle(x => x.OfType<WrapPanel>().Class("rowActions"),
            new Setter(Layoutable.MarginProperty, new Thickness(0, 10, 0, 0))));
        // Hides the reorder text labels at narrow widths, leaving whatever other content those
        // buttons carry.
        narrowQuery.Children.Add(CreateStyle(x => x.OfType<Border>().Class("reorder").Descendant().OfType<TextBlock>().Class("reorderLabel"),
            new Setter(Visual.IsVisibleProperty, false)));
        narrowQuery.Children.Add(CreateStyle(x => x.OfType<Border>().Class("keycap"),
            new Setter(Visual.IsVisibleProperty, false)));
        Styles.Add(narrowQuery);
    }

    /// <summary>
    /// Avalonia passes the lambda a null starting selector, from which the chain builds the full
    /// selector; setters are copied in the order given.
    /// </summary>
    private static Style CreateStyle(Func<Selector?, Selector> selector, params SetterBase[] setters)
    {
        var style = new Style(selector);
        foreach (var setter in setters)
        {
            style.Setters.Add(setter);
        }
        return style;
    }

    /// <summary>
    /// A DynamicResourceExtension resolves the key when the style applies and keeps tracking it, so
    /// styled brushes follow resource changes the same way BindResource does for direct values.
    /// </summary>
    private static Setter ResourceSetter(AvaloniaProperty property, string key) =>
        new(property, new DynamicResourceExtension(key));

    /// <summary>
    /// The resource observable is resolved from this control outward and pushes a new value
    /// whenever the resource under the key changes.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key));

    /// <summary>
    /// A path-only binding resolves against the target's inherited DataContext, using the
    /// property's default binding mode.
    /// </summary>
    private static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path) =>
        target.Bind(property, new Binding(path));
}
