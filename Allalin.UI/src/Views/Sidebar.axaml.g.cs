using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views
{
    /// <summary>
    /// Sidebar
    /// </summary>
    public partial class Sidebar : UserControl
    {
        private static void BuildLayout(Sidebar root)
        {
            var nameScope = new NameScope();

            T Named<T>(T element, string name) where T : StyledElement
            {
                element.Name = name;
                nameScope.Register(name, element);
                return element;
            }

            root.Styles.Add(new Style(x => x.OfType<TreeViewItem>().Template().OfType<Border>().Name("PART_LayoutRoot"))
            {
                Setters =
                {
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 1, 0, 1)),
                }
            });
            root.Styles.Add(new Style(x => x.OfType<TreeViewItem>().Class(":selected").Template().OfType<Border>().Name("PART_LayoutRoot"))
            {
                Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AllalinAccentTintBrush")) }
            });
            root.Styles.Add(new Style(x => x.OfType<TreeViewItem>().Class(":selected").Class(":pointerover").Template().OfType<Border>().Name("PART_LayoutRoot"))
            {
                Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AllalinAccentTintBrush")) }
            });
            root.Styles.Add(new Style(x => x.OfType<TreeViewItem>().Class(":selected").Class(":pressed").Template().OfType<Border>().Name("PART_LayoutRoot"))
            {
                Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AllalinAccentTintBrush")) }
            });
            root.Styles.Add(new Style(x => x.OfType<TreeViewItem>().Class(":selected").Class(":focus").Template().OfType<Border>().Name("PART_LayoutRoot"))
            {
                Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AllalinAccentTintBrush")) }
            });
            root.Styles.Add(new Style(x => x.OfType<PathIcon>().Class("providerIcon"))
            {
                Setters = { new Setter(ToolTip.TipProperty, new Binding("ProviderLabel")) }
            });
            root.Styles.Add(new Style(x => x.OfType<Button>().Name("SectionAddConnectionButton"))
            {
                Setters = { new Setter(Grid.ColumnProperty, 1) }
            });
            root.Styles.Add(new Style(x => x.OfType<Grid>().Class("collapsed").Descendant().OfType<Grid>().Name("SectionHeader"))
            {
                Setters =
                {
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 10, 0, 2)),
                }
            });
            root.Styles.Add(new Style(x => x.OfType<Grid>().Class("collapsed").Descendant().OfType<Button>().Name("SectionAddConnectionButton"))
            {
                Setters =
                {
                    new Setter(Grid.ColumnProperty, 2),
                    new Setter(Grid.RowProperty, 1),
                }
            });
            root.Styles.Add(new Style(x => x.OfType<Grid>().Class("collapsed").Descendant().Is<Control>().Class("expandedOnly"))
            {
                Setters = { new Setter(Visual.IsVisibleProperty, false) }
            });
            root.Styles.Add(new Style(x => x.OfType<Grid>().Class("collapsed").Descendant().OfType<PathIcon>().Class("providerIcon"))
            {
                Setters = { new Setter(ToolTip.TipProperty, null) }
            });
            root.Styles.Add(new Style(x => x.OfType<Grid>().Class("collapsed").Descendant().OfType<TreeViewItem>().Template().OfType<Grid>().Name("PART_Header"))
            {
                Setters = { new Setter(Layoutable.MarginProperty, new Thickness(0)) }
            });
            root.Styles.Add(new Style(x => x.OfType<Grid>().Class("collapsed").Descendant().OfType<TreeViewItem>().Template().OfType<Panel>().Name("PART_ExpandCollapseChevronContainer"))
            {
                Setters = { new Setter(Visual.IsVisibleProperty, false) }
            });
            root.Styles.Add(new Style(x => x.OfType<Grid>().Class("collapsed").Descendant().OfType<TreeViewItem>().Template().OfType<ContentPresenter>().Name("PART_HeaderPresenter"))
            {
                Setters = { new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center) }
            });
            root.Styles.Add(new Style(x => x.OfType<Grid>().Class("collapsed").Descendant().OfType<TreeViewItem>().Template().OfType<Border>().Name("PART_LayoutRoot"))
            {
                Setters = { new Setter(ToolTip.TipProperty, new Binding("AccessibleName")) }
            });
            root.Styles.Add(new Style(x => x.OfType<Border>().Class("sharedCard"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AllalinCardBackgroundBrush")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AllalinCardBorderBrush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(Decorator.PaddingProperty, new Thickness(8, 6, 8, 6)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 2, 0, 2)),
                }
            });
            root.Styles.Add(new Style(x => x.OfType<Ellipse>().Class("presence"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 8d),
                    new Setter(Layoutable.HeightProperty, 8d),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(Shape.FillProperty, new DynamicResourceExtension("SystemControlForegroundBaseMediumLowBrush")),
                }
            });
            root.Styles.Add(new Style(x => x.OfType<Ellipse>().Class("presence").Class("online"))
            {
                Setters = { new Setter(Shape.FillProperty, new DynamicResourceExtension("AllalinStatusOnlineBrush")) }
            });
            root.Styles.Add(new Style(x => x.OfType<Button>().Class("sharedHeader"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 4, 6, 4)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                }
            });
            root.Styles.Add(new Style(x => x.OfType<Button>().Class("sharedRefresh"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(5)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                }
            });
            root.Styles.Add(new Style(x => x.OfType<Border>().Class("invitationBadge"))
            {
                Setters = { new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AllalinStatusWarningBrush")) }
            });
            root.Styles.Add(new Style(x => x.OfType<Ellipse>().Class("invitationDot"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 6d),
                    new Setter(Layoutable.HeightProperty, 6d),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(Shape.FillProperty, new DynamicResourceExtension("AllalinStatusWarningBrush")),
                }
            });
            root.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("attention"))
            {
                Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AllalinStatusWarningBrush")) }
            });

            var sidebarRoot = Named(new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto") }, "SidebarRoot");
            sidebarRoot.BindClass("collapsed", new Binding("IsCollapsed"), null);
            sidebarRoot.Bind(Panel.BackgroundProperty, new DynamicResourceExtension("AllalinSidebarBackgroundBrush"));
            root.Content = sidebarRoot;

            // Section header
            var sectionHeader = Named(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                Margin = new Thickness(14, 10, 6, 2),
            }, "SectionHeader");
            Grid.SetRow(sectionHeader, 0);
            sidebarRoot.Children.Add(sectionHeader);

            var sectionHeaderText = Named(new TextBlock
            {
                Classes = { "label", "muted", "expandedOnly" },
                VerticalAlignment = VerticalAlignment.Center,
            }, "SectionHeaderText");
            Grid.SetColumn(sectionHeaderText, 0);
            AutomationProperties.SetHeadingLevel(sectionHeaderText, 2);
            sectionHeaderText.Bind(TextBlock.TextProperty, new Binding("ActiveWorkspaceName"));
            sectionHeader.Children.Add(sectionHeaderText);

            var sectionAddConnectionButton = Named(new Button
            {
                Classes = { "quiet" },
                Content = CreateIcon(root, "ConnectionManagerAddIcon", 10),
            }, "SectionAddConnectionButton");
            sectionAddConnectionButton.Bind(Button.CommandProperty, new Binding("AddConnectionCommand"));
            sectionAddConnectionButton.Bind(AutomationProperties.NameProperty, new Binding("AddConnectionText"));
            sectionAddConnectionButton.Bind(ToolTip.TipProperty, new Binding("AddConnectionHint"));
            sectionHeader.Children.Add(sectionAddConnectionButton);

            var collapseSidebarButton = Named(new Button
            {
                Classes = { "quiet" },
                Content = CreateIcon(root, "ConnectionManagerSidebarIcon", 14),
            }, "CollapseSidebarButton");
            Grid.SetColumn(collapseSidebarButton, 2);
            collapseSidebarButton.Bind(Button.CommandProperty, new Binding("ToggleCollapsedCommand"));
            collapseSidebarButton.Bind(AutomationProperties.NameProperty, new Binding("CollapseToggleText"));
            collapseSidebarButton.Bind(ToolTip.TipProperty, new Binding("CollapseToggleText"));
            sectionHeader.Children.Add(collapseSidebarButton);

            // Empty state
            var emptyStateHost = new Panel { Classes = { "expandedOnly" } };
            Grid.SetRow(emptyStateHost, 1);
            sidebarRoot.Children.Add(emptyStateHost);

            var emptyStatePanel = Named(new StackPanel { Margin = new Thickness(12), Spacing = 8 }, "EmptyStatePanel");
            emptyStatePanel.Bind(Visual.IsVisibleProperty, new Binding("ShowsEmptyState"));
            emptyStateHost.Children.Add(emptyStatePanel);

            var emptyStateIllustration = Named(new EmptyStateIllustration
            {
                MaxWidth = 120,
                HorizontalAlignment = HorizontalAlignment.Left,
            }, "EmptyStateIllustration");
            emptyStateIllustration.Bind(EmptyStateIllustration.KindProperty, new Binding("EmptyStateIllustration"));
            emptyStatePanel.Children.Add(emptyStateIllustration);

            var emptyStateText = Named(new TextBlock { TextWrapping = TextWrapping.Wrap }, "EmptyStateText");
            emptyStateText.Bind(TextBlock.TextProperty, new Binding("EmptyStateText"));
            AutomationProperties.SetLiveSetting(emptyStateText, AutomationLiveSetting.Polite);
            emptyStatePanel.Children.Add(emptyStateText);

            var emptyStateAddConnectionButton = Named(new Button { HorizontalAlignment = HorizontalAlignment.Left }, "EmptyStateAddConnectionButton");
            emptyStateAddConnectionButton.Bind(ContentControl.ContentProperty, new Binding("AddConnectionText"));
            emptyStateAddConnectionButton.Bind(Button.CommandProperty, new Binding("AddConnectionCommand"));
            emptyStateAddConnectionButton.Bind(ToolTip.TipProperty, new Binding("AddConnectionHint"));
            emptyStatePanel.Children.Add(emptyStateAddConnectionButton);

            // Workspace tree and shared sections
            var contentGrid = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
            Grid.SetRow(contentGrid, 2);
            sidebarRoot.Children.Add(contentGrid);

            var treeHost = new Panel();
            Grid.SetRow(treeHost, 0);
            contentGrid.Children.Add(treeHost);

            var loadingText = new TextBlock
            {
                Classes = { "caption", "expandedOnly" },
                Margin = new Thickness(12),
                VerticalAlignment = VerticalAlignment.Top,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            loadingText.Bind(TextBlock.TextProperty, new Binding("LoadingText"));
            AutomationProperties.SetLiveSetting(loadingText, AutomationLiveSetting.Polite);
            loadingText.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));
            treeHost.Children.Add(loadingText);

            var loadFailurePanel = new StackPanel
            {
                Margin = new Thickness(12),
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Top,
            };
            loadFailurePanel.Bind(Visual.IsVisibleProperty, new Binding("LoadFailureMessage") { Converter = StringConverters.IsNotNullOrEmpty });
            treeHost.Children.Add(loadFailurePanel);

            var loadFailureText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            loadFailureText.Bind(TextBlock.TextProperty, new Binding("LoadFailureMessage"));
            AutomationProperties.SetLiveSetting(loadFailureText, AutomationLiveSetting.Assertive);
            loadFailurePanel.Children.Add(loadFailureText);

            var loadRetryButton = new Button { HorizontalAlignment = HorizontalAlignment.Left };
            loadRetryButton.Bind(ContentControl.ContentProperty, new Binding("RetryText"));
            loadRetryButton.Bind(Button.CommandProperty, new Binding("LoadCommand"));
            loadFailurePanel.Children.Add(loadRetryButton);

            var workspaceTree = Named(new AccessibleTreeView { Padding = new Thickness(6) }, "WorkspaceTree");
            workspaceTree.Bind(ItemsControl.ItemsSourceProperty, new Binding("Workspaces"));
            workspaceTree.Bind(AutomationProperties.NameProperty, new Binding("TreeName"));
            workspaceTree.Bind(TreeView.SelectedItemProperty, new Binding("SelectedNode") { Mode = BindingMode.TwoWay });
            workspaceTree.Bind(Visual.IsVisibleProperty, new Binding("!IsLoading"));
            workspaceTree.Styles.Add(new Style(x => x.OfType<TreeViewItem>())
            {
                Setters =
                {
                    new Setter(TreeViewItem.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay }),
                    new Setter(AutomationProperties.NameProperty, new Binding("AccessibleName")),
                }
            });
            workspaceTree.DataTemplates.Add(new FuncTreeDataTemplate<WorkspaceNodeViewModel>((_, _) => BuildWorkspaceHeader(), node => node.Connections));
            workspaceTree.DataTemplates.Add(new FuncDataTemplate<ConnectionNodeViewModel>((_, scope) => BuildConnectionRow(scope)));
            treeHost.Children.Add(workspaceTree);

            var sharedHost = new Panel { Classes = { "expandedOnly" } };
            Grid.SetRow(sharedHost, 1);
            contentGrid.Children.Add(sharedHost);

            var sharedSectionsFrame = Named(new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 0),
                Margin = new Thickness(10, 2, 10, 0),
            }, "SharedSectionsFrame");
            sharedSectionsFrame.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("AllalinCardBorderBrush"));
            sharedSectionsFrame.Bind(Visual.IsVisibleProperty, new Binding("ShowsSharedResources"));
            sharedHost.Children.Add(sharedSectionsFrame);

            var sharedSections = Named(new ScrollViewer
            {
                Margin = new Thickness(-4, 0, -4, 0),
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            }, "SharedSections");
            sharedSectionsFrame.Child = sharedSections;

            var sharedContent = new StackPanel { Margin = new Thickness(0, 3, 0, 4), Spacing = 1 };
            sharedContent.Bind(StyledElement.DataContextProperty, new Binding("SharedResources"));
            sharedSections.Content = sharedContent;

            // Shared with me header
            var sharedWithMeHeaderRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            sharedContent.Children.Add(sharedWithMeHeaderRow);

            var sharedWithMeToggle = Named(new Button { Classes = { "quiet", "sharedHeader" } }, "SharedWithMeToggle");
            sharedWithMeToggle.Bind(Button.CommandProperty, new Binding("ToggleSharedWithMeCommand"));
            sharedWithMeToggle.Bind(AutomationProperties.NameProperty, new Binding("SharedWithMeToggleName"));
            sharedWithMeHeaderRow.Children.Add(sharedWithMeToggle);

            var sharedWithMeToggleContent = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
            sharedWithMeToggle.Content = sharedWithMeToggleContent;

            sharedWithMeToggleContent.Children.Add(CreateChevron(root, "IsSharedWithMeExpanded"));

            var sharedWithMeHeading = Named(new TextBlock
            {
                Classes = { "label", "muted" },
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            }, "SharedWithMeHeading");
            Grid.SetColumn(sharedWithMeHeading, 1);
            AutomationProperties.SetHeadingLevel(sharedWithMeHeading, 2);
            sharedWithMeHeading.Bind(TextBlock.TextProperty, new Binding("SharedWithMeHeading"));
            sharedWithMeToggleContent.Children.Add(sharedWithMeHeading);

            var invitationsWaitingBadge = Named(new Border
            {
                Classes = { "chip", "invitationBadge" },
                Padding = new Thickness(5, 0, 5, 0),
                Margin = new Thickness(6, 0, 0, 0),
            }, "InvitationsWaitingBadge");
            Grid.SetColumn(invitationsWaitingBadge, 2);
            invitationsWaitingBadge.Bind(ToolTip.TipProperty, new Binding("InvitationsWaitingText"));
            invitationsWaitingBadge.Bind(Visual.IsVisibleProperty, new Binding("ShowsInvitations"));
            sharedWithMeToggleContent.Children.Add(invitationsWaitingBadge);

            var invitationsBadgeContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            invitationsWaitingBadge.Child = invitationsBadgeContent;
            invitationsBadgeContent.Children.Add(new Ellipse { Classes = { "invitationDot" } });
            var invitationsWaitingCount = new TextBlock { Classes = { "caption", "attention" } };
            invitationsWaitingCount.Bind(TextBlock.TextProperty, new Binding("InvitationsWaitingCountText"));
            invitationsBadgeContent.Children.Add(invitationsWaitingCount);

            var sharedWithMeCountChip = new Border
            {
                Classes = { "chip" },
                Padding = new Thickness(5, 0, 5, 0),
                Margin = new Thickness(4, 0, 0, 0),
            };
            Grid.SetColumn(sharedWithMeCountChip, 3);
            var sharedWithMeCount = new TextBlock { Classes = { "caption", "muted" } };
            sharedWithMeCount.Bind(TextBlock.TextProperty, new Binding("SharedWithMeCountText"));
            sharedWithMeCountChip.Child = sharedWithMeCount;
            sharedWithMeToggleContent.Children.Add(sharedWithMeCountChip);

            var refreshSharedButton = Named(new Button
            {
                Classes = { "quiet", "sharedRefresh" },
                Content = CreateIcon(root, "ConnectionManagerRetryIcon", 12),
            }, "RefreshSharedButton");
            Grid.SetColumn(refreshSharedButton, 1);
            refreshSharedButton.Bind(Button.CommandProperty, new Binding("RefreshCommand"));
            refreshSharedButton.Bind(AutomationProperties.NameProperty, new Binding("RefreshText"));
            refreshSharedButton.Bind(ToolTip.TipProperty, new Binding("RefreshText"));
            sharedWithMeHeaderRow.Children.Add(refreshSharedButton);

            // Shared with me body
            var sharedWithMeBody = Named(new StackPanel { Spacing = 2 }, "SharedWithMeBody");
            sharedWithMeBody.Bind(Visual.IsVisibleProperty, new Binding("IsSharedWithMeExpanded"));
            sharedContent.Children.Add(sharedWithMeBody);

            var nothingSharedWithMeText = Named(new TextBlock
            {
                Classes = { "caption", "muted" },
                Margin = new Thickness(8, 2, 8, 2),
                TextWrapping = TextWrapping.Wrap,
            }, "NothingSharedWithMeText");
            nothingSharedWithMeText.Bind(TextBlock.TextProperty, new Binding("NothingSharedWithMeText"));
            nothingSharedWithMeText.Bind(Visual.IsVisibleProperty, new Binding("ShowsNothingSharedWithMe"));
            sharedWithMeBody.Children.Add(nothingSharedWithMeText);

            sharedWithMeBody.Children.Add(CreateErrorText("SharedWithMeFailure"));

            var invitationsWaitingRow = Named(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(8, 2, 8, 2),
            }, "InvitationsWaitingRow");
            invitationsWaitingRow.Bind(Visual.IsVisibleProperty, new Binding("ShowsInvitations"));
            sharedWithMeBody.Children.Add(invitationsWaitingRow);

            var invitationsWaitingText = new TextBlock
            {
                Classes = { "caption" },
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            };
            AutomationProperties.SetLiveSetting(invitationsWaitingText, AutomationLiveSetting.Polite);
            invitationsWaitingText.Bind(TextBlock.TextProperty, new Binding("InvitationsWaitingText"));
            invitationsWaitingRow.Children.Add(invitationsWaitingText);

            var reviewInvitationsButton = Named(new Button { Margin = new Thickness(6, 0, 0, 0) }, "ReviewInvitationsButton");
            Grid.SetColumn(reviewInvitationsButton, 1);
            reviewInvitationsButton.Bind(ContentControl.ContentProperty, new Binding("ReviewText"));
            reviewInvitationsButton.Bind(Button.CommandProperty, new Binding("ReviewInvitationsCommand"));
            reviewInvitationsButton.Bind(Visual.IsVisibleProperty, new Binding("CanReviewInvitations"));
            invitationsWaitingRow.Children.Add(reviewInvitationsButton);

            var sharedWithMeList = Named(new ItemsControl(), "SharedWithMeList");
            sharedWithMeList.Bind(ItemsControl.ItemsSourceProperty, new Binding("SharedWithMe"));
            sharedWithMeList.Bind(AutomationProperties.NameProperty, new Binding("SharedWithMeListName"));
            sharedWithMeList.DataTemplates.Add(new FuncDataTemplate<SharedWorkspaceEntryViewModel>((_, _) => BuildSharedWorkspaceEntry()));
            sharedWithMeList.DataTemplates.Add(new FuncDataTemplate<SharedConnectionEntryViewModel>((_, _) => BuildSharedConnectionEntry()));
            sharedWithMeBody.Children.Add(sharedWithMeList);

            // Shared by me header
            var sharedByMeToggle = Named(new Button { Classes = { "quiet", "sharedHeader" } }, "SharedByMeToggle");
            sharedByMeToggle.Bind(Button.CommandProperty, new Binding("ToggleSharedByMeCommand"));
            sharedByMeToggle.Bind(AutomationProperties.NameProperty, new Binding("SharedByMeToggleName"));
            sharedContent.Children.Add(sharedByMeToggle);

            var sharedByMeToggleContent = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            sharedByMeToggle.Content = sharedByMeToggleContent;

            sharedByMeToggleContent.Children.Add(CreateChevron(root, "IsSharedByMeExpanded"));

            var sharedByMeHeading = Named(new TextBlock
            {
                Classes = { "label", "muted" },
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            }, "SharedByMeHeading");
            Grid.SetColumn(sharedByMeHeading, 1);
            AutomationProperties.SetHeadingLevel(sharedByMeHeading, 2);
            sharedByMeHeading.Bind(TextBlock.TextProperty, new Binding("SharedByMeHeading"));
            sharedByMeToggleContent.Children.Add(sharedByMeHeading);

            var sharedByMeCountChip = new Border
            {
                Classes = { "chip" },
                Padding = new Thickness(5, 0, 5, 0),
                Margin = new Thickness(6, 0, 0, 0),
            };
            Grid.SetColumn(sharedByMeCountChip, 2);
            var sharedByMeCount = new TextBlock { Classes = { "caption", "muted" } };
            sharedByMeCount.Bind(TextBlock.TextProperty, new Binding("SharedByMeCountText"));
            sharedByMeCountChip.Child = sharedByMeCount;
            sharedByMeToggleContent.Children.Add(sharedByMeCountChip);

            // Shared by me body
            var sharedByMeBody = Named(new StackPanel { Spacing = 2 }, "SharedByMeBody");
            sharedByMeBody.Bind(Visual.IsVisibleProperty, new Binding("IsSharedByMeExpanded"));
            sharedContent.Children.Add(sharedByMeBody);

            var nothingSharedByMeText = Named(new TextBlock
            {
                Classes = { "caption", "muted" },
                Margin = new Thickness(8, 2, 8, 2),
                TextWrapping = TextWrapping.Wrap,
            }, "NothingSharedByMeText");
            nothingSharedByMeText.Bind(TextBlock.TextProperty, new Binding("NothingSharedByMeText"));
            nothingSharedByMeText.Bind(Visual.IsVisibleProperty, new Binding("ShowsNothingSharedByMe"));
            sharedByMeBody.Children.Add(nothingSharedByMeText);

            var recipientsUnreadableText = Named(new TextBlock
            {
                Classes = { "caption" },
                Margin = new Thickness(8, 2, 8, 2),
                TextWrapping = TextWrapping.Wrap,
            }, "RecipientsUnreadableText");
            recipientsUnreadableText.Bind(TextBlock.TextProperty, new Binding("RecipientsUnreadableText"));
            recipientsUnreadableText.Bind(Visual.IsVisibleProperty, new Binding("RecipientsUnreadable"));
            sharedByMeBody.Children.Add(recipientsUnreadableText);

            sharedByMeBody.Children.Add(CreateErrorText("SharedByMeFailure"));

            var sharedByMeList = Named(new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<SharedByMeEntryViewModel>((_, _) => BuildSharedByMeEntry()),
            }, "SharedByMeList");
            sharedByMeList.Bind(ItemsControl.ItemsSourceProperty, new Binding("SharedByMe"));
            sharedByMeList.Bind(AutomationProperties.NameProperty, new Binding("SharedByMeListName"));
            sharedByMeBody.Children.Add(sharedByMeList);

            // Action failure
            var actionFailurePanel = Named(new StackPanel
            {
                Margin = new Thickness(12, 8, 12, 12),
                Spacing = 4,
            }, "ActionFailurePanel");
            Grid.SetRow(actionFailurePanel, 3);
            actionFailurePanel.Bind(Visual.IsVisibleProperty, new Binding("ActionFailureMessage") { Converter = StringConverters.IsNotNullOrEmpty });
            sidebarRoot.Children.Add(actionFailurePanel);

            var actionFailureText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            actionFailureText.Bind(TextBlock.TextProperty, new Binding("ActionFailureMessage"));
            AutomationProperties.SetLiveSetting(actionFailureText, AutomationLiveSetting.Assertive);
            actionFailureText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemControlErrorTextForegroundBrush"));
            actionFailurePanel.Children.Add(actionFailureText);

            var actionRetryButton = new Button { HorizontalAlignment = HorizontalAlignment.Left };
            actionRetryButton.Bind(ContentControl.ContentProperty, new Binding("DismissText"));
            actionRetryButton.Bind(Button.CommandProperty, new Binding("DismissActionFailureCommand"));
            actionFailurePanel.Children.Add(actionRetryButton);

            // Sync status: whether a sync runs now and how the last one ended
            var syncStatusText = Named(new TextBlock { Margin = new Thickness(14, 4, 12, 10), TextWrapping = TextWrapping.Wrap }, "SyncStatusText");
            Grid.SetRow(syncStatusText, 4);
            syncStatusText.Bind(TextBlock.TextProperty, new Binding("SyncStatus.IndicatorText"));
            syncStatusText.Bind(ToolTip.TipProperty, new Binding("SyncStatus.DetailText"));
            syncStatusText.Bind(Visual.IsVisibleProperty, new Binding("!IsCollapsed"));
            sidebarRoot.Children.Add(syncStatusText);

            NameScope.SetNameScope(root, nameScope);
            nameScope.Complete();
        }

        private static PathIcon CreateIcon(Sidebar root, string dataKey, double size)
        {
            var icon = new PathIcon { Width = size, Height = size, Data = FindGeometry(root, dataKey) };
            icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SystemControlForegroundBaseMediumBrush"));
            return icon;
        }

        private static Panel CreateChevron(Sidebar root, string expandedPath)
        {
            var chevron = new Panel
            {
                Width = 10,
                Height = 10,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };

            var expandedIcon = CreateIcon(root, "ConnectionManagerChevronDownIcon", 10);
            expandedIcon.Bind(Visual.IsVisibleProperty, new Binding(expandedPath));
            chevron.Children.Add(expandedIcon);

            var collapsedIcon = CreateIcon(root, "ConnectionManagerArrowRightIcon", 10);
            collapsedIcon.Bind(Visual.IsVisibleProperty, new Binding("!" + expandedPath));
            chevron.Children.Add(collapsedIcon);

            return chevron;
        }

        private static TextBlock CreateErrorText(string textPath)
        {
            var errorText = new TextBlock
            {
                Margin = new Thickness(8, 2, 8, 2),
                TextWrapping = TextWrapping.Wrap,
            };
            AutomationProperties.SetLiveSetting(errorText, AutomationLiveSetting.Polite);
            errorText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemControlErrorTextForegroundBrush"));
            errorText.Bind(TextBlock.TextProperty, new Binding(textPath));
            errorText.Bind(Visual.IsVisibleProperty, new Binding(textPath) { Converter = StringConverters.IsNotNullOrEmpty });
            return errorText;
        }

        private static Geometry FindGeometry(Sidebar root, string key)
        {
            if (root.TryFindResource(key, out var value) || Application.Current?.TryFindResource(key, out value) == true)
            {
                return value as Geometry;
            }

            return null;
        }
    }
}
