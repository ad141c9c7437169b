/*
 * Builds, in code rather than markup, a settings card for one sharing entry, and the scope rows
 * shown inside it. Every control is wired by named bindings against the data context it inherits.
 * The card's view model drives the header, the buttons and whether the panel is expanded. The
 * collapsible panel switches its data context to the nested Sharing object, so everything inside
 * it binds there instead. The panel lists scopes, each with its connections, followed by an apply
 * button and status and error lines.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Allalin.UI.ViewModels;

namespace Allalin.UI.Views;

public partial class SettingsWindow : Window
{
    private Control BuildSharingCard()
    {
        var card = new Border
        {
            Padding = new Thickness(18, 12, 18, 12),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        // The brush comes from a resource observable, so the divider line updates when the
        // resource changes, such as on a theme switch.
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("AllalinCardBorderBrush"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnSpacing = 12
        };
        // The grid carries the card's accessible name, so assistive tools treat the whole row as
        // one named group.
        grid.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));
        card.Child = grid;

        // Header: title, description and detail line.
        var header = new StackPanel { Spacing = 2 };
        grid.Children.Add(header);

        var title = new TextBlock
        {
            Classes = { "h3" },
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // The tooltip repeats the title because the title is trimmed with an ellipsis when the
        // column is narrow.
        title.Bind(ToolTip.TipProperty, new Binding("Title"));
        header.Children.Add(title);

        var subtitle = new TextBlock { Classes = { "caption", "hint" } };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        header.Children.Add(subtitle);

        var detail = new SelectableTextBlock
        {
            Classes = { "monoSmall" },
            TextWrapping = TextWrapping.Wrap
        };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        header.Children.Add(detail);

        // Toggle that opens the sharing panel.
        var sharingToggle = new ToggleButton
        {
            Classes = { "outlined" },
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(sharingToggle, 1);
        sharingToggle.Bind(ContentControl.ContentProperty, new Binding("SharingToggleLabel"));
        sharingToggle.Bind(Visual.IsVisibleProperty, new Binding("CanShare"));
        // OneWay means the checked state is only pushed from the view model. A click does not
        // write IsSharingExpanded back, so the expanded state changes only through
        // ToggleSharingCommand.
        sharingToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSharingExpanded") { Mode = BindingMode.OneWay });
        sharingToggle.Bind(Button.CommandProperty, new Binding("ToggleSharingCommand"));
        sharingToggle.Bind(AutomationProperties.NameProperty, new Binding("SharingToggleAccessibleName"));
        grid.Children.Add(sharingToggle);

        var actionButton = new Button
        {
            Classes = { "outlined" },
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(actionButton, 2);
        actionButton.Bind(ContentControl.ContentProperty, new Binding("ActionLabel"));
        actionButton.Bind(Button.CommandProperty, new Binding("ActionCommand"));
        actionButton.Bind(AutomationProperties.NameProperty, new Binding("ActionAccessibleName"));
        grid.Children.Add(actionButton);

        // Sharing panel below the header, across all columns.
        var sharingNote = new Border
        {
            Classes = { "note" },
            Margin = new Thickness(0, 12, 0, 0)
        };
        // Row 1 spanning all three columns places the panel under both the header and the two
        // buttons.
        Grid.SetRow(sharingNote, 1);
        Grid.SetColumnSpan(sharingNote, 3);
        // The panel and everything inside it are hidden unless IsSharingExpanded is true.
        sharingNote.Bind(Visual.IsVisibleProperty, new Binding("IsSharingExpanded"));
        grid.Children.Add(sharingNote);

        var sharingPanel = new StackPanel { Spacing = 10 };
        // From here down, bindings such as Explanation, Scopes and ApplyCommand resolve against
        // the Sharing object, not the card's view model.
        sharingPanel.Bind(StyledElement.DataContextProperty, new Binding("Sharing"));
        sharingNote.Child = sharingPanel;

        var explanation = new TextBlock { Classes = { "hint" } };
        explanation.Bind(TextBlock.TextProperty, new Binding("Explanation"));
        sharingPanel.Children.Add(explanation);

        var warning = new TextBlock { TextWrapping = TextWrapping.Wrap };
        warning.Bind(TextBlock.TextProperty, new Binding("Warning"));
        warning.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));
        sharingPanel.Children.Add(warning);

        var scopes = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<SharingScopeRowViewModel>((_, _) => BuildSharingScopeRow())
        };
        scopes.Bind(ItemsControl.ItemsSourceProperty, new Binding("Scopes"));
        scopes.Bind(AutomationProperties.NameProperty, new Binding("ScopesAccessibleName"));
        sharingPanel.Children.Add(scopes);

        var applyButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Classes = { "accent" }
        };
        applyButton.Bind(ContentControl.ContentProperty, new Binding("ApplyLabel"));
        applyButton.Bind(Button.CommandProperty, new Binding("ApplyCommand"));
        sharingPanel.Children.Add(applyButton);

        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        status.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
        // A polite live region lets screen readers announce status changes without interrupting
        // current speech.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        // IsNotNull hides the line only for null. An empty string keeps the line visible but
        // blank.
        status.Bind(Visual.IsVisibleProperty, new Binding("StatusMessage") { Converter = ObjectConverters.IsNotNull });
        sharingPanel.Children.Add(status);

        var failure = new TextBlock { Classes = { "failure" } };
        failure.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        // An assertive live region makes errors interrupt whatever the screen reader is saying.
        AutomationProperties.SetLiveSetting(failure, AutomationLiveSetting.Assertive);
        failure.Bind(Visual.IsVisibleProperty, new Binding("ErrorMessage") { Converter = ObjectConverters.IsNotNull });
        sharingPanel.Children.Add(failure);

        return card;
    }

    /// <summary>One scope of the sharing panel: its access, and the access of each connection under it.</summary>
    private static Control BuildSharingScopeRow()
    {
        var row = new StackPanel { Spacing = 4, Margin = new Thickness(0, 4, 0, 4) };
        // This editor has no explicit data context, so it edits the row's own scope item.
        row.Children.Add(new SharingAccessEditor());

        var connections = new ItemsControl
        {
            Margin = new Thickness(16, 0, 0, 0),
            ItemTemplate = new FuncDataTemplate<SharingScopeRowViewModel>((_, _) =>
                new SharingAccessEditor { Margin = new Thickness(0, 2, 0, 2) })
        };
        // Connections and ConnectionsName are read from the scope item that is this row's data
        // context.
        connections.Bind(ItemsControl.ItemsSourceProperty, new Binding("Connections"));
        connections.Bind(AutomationProperties.NameProperty, new Binding("ConnectionsName"));
        row.Children.Add(connections);

        return row;
    }
}
