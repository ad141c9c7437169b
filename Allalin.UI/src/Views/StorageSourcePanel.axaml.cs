/*
 * Builds the sidebar's cards for shared storage in code rather than markup: a card for each source
 * this device shares, a card for each shared Connection or Workspace from another device, and the
 * rows and dots inside them. Each builder returns a control with no data of its own. Every text,
 * icon, class and visibility is bound by property path to the data context the control inherits
 * once it is placed, so one built control can show any item of the matching view model. Cards nest
 * through item templates: a workspace card lists connection entries, and a shared-source card
 * lists recipient rows. Both kinds of owner-facing card start their header with the same presence
 * dot.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Allalin.UI.ViewModels;
using System;

namespace Allalin.UI.Views
{
    public partial class Sidebar : UserControl
    {
        /// <summary>One thing this device shares: the shared-source card, with its recipients.</summary>
        private static Control BuildSharedByMeEntry() => (Control)SharedCardTemplates.BuildSharedSourceCard(null!);

        /// <summary>
        /// A Connection another device shares with this one: whether its owner answers, its kind,
        /// its name, and whose it is with what this device may do. A double-click or Enter opens it,
        /// as they open a Connection in the tree.
        /// </summary>
        private static Control BuildSharedConnectionEntry()
        {
            // The card must be focusable to receive KeyDown, so Enter can reach it from the
            // keyboard; the workspace card below is not focusable and has no such handlers.
            var border = new Border { Focusable = true };
            border.Classes.Add("sharedCard");
            border.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));
            // The data context is read when the event fires, so a reused container opens whatever
            // item it holds then. If the context is not a SharedConnectionEntryViewModel, the cast
            // yields null and nothing runs.
            border.DoubleTapped += (_, _) => (border.DataContext as SharedConnectionEntryViewModel)?.OpenCommand.Execute(null);
            border.KeyDown += (_, args) =>
            {
                // Only a bare Enter opens the Connection; Shift+Enter, Ctrl+Enter and other
                // modified presses fall through untouched.
                if (args.Key == Key.Enter && args.KeyModifiers == KeyModifiers.None)
                    (border.DataContext as SharedConnectionEntryViewModel)?.OpenCommand.Execute(null);
            };

            // The columns hold the dot, the provider icon and the text. The last column takes the
            // leftover width, which is what lets the name trim with an ellipsis instead of pushing
            // the card wider.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"), ColumnSpacing = 6 };
            border.Child = grid;

            // With no column set, the dot lands in column 0.
            grid.Children.Add(BuildPresenceDot());

            var providerIcon = new PathIcon { Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(providerIcon, 1);
            // The icon's geometry comes from the converter applied to ProviderType, so the same
            // control draws whichever provider the bound item has.
            providerIcon.Bind(PathIcon.DataProperty, new Binding("ProviderType") { Converter = ProviderTypeIconConverter.Instance });
            grid.Children.Add(providerIcon);

            var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(textPanel, 2);
            grid.Children.Add(textPanel);

            // A long name is cut with an ellipsis; the tooltip on the next lines carries the full
            // name.
            var nameBlock = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            nameBlock.Classes.Add("mono");
            nameBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameBlock.Bind(ToolTip.TipProperty, new Binding("Name"));
            textPanel.Children.Add(nameBlock);

            // The path walks into the Owner object, so the caption follows the owner's name.
            textPanel.Children.Add(Caption("Owner.Name"));

            textPanel.Children.Add(Caption("AccessText"));

            return border;
        }

        /// <summary>
        /// A Workspace another device shares: whether its owner answers, its name and owner, and
        /// the Connections of it this device accepted.
        /// </summary>
        private static Control BuildSharedWorkspaceEntry()
        {
            var border = new Border();
            border.Classes.Add("sharedCard");
            border.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));

            var stackPanel = new StackPanel { Spacing = 4 };
            border.Child = stackPanel;

            // The four columns hold the dot, the workspace icon, the name and owner text, and the
            // count chip; only the text column stretches.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"), ColumnSpacing = 6 };
            stackPanel.Children.Add(header);

            header.Children.Add(BuildPresenceDot());

            var workspaceIcon = new PathIcon
            {
                Data = StorageIconGeometry.WorkspaceFolder,
                Width = 14,
                Height = 14,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(workspaceIcon, 1);
            // The brush is taken through a resource observable rather than a single lookup, so the
            // icon's colour follows the resource if it changes, for example with the theme.
            workspaceIcon.Bind(TemplatedControl.ForegroundProperty, workspaceIcon.GetResourceObservable("SystemControlForegroundAccentBrush"));
            header.Children.Add(workspaceIcon);

            var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(textPanel, 2);
            header.Children.Add(textPanel);

            var nameBlock = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            nameBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameBlock.Bind(ToolTip.TipProperty, new Binding("Name"));
            textPanel.Children.Add(nameBlock);

            textPanel.Children.Add(Caption("Owner.Name"));

            // The chip is aligned to the top so it sits beside the name line rather than centred
            // on both text lines.
            var countChip = new Border { Padding = new Thickness(5, 0, 5, 0), VerticalAlignment = VerticalAlignment.Top };
            Grid.SetColumn(countChip, 3);
            countChip.Classes.Add("chip");
            var countBlock = new TextBlock();
            countBlock.Classes.Add("caption");
            countBlock.Classes.Add("muted");
            countBlock.Bind(TextBlock.TextProperty, new Binding("ConnectionCountText"));
            countChip.Child = countBlock;
            header.Children.Add(countChip);

            // The connections sit under the workspace's name, indented past its icons.
            var connections = new ItemsControl
            {
                Margin = new Thickness(20, 0, 0, 0),
                ItemTemplate = new FuncDataTemplate<SharedConnectionEntryViewModel>((_, _) => BuildSharedConnectionEntry()),
            };
            // Each item in Connections is drawn with BuildSharedConnectionEntry, so every nested
            // connection is its own focusable card that opens on double-click or Enter.
            connections.Bind(ItemsControl.ItemsSourceProperty, new Binding("Connections"));
            stackPanel.Children.Add(connections);

            return border;
        }

        /// <summary>The dot that says whether a shared item's owner answers now.</summary>
        private static Control BuildPresenceDot()
        {
            // The type is fully qualified because the Shapes namespace is not imported here.
            var dot = new Avalonia.Controls.Shapes.Ellipse();
            dot.Classes.Add("presence");
            // The "online" class is present while Owner.IsOnline is true and removed when it is
            // false.
            dot.BindClass("online", new Binding("Owner.IsOnline"), null!);
            // The tooltip tells in words what the dot's look shows.
            dot.Bind(ToolTip.TipProperty, new Binding("Owner.PresenceText"));
            return dot;
        }

        private partial class SharedCardTemplates
        {
            public static object BuildSharedSourceCard(IServiceProvider d)
            {
                var border = new Border();
                border.Classes.Add("sharedCard");
                border.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));

                var stackPanel = new StackPanel();
                border.Child = stackPanel;
                stackPanel.Spacing = 4.0;

                var grid = new Grid();
                stackPanel.Children.Add(grid);
                grid.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");

                // Both icons sit in one 14×14 panel and overlap; IsWorkspace and IsProviderSource
                // decide which is visible. If both are true, both draw on top of each other. If
                // neither is true, the 14-pixel space and its 6-pixel margin stay empty.
                var iconPanel = new Panel();
                grid.Children.Add(iconPanel);
                iconPanel.Width = 14.0;
                iconPanel.Height = 14.0;
                iconPanel.Margin = new Thickness(0.0, 0.0, 6.0, 0.0);
                iconPanel.VerticalAlignment = VerticalAlignment.Center;

                var workspaceIcon = new PathIcon();
                iconPanel.Children.Add(workspaceIcon);
                workspaceIcon.Data = StorageIconGeometry.WorkspaceFolder;
                workspaceIcon.Width = 14.0;
                workspaceIcon.Height = 14.0;
                workspaceIcon.Bind(TemplatedControl.ForegroundProperty, workspaceIcon.GetResourceObservable("SystemControlForegroundAccentBrush"));
                workspaceIcon.Bind(Visual.IsVisibleProperty, new Binding("IsWorkspace"));

                var providerIcon = new PathIcon();
                iconPanel.Children.Add(providerIcon);
                providerIcon.Bind(PathIcon.DataProperty, new Binding("ProviderType") { Converter = ProviderTypeIconConverter.Instance });
                providerIcon.Width = 14.0;
                providerIcon.Height = 14.0;
                providerIcon.Bind(Visual.IsVisibleProperty, new Binding("IsProviderSource"));

                var textPanel = new StackPanel();
                grid.Children.Add(textPanel);
                Grid.SetColumn(textPanel, 1);
                textPanel.VerticalAlignment = VerticalAlignment.Center;

                var titleBlock = new TextBlock();
                textPanel.Children.Add(titleBlock);
                // Only provider sources get the "mono" class on their title; workspace titles keep
                // the default text style.
                titleBlock.BindClass("mono", new Binding("IsProviderSource"), null);
                titleBlock.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
                titleBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                titleBlock.Bind(ToolTip.TipProperty, new Binding("DisplayName"));

                var captionBlock = new TextBlock();
                textPanel.Children.Add(captionBlock);
                captionBlock.Classes.Add("caption");
                captionBlock.Classes.Add("muted");
                captionBlock.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
                captionBlock.TextTrimming = TextTrimming.CharacterEllipsis;

                // The marker in column 2 shows that the source is shared outward. It is aligned to
                // the top so it stays level with the title when the caption adds a second line.
                var outgoingMarker = new PathIcon();
                grid.Children.Add(outgoingMarker);
                Grid.SetColumn(outgoingMarker, 2);
                outgoingMarker.Classes.Add("outgoingMarker");
                outgoingMarker.Data = StorageIconGeometry.Shared;
                outgoingMarker.Width = 12.0;
                outgoingMarker.Height = 12.0;
                outgoingMarker.Margin = new Thickness(6.0, 0.0, 0.0, 0.0);
                outgoingMarker.VerticalAlignment = VerticalAlignment.Top;
                outgoingMarker.Bind(TemplatedControl.ForegroundProperty, outgoingMarker.GetResourceObservable("SystemControlForegroundAccentBrush"));
                outgoingMarker.Bind(ToolTip.TipProperty, new Binding("OutgoingShareTooltip"));
                // The marker has no text, so its tooltip string also serves as its accessible
                // name.
                outgoingMarker.Bind(AutomationProperties.NameProperty, new Binding("OutgoingShareTooltip"));

                var itemsControl = new ItemsControl();
                stackPanel.Children.Add(itemsControl);
                // The recipient list is indented 20 pixels, the width of the icon cell plus its
                // margin, so rows line up under the title.
                itemsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding("Recipients"));
                itemsControl.Margin = new Thickness(20.0, 0.0, 0.0, 0.0);
                itemsControl.Bind(AutomationProperties.NameProperty, new Binding("RecipientsAccessibleName"));
                // Each row comes from BuildRecipientRow and ignores the item and scope arguments. Row
                // bindings take the recipient from the container's data context.
                itemsControl.ItemTemplate = new FuncDataTemplate<SharedRecipientRowViewModel>((item, scope) => (Control)BuildRecipientRow(d));

                // The button runs ManageCommand; its enabled state follows that command's
                // CanExecute, as a Button bound to a command does.
                var manageButton = new Button();
                stackPanel.Children.Add(manageButton);
                manageButton.Classes.Add("manageShared");
                manageButton.HorizontalAlignment = HorizontalAlignment.Left;
                manageButton.Margin = new Thickness(20.0, 0.0, 0.0, 0.0);
                manageButton.Bind(ContentControl.ContentProperty, new Binding("ManageLabel"));
                manageButton.Bind(Button.CommandProperty, new Binding("ManageCommand"));
                manageButton.Bind(AutomationProperties.NameProperty, new Binding("ManageAccessibleName"));
                manageButton.Bind(ToolTip.TipProperty, new Binding("ManageAccessibleName"));

                return border;
            }

            /// <summary>
            /// Builds one recipient line of a shared-source card: the device, what it may do, how the
            /// share stands with it and when it last used it.
            /// </summary>
            public static object BuildRecipientRow(IServiceProvider d)
            {
                // The text stack takes the width; the last-use text gets only what it needs on the
                // right.
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                // Each recipient row carries its own accessible name, apart from the list's
                // RecipientsAccessibleName.
                row.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));

                var textPanel = new StackPanel();
                row.Children.Add(textPanel);

                var deviceBlock = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
                textPanel.Children.Add(deviceBlock);
                deviceBlock.Bind(TextBlock.TextProperty, new Binding("DeviceName"));
                deviceBlock.Bind(ToolTip.TipProperty, new Binding("DeviceName"));

                var accessBlock = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
                textPanel.Children.Add(accessBlock);
                accessBlock.Classes.Add("caption");
                accessBlock.Classes.Add("muted");
                accessBlock.Bind(TextBlock.TextProperty, new Binding("AccessText"));

                var statusBlock = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
                textPanel.Children.Add(statusBlock);
                statusBlock.Classes.Add("caption");
                // A share that needs the person's attention is drawn in the sidebar's attention style.
                statusBlock.BindClass("attention", new Binding("NeedsAttention"), null!);
                statusBlock.Bind(TextBlock.TextProperty, new Binding("StatusText"));

                var countBlock = new TextBlock();
                textPanel.Children.Add(countBlock);
                countBlock.Classes.Add("caption");
                countBlock.Classes.Add("muted");
                countBlock.Bind(TextBlock.TextProperty, new Binding("ConnectionCountText"));
                // The connection count is shown only while ShowsConnectionCount is true; when it
                // is hidden, the row's text stack is one line shorter.
                countBlock.Bind(Visual.IsVisibleProperty, new Binding("ShowsConnectionCount"));

                var useBlock = new TextBlock { VerticalAlignment = VerticalAlignment.Top };
                row.Children.Add(useBlock);
                Grid.SetColumn(useBlock, 1);
                useBlock.Classes.Add("caption");
                useBlock.Classes.Add("muted");
                useBlock.Bind(TextBlock.TextProperty, new Binding("UseText"));
                // The visible text is UseText, and hovering shows UseExactText in the tooltip.
                useBlock.Bind(ToolTip.TipProperty, new Binding("UseExactText"));

                return row;
            }
        }
    }
}
