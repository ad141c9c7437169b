/*
 * Builds the transfer queue drawer's visual tree in code: BuildLayout makes a four-row grid and
 * fills it, top to bottom, with a header (tabs, failed-item search, bulk-action buttons), a
 * failure notice bar, an action message bar and the queue pane. Controls take their text,
 * visibility, commands and accessible names from bindings on the DataContext, so the layout reacts
 * to view-model changes without code-behind handlers here. The builders share one NameScope and
 * register each named control in it; BuildLayout then attaches the scope to the drawer and
 * completes it. AddStyles runs first, so the class-based styles are on the drawer before any child
 * is added.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views
{
    public partial class TransferQueueDrawer : UserControl
    {
        /// <summary>
        /// Must run once, before the drawer is used. Running it again would replace Content and add
        /// a second copy of every style.
        /// </summary>
        private void BuildLayout()
        {
            // One scope is passed to every builder so all named controls land in the same table.
            // Registering a name twice with different controls throws, so each Register call uses
            // a distinct name.
            var nameScope = new NameScope();

            AddStyles();

            // The three Auto rows size to their content; a bar bound to IsVisible false is not
            // measured, so it takes no height. The star row gives the queue pane all remaining
            // height.
            var root = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*")
            };
            Content = root;

            // Each builder sets its own Grid.Row (0 to 3), so the row a control lands in comes
            // from the builder, not from the order of these Add calls.
            root.Children.Add(BuildHeader(nameScope));
            root.Children.Add(BuildFailureNoticeBar(nameScope));
            root.Children.Add(BuildActionMessageBar(nameScope));
            root.Children.Add(BuildQueuePane(nameScope));

            // The scope is attached and completed only after every builder has registered its
            // names. Registering after Complete is not allowed, so any new named control must be
            // added inside a builder.
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Styles added later in the collection win over earlier ones for the same property, which
        /// is how the state styles below override the plain "badge" style.
        /// </summary>
        private void AddStyles()
        {
            // Base look for a status badge. The 74 minimum width keeps short labels from making
            // badges of uneven width.
            Styles.Add(new Style(x => x.OfType<Border>().Class("badge"))
            {
                Setters =
                {
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
                    new Setter(Decorator.PaddingProperty, new Thickness(8, 1, 8, 1)),
                    new Setter(Layoutable.MinWidthProperty, 74d),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    ResourceSetter(Border.BackgroundProperty, "AllalinInsetBackgroundBrush"),
                    ResourceSetter(Border.BorderBrushProperty, "AllalinCardBorderBrush")
                }
            });

            // Child() matches only a TextBlock that is the Border's direct child. A TextBlock
            // wrapped in another panel inside the badge would keep its default foreground.
            Styles.Add(new Style(x => x.OfType<Border>().Class("badge").Child().OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center),
                    ResourceSetter(TextBlock.ForegroundProperty, "SystemControlForegroundBaseMediumBrush")
                }
            });

            // Matches a Border carrying both "badge" and "active". It replaces background and
            // border brush, so an active badge shows the accent tint with an accent outline.
            Styles.Add(new Style(x => x.OfType<Border>().Class("badge").Class("active"))
            {
                Setters =
                {
                    ResourceSetter(Border.BackgroundProperty, "AllalinAccentTintBrush"),
                    ResourceSetter(Border.BorderBrushProperty, "SystemControlForegroundAccentBrush")
                }
            });

            Styles.Add(new Style(x => x.OfType<Border>().Class("badge").Class("active").Child().OfType<TextBlock>())
            {
                Setters =
                {
                    ResourceSetter(TextBlock.ForegroundProperty, "SystemControlForegroundAccentBrush")
                }
            });

            // Only the border brush changes here, so a completed badge keeps the inset background
            // from the base style and gains the online-status outline. For example, a Border with
            // classes "badge completed" gets the inset background, the online border brush and,
            // through the next style, online-colored text.
            Styles.Add(new Style(x => x.OfType<Border>().Class("badge").Class("completed"))
            {
                Setters =
                {
                    ResourceSetter(Border.BorderBrushProperty, "AllalinStatusOnlineBrush")
                }
            });

            Styles.Add(new Style(x => x.OfType<Border>().Class("badge").Class("completed").Child().OfType<TextBlock>())
            {
                Setters =
                {
                    ResourceSetter(TextBlock.ForegroundProperty, "AllalinStatusOnlineBrush")
                }
            });

            // Same pattern as "completed": the background stays at the base value, and only the
            // outline and the text take the error brush.
            Styles.Add(new Style(x => x.OfType<Border>().Class("badge").Class("failed"))
            {
                Setters =
                {
                    ResourceSetter(Border.BorderBrushProperty, "SystemControlErrorTextForegroundBrush")
                }
            });

            Styles.Add(new Style(x => x.OfType<Border>().Class("badge").Class("failed").Child().OfType<TextBlock>())
            {
                Setters =
                {
                    ResourceSetter(TextBlock.ForegroundProperty, "SystemControlErrorTextForegroundBrush")
                }
            });

            // Shared frame for both message bars. The bottom margin of 8 separates stacked bars
            // from each other and from the queue pane.
            Styles.Add(new Style(x => x.OfType<Border>().Class("notice"))
            {
                Setters =
                {
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 8)),
                    new Setter(Decorator.PaddingProperty, new Thickness(10, 6, 10, 6)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    ResourceSetter(Border.BackgroundProperty, "AllalinCardBackgroundBrush"),
                    ResourceSetter(Border.BorderBrushProperty, "AllalinCardBorderBrush")
                }
            });

            // Adds the error outline on top of the "notice" frame; the failure bar carries both
            // classes, the action message bar only "notice".
            Styles.Add(new Style(x => x.OfType<Border>().Class("notice").Class("failure"))
            {
                Setters =
                {
                    ResourceSetter(Border.BorderBrushProperty, "SystemControlErrorTextForegroundBrush")
                }
            });

            // Fixed 26 by 26 tile. Descendant() in the next style reaches a PathIcon at any depth
            // inside the tile, unlike the Child() selectors used for badges.
            Styles.Add(new Style(x => x.OfType<Border>().Class("directionTile"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 26d),
                    new Setter(Layoutable.HeightProperty, 26d),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    ResourceSetter(Border.BackgroundProperty, "AllalinAccentTintBrush")
                }
            });

            Styles.Add(new Style(x => x.OfType<Border>().Class("directionTile").Descendant().OfType<PathIcon>())
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 12d),
                    new Setter(Layoutable.HeightProperty, 12d),
                    ResourceSetter(TemplatedControl.ForegroundProperty, "SystemControlForegroundAccentBrush")
                }
            });

            // MinHeight is set together with Height because a Height below MinHeight is clamped up
            // to MinHeight. Both at 4 keep the bar a thin strip.
            Styles.Add(new Style(x => x.OfType<ProgressBar>().Class("rowProgress"))
            {
                Setters =
                {
                    new Setter(Layoutable.MinHeightProperty, 4d),
                    new Setter(Layoutable.HeightProperty, 4d),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(2))
                }
            });

            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("notice"))
            {
                Setters =
                {
                    ResourceSetter(TextBlock.ForegroundProperty, "SystemControlForegroundBaseMediumBrush")
                }
            });
        }

        /// <summary>
        /// Column 0 holds the tab strip and columns 1 to 4 hold the search panel and the three bulk
        /// buttons. With "*" first, the tabs get whatever width the Auto columns leave over.
        /// </summary>
        private Grid BuildHeader(NameScope nameScope)
        {
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,Auto"),
                ColumnSpacing = 6,
                Margin = new Thickness(0, 0, 0, 8)
            };
            Grid.SetRow(header, 0);

            // Name is set on the control and also registered in the scope. The scope entry is what
            // name lookups through the drawer resolve.
            var tabStrip = new ListBox { Name = "TabStrip" };
            nameScope.Register("TabStrip", tabStrip);
            Grid.SetColumn(tabStrip, 0);
            tabStrip.Classes.Add("underlineTabs");
            tabStrip.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tabs"));
            // TwoWay means a click on a tab writes SelectedTabItem back, and a change to
            // SelectedTabItem in the view model moves the selection in the strip.
            tabStrip.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedTabItem") { Mode = BindingMode.TwoWay });
            tabStrip.Bind(AutomationProperties.NameProperty, new Binding("TabsName"));
            // Horizontal scrolling appears only when the tabs overflow the width; vertical
            // scrolling is disabled, so the strip is never scrollable up and down.
            ScrollViewer.SetHorizontalScrollBarVisibility(tabStrip, ScrollBarVisibility.Auto);
            ScrollViewer.SetVerticalScrollBarVisibility(tabStrip, ScrollBarVisibility.Disabled);
            // These setters apply to each generated ListBoxItem, whose DataContext is its tab
            // item, so "Label" is read from the tab rather than from the drawer's DataContext.
            tabStrip.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(AutomationProperties.NameProperty, new Binding("Label"))
                }
            });
            tabStrip.ItemsPanel = new FuncTemplate<Panel?>(CreateHorizontalItemsPanel);
            // The data template applies only to TransferQueueTabViewModel items and ignores both
            // arguments. The controls CreateGroupHeader returns bind through the inherited
            // DataContext.
            tabStrip.ItemTemplate = new FuncDataTemplate<TransferQueueTabViewModel>((_, _) => CreateGroupHeader());
            header.Children.Add(tabStrip);

            var failedSearchPanel = new StackPanel
            {
                Name = "FailedSearchPanel",
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            nameScope.Register("FailedSearchPanel", failedSearchPanel);
            Grid.SetColumn(failedSearchPanel, 1);
            // The whole search area, including its clear button, is shown only while the failed
            // tab is selected.
            failedSearchPanel.Bind(IsVisibleProperty, new Binding("IsFailedTabSelected"));

            var failedSearchBox = new TextBox
            {
                Name = "FailedSearchBox",
                Width = 200,
                MinHeight = 30
            };
            nameScope.Register("FailedSearchBox", failedSearchBox);
            failedSearchBox.Classes.Add("field");
            // TwoWay pushes each edit of the box into FailedSearchTerm, and clearing the term in
            // the view model empties the box.
            failedSearchBox.Bind(TextBox.TextProperty, new Binding("FailedSearchTerm") { Mode = BindingMode.TwoWay });
            failedSearchBox.Bind(TextBox.PlaceholderTextProperty, new Binding("SearchFailedPlaceholder"));
            failedSearchBox.Bind(AutomationProperties.NameProperty, new Binding("SearchFailedPlaceholder"));
            // The search landmark type lets assistive tools jump straight to this box; the
            // placeholder text doubles as its accessible name and tooltip.
            AutomationProperties.SetLandmarkType(failedSearchBox, AutomationLandmarkType.Search);
            failedSearchBox.Bind(ToolTip.TipProperty, new Binding("SearchFailedPlaceholder"));

            // The icon geometry is read once while building, so a later change to that resource
            // does not update it. "as Geometry" gives null when the key is missing or holds
            // another type, leaving the icon without a shape.
            var searchIcon = new PathIcon
            {
                Margin = new Thickness(10, 0, 0, 0),
                Data = FindStaticResource("ConnectionManagerSearchIcon") as Geometry
            };
            searchIcon.Classes.Add("glyph");
            // The foreground follows the resource observable, so the glyph recolors when the
            // resource changes, for example on a theme switch.
            searchIcon.Bind(TemplatedControl.ForegroundProperty, searchIcon.GetResourceObservable("SystemControlForegroundBaseMediumBrush"));
            // InnerLeftContent places the icon inside the text box frame, left of the typed text.
            failedSearchBox.InnerLeftContent = searchIcon;
            failedSearchPanel.Children.Add(failedSearchBox);

            var clearFailedSearchButton = new Button { Name = "ClearFailedSearchButton" };
            nameScope.Register("ClearFailedSearchButton", clearFailedSearchButton);
            clearFailedSearchButton.Classes.Add("quiet");
            clearFailedSearchButton.Bind(AutomationProperties.NameProperty, new Binding("ClearSearchName"));
            clearFailedSearchButton.Bind(ToolTip.TipProperty, new Binding("ClearSearchName"));
            clearFailedSearchButton.Bind(Button.CommandProperty, new Binding("ClearFailedSearchCommand"));
            // The clear button appears only while a search term is active, so an empty box shows
            // no clear control.
            clearFailedSearchButton.Bind(IsVisibleProperty, new Binding("IsSearchingFailed"));
            var clearSearchIcon = new PathIcon
            {
                Data = FindStaticResource("ConnectionManagerCloseIcon") as Geometry
            };
            clearSearchIcon.Classes.Add("glyph");
            clearFailedSearchButton.Content = clearSearchIcon;
            failedSearchPanel.Children.Add(clearFailedSearchButton);

            header.Children.Add(failedSearchPanel);

            // The column numbers 2, 3 and 4 passed here must match the Auto columns of the header
            // grid.
            header.Children.Add(CreateHeaderButton(nameScope, "CancelAllButton", 2,
                "CancelAllText", "CancelAllCommand", "CancelAllHint"));
            header.Children.Add(CreateHeaderButton(nameScope, "ClearCompletedButton", 3,
                "ClearCompletedText", "ClearCompletedCommand", "ClearCompletedHint"));
            header.Children.Add(CreateHeaderButton(nameScope, "ClearFailedButton", 4,
                "ClearFailedText", "ClearFailedCommand", "ClearFailedHint"));

            return header;
        }

        /// <summary>
        /// The last three arguments are binding paths on the DataContext, not literal text. Binding
        /// Command lets the button follow the command's CanExecute, so a bulk action that has
        /// nothing to act on can show as disabled.
        /// </summary>
        private static Button CreateHeaderButton(NameScope nameScope, string name, int column,
            string contentPath, string commandPath, string tooltipPath)
        {
            var button = new Button { Name = name };
            nameScope.Register(name, button);
            Grid.SetColumn(button, column);
            button.Classes.Add("outlined");
            button.Classes.Add("compact");
            button.Bind(ContentControl.ContentProperty, new Binding(contentPath));
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            button.Bind(ToolTip.TipProperty, new Binding(tooltipPath));
            return button;
        }

        /// <summary>
        /// Row 1 of the root grid. The bar is hidden whenever HasFailureNotice is false, and its
        /// Auto row then takes no space.
        /// </summary>
        private static Border BuildFailureNoticeBar(NameScope nameScope)
        {
            var bar = new Border { Name = "FailureNoticeBar" };
            nameScope.Register("FailureNoticeBar", bar);
            Grid.SetRow(bar, 1);
            bar.Classes.Add("notice");
            bar.Classes.Add("failure");
            bar.Bind(IsVisibleProperty, new Binding("HasFailureNotice"));

            // Text takes the star column and wraps, while both buttons keep their natural width at
            // the right edge.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                ColumnSpacing = 8
            };
            bar.Child = grid;

            var text = new TextBlock
            {
                Name = "FailureNoticeText",
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            nameScope.Register("FailureNoticeText", text);
            Grid.SetColumn(text, 0);
            text.Bind(TextBlock.TextProperty, new Binding("FailureNotice"));
            // Assertive asks screen readers to announce a new failure notice at once, interrupting
            // other speech. The action message bar and the empty-state text use Polite instead.
            AutomationProperties.SetLiveSetting(text, AutomationLiveSetting.Assertive);
            // The text gets the error brush through a resource observable; the notice styles color
            // only the Border, not this text.
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("SystemControlErrorTextForegroundBrush"));
            grid.Children.Add(text);

            var showFailedButton = new Button { Name = "ShowFailedButton" };
            nameScope.Register("ShowFailedButton", showFailedButton);
            Grid.SetColumn(showFailedButton, 1);
            showFailedButton.Classes.Add("outlined");
            showFailedButton.Classes.Add("compact");
            showFailedButton.Bind(ContentControl.ContentProperty, new Binding("ShowFailedText"));
            showFailedButton.Bind(Button.CommandProperty, new Binding("ShowFailedCommand"));
            showFailedButton.Bind(ToolTip.TipProperty, new Binding("ShowFailedHint"));
            grid.Children.Add(showFailedButton);

            // This button has no name and is not registered, so it cannot be found through the
            // scope; it works only through its bindings.
            var dismissButton = new Button();
            Grid.SetColumn(dismissButton, 2);
            dismissButton.Classes.Add("quiet");
            dismissButton.Classes.Add("compact");
            dismissButton.Bind(ContentControl.ContentProperty, new Binding("DismissText"));
            dismissButton.Bind(AutomationProperties.NameProperty, new Binding("DismissFailureNoticeName"));
            dismissButton.Bind(Button.CommandProperty, new Binding("DismissFailureNoticeCommand"));
            dismissButton.Bind(ToolTip.TipProperty, new Binding("DismissFailureNoticeHint"));
            grid.Children.Add(dismissButton);

            return bar;
        }

        /// <summary>
        /// Same structure as the failure bar, but with a single dismiss button and no "failure"
        /// class, so it keeps the default card outline.
        /// </summary>
        private static Border BuildActionMessageBar(NameScope nameScope)
        {
            var bar = new Border { Name = "ActionMessageBar" };
            nameScope.Register("ActionMessageBar", bar);
            Grid.SetRow(bar, 2);
            bar.Classes.Add("notice");
            // Shown only while HasActionMessage is true. Its visibility is independent of the
            // failure bar, so both bars can be on screen together.
            bar.Bind(IsVisibleProperty, new Binding("HasActionMessage"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 8
            };
            bar.Child = grid;

            var text = new TextBlock
            {
                Name = "ActionMessageText",
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            nameScope.Register("ActionMessageText", text);
            Grid.SetColumn(text, 0);
            text.Bind(TextBlock.TextProperty, new Binding("ActionMessage"));
            AutomationProperties.SetLiveSetting(text, AutomationLiveSetting.Polite);
            grid.Children.Add(text);

            var dismissButton = new Button();
            Grid.SetColumn(dismissButton, 1);
            dismissButton.Classes.Add("quiet");
            dismissButton.Classes.Add("compact");
            dismissButton.Bind(ContentControl.ContentProperty, new Binding("DismissText"));
            dismissButton.Bind(AutomationProperties.NameProperty, new Binding("DismissMessageName"));
            dismissButton.Bind(Button.CommandProperty, new Binding("DismissActionMessageCommand"));
            grid.Children.Add(dismissButton);

            return bar;
        }

        /// <summary>
        /// Fills the star row. The empty-state panel and the queue list share one cell, and
        /// opposite visibility bindings make sure only one of them shows.
        /// </summary>
        private Border BuildQueuePane(NameScope nameScope)
        {
            var pane = new Border();
            Grid.SetRow(pane, 3);
            pane.Classes.Add("pane");

            // A plain Panel lays its children on top of each other, letting the two states swap in
            // place without changing the pane's size.
            var panel = new Panel();
            pane.Child = panel;

            var emptyStatePanel = new StackPanel
            {
                Name = "EmptyStatePanel",
                Spacing = 8,
                Margin = new Thickness(16, 12, 16, 12),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            nameScope.Register("EmptyStatePanel", emptyStatePanel);
            // For example, when the selected tab has no items, IsSelectedTabEmpty is true: this
            // panel shows and the list, bound to the negated value, hides.
            emptyStatePanel.Bind(IsVisibleProperty, new Binding("IsSelectedTabEmpty"));

            // The icon geometry comes from FindStaticResource and is fixed once built, as with the
            // search icon.
            var iconTile = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                CornerRadius = new CornerRadius(18),
                Child = new PathIcon
                {
                    Data = FindStaticResource("ConnectionManagerTransferIcon") as Geometry
                }
            };
            iconTile.Classes.Add("iconTile");
            emptyStatePanel.Children.Add(iconTile);

            var emptyState = new TextBlock
            {
                Name = "EmptyState",
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            nameScope.Register("EmptyState", emptyState);
            emptyState.Classes.Add("muted");
            emptyState.Bind(TextBlock.TextProperty, new Binding("EmptyStateText"));
            // Polite lets screen readers announce a new empty-state text after their current
            // speech.
            AutomationProperties.SetLiveSetting(emptyState, AutomationLiveSetting.Polite);
            emptyStatePanel.Children.Add(emptyState);

            panel.Children.Add(emptyStatePanel);

            var queueRows = new ListBox { Name = "QueueRows" };
            nameScope.Register("QueueRows", queueRows);
            queueRows.Classes.Add("explorerRows");
            // The list shows VisibleItems, not the complete queue. Filtering by tab and search
            // term therefore belongs to the view model, not to this control.
            queueRows.Bind(ItemsControl.ItemsSourceProperty, new Binding("VisibleItems"));
            queueRows.Bind(AutomationProperties.NameProperty, new Binding("TransfersName"));
            // With horizontal scrolling disabled, rows are measured to the list's width, so wide
            // content has to wrap or clip instead of scrolling sideways.
            ScrollViewer.SetAllowAutoHide(queueRows, true);
            ScrollViewer.SetHorizontalScrollBarVisibility(queueRows, ScrollBarVisibility.Disabled);
            // Contained keeps Tab navigation inside the list, so focus does not leave it at the
            // first or last row.
            KeyboardNavigation.SetTabNavigation(queueRows, KeyboardNavigationMode.Contained);
            // The "!" prefix negates the bound boolean, giving this list the opposite visibility
            // of the empty-state panel.
            queueRows.Bind(IsVisibleProperty, new Binding("!IsSelectedTabEmpty"));
            queueRows.ItemsPanel = new FuncTemplate<Panel?>(CreateVirtualizingItemsPanel);
            // These setters run for each row container against its item, giving every row its own
            // accessible name, with its progress detail as help text.
            queueRows.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(AutomationProperties.NameProperty, new Binding("AccessibleName")),
                    new Setter(AutomationProperties.HelpTextProperty, new Binding("DisplayProgressDetail"))
                }
            });
            // Only TransferQueueItemViewModel items use this template. Each row is built fresh by
            // CreateQueueRow and binds through the row's DataContext.
            queueRows.ItemTemplate = new FuncDataTemplate<TransferQueueItemViewModel>((_, _) => CreateQueueRow());
            panel.Children.Add(queueRows);

            return pane;
        }

        /// <summary>
        /// A DynamicResourceExtension resolves the key where the style applies and follows later
        /// changes to that resource, unlike the one-time lookup in FindStaticResource.
        /// </summary>
        private static Setter ResourceSetter(AvaloniaProperty property, string key) =>
            new Setter(property, new DynamicResourceExtension(key));

        /// <summary>
        /// Looks the key up from the drawer first, then at application level. Returns null when
        /// neither finds it or when Application.Current is null.
        /// </summary>
        private object? FindStaticResource(string key)
        {
            if (this.TryFindResource(key, out var value))
            {
                return value;
            }

            // Falls back to application resources, since the lookup from the drawer may not reach
            // them while it is being built.
            return Application.Current?.FindResource(key);
        }
    }
}
