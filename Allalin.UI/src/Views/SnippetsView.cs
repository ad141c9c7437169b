/*
 * Builds the whole snippets page in code. Populate first adds theme-aware styles to the view, then
 * creates a header, a toolbar, a status bar, a body with a side panel and a main area, and a
 * footer. Every control is wired to view-model properties and commands through string-path
 * bindings, which resolve against the DataContext the view inherits. Brushes go through Resource
 * so they follow resource changes, while icons are read once through FindIcon as each control is
 * created. Named controls are recorded by the local Register helper in one NameScope, which is
 * attached to the view and completed only after the last element is built.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class SnippetsView : UserControl
{
    /// <summary>
    /// Wraps a resource key in a dynamic lookup. Setters and bindings that use it re-resolve the
    /// brush whenever the resource changes, for example on a theme switch, instead of capturing the
    /// value once.
    /// </summary>
    private static DynamicResourceExtension Resource(string key) => new DynamicResourceExtension(key);

    /// <summary>
    /// Resolves an icon geometry once, at build time. It asks the view's own resource lookup first
    /// and falls back to the application resources when that fails. The result is null when neither
    /// has the key, or when the value found is not a Geometry. A PathIcon with null Data draws
    /// nothing. Because the result is assigned rather than bound, replacing the resource later does
    /// not reach icons already built.
    /// </summary>
    private static Geometry? FindIcon(SnippetsView view, string key)
    {
        // The out variable from the first call is reused by the second. When Application.Current
        // is null, the null-conditional yields null, the comparison with true is false, and
        // execution falls through to return null.
        if (view.TryFindResource(key, out var value) || Application.Current?.TryFindResource(key, out value) == true)
        {
            return value as Geometry;
        }

        return null;
    }

    /// <summary>
    /// Builds the entire visual tree of the view and attaches it. serviceProvider is only forwarded
    /// to the ListTemplates builders for item panels and item templates. Order matters at both
    /// ends. The styles and the deferred card template must be registered before the two snippet
    /// lists look the template up. The name scope is attached and completed only after the final
    /// Register call.
    /// </summary>
    private static void Populate(IServiceProvider serviceProvider, SnippetsView view)
    {
        // Collects every named element. It stays detached from the view until the end of Populate.
        var nameScope = new NameScope();

        // Sets the element's Name and records the element in the shared scope under the same
        // string. NameScope rejects a different element under a name that is already registered,
        // so each name passed here must be unique within this view.
        void Register(StyledElement element, string name)
        {
            element.Name = name;
            nameScope.Register(name, element);
        }

        // An ARGB value whose alpha byte is zero, which gives a fully transparent brush. This one
        // instance is shared by the segment-button, filter-chip and scope-row styles to clear
        // their backgrounds.
        var transparent = new ImmutableSolidColorBrush(0x00FFFFFFu);

        // The view background is bound dynamically, so it follows the dashboard background
        // resource when that resource changes.
        view.Bind(TemplatedControl.BackgroundProperty, Resource("AllalinDashboardBackgroundBrush"));

        // Styles are added in sequence, and among matching styles of equal weight the later one
        // overrides the earlier one. That is why each 'selected' variant below follows its base
        // style, so its brushes win while the class is present. This 'segments' border frames the
        // list/grid switch built in the toolbar.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("segments"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("AllalinInsetBackgroundBrush")),
                new Setter(Border.BorderBrushProperty, Resource("AllalinCardBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Decorator.PaddingProperty, new Thickness(2))
            }
        });
        // Buttons anywhere inside a segments border lose their chrome and their minimum height.
        // This lets them sit tightly within the frame's 2-pixel padding.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("segments").Descendant().OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 4, 8, 4)),
                new Setter(Layoutable.MinHeightProperty, 0d)
            }
        });
        // The selected segment takes the card background. The class is toggled by the BindClass
        // calls on the two layout buttons further down.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("segments").Descendant().OfType<Button>().Class("selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("AllalinCardBackgroundBrush"))
            }
        });
        // The style lives on the view, so it matches every button with the filterChip class
        // anywhere inside it, including buttons created by item templates.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("filterChip"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 4, 10, 4)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 2, 6, 2))
            }
        });
        // A selected chip uses the accent brush as its fill and the alt-high brush as its text.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("filterChip").Class("selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("SystemControlForegroundAccentBrush")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("SystemControlForegroundAltHighBrush"))
            }
        });
        // A setter on the button itself does not reach the presenter when the button template
        // styles that presenter directly on hover. The selector therefore goes through the
        // template to PART_ContentPresenter, which keeps the accent fill and text while the
        // pointer is over a selected chip.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("filterChip").Class("selected").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("SystemControlForegroundAccentBrush")),
                new Setter(ContentPresenter.ForegroundProperty, Resource("SystemControlForegroundAltHighBrush"))
            }
        });
        // Tag filters are rounded, outlined pills. The right and bottom margins of 6 leave a gap
        // beside and below each chip within its panel.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("tagFilter"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("AllalinInsetBackgroundBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("AllalinCardBorderBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(11)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 2, 8, 2)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 6, 6))
            }
        });
        // A selected tag switches to the accent tint fill, with accent-colored border and text.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("tagFilter").Class("selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("AllalinAccentTintBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("SystemControlForegroundAccentBrush")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("SystemControlForegroundAccentBrush"))
            }
        });
        // Scope rows stretch both the button and its content across the side card, so the whole
        // row width is clickable and the content fills it.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("scopeRow"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 6, 8, 6)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)
            }
        });
        // The selected scope row uses the accent tint and accent text, matching the selected tag
        // style.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("scopeRow").Class("selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("AllalinAccentTintBrush")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("SystemControlForegroundAccentBrush"))
            }
        });
        // Buttons with the danger class get the error tint, with an error-colored border and text,
        // at all times and not only on hover.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("danger"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("AllalinStatusErrorTintBrush")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("AllalinStatusErrorBrush")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("AllalinStatusErrorBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 6, 12, 6))
            }
        });
        // Same template-level hover override as for selected chips. Without it, hovering a danger
        // button would show the template's own hover brushes instead of the error colors.
        view.Styles.Add(new Style(x => x.OfType<Button>().Class("danger").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("AllalinStatusErrorTintBrush")),
                new Setter(ContentPresenter.BorderBrushProperty, Resource("AllalinStatusErrorBrush")),
                new Setter(ContentPresenter.ForegroundProperty, Resource("AllalinStatusErrorBrush"))
            }
        });
        // Bordered inset panel for code text, with extra horizontal padding of 12 against 8
        // vertically.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("codeBlock"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("AllalinInsetBackgroundBrush")),
                new Setter(Border.BorderBrushProperty, Resource("AllalinCardBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Decorator.PaddingProperty, new Thickness(12, 8, 12, 8))
            }
        });
        // Small rounded badge with the error tint, vertically centered within whatever row holds
        // it.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("dangerBadge"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("AllalinStatusErrorTintBrush")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Decorator.PaddingProperty, new Thickness(8, 1, 8, 1)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });
        // Text inside a danger badge takes the error brush.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("dangerBadge").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("AllalinStatusErrorBrush"))
            }
        });
        // PathIcon draws with its TemplatedControl Foreground, so icons in the badge need this
        // separate setter to turn error-colored as well.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("dangerBadge").Descendant().OfType<PathIcon>())
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Resource("AllalinStatusErrorBrush"))
            }
        });
        // Shared card look for the toolbar, packages, tags and library cards. The toolbar card
        // sets Padding 10 locally, and a local value takes priority over this style's padding of
        // 12.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("sideCard"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("AllalinCardBackgroundBrush")),
                new Setter(Border.BorderBrushProperty, Resource("AllalinCardBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Decorator.PaddingProperty, new Thickness(12))
            }
        });
        // Matched by name and class together. The status bar below is registered as StatusBar and
        // receives the error class from StatusIsError; without that class, only its inset class
        // styling applies.
        view.Styles.Add(new Style(x => x.OfType<Border>().Name("StatusBar").Class("error"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("AllalinStatusErrorTintBrush")),
                new Setter(Border.BorderBrushProperty, Resource("AllalinStatusErrorBrush"))
            }
        });
        // Targets the status text by its registered name, so only that TextBlock turns
        // error-colored, not other text in the bar.
        view.Styles.Add(new Style(x => x.OfType<Border>().Name("StatusBar").Class("error").Descendant().OfType<TextBlock>().Name("StatusText"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("AllalinStatusErrorBrush"))
            }
        });

        // This query is evaluated against the element declared as a container named SnippetsPage,
        // which is the page panel below. At widths of 620 or less, TextBlocks with the actionLabel
        // class are hidden. For example, the labels disappear at 600 wide and show again at 640.
        var narrowPage = new ContainerQuery
        {
            Name = "SnippetsPage",
            Query = StyleQueries.Width(null, StyleQueryComparisonOperator.LessThanOrEquals, 620)
        };
        narrowPage.Children.Add(new Style(x => x.OfType<TextBlock>().Class("actionLabel"))
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, false)
            }
        });
        view.Styles.Add(narrowPage);

        ((ResourceDictionary)view.Resources).AddDeferred("SnippetCardTemplate", _ => new FuncDataTemplate<SnippetCardViewModel>((_, _) => view.BuildSnippetCard()));

        // Horizontal scrolling is disabled so the page is measured against the viewport width. The
        // container query and the column hosts then see a finite width and react to it, instead of
        // the content growing sideways.
        var pageScroller = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Register(pageScroller, "PageScroller");
        view.Content = pageScroller;

        var page = new StackPanel { Margin = new Thickness(24, 20, 24, 16), Spacing = 16 };
        // Giving this panel a name and width sizing makes it the container the narrowPage query
        // measures. The name must match the query's Name exactly, or the query never applies.
        Container.SetName(page, "SnippetsPage");
        Container.SetSizing(page, ContainerSizing.Width);
        pageScroller.Content = page;

        // Header
        var header = new AdaptiveColumns { MinColumnWidth = 300, ColumnSpacing = 16, RowSpacing = 12 };
        // Holds the title block and the action buttons, using a minimum column width of 300 with
        // 16 between columns and 12 between rows.
        Register(header, "SnippetsHeader");
        page.Children.Add(header);

        var titleGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12 };
        header.Children.Add(titleGrid);

        // The icon is resolved once. A missing key leaves an empty tile.
        var titleIconTile = new Border
        {
            Classes = { "iconTile" },
            Child = new PathIcon { Data = FindIcon(view, "ConnectionManagerSnippetsIcon") }
        };
        Grid.SetColumn(titleIconTile, 0);
        titleGrid.Children.Add(titleIconTile);

        var titleStack = new StackPanel { Spacing = 2 };
        Grid.SetColumn(titleStack, 1);
        titleGrid.Children.Add(titleStack);

        var pageTitle = new TextBlock
        {
            Classes = { "h1" },
            Text = SnippetsViewModel.PageTitle,
            TextWrapping = TextWrapping.Wrap
        };
        // Heading level 1 marks the page title for heading navigation in screen readers. The
        // side-card headings below use level 2.
        AutomationProperties.SetHeadingLevel(pageTitle, 1);
        titleStack.Children.Add(pageTitle);

        titleStack.Children.Add(new TextBlock
        {
            Classes = { "muted" },
            Text = SnippetsViewModel.PageSubtitle,
            TextWrapping = TextWrapping.Wrap
        });

        var headerActions = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            ItemSpacing = 8,
            LineSpacing = 8
        };
        // The action group asks for a column width of 300, the same as the header's minimum column
        // width.
        AdaptiveColumns.SetColumnWidth(headerActions, 300);
        header.Children.Add(headerActions);

        // NewPackageCommand is also bound to the small add button in the packages card, so both
        // buttons run the same command.
        var newPackageButton = new Button { Classes = { "outlined" } };
        Register(newPackageButton, "NewPackageButton");
        newPackageButton.Bind(Button.CommandProperty, new Binding("NewPackageCommand"));
        // The content is a panel of icon and text, so the automation name is set explicitly to the
        // same visible label.
        AutomationProperties.SetName(newPackageButton, SnippetsViewModel.NewPackageText);
        ToolTip.SetTip(newPackageButton, SnippetsViewModel.NewPackageHint);
        var newPackageContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        newPackageContent.Children.Add(new PathIcon
        {
            Classes = { "glyph" },
            Data = FindIcon(view, "ConnectionManagerFolderIcon")
        });
        newPackageContent.Children.Add(new TextBlock
        {
            Text = SnippetsViewModel.NewPackageText,
            VerticalAlignment = VerticalAlignment.Center
        });
        newPackageButton.Content = newPackageContent;
        headerActions.Children.Add(newPackageButton);

        // NewSnippetCommand is shared with the button in the empty state, so both start the same
        // action.
        var newSnippetButton = new Button { Classes = { "accent" } };
        Register(newSnippetButton, "NewSnippetButton");
        newSnippetButton.Bind(Button.CommandProperty, new Binding("NewSnippetCommand"));
        AutomationProperties.SetName(newSnippetButton, SnippetsViewModel.NewSnippetText);
        ToolTip.SetTip(newSnippetButton, SnippetsViewModel.NewSnippetHint);
        var newSnippetContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        newSnippetContent.Children.Add(new PathIcon
        {
            Width = 12,
            Height = 12,
            Data = FindIcon(view, "ConnectionManagerAddIcon")
        });
        newSnippetContent.Children.Add(new TextBlock
        {
            Text = SnippetsViewModel.NewSnippetText,
            VerticalAlignment = VerticalAlignment.Center
        });
        newSnippetButton.Content = newSnippetContent;
        headerActions.Children.Add(newSnippetButton);

        // Toolbar
        var toolbarCard = new Border { Classes = { "sideCard" }, Padding = new Thickness(10) };
        page.Children.Add(toolbarCard);

        var toolbar = new AdaptiveColumns { MinColumnWidth = 240, ColumnSpacing = 12, RowSpacing = 10 };
        Register(toolbar, "SnippetsToolbar");
        toolbarCard.Child = toolbar;

        // The search box asks for a column width of 280 within the toolbar, whose minimum column
        // width is 240.
        var searchBox = new TextBox { Classes = { "field" }, VerticalAlignment = VerticalAlignment.Center };
        Register(searchBox, "SnippetSearchBox");
        AdaptiveColumns.SetColumnWidth(searchBox, 280);
        // TwoWay pushes each edit back to SearchText and also shows any value the view model
        // writes there.
        searchBox.Bind(TextBox.TextProperty, new Binding("SearchText") { Mode = BindingMode.TwoWay });
        searchBox.PlaceholderText = SnippetsViewModel.SearchPlaceholder;
        AutomationProperties.SetName(searchBox, SnippetsViewModel.SearchPlaceholder);
        // Declaring a search landmark lets assistive tools jump straight to this field.
        AutomationProperties.SetLandmarkType(searchBox, AutomationLandmarkType.Search);
        var searchIcon = new PathIcon
        {
            Width = 12,
            Height = 12,
            Margin = new Thickness(10, 0, 0, 0),
            Data = FindIcon(view, "ConnectionManagerSearchIcon")
        };
        // The search icon's color follows the medium base brush dynamically, unlike its geometry,
        // which is fixed at build time.
        searchIcon.Bind(TemplatedControl.ForegroundProperty, Resource("SystemControlForegroundBaseMediumBrush"));
        searchBox.InnerLeftContent = searchIcon;
        toolbar.Children.Add(searchBox);

        var categoryChips = new ItemsControl { VerticalAlignment = VerticalAlignment.Center };
        Register(categoryChips, "CategoryChips");
        categoryChips.Bind(ItemsControl.ItemsSourceProperty, new Binding("Categories"));
        AutomationProperties.SetName(categoryChips, SnippetsViewModel.CategoriesName);
        // Both the chip panel and each chip come from ListTemplates. The chip template ignores its
        // data and namescope arguments, so each chip relies on its SnippetCategoryFilter arriving
        // as its data context.
        categoryChips.ItemsPanel = new FuncTemplate<Panel?>(() => ListTemplates.BuildCategoryChipsPanel(serviceProvider));
        categoryChips.ItemTemplate = new FuncDataTemplate<SnippetCategoryFilter>((_, _) => ListTemplates.BuildCategoryChip(serviceProvider));
        toolbar.Children.Add(categoryChips);

        // Three columns: the label sized to its text, the combo box taking the remaining width,
        // and the layout switch sized to its buttons.
        var sortGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        AdaptiveColumns.SetColumnWidth(sortGrid, 290);
        toolbar.Children.Add(sortGrid);

        var sortLabel = new TextBlock
        {
            Classes = { "muted" },
            Text = SnippetsViewModel.SortLabel,
            VerticalAlignment = VerticalAlignment.Center
        };
        Register(sortLabel, "SortLabelText");
        Grid.SetColumn(sortLabel, 0);
        sortGrid.Children.Add(sortLabel);

        var sortBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        Register(sortBox, "SortBox");
        Grid.SetColumn(sortBox, 1);
        sortBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("SortChoices"));
        // SelectedSort is bound TwoWay, so a choice made in the box updates the view model and a
        // sort set by the view model shows here.
        sortBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedSort") { Mode = BindingMode.TwoWay });
        // The combo box takes its accessible name from the visible Sort label rather than from a
        // separate string.
        AutomationProperties.SetLabeledBy(sortBox, sortLabel);
        sortBox.ItemTemplate = new FuncDataTemplate<SnippetSortChoice>((_, _) => ListTemplates.BuildSortChoice(serviceProvider));
        sortGrid.Children.Add(sortBox);

        var layoutSegments = new Border { Classes = { "segments" } };
        Grid.SetColumn(layoutSegments, 2);
        sortGrid.Children.Add(layoutSegments);

        var layoutButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        layoutSegments.Child = layoutButtons;

        var listLayoutButton = new Button();
        Register(listLayoutButton, "ListLayoutButton");
        // BindClass adds 'selected' while IsListLayout is true and removes it while false; the
        // segment styles above key on that class. The anchor argument is passed as null.
        listLayoutButton.BindClass("selected", new Binding("IsListLayout"), null!);
        listLayoutButton.Bind(Button.CommandProperty, new Binding("ShowListCommand"));
        AutomationProperties.SetName(listLayoutButton, SnippetsViewModel.ListText);
        ToolTip.SetTip(listLayoutButton, SnippetsViewModel.ListText);
        listLayoutButton.Content = new PathIcon
        {
            Width = 12,
            Height = 12,
            Data = FindIcon(view, "ConnectionManagerListIcon")
        };
        layoutButtons.Children.Add(listLayoutButton);

        var gridLayoutButton = new Button();
        Register(gridLayoutButton, "GridLayoutButton");
        // Mirrors the list button, with the class following IsGridLayout. Which segment is
        // highlighted depends entirely on these two view-model flags.
        gridLayoutButton.BindClass("selected", new Binding("IsGridLayout"), null!);
        gridLayoutButton.Bind(Button.CommandProperty, new Binding("ShowGridCommand"));
        AutomationProperties.SetName(gridLayoutButton, SnippetsViewModel.GridText);
        ToolTip.SetTip(gridLayoutButton, SnippetsViewModel.GridText);
        gridLayoutButton.Content = new PathIcon
        {
            Width = 12,
            Height = 12,
            Data = FindIcon(view, "ConnectionManagerCardsIcon")
        };
        layoutButtons.Children.Add(gridLayoutButton);

        // Status bar
        var statusBar = new Border { Classes = { "inset" } };
        // Registered as StatusBar so the named error styles can match it. The error class follows
        // StatusIsError, and the whole bar is hidden while HasStatus is false.
        Register(statusBar, "StatusBar");
        statusBar.BindClass("error", new Binding("StatusIsError"), null!);
        statusBar.Bind(Visual.IsVisibleProperty, new Binding("HasStatus"));
        page.Children.Add(statusBar);

        var statusGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        statusBar.Child = statusGrid;

        var statusText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        Register(statusText, "StatusText");
        Grid.SetColumn(statusText, 0);
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
        // A polite live setting lets screen readers announce each new status message without
        // interrupting current speech.
        AutomationProperties.SetLiveSetting(statusText, AutomationLiveSetting.Polite);
        statusGrid.Children.Add(statusText);

        var dismissStatusButton = new Button { Classes = { "quiet" } };
        Grid.SetColumn(dismissStatusButton, 1);
        dismissStatusButton.Bind(Button.CommandProperty, new Binding("DismissStatusCommand"));
        // The dismiss button's accessible name and tooltip come from a constant on
        // TerminalSnippetsViewModel rather than SnippetsViewModel.
        AutomationProperties.SetName(dismissStatusButton, TerminalSnippetsViewModel.DismissName);
        ToolTip.SetTip(dismissStatusButton, TerminalSnippetsViewModel.DismissName);
        dismissStatusButton.Content = new PathIcon
        {
            Width = 10,
            Height = 10,
            Data = FindIcon(view, "ConnectionManagerCloseIcon")
        };
        statusGrid.Children.Add(dismissStatusButton);

        // Body
        var body = new AdaptiveColumns { MinColumnWidth = 360, ColumnSpacing = 16, RowSpacing = 16 };
        // The body holds the side panel and the main snippet area, with a minimum column width of
        // 360 and spacing of 16.
        Register(body, "SnippetsBody");
        page.Children.Add(body);

        var side = new StackPanel { Spacing = 12 };
        Register(side, "SnippetsSide");
        // The side panel asks for a column width of 250, below the body's 360 minimum.
        AdaptiveColumns.SetColumnWidth(side, 250);
        body.Children.Add(side);

        var scopeCard = new Border { Classes = { "sideCard" } };
        Register(scopeCard, "ScopeCard");
        // The card's automation name equals the visible packages heading.
        AutomationProperties.SetName(scopeCard, SnippetsViewModel.PackagesHeading);
        side.Children.Add(scopeCard);

        var scopeStack = new StackPanel { Spacing = 6 };
        scopeCard.Child = scopeStack;

        var scopeHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        scopeStack.Children.Add(scopeHeader);

        var packagesHeading = new TextBlock
        {
            Classes = { "label", "muted" },
            Text = SnippetsViewModel.PackagesHeading,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Column 0 of the star/auto grid, trimmed with an ellipsis so a long heading cannot push
        // the add button out.
        Grid.SetColumn(packagesHeading, 0);
        AutomationProperties.SetHeadingLevel(packagesHeading, 2);
        scopeHeader.Children.Add(packagesHeading);

        var addPackageButton = new Button { Classes = { "quiet" }, Padding = new Thickness(4) };
        Grid.SetColumn(addPackageButton, 1);
        Register(addPackageButton, "AddPackageButton");
        addPackageButton.Bind(Button.CommandProperty, new Binding("NewPackageCommand"));
        AutomationProperties.SetName(addPackageButton, SnippetsViewModel.NewPackageText);
        ToolTip.SetTip(addPackageButton, SnippetsViewModel.NewPackageHint);
        addPackageButton.Content = new PathIcon
        {
            Width = 10,
            Height = 10,
            Data = FindIcon(view, "ConnectionManagerAddIcon")
        };
        scopeHeader.Children.Add(addPackageButton);

        var scopeList = new ItemsControl();
        Register(scopeList, "ScopeList");
        scopeList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Scopes"));
        // Each scope row's content comes from view.BuildScopeRow. The template's arguments are
        // unused, so the row binds to its SnippetScope through data context.
        scopeList.ItemTemplate = new FuncDataTemplate<SnippetScope>((_, _) => view.BuildScopeRow());
        scopeStack.Children.Add(scopeList);

        var tagCard = new Border { Classes = { "sideCard" } };
        Register(tagCard, "TagCard");
        // The whole tag card is hidden while HasTagFilters is false.
        tagCard.Bind(Visual.IsVisibleProperty, new Binding("HasTagFilters"));
        side.Children.Add(tagCard);

        var tagStack = new StackPanel { Spacing = 8 };
        tagCard.Child = tagStack;

        var tagHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        tagStack.Children.Add(tagHeader);

        var tagsHeading = new TextBlock
        {
            Classes = { "label", "muted" },
            Text = SnippetsViewModel.TagsHeading,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(tagsHeading, 0);
        AutomationProperties.SetHeadingLevel(tagsHeading, 2);
        tagHeader.Children.Add(tagsHeading);

        var clearTagsButton = new Button
        {
            Classes = { "quiet" },
            Padding = new Thickness(4, 2, 4, 2),
            Content = SnippetsViewModel.ClearText
        };
        Grid.SetColumn(clearTagsButton, 1);
        Register(clearTagsButton, "ClearTagsButton");
        clearTagsButton.Bind(Button.CommandProperty, new Binding("ClearTagsCommand"));
        // The Clear button appears only while IsFilteringByTags is true, so it is absent when no
        // tag is active.
        clearTagsButton.Bind(Visual.IsVisibleProperty, new Binding("IsFilteringByTags"));
        ToolTip.SetTip(clearTagsButton, SnippetsViewModel.ClearTagsHint);
        tagHeader.Children.Add(clearTagsButton);

        var tagFilterList = new ItemsControl();
        Register(tagFilterList, "TagFilterList");
        tagFilterList.Bind(ItemsControl.ItemsSourceProperty, new Binding("TagFilters"));
        AutomationProperties.SetName(tagFilterList, SnippetsViewModel.TagsHeading);
        tagFilterList.ItemsPanel = new FuncTemplate<Panel?>(() => ListTemplates.BuildTagFiltersPanel(serviceProvider));
        // Like the category chips, both the panel and each tag item are built by ListTemplates
        // from the shared service provider.
        tagFilterList.ItemTemplate = new FuncDataTemplate<SnippetTagFilter>((_, _) => ListTemplates.BuildTagFilter(serviceProvider));
        tagStack.Children.Add(tagFilterList);

        var libraryCard = new Border { Classes = { "sideCard" } };
        Register(libraryCard, "LibraryCard");
        side.Children.Add(libraryCard);

        var libraryStack = new StackPanel { Spacing = 6 };
        libraryCard.Child = libraryStack;

        var libraryHeading = new TextBlock
        {
            Classes = { "label", "muted" },
            Text = SnippetsViewModel.LibraryHeading
        };
        AutomationProperties.SetHeadingLevel(libraryHeading, 2);
        libraryStack.Children.Add(libraryHeading);

        // The four lines show SnippetCountText, PackageCountText, TotalRunsText and
        // AskFirstCountText, in that sequence. The binding paths, not the local variable names,
        // decide which text appears.
        var snippetCountText = new TextBlock();
        snippetCountText.Bind(TextBlock.TextProperty, new Binding("SnippetCountText"));
        libraryStack.Children.Add(snippetCountText);

        var packageCountText = new TextBlock();
        packageCountText.Bind(TextBlock.TextProperty, new Binding("PackageCountText"));
        libraryStack.Children.Add(packageCountText);

        var tagCountText = new TextBlock();
        tagCountText.Bind(TextBlock.TextProperty, new Binding("TotalRunsText"));
        libraryStack.Children.Add(tagCountText);

        var libraryDetailText = new TextBlock();
        libraryDetailText.Bind(TextBlock.TextProperty, new Binding("AskFirstCountText"));
        libraryStack.Children.Add(libraryDetailText);

        libraryStack.Children.Add(new TextBlock
        {
            Classes = { "caption", "muted" },
            Text = SnippetsViewModel.TerminalPanelHint,
            TextWrapping = TextWrapping.Wrap
        });

        var main = new StackPanel { Spacing = 12 };
        Register(main, "SnippetsMain");
        body.Children.Add(main);

        // The empty state and the no-match state have independent flags, IsEmpty and HasNoMatch.
        // This view shows each one whenever its flag is true, so keeping them exclusive depends on
        // the view model's values.
        var emptyState = new Border { Classes = { "card" }, Padding = new Thickness(32) };
        Register(emptyState, "EmptyState");
        emptyState.Bind(Visual.IsVisibleProperty, new Binding("IsEmpty"));
        main.Children.Add(emptyState);

        var emptyStack = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
        emptyState.Child = emptyStack;

        emptyStack.Children.Add(new Border
        {
            Classes = { "iconTile" },
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new PathIcon { Data = FindIcon(view, "ConnectionManagerSnippetsIcon") }
        });
        emptyStack.Children.Add(new TextBlock
        {
            Classes = { "h2" },
            Text = SnippetsViewModel.EmptyTitle,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        emptyStack.Children.Add(new TextBlock
        {
            Classes = { "muted" },
            Text = SnippetsViewModel.EmptyText,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 460
        });

        var emptyNewSnippetButton = new Button
        {
            Classes = { "accent" },
            HorizontalAlignment = HorizontalAlignment.Center,
            Content = SnippetsViewModel.NewSnippetText
        };
        // A third entry point to NewSnippetCommand, placed in the empty state.
        Register(emptyNewSnippetButton, "EmptyNewSnippetButton");
        emptyNewSnippetButton.Bind(Button.CommandProperty, new Binding("NewSnippetCommand"));
        emptyStack.Children.Add(emptyNewSnippetButton);

        var noMatchState = new Border { Classes = { "card" } };
        Register(noMatchState, "NoMatchState");
        noMatchState.Bind(Visual.IsVisibleProperty, new Binding("HasNoMatch"));
        main.Children.Add(noMatchState);

        var noMatchStack = new StackPanel { Spacing = 8 };
        noMatchState.Child = noMatchStack;

        var noMatchText = new TextBlock
        {
            Text = SnippetsViewModel.NoMatchText,
            TextWrapping = TextWrapping.Wrap
        };
        // The no-match message is marked polite-live so screen readers announce it when it
        // appears.
        AutomationProperties.SetLiveSetting(noMatchText, AutomationLiveSetting.Polite);
        noMatchStack.Children.Add(noMatchText);

        var clearFiltersButton = new Button
        {
            Classes = { "outlined" },
            Content = SnippetsViewModel.ClearFiltersText
        };
        Register(clearFiltersButton, "ClearFiltersButton");
        // ClearFiltersCommand is the recovery path offered when the filters hide every snippet.
        clearFiltersButton.Bind(Button.CommandProperty, new Binding("ClearFiltersCommand"));
        noMatchStack.Children.Add(clearFiltersButton);

        // The list and the grid share VisibleSnippets and the same card template; only the items
        // panel and the visibility flag differ. Both controls stay in the tree, and switching
        // layout only flips IsVisible.
        var snippetList = new ItemsControl();
        Register(snippetList, "SnippetList");
        snippetList.Bind(ItemsControl.ItemsSourceProperty, new Binding("VisibleSnippets"));
        // This lookup runs the deferred factory registered on the view's resources, creating a
        // FuncDataTemplate that builds each card with view.BuildSnippetCard. The 'as' cast yields
        // null if the key resolves to something other than a data template.
        snippetList.ItemTemplate = view.FindResource("SnippetCardTemplate") as IDataTemplate;
        AutomationProperties.SetName(snippetList, SnippetsViewModel.SnippetListName);
        snippetList.Bind(Visual.IsVisibleProperty, new Binding("IsListLayout"));
        snippetList.ItemsPanel = new FuncTemplate<Panel?>(() => ListTemplates.BuildListPanel(serviceProvider));
        main.Children.Add(snippetList);

        var snippetGrid = new ItemsControl();
        Register(snippetGrid, "SnippetGrid");
        snippetGrid.Bind(ItemsControl.ItemsSourceProperty, new Binding("VisibleSnippets"));
        // Uses the same SnippetCardTemplate key as the list, so both layouts build their cards
        // through the same method.
        snippetGrid.ItemTemplate = view.FindResource("SnippetCardTemplate") as IDataTemplate;
        AutomationProperties.SetName(snippetGrid, SnippetsViewModel.SnippetListName);
        snippetGrid.Bind(Visual.IsVisibleProperty, new Binding("IsGridLayout"));
        snippetGrid.ItemsPanel = new FuncTemplate<Panel?>(() => ListTemplates.BuildGridPanel(serviceProvider));
        // Scoped to the grid's own Styles, so item presenters in the grid get 12-pixel right and
        // bottom gaps while the list layout keeps its items flush.
        snippetGrid.Styles.Add(new Style(x => x.OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 12, 12))
            }
        });
        main.Children.Add(snippetGrid);

        // Footer
        var footer = new WrapPanel { ItemSpacing = 16, LineSpacing = 4 };
        // The footer is a wrap panel, with 16 pixels between items and 4 between lines.
        Register(footer, "SnippetsFooter");
        page.Children.Add(footer);

        var storedLocally = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // A small dot drawn with the onlineDot class sits before the stored-locally caption.
        storedLocally.Children.Add(new Ellipse { Classes = { "onlineDot" } });
        storedLocally.Children.Add(new TextBlock
        {
            Classes = { "caption", "muted" },
            Text = SnippetsViewModel.StoredLocallyText,
            VerticalAlignment = VerticalAlignment.Center
        });
        footer.Children.Add(storedLocally);

        var footerCountText = new TextBlock { Classes = { "caption", "muted" } };
        // Repeats the SnippetCountText binding from the library card, so both show the same count.
        footerCountText.Bind(TextBlock.TextProperty, new Binding("SnippetCountText"));
        footer.Children.Add(footerCountText);

        var footerFilterText = new TextBlock { Classes = { "caption", "muted" } };
        footerFilterText.Bind(TextBlock.TextProperty, new Binding("ShowingText"));
        // The showing text appears only while IsFiltered is true. Otherwise the footer shows just
        // the total count.
        footerFilterText.Bind(Visual.IsVisibleProperty, new Binding("IsFiltered"));
        footer.Children.Add(footerFilterText);

        // Attaching the scope only after building means name lookups on the view can find every
        // registered element. Complete then marks the scope finished: lookups waiting on it
        // resolve, and later registrations are refused, so any new Register call must come before
        // these two lines.
        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();
    }
}
